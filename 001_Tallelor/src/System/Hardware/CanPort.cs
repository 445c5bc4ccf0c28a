using Tallelor.Utility;

namespace Tallelor.System.Hardware;

/// <summary>
///     One CAN port of the unit, filled from the hardware configuration's "canPorts" list.
/// </summary>
public class CanPort : ICanDeserializeBase
{
    public uint Index { get; set; }

    public string Name { get; set; }

    public string Interface { get; set; }

    internal override void SetProperty(string propertyName, string value)
    {
        if (propertyName == "index")
        {
            Index = uint.Parse(value);
        }
        else if (propertyName == "name")
        {
            Name = value;
        }
        else if (propertyName == "interface")
        {
            Interface = value;
        }
    }
}
