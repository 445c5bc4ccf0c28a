/*
 * Installer kinds: CustomInstall at 0, then three firmware targets.
 */
namespace Tallelor.Spark
{
    public enum SparkInstallerType
    {
        CustomInstall = 0,
        DisplayFirmware = 1,
        GPSFirmware = 2,
        PDMFirmware = 3
    }
}
