namespace UploadDrivers
{
    /// <summary>
    /// One file of a driver tree: its name, the SHA-256 of its relative name (or of its
    /// contents) and, on macOS, its mode bits. The manifest "__Files__" is a JSON list of these.
    /// </summary>
    public class fileInfoSha256
    {
        public string name;
        public byte[] sha256;
        /// <summary>
        /// sha256 as upper-case hex.
        /// </summary>
        public string sha256Str;
        /// <summary>
        /// st_mode from InstallerUtils.macFileAccess.getStat (macOS only).
        /// </summary>
        public ushort accessRights;
    }
}
