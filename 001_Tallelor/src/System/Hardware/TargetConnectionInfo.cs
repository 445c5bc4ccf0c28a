namespace Tallelor.System.Hardware
{
    /// <summary>
    /// The target of a command, read from the target JSON file.
    /// </summary>
    public class TargetConnectionInfo : ITargetConnectionInfo
    {
        public string HostName { get; set; }
        public string UserName { get; set; }
        public string PrivateKeyFile { get; set; }
        public PlatformFamily PlatformFamily { get; set; }
        public string PlatformQualifier { get; set; }
    }
}
