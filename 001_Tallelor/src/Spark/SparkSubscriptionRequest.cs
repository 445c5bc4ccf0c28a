/*
 * Names the package, application and team for subscribing a display to Spark.
 */
namespace Tallelor.Spark
{
  public class SparkSubscriptionRequest
  {
    public string PackageName { get; set; }
    public string ApplicationId { get; set; }
    public string TeamId { get; set; }
  }
}
