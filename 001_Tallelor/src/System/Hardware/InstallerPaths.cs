namespace Tallelor.System.Hardware
{
    /// <summary>
    /// Represents an enum of all paths that are supported for installation processes inside the firmware.
    /// </summary>
    public enum InstallerPaths
    {
        WatchFolder,
        InstallerUIRoot,
        InstallerUIExecutablePath,
        CommandLineRoot,
        CommandLineExecutablePath,
        BootLogoFileName,
        ApplicationVersion,
        InstallerVersion
    }
}
