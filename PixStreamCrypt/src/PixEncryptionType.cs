/*
 * Selects the encryption scheme; the alias names share the values of the first four members.
 */
namespace PixStreamCrypt
{
    public enum PixEncryptionType
    {
        PlainText = 0,
        AES = 1,
        AES_CFB_8 = 2,
        OLD = 999,
        None = PlainText,
        Aes = AES,
        Stream = AES,
        /// <summary>
        /// Unknown and Stream both map to AES, so passing them selects the 2000-iteration, 128-bit
        /// CFB scheme.
        /// </summary>
        Unknown = AES,
        Simple = AES_CFB_8,
        From2024_03 = AES_CFB_8
    }

}
