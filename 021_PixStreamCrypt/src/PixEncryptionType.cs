namespace PixStreamCrypt
{
    public enum PixEncryptionType
    {
        PlainText = 0,
        AES = 1,
        AES_CFB_8 = 2,
        OLD = 999
    }

}
