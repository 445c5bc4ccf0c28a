/*
 * Holds the display width, height and DPI, defaulting to 800 by 480 at 96 DPI; each value is
 * overwritten by its matching camelCase key.
 */
using Tallelor.Utility;

namespace Tallelor.System.Hardware;

public class ScreenInfo : ICanDeserializeBase
{
    /// <summary>
    ///     Default screen width is 800.
    /// </summary>
    public int ScreenWidth { get; set; } = 800;

    /// <summary>
    ///     Default screen height is 480.
    /// </summary>
    public int ScreenHeight { get; set; } = 480;

    /// <summary>
    ///     Default Screen DPI is 96.
    /// </summary>
    public int ScreenDpi { get; set; } = 96;

    /// <summary>
    /// Unrecognized keys are ignored. A non-numeric value makes int.Parse throw, and properties set
    /// by earlier calls stay as they were.
    /// </summary>
    internal override void SetProperty(string propertyName, string value)
    {
        if (propertyName == "screenWidth")
        {
            ScreenWidth = int.Parse(value);
        }
        else if (propertyName == "screenHeight")
        {
            ScreenHeight = int.Parse(value);
        }
        else if (propertyName == "screenDpi")
        {
            ScreenDpi = int.Parse(value);
        }
    }

    private ICanDeserializeBase CreateObjectProperty(string propertyName)
    {
        return null;
    }
}
