namespace Tallelor.System.Hardware
{
    /// <summary>
    /// Represented an enum of all paths that are supported by the cloud root.  
    /// The values from this enum will be fed into this RootPath to retrieve them from the Platform.PathProvider().File(CloudPaths)
    /// For cloud specific paths for information and controlling the device in the field.
    /// </summary>
    public enum CloudPaths
    {
        SparkSubscriptionFile, //spark_configuration.json
    }
}
