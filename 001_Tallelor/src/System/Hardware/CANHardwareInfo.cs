using Tallelor.Utility;

namespace Tallelor.System.Hardware;

/// <summary>
///     Provides Information about CAN Hardware.   This information is typically present on the ST4, but may not be
///     available on other platforms as well, and may not be populated (empty collection).
/// </summary>
public class CANHardwareInfo : ICanDeserializeBase
{
    public List<CanPort> CANPorts { get; set; } = new List<CanPort>();

    /// <summary>
    /// Each "canPorts" element appends a new port, so list order follows the configuration. Other
    /// names return null.
    /// </summary>
    internal override ICanDeserializeBase CreatePropertyObject(string propertyName)
    {
        if (propertyName == "canPorts")
        {
            var canPort = new CanPort();
            CANPorts.Add(canPort);
            return canPort;
        }

        return null;
    }
}
