/*
 * Tells the service framework which body type belongs to each Spark message id, so bodies can be
 * deserialized on arrival. Both SparkService and SparkServiceClient construct it, so each
 * registration here must match what the service handles and the client expects.
 */
using Tallelor.ServiceFramework;
using ProtoBuf;

namespace Tallelor.Services.Spark
{
    internal class SparkServiceMessages : TallelorMessagesBase
    {
        public SparkServiceMessages()
        {
            RegisterServiceRequest(SparkMessageTypes.Ids.SetSparkSubscription, typeof(SparkSubscription), typeof(EmptyNotification));

            RegisterServiceRequest(SparkMessageTypes.Ids.GetSparkSubscription, typeof(EmptyNotification), typeof(SparkSubscriptionInfo));

            RegisterServiceRequest(SparkMessageTypes.Ids.GetAvailableReleases, typeof(EmptyNotification), typeof(SparkReleaseInfo));
            RegisterServiceRequest(SparkMessageTypes.Ids.GetRelease, typeof(SparkReleaseDownloadRequest), typeof(SparkReleaseDownloadCompleted));
            // Registered as a notification, not a request: the service pushes it during a download
            // and expects no answer.
            RegisterServiceNotification(SparkMessageTypes.Ids.GetReleaseNotification, typeof(SparkReleaseDownloadNotification));
        }
    }
}
