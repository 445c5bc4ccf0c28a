namespace Tallelor.System.Hardware
{
    /// <summary>
    /// The signed list of factory files and their checksums, with the device's identity.
    /// </summary>
    public class FactoryManifest
    {
        public string DeviceId { get; set; }
        public string DevicePublicKey { get; set; }
        public List<FactoryManifestFileInfo> FileInfo { get; set; } = new List<FactoryManifestFileInfo>();
    }

    public class FactoryManifestFileInfo
    {
        public string Path { get; set; }
        public string CheckSum { get; set; }
    }
}
