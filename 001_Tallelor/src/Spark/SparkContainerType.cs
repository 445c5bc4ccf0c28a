/*
 * Container kinds. Software at 0 is the default value.
 */
namespace Tallelor.Spark
{
    public enum SparkContainerType
    {
        Software = 0,
        Dependency = 1,
        CustomerSoftware = 2,
        Application = 3,
    }
}
