/*
 * Holds one Bluetooth adapter's settings, filled one name/value pair at a time through
 * SetProperty; the three timeouts keep their defaults unless a matching key replaces them.
 */
using Tallelor.Utility;

namespace Tallelor.System.Hardware;

public class BluetoothHardwareAdapter : ICanDeserializeBase
{
    public int DiscoveryTimeout { get; set; } = 10000;

    public string DeviceInterfacePath { get; set; }

    public int Index { get; set; }

    public int PairingTimeout { get; set; } = 5000;
    public int ConnectionTimeout { get; set; } = 5000;

    public Stack Stack { get; set; }


    /// <summary>
    /// Keys are matched case-sensitively, and an unrecognized key changes nothing. Numeric values
    /// go through int.Parse, so non-numeric text throws instead of keeping the default.
    /// </summary>
    internal override void SetProperty(string propertyName, string value)
    {
        if (propertyName == "index")
        {
            Index = int.Parse(value);
        }
        else if (propertyName == "deviceInterfacePath")
        {
            DeviceInterfacePath = value;
        }
        else if (propertyName == "stack")
        {
            // Stack is parsed ignoring letter case, so a value that differs from a member name
            // only in case still resolves; an unknown name throws.
            Stack = Enum.Parse<Stack>(value, true);
        }
        else if (propertyName == "connectionTimeout")
        {
            ConnectionTimeout = int.Parse(value);
        }
        else if (propertyName == "pairingTimeout")
        {
            PairingTimeout = int.Parse(value);
        }
        else if (propertyName == "discoveryTimeout")
        {
            DiscoveryTimeout = int.Parse(value);
        }
    }

    private ICanDeserializeBase CreateObjectProperty(string propertyName)
    {
        return null;
    }
}
