/*
 * Security group kinds. None at 0 is the default value.
 */
namespace Tallelor.Spark
{
    public enum SecurityGroopType
    {
        None = 0,
        Device = 1,
        Account = 2,
        Administrator = 3,
        Provisioning = 4,
        DeviceId = 5,
    }
}
