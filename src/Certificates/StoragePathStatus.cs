namespace TalroTix.Certificates
{
    /// <summary>
    /// Availability status of one certificate storage path (default or configured).
    /// </summary>
    public sealed class StoragePathStatus
    {
        public string Path { get; set; } = "";
        public bool IsDefault { get; set; }
        public string DefaultPath { get; set; } = "";
        /// <summary>
        /// Ok reports whether the path can be used at all. Writable and Error give more detail.
        /// </summary>
        public bool Ok { get; set; }
        public bool Writable { get; set; }
        public string Error { get; set; }
    }
}
