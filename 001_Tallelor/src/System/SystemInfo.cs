using Tallelor.ServiceFramework;
using Tallelor.System.Hardware;
using Tallelor.Utility;
using System.Runtime.InteropServices;

namespace Tallelor.System;

/// <summary>
///     The SystemInfo class is used to retrieve information about the components of the target hardware.
/// </summary>
public static class SystemInfo
{
    // Lock Root Object over all of SystemInfo
    private static readonly object syncRoot;

    // Lazy Initializes
    private static List<LicenseInfo> licenseInfos;

    private static HardwareInfo hardwareInformation;

    private static readonly PlatformFamily currentPlatform;

    /// <summary>
    /// The platform cannot change while the process runs, so it is computed once here. Hardware and
    /// license data load lazily on first access.
    /// </summary>
    static SystemInfo()
    {
        // Create Lock Root
        syncRoot = new object();

        // Kickstart Platform Load.
        lock (syncRoot)
        {
            currentPlatform = DeterminePlatform();
        }
    }

    public static List<LicenseInfo> LicenseInfos
    {
        get
        {
            lock (syncRoot)
            {
                // Loaded on the first call under the lock. Later calls return the same list
                // instance.
                return licenseInfos ?? (licenseInfos = LoadLicenseInfo());
            }
        }
    }

    public static HardwareInfo HardwareInfo
    {
        get
        {
            lock (syncRoot)
            {
                // The temp, log and service data folders are created only on the first load, under
                // the lock, so callers can write there as soon as this returns.
                if (hardwareInformation == null)
                {
                    hardwareInformation = LoadHardwareInformation();

                    if (!Directory.Exists(hardwareInformation.TargetPathInfo.GetRootPaths(RootPaths.TempRoot)))
                    {
                        Directory.CreateDirectory(hardwareInformation.TargetPathInfo.GetRootPaths(RootPaths.TempRoot));
                    }

                    if (!Directory.Exists(hardwareInformation.TargetPathInfo.GetRootPaths(RootPaths.LogRoot)))
                    {
                        Directory.CreateDirectory(hardwareInformation.TargetPathInfo.GetRootPaths(RootPaths.LogRoot));
                    }

                    if (!Directory.Exists(hardwareInformation.TargetPathInfo.GetRootPaths(RootPaths.ServiceDataRoot)))
                    {
                        Directory.CreateDirectory(hardwareInformation.TargetPathInfo.GetRootPaths(RootPaths.ServiceDataRoot));
                    }
                }
            }

            // Returned outside the lock because the reference is never changed once it is set.
            return hardwareInformation;
        }
    }

    public static PlatformFamily CurrentPlatform => currentPlatform;

    /// <summary>
    /// Returns true only if the manifest signature verifies and every file listed in the manifest
    /// matches its checksum. Any exception, such as a missing file, yields false.
    /// </summary>
    public static bool ValidatePlatform()
    {
        try
        {
            var manifestJson = File.ReadAllText(HardwareInfo.TargetPathInfo.GetFactoryPath(FactoryPaths.HardwareManifestFile));
            var manifestSig = File.ReadAllBytes(HardwareInfo.TargetPathInfo.GetFactoryPath(FactoryPaths.HardwareManifestSignatureFile));
            var manifest = JsonUtility.Deserialize<FactoryManifest>(manifestJson);
            // The signature is checked over the UTF-8 encoding of the manifest text as read, not
            // over the raw file bytes.
            var result = RSAEncryption.VerifyDataSignature(manifestSig, global::System.Text.Encoding.UTF8.GetBytes(manifestJson), Properties.Resources.UntrustedPrivateKey, 2048);
            if (!result)
            {
                TallelorLogging.LogMessage(TallelorVerbosity.High, "Failed Signature Check");
                return false;
            }

            // Entry paths are relative to the factory hardware folder. The first mismatch ends the
            // check.
            foreach (var fileInfo in manifest.FileInfo)
            {
                var fullPath = Path.Combine(HardwareInfo.TargetPathInfo.GetFactoryPath(FactoryPaths.HardwareRoot), fileInfo.Path);
                using (var reader = new FileStream(fullPath, FileMode.Open, FileAccess.Read))
                {
                    var cs = RSAEncryption.GetChecksum(reader);
                    if (cs != fileInfo.CheckSum)
                    {
                        TallelorLogging.LogMessage(TallelorVerbosity.High, "Failed Checksum on " + fileInfo.Path + " - " + cs);
                        return false;
                    }
                }
            }
        }
        catch
        {
            return false;
        }

        return true;
    }


    /// <summary>
    /// Windows and 64-bit Linux prefer a configuration file when one exists, and otherwise use a
    /// built-in definition. On 32-bit Linux the file is always read. If no branch matches, the
    /// result stays null.
    /// </summary>
    private static HardwareInfo LoadHardwareInformation()
    {
        using var stopwatch = new TallelorStopwatch("LoadHardwareInformation");

        HardwareInfo hwInformation = null;
        // Test for a configuration override in the Tallelor root path.
        var factoryConfig = string.Empty;
        if (OperatingSystem.IsWindows())
        {
            TallelorLogging.LogMessage(TallelorVerbosity.Low, "Selecting Windows Configuration");

            // An override file under the user profile takes precedence over the built-in Windows
            // "Desktop" definition.
            var configPath = Environment.ExpandEnvironmentVariables("%USERPROFILE%/Tallelor/factory/hardware/HardwareConfiguration.json");
            hwInformation = File.Exists(configPath) ? JsonUtility.Deserialize<HardwareInfo>(File.ReadAllText(configPath)) : HardwareInfo.GetHardwareInfo(PlatformFamily.Windows64, "Desktop");
        }
        else if (OperatingSystem.IsLinux() && !Environment.Is64BitProcess)
        {
            TallelorLogging.LogMessage(TallelorVerbosity.Low, "Selecting ST Configuration");

            // There is no existence check here, so a missing file throws. The S50 definition is
            // used only when the file deserializes to null.
            var configJson = File.ReadAllText("/usr/local/Tallelor/factory/hardware/HardwareConfiguration.json");
            hwInformation = JsonUtility.Deserialize<HardwareInfo>(configJson) ?? HardwareInfo.GetHardwareInfo(PlatformFamily.OpenViewLinux, "S50");
        }
        else if (OperatingSystem.IsLinux() && Environment.Is64BitProcess)
        {
            TallelorLogging.LogMessage(TallelorVerbosity.Low, "Selecting Ubuntu Configuration");

            var configPath = "/usr/local/Tallelor/factory/hardware/HardwareConfiguration.json";
            hwInformation = File.Exists(configPath)
                ? JsonUtility.Deserialize<HardwareInfo>(File.ReadAllText(configPath))
                : HardwareInfo.GetHardwareInfo(PlatformFamily.Ubuntu64, "Desktop");
        }

        stopwatch.ResetTiming("HardwareInfo Loaded");
        // Must run after loading, because it reads FactoryInfo.DeviceId and may overwrite it.
        SetOtpValues(hwInformation);

        stopwatch.StopTiming("OTP Loaded");

        return hwInformation;
    }

    /// <summary>
    /// Compares the device ID derived from the hardware serial with the stored one. Only Windows
    /// adopts the derived ID.
    /// </summary>
    private static void SetOtpValues(HardwareInfo hardwareInfo)
    {
        var svc = Services.System.SystemService.GetInterop();
        // The same family and serial always produce the same ID, so it stays stable across
        // restarts.
        var deviceId = FactoryInfo.CreateDeviceId(hardwareInfo.FactoryInfo.PlatformFamily, svc.GetHardwareSerialNumber());

        // We accept the stored configuration on Windows as the one we use.
        if (OperatingSystem.IsWindows())
        {
            hardwareInfo.FactoryInfo.DeviceId = deviceId;
        }
        // On Embedded, we just log warnings if the OTP Values don't line up with stored configuration.
        // The stored config never gets updated.
        else if (hardwareInfo.FactoryInfo.DeviceId != deviceId)
        {
            TallelorLogging.LogMessage(TallelorVerbosity.High, $"Warning, Hardware Serial Number Mismatch {hardwareInfo.FactoryInfo.DeviceId} - {deviceId}");
        }
    }

    /// <summary>
    /// 64-bit Linux is treated as Ubuntu. 32-bit Linux is treated as Raspberry Pi OS when the OS
    /// description contains "raspbian" in any case, otherwise as OpenView. Any other OS gives Any.
    /// </summary>
    private static PlatformFamily DeterminePlatform()
    {
        if (OperatingSystem.IsWindows())
        {
            return Environment.Is64BitProcess ? PlatformFamily.Windows64 : PlatformFamily.Windows32;
        }

        if (OperatingSystem.IsLinux())
        {
            // For the open view products, all of them built so far are run under Yocto build as 32 
            // bit processes....  so we can check the OS description to see if 
            // its Yocto based, and use the expected family here.
            if (Environment.Is64BitProcess)
            {
                return PlatformFamily.Ubuntu64;

            }
            else
            {
                //we'll check here for Raspberry Pi, as all future products will run under that
                //as the operating system, and older ones (like open view) will run under Yocto.

                if (RuntimeInformation.OSDescription.ToLower().Contains("raspbian"))
                {
                    return PlatformFamily.RaspberryPiOS32;
                }
                else
                {
                    return PlatformFamily.OpenViewLinux;
                }
            }            
        }
        return PlatformFamily.Any;
    }

    /// <summary>
    /// Merges the two embedded license lists, dropping entries whose package name starts with
    /// "Tallelor." (case-sensitive). Entries present in both lists are kept twice.
    /// </summary>
    private static List<LicenseInfo> LoadLicenseInfo()
    {
        var retVal = new List<LicenseInfo>();
        var nonApiLics = JsonUtility.Deserialize<List<LicenseInfo>>(Properties.Resources.Licenses);
        foreach (var li in nonApiLics)
        {
            if (!li.PackageName.StartsWith("Tallelor."))
            {
                retVal.Add(li);
            }
        }

        var staticLics = JsonUtility.Deserialize<List<LicenseInfo>>(Properties.Resources.StaticLicenses);
        foreach (var li in staticLics)
        {
            if (!li.PackageName.StartsWith("Tallelor."))
            {
                retVal.Add(li);
            }
        }

        return retVal;
    }
}
