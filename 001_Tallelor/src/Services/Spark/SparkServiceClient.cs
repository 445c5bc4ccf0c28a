/*
 * Calling-side proxy for SparkService: each public method sends one Spark message id with its body
 * and blocks until the typed reply registered in SparkServiceMessages arrives. It loads its
 * configuration under the service's Name. When the framework needs a default endpoint,
 * OnCreateDefaultService creates a SparkService with that same configuration.
 */
using Tallelor.ServiceFramework;
using Tallelor.System;

namespace Tallelor.Services.Spark
{
    public class SparkServiceClient : TallelorClientBase<SparkMessageTypes.Ids>
    {
        public SparkServiceClient()
        : this(ConfigurationLoader.GetServiceConfig(SparkService.Name))
        {
        }

        public SparkServiceClient(ServiceConfiguration config)
        : base(config, new SparkServiceMessages())
        {
        }

        protected override ITallelorServiceEndpoint OnCreateDefaultService()
        {
            return new SparkService(ServiceConfig);
        }

        /// <summary>
        /// With the default timeout of int.MaxValue milliseconds, the call effectively waits
        /// indefinitely for the reply.
        /// </summary>
        public SparkSubscriptionInfo GetSparkSubscription(int timeoutInMs = int.MaxValue)
        {
            return SendNotificationWithResponse<SparkSubscriptionInfo>(SparkMessageTypes.Ids.GetSparkSubscription, new EmptyNotification(), timeoutInMs);
        }

        public void SetSparkSubscription(SparkSubscription subscription, int timeoutInMs = int.MaxValue)
        {
            // The EmptyNotification reply carries no data; the call returns once the service has
            // written the file and acknowledged.
            SendNotificationWithResponse<EmptyNotification>(SparkMessageTypes.Ids.SetSparkSubscription, subscription, timeoutInMs);
        }

        public SparkReleaseInfo GetAvailableReleases()
        {
            return SendNotificationWithResponse<SparkReleaseInfo>(SparkMessageTypes.Ids.GetAvailableReleases, null);
        }

        /// <summary>
        /// Returns only the final completion reply. The progress notifications the service sends
        /// meanwhile are not part of this return value, and how long the whole download may take is
        /// set by request.TimeoutInSeconds on the service side.
        /// </summary>
        public SparkReleaseDownloadCompleted DownloadApplication(SparkReleaseDownloadRequest request)
        {
            return SendNotificationWithResponse<SparkReleaseDownloadCompleted>(SparkMessageTypes.Ids.GetRelease, request);
        }

    }
}
