/*
 * Turns the owning HardwareInfo's factory RootPath into concrete platform paths. Every lookup goes
 * through GetTallelorPath, which expands environment variables in RootPath and appends a
 * subfolder. GetRootPaths maps each root enum to its folder name, and the installer, cloud and
 * factory lookups add fixed file names to one of those roots. RootPath is read on every call, so
 * FactoryInfo must be set on the owning HardwareInfo before any path is requested.
 */
using Tallelor.Properties;
using Tallelor.Utility;


namespace Tallelor.System.Hardware;

public class TargetPathInfo
{
    // We know our platform, so provide all the platform specific pathing.
    private HardwareInfo hardwareInformation;

    /// <summary>
    /// Keeps a reference to the owner, so a FactoryInfo assigned after construction still shows up
    /// in paths built later.
    /// </summary>
    internal TargetPathInfo(HardwareInfo hardwareInfo)
    {
        hardwareInformation = hardwareInfo;
    }

    /// <summary>
    ///     Retrieves the RootPath to the specified file.
    /// </summary>
    /// <param name="path">The requested file path</param>
    /// <returns>Full path to the requested file</returns>
    public string GetRootPaths(RootPaths path)
    {
        // Enum values without a case fall to an "unknown" subfolder instead of throwing. e.g. with
        // RootPath "%USERPROFILE%/Tallelor", LogRoot expands to the user profile folder followed
        // by /Tallelor/log.
        switch (path)
        {

            case RootPaths.CloudRoot:
                {
                    return GetTallelorPath("cloud");
                }
            case RootPaths.ApplicationRoot:
                {
                    return GetTallelorPath("current");
                }
            case RootPaths.BackupRoot:
                {
                    return GetTallelorPath("backup");
                }
            case RootPaths.DependencyRoot:
                {
                    return GetTallelorPath("dependency");
                }
            case RootPaths.TempRoot:
                {
                    return GetTallelorPath("tmp");
                }
            case RootPaths.FactoryRoot:
                {
                    return GetTallelorPath("factory");
                }
            case RootPaths.LogRoot:
                {
                    return GetTallelorPath("log");
                }
            case RootPaths.ServiceDataRoot:
                {
                    return GetTallelorPath("service");
                }
        }

        return GetTallelorPath("unknown");
    }

    public string GetInstallerPath(InstallerPaths path)
    {
        // The factory root is computed first, even for cases that do not use it. Most paths are
        // joined with a literal slash, while ApplicationVersion uses Path.Combine.
        var rootFactory = GetRootPaths(RootPaths.FactoryRoot);
        switch (path)
        {

            case InstallerPaths.WatchFolder:
                {
                    return GetTallelorPath("watcher") ?? "";
                }

            case InstallerPaths.InstallerUIRoot:
                {
                    return rootFactory + "/installerui";
                }

            case InstallerPaths.InstallerUIExecutablePath:
                {
                    return rootFactory + "/installerui/Tallelor.Installer.UI";
                }

            case InstallerPaths.CommandLineRoot:
                {
                    return rootFactory + "/commandline";
                }

            case InstallerPaths.CommandLineExecutablePath:
                {
                    return rootFactory + "/commandline/Tallelor.CommandLine";
                }

            // Unlike the other installer paths, this one is absolute and does not depend on
            // RootPath.
            case InstallerPaths.BootLogoFileName:
                {
                    //used by the plymouth installer under embedded linux systems to update the boot logo to the current version.
                    return "/usr/share/psplash/splash.png";
                }

            case InstallerPaths.ApplicationVersion:
                {
                    return Path.Combine(GetRootPaths(RootPaths.ApplicationRoot), @"AppVersion.txt");
                }

            case InstallerPaths.InstallerVersion:
                {
                    return rootFactory + "/installerui/InstallerVersion.txt";
                }

            // Installer paths with no case return the factory root itself.
            default:
                {
                    return rootFactory;
                }
        }
    }

    public string GetCloudPath(CloudPaths path)
    {
        var rootCloud = GetRootPaths(RootPaths.CloudRoot);

        switch (path)
        {
            case CloudPaths.SparkSubscriptionFile: return rootCloud + "/SparkSubscription.json";

            default:
                {
                    return rootCloud;
                }
        }
    }

    public string GetFactoryPath(FactoryPaths path)
    {
        var rootFactory = GetRootPaths(RootPaths.FactoryRoot);
        // e.g. RootPath "/usr/local/Tallelor" gives
        // /usr/local/Tallelor/factory/hardware/DeviceKey.cert for the signing key.
        var rootHardware = rootFactory + "/hardware";

        switch (path)
        {

            case FactoryPaths.HardwareRoot: return rootHardware;
            case FactoryPaths.HardwareInformationFile: return rootHardware + "/HardwareConfiguration.json";
            case FactoryPaths.HardwareDeviceSigningKeyFile: return rootHardware + "/DeviceKey.cert";
            case FactoryPaths.HardwareDeviceSigningPublicKeyFile: return rootHardware + "/DevicePublicKey.cert";
            case FactoryPaths.HardwarePackageValidationKeyFile: return rootHardware + "/PackageKey.cert";
            case FactoryPaths.HardwareManifestFile: return rootHardware + "/Manifest.info";
            case FactoryPaths.HardwareManifestSignatureFile: return rootHardware + "/Manifest.sig";
            default:
                {
                    return rootFactory;
                }
        }
    }

    public string GetServiceDataPath(ServiceDataPaths path)
    {
        // Builds the same folder as GetRootPaths(ServiceDataRoot); unmatched paths return that
        // folder.
        var rootService = GetTallelorPath("service") ?? "";

        switch (path)
        {

            case ServiceDataPaths.NetworkProfileFolder:
                {
                    return rootService + "/network/profiles";
                }

            case ServiceDataPaths.CoProcessorApplicationPath: return rootService + "/coprocessor/application";
        }

        return rootService;
    }

    public string GetTempFileName()
    {
        var rootTemp = GetRootPaths(RootPaths.TempRoot);
        // Takes the first 8 hex digits of a new GUID, e.g. 3f2a9c1e, as a file name under the temp
        // root; no file is created on disk.
        return Path.Combine(rootTemp, Guid.NewGuid().ToString().Substring(0, 8));
    }

    public string GetTallelorPath(string path)
    {
        // Expands %VAR% tokens in RootPath on every call, then joins with a forward slash. A null
        // FactoryInfo or RootPath makes this throw.
        return Environment.ExpandEnvironmentVariables(hardwareInformation.FactoryInfo.RootPath) + "/" + path;
    }
}
