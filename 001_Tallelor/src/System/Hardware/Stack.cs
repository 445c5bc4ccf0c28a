/*
 * Two stack choices. Windows is 0 and is the default value.
 */
namespace Tallelor.System.Hardware
{
    public enum Stack
    {
        Windows,
        Bluez
    }
}
