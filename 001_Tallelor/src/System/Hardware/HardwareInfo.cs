using Tallelor.Properties;

using Tallelor.Utility;
using Newtonsoft.Json;

namespace Tallelor.System.Hardware;

/// <summary>
///     Hardware Information Class
/// </summary>
public class HardwareInfo : ICanDeserializeBase
{
    #region Versioning Information

    /// <summary>
    /// Built-in definitions keyed by platform description. Filled once by the static constructor
    /// and only read afterwards.
    /// </summary>
    private static Dictionary<string, HardwareInfo> hardwareDefinitions;

    [JsonIgnore]
    public PlatformFamily PlatformFamily => FactoryInfo.PlatformFamily;

    [JsonIgnore]
    public string PlatformQualifier => FactoryInfo.PlatformQualifier;

    /// <summary>
    ///     The Version of this Platform.  Desktop? ST2? ST4? etc.
    ///     This information is specific to the hardware and must be supplied for each platform separately
    ///     when creating an image for that platform, and queried and the Hardware Information class at run-time.
    /// </summary>
    [JsonIgnore]
    public string PlatformDescription => FactoryInfo.PlatformDescription;
    #endregion

    #region Public Fields

    /// <summary>
    ///     Factory Information, including System Build Hash.
    /// </summary>
    public FactoryInfo FactoryInfo { get; set; }

    /// <summary>
    ///     Provides Bluetooth Hardware Information.  Typically present on S70 and ST4 only.
    /// </summary>
    public BluetoothHardwareInfo BluetoothInfo { get; set; }

    /// <summary>
    ///     Provides Network Hardware Information.   This software provides adapter and friendly name information,
    ///     and MAC address information where appropriate.
    /// </summary>
    public NetworkHardwareInfo NetworkInfo { get; set; }

    /// <summary>
    ///     Provides Information about IO Hardware.  This information is typically present on the ST4, and ST-50
    ///     but will likely not be available on the ST-2/ST-5, and will not be very helpful since the ST-2/5 read all of
    ///     their IO thru the bridge.   This information may also not be populated (empty collection).
    /// </summary>
    public IOHardwareInfo IOInfo { get; set; }

    /// <summary>
    ///     Provides Information about CAN Hardware.   This information is typically present on the ST4, but may not be
    ///     available on other platforms as well, and may not be populated (empty collection).
    /// </summary>
    public CANHardwareInfo CANInfo { get; set; }

    /// <summary>
    ///     Provides Target Path Information, as it applies to this platform.
    /// </summary>
    [JsonIgnore]
    public TargetPathInfo TargetPathInfo { get; init; }

    /// <summary>
    ///     Provides Screen Information, such as screen resultion for display alignment and optimization.
    /// </summary>
    public ScreenInfo ScreenInfo { get; set; } = new ScreenInfo { ScreenHeight = 480, ScreenWidth = 800 };

    #endregion

    #region Constructor

    public HardwareInfo()
    {
        // Keeps a reference to this instance, so paths follow FactoryInfo.RootPath even when it is
        // set after construction.
        TargetPathInfo = new TargetPathInfo(this);
    }

    #endregion

    /// <summary>
    ///     This function provides the PKCS#1.5 Encoded String representation of the
    ///     signing key, or rather, the device specific version generated
    ///     by the factory for a given device.
    /// </summary>
    /// <param name="publicKeyOnly">If false, this provides the device private key.</param>
    /// <returns>PKCS#1.5 Encoded String of building key.</returns>
    internal string GetDeviceSigningKey(bool publicKeyOnly = true)
    {
        // Returns the key file's text, or null when the file does not exist.
        var keyPathfile = publicKeyOnly
            ? TargetPathInfo.GetFactoryPath(FactoryPaths.HardwareDeviceSigningPublicKeyFile)
            : TargetPathInfo.GetFactoryPath(FactoryPaths.HardwareDeviceSigningKeyFile);

        if (File.Exists(keyPathfile))
        {
            return File.ReadAllText(keyPathfile);
        }

        return null;
    }

    /// <summary>
    /// A repeated section replaces the earlier object rather than merging into it. A name not
    /// listed returns null.
    /// </summary>
    internal override ICanDeserializeBase CreatePropertyObject(string propertyName)
    {
        if (propertyName == "factoryInfo")
        {
            return FactoryInfo = new FactoryInfo();
        }

        if (propertyName == "bluetoothInfo")
        {
            return BluetoothInfo = new BluetoothHardwareInfo();
        }

        if (propertyName == "networkInfo")
        {
            return NetworkInfo = new NetworkHardwareInfo();
        }

        if (propertyName == "ioInfo")
        {
            return IOInfo = new IOHardwareInfo();
        }

        if (propertyName == "canInfo")
        {
            return CANInfo = new CANHardwareInfo();
        }

        if (propertyName == "screenInfo")
        {
            return ScreenInfo = new ScreenInfo();
        }

        return null;
    }

    /// <summary>
    /// Runs once per process, before the first use of any static member.
    /// </summary>
    static HardwareInfo()
    {
        LoadHardwareInfo();
    }

    /// <summary>
    /// Only Windows and 64-bit Linux load definitions: the running desktop definition plus the four
    /// OpenView ones. On any other platform the table stays empty, so every lookup returns null.
    /// </summary>
    private static void LoadHardwareInfo()
    {
        hardwareDefinitions = new Dictionary<string, HardwareInfo>();

        HardwareInfo hwInfo;

        if (OperatingSystem.IsWindows())
        {
            hwInfo = JsonUtility.Deserialize<HardwareInfo>(Resources.WindowsHardwareConfiguration);
            // Dictionary.Add throws on a duplicate key, so every resource must have a distinct
            // platform description or static initialization fails.
            hardwareDefinitions.Add(hwInfo.FactoryInfo.PlatformDescription, hwInfo);
        }
        else if (OperatingSystem.IsLinux() && Environment.Is64BitProcess)
        {
            hwInfo = JsonUtility.Deserialize<HardwareInfo>(Resources.UbuntuHardwareConfiguration);
            hardwareDefinitions.Add(hwInfo.FactoryInfo.PlatformDescription, hwInfo);
        }
        else
        {
            return; //we're done here.
        }

        hwInfo = JsonUtility.Deserialize<HardwareInfo>(Resources.OpenViewS50HardwareConfiguration);
        hardwareDefinitions.Add(hwInfo.FactoryInfo.PlatformDescription, hwInfo);

        hwInfo = JsonUtility.Deserialize<HardwareInfo>(Resources.OpenViewS70HardwareConfiguration);
        hardwareDefinitions.Add(hwInfo.FactoryInfo.PlatformDescription, hwInfo);

        hwInfo = JsonUtility.Deserialize<HardwareInfo>(Resources.OpenViewST4HardwareConfiguration);
        hardwareDefinitions.Add(hwInfo.FactoryInfo.PlatformDescription, hwInfo);

        hwInfo = JsonUtility.Deserialize<HardwareInfo>(Resources.OpenViewST4PlusHardwareConfiguration);
        hardwareDefinitions.Add(hwInfo.FactoryInfo.PlatformDescription, hwInfo);
    }

    public static HardwareInfo GetHardwareInfo(PlatformFamily family, string qualifier)
    {
        // Exact match on both family and qualifier. Returns null when nothing matches.
        return hardwareDefinitions.FirstOrDefault(x => x.Value.PlatformFamily == family && x.Value.PlatformQualifier == qualifier).Value;
    }

    public static HardwareInfo GetHardwareInfoByDescription(string value)
    {
        if (hardwareDefinitions.TryGetValue(value, out var hardwareInfo))
        {
            return hardwareInfo;
        }

        return null;
    }

    public static List<string> GetHardwareInfoDescriptions()
    {
        // Returns a copy, so changing the list does not affect the table.
        return hardwareDefinitions.Keys.ToList();
    }
}
