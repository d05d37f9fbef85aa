namespace PixRegistryAccess
{
    /// <summary>
    /// Registry data types; the values are those of Microsoft.Win32.RegistryValueKind, which they are cast to
    /// </summary>
    public enum RegistryValueKind
    {
        None = -1,
        Unknown = 0,
        String = 1,
        ExpandString = 2,
        Binary = 3,
        DWord = 4,
        MultiString = 7,
        QWord = 11
    }

    /// <summary>
    /// Access checks on opening a key; the values are those of Microsoft.Win32.RegistryKeyPermissionCheck
    /// </summary>
    public enum RegistryKeyPermissionCheck
    {
        Default = 0,
        ReadSubTree = 1,
        ReadWriteSubTree = 2
    }
}
