using Tallelor.Utility;

namespace Tallelor.System.Hardware;

/// <summary>
///     Provides Bluetooth Hardware Information.  Typically present on S70 and ST4 only.
/// </summary>
public class BluetoothHardwareInfo : ICanDeserializeBase
{
    public List<BluetoothHardwareAdapter> BluetoothAdapters { get; set; } = new List<BluetoothHardwareAdapter>();

    /// <summary>
    /// Each "bluetoothAdapters" element appends a new adapter before it is filled, so list order
    /// follows the configuration. Other names return null.
    /// </summary>
    internal override ICanDeserializeBase CreatePropertyObject(string propertyName)
    {
        if (propertyName == "bluetoothAdapters")
        {
            var adapter = new BluetoothHardwareAdapter();
            BluetoothAdapters.Add(adapter);
            return adapter;
        }

        return null;
    }
}
