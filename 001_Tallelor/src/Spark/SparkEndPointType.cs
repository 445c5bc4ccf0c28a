/*
 * Endpoint kinds numbered 0–6. Security at 0 is the default value.
 */
namespace Tallelor.Spark
{
    public enum SparkEndPointType
    {
        Security = 0,
        ConnectedDisplay = 1,
        Management = 2,
        Spark = 3,
        Provisioning = 4,
        Teams = 5,
        DataServices = 6,
    }
}
