/*
 * Keeps a device's factory identity. ManufacturingInfo handles the MAC, part and serial number
 * keys. FactoryInfo adds keys for platform, paths and device id, and passes any key it does not
 * know to the base switch. It also derives a repeatable device id GUID from the platform family
 * and a hardware id.
 */
using System.Security.Cryptography;
using System.Text;
using Tallelor.Utility;
using Newtonsoft.Json;

namespace Tallelor.System.Hardware;

public class ManufacturingInfo : ICanDeserializeBase
{
    public string MacAddress { get; set; }

    public string PartNumber { get; set; }

    public string SerialNumber { get; set; }


    internal override void SetProperty(string propertyName, string value)
    {
        // Keys that match no case fall through the switch and are ignored.
        switch (propertyName)
        {
            case "macAddress":
                MacAddress = value;
                break;
            case "serialNumber":
                SerialNumber = value;
                break;
            case "partNumber":
                PartNumber = value;
                break;
        }
    }
}

public class FactoryInfo : ManufacturingInfo
{
    public PlatformFamily PlatformFamily { get; set; }

    public string PlatformQualifier { get; set; }

    /// <summary>
    /// Computed from the two platform fields and left out of JSON; e.g. OpenViewLinux with
    /// qualifier S50 gives "OpenViewLinux (S50)". HardwareInfo uses this text as its dictionary
    /// key.
    /// </summary>
    [JsonIgnore]
    public string PlatformDescription => $"{PlatformFamily} ({PlatformQualifier})";

    public Guid DeviceId { get; set; }
    public string HardwareModel { get; set; }
    public string SecurityModelNumber { get; set; }
    public string RootPath { get; set; }

    // Internal support to generate Device ID based on Hardware Serial Number
    internal static Guid CreateDeviceId(PlatformFamily platformFamily, string hardwareID)
    {
        // The family name is put in front of the hardware id, so the same serial on two families
        // yields different ids. The 16-byte MD5 digest exactly fills a Guid, so equal inputs
        // always give the same Guid.
        var combinedString = platformFamily.ToString() + hardwareID;
        var MD5StringBytes = MD5.Create().ComputeHash(new UTF8Encoding().GetBytes(combinedString));
        return new Guid(MD5StringBytes);
    }

    internal override void SetProperty(string propertyName, string value)
    {
        switch (propertyName)
        {
            case "deviceId":
                // Guid.Parse throws on malformed text, and Enum.Parse here matches
                // case-sensitively.
                DeviceId = Guid.Parse(value);
                break;
            case "platformFamily":
                PlatformFamily = Enum.Parse<PlatformFamily>(value);
                break;
            case "platformQualifier":
                PlatformQualifier = value;
                break;
            case "rootPath":
                RootPath = value;
                break;
            case "hardwareModel":
                HardwareModel = value;
                break;
            case "securityModelNumber":
                SecurityModelNumber = value;
                break;
            default:
                base.SetProperty(propertyName, value);
                break;
        }
    }
}
