using Tallelor.Utility;

namespace Tallelor.System.Hardware;

/// <summary>
///     Provides Information about IO Hardware.  This information is typically present on the ST4, and ST-50
///     but will likely not be available on the ST-2/ST-5, and will not be very helpful since the ST-2/5 read all of
///     their IO thru the bridge.   This information may also not be populated (empty collection).
/// </summary>
public class IOHardwareInfo : ICanDeserializeBase
{
    public List<int> AnalogInputs { get; set; } = new List<int>();

    public List<int> AnalogOutputs { get; set; } = new List<int>();

    public List<int> DigitalInputs { get; set; } = new List<int>();

    public List<int> DigitalOutputs { get; set; } = new List<int>();

    /// <summary>
    /// Each value is appended, so a channel array keeps its order and any repeated numbers. The
    /// base handler still runs for every name.
    /// </summary>
    internal override void SetProperty(string propertyName, string value)
    {
        if (propertyName == "analogInputs")
        {
            AnalogInputs.Add(int.Parse(value));
        }
        else if (propertyName == "analogOutputs")
        {
            AnalogOutputs.Add(int.Parse(value));
        }

        if (propertyName == "digitalInputs")
        {
            DigitalInputs.Add(int.Parse(value));
        }
        else if (propertyName == "digitalOutputs")
        {
            DigitalOutputs.Add(int.Parse(value));
        }

        base.SetProperty(propertyName, value);
    }
}
