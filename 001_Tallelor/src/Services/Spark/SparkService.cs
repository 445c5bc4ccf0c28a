/*
 * Answers Spark requests on the device: it stores and reports the cloud subscription, lists
 * releases for the subscribed release name, and downloads a release package while streaming
 * progress. OnHandleReceive converts the header's transport id to an Ids value and hands the body
 * to one handler. The subscription lives as a JSON file at a cloud path that
 * HandleSetSparkSubscription writes and GetSparkSubscription reads; both the listing and the
 * download use that record to log in with a signed device fingerprint before calling the shared
 * SparkDisplayClient. The listing and download handlers catch their failures and reply with Error,
 * while the subscription handlers have no catch.
 */
using Tallelor.ServiceFramework;
using Tallelor.Spark;
using Tallelor.Spark.Client;
using Tallelor.Spark.DataTransferObjects;
using Tallelor.Spark.Security;
using Tallelor.System;
using Tallelor.Utility;
using ProtoBuf;
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Timers;

namespace Tallelor.Services.Spark
{
    /// <summary>
    /// Registers the service under Name; SparkServiceClient loads its configuration with the same
    /// constant, so the two must stay equal.
    /// </summary>
    [TallelorService(Name)]
    public class SparkService : TallelorServiceBase<SparkMessageTypes.Ids>
    {
        public const string Name = "SparkService";

        /// <summary>
        /// Loads this service's configuration by Name and forwards it to the main constructor.
        /// </summary>
        public SparkService()
        : this(ConfigurationLoader.GetServiceConfig(Name))
        {
        }

        public SparkService(ServiceConfiguration config)
        : base(config, new SparkServiceMessages())
        {
        }



        /// <summary>
        /// Static, so it is read once when the type initializes, with argument true. Every
        /// subscription reply reports it as DeviceKey, whereas the handlers fetch the key again
        /// with false for signing.
        /// </summary>
        private static string deviceSigningKey = SystemInfo.HardwareInfo.GetDeviceSigningKey(true);


        protected override void OnHandleReceive(TallelorMessageHeader messageHeader, object message)
        {
            // Ids without a case, such as None, GetReleaseNotification or an unknown number, fall
            // through the switch and get no reply.
            var targetTransport = messageHeader.TransportId.IntToEnum<SparkMessageTypes.Ids>();

            switch (targetTransport)
            {
                case SparkMessageTypes.Ids.SetSparkSubscription:
                    // The as cast yields null when the body is some other type rather than
                    // throwing.
                    HandleSetSparkSubscription(messageHeader, message as SparkSubscription);
                    break;

                case SparkMessageTypes.Ids.GetSparkSubscription:
                    HandleGetSparkSubscription(messageHeader);
                    break;

                case SparkMessageTypes.Ids.GetAvailableReleases:
                    HandleGetSparkReleases(messageHeader);
                    break;

                case SparkMessageTypes.Ids.GetRelease:
                    // HandleGetRelease is async void, so this call returns at its first await and
                    // the download continues in the background. CancellationToken.None means only
                    // the request's timeout can stop it.
                    HandleGetRelease(messageHeader, message as SparkReleaseDownloadRequest, CancellationToken.None); 
                    break;
            }
        }


        /// <summary>
        /// Logs in with the stored subscription, resolves the release manifest and a download
        /// token, picks the package file and downloads it to PathToFile. Progress goes out as
        /// GetReleaseNotification messages, and a single SparkReleaseDownloadCompleted reply goes
        /// out on the request header. Any failure, including the download timing out, ends in the
        /// outer catch and an Error reply.
        /// </summary>
        private async void HandleGetRelease(TallelorMessageHeader messageHeader, SparkReleaseDownloadRequest downloadRequest, CancellationToken token)
        {
            try
            {
                var info = GetSparkSubscription();
                var privateKey = SystemInfo.HardwareInfo.GetDeviceSigningKey(false);

                Console.WriteLine("Getting Auth Token");
                // Guid.Parse throws if the stored device id is not a GUID; the outer catch then
                // reports it as an Error. Beyond this null check, the returned authorization is
                // not used again here.
                Tallelor.Spark.DataTransferObjects.AuthorizationDTO auth = GetDeviceAuthorizationToken(info.SubscriptionUrl, Guid.Parse(info.DeviceId), privateKey);
                if (auth == null) throw new ApplicationException("No authorization found");

                Console.WriteLine("Received Auth -> Getting Containers");

                ReleaseDTO downloadToken;
                // Any failure while getting the manifest or token is logged and replaced by a
                // fixed not-found message, so the caller never sees the underlying error text.
                try
                {
                    var releaseManifest = SparkDisplayClient.SharedSparkClient.GetReleaseManifest(downloadRequest.ReleaseId);
                    // Asks for a download token valid until four hours after the current local
                    // time.
                    downloadToken = SparkDisplayClient.SharedSparkClient.GetDownloadToken2(releaseManifest, DateTime.Now.AddHours(4));
                    Console.WriteLine($"Received {downloadToken.ReleaseName} DownloadToken");
                }
                catch (Exception ex)
                {
                    TallelorLogging.LogMessage(TallelorVerbosity.High, ex.Message);
                    throw new ApplicationException($"Release ID {downloadRequest.ReleaseId} is not found or current");
                }

                //Filter to the package that equals the platform we are running on.
                string urlToDownload = downloadToken.Contents.FirstOrDefault(x => x.Path.EndsWith(Installer.PlatformExtensions.GetFileExtension(Installer.PackageType.opvEncrypted, true)) || x.Path.EndsWith("pvx1"))?.DownloadToken;
                var pathToFile = downloadRequest.PathToFile;

                // The link comes from the first content entry whose path ends with the platform's
                // encrypted package extension or with "pvx1". It is null when no entry matches,
                // which aborts the download before any file is written.
                if (urlToDownload == null )  throw new ApplicationException("Package does not contain OpenPV install");

                // Built once from the request header with the notification id, and reused for
                // every progress message. The final reply instead uses the original header, so it
                // answers the caller's request.
                var percentCompleteReply = CreateReplyMessageHeader(messageHeader, SparkMessageTypes.Ids.GetReleaseNotification);
                using (var client = new DownloadUtility(urlToDownload, pathToFile))
                {
                    // Runs on each progress report from DownloadUtility and sends one Continue
                    // notification.
                    client.ProgressChanged += (totalFileSize, totalBytesDownloaded, progressPercentage) =>
                    {
                        Console.WriteLine($"{progressPercentage}% ({totalBytesDownloaded}/{totalFileSize})");
                        var reply = new SparkReleaseDownloadNotification
                        {
                             PercentCompleted = (int)progressPercentage,
                             Status = MessageReplyStatus.Continue
                        };

                        SendMessageInternal(percentCompleteReply, reply);
                    };

                    // The timeout comes from the request, so a request that left it unchanged has
                    // a 15-second limit.
                    await client.StartDownload(token, TimeSpan.FromSeconds(downloadRequest.TimeoutInSeconds));
                    Console.WriteLine("Download Complete");

                    var downloadCompleted = new SparkReleaseDownloadCompleted
                    {
                        ReleaseId = downloadRequest.ReleaseId,
                        Status = MessageReplyStatus.Success
                    };

                    // Sent inside the using block, before the download client is disposed.
                    SendMessageInternal(messageHeader, downloadCompleted);
                }


            }
            catch (Exception ex)
            {
                // Any exception from the steps above lands here. The message is both logged and
                // returned to the caller as ResultText.
                TallelorLogging.LogMessage(TallelorVerbosity.High, ex.Message);

                var reply = new SparkReleaseDownloadCompleted
                {
                    ReleaseId = downloadRequest.ReleaseId,
                    Status = MessageReplyStatus.Error,
                    ResultText = ex.Message,
                };

                SendMessageInternal(messageHeader, reply);
            }
        }




        /// <summary>
        /// Logs in with the stored subscription, fetches every container from Spark and replies
        /// with those whose ReleaseName equals the subscribed one. Any failure becomes an Error
        /// reply.
        /// </summary>
        private void HandleGetSparkReleases(TallelorMessageHeader messageHeader)
        {
            try
            {
                var info = GetSparkSubscription();
                var privateKey = SystemInfo.HardwareInfo.GetDeviceSigningKey(false);

                Console.WriteLine("Getting Auth Token");
                Tallelor.Spark.DataTransferObjects.AuthorizationDTO auth = GetDeviceAuthorizationToken(info.SubscriptionUrl, Guid.Parse(info.DeviceId), privateKey);

                Console.WriteLine("Received Auth -> Getting Containers");
                var result = SparkDisplayClient.SharedSparkClient.GetContainers();
                Console.WriteLine($"Received {result.Count} Containers");

                SparkReleaseInfo releaseInfo = new();
                foreach (var container in result)
                {
                    // The == comparison is ordinal and case-sensitive. Without a subscription
                    // file, info.ReleaseName is "", so only containers whose release name is also
                    // "" would match.
                    if (container.ReleaseName == info.ReleaseName)
                        releaseInfo.Releases.Add(new SparkRelease {
                            ReleaseId = container.ReleaseID.ToString(),
                            ChannelName = container.ChannelName,
                            ContainerVersion = container.ContainerVersion,
                            Track = (SparkTrack)container.TrackType,
                            ReleaseName = container.ReleaseName,
                            ContainerName = container.ContainerName
                        });
                }

                releaseInfo.Result = MessageReplyStatus.Success;

                SendMessageInternal(messageHeader, releaseInfo);
            }
            catch (Exception ex)
            {
                TallelorLogging.LogMessage(TallelorVerbosity.High, ex.Message);

                // The client gets only this fixed text; the real exception message is logged.
                var reply = new SparkReleaseInfo
                {
                    Result = MessageReplyStatus.Error,
                    ResultText = "Could not retrieve results from Spark",
                };

                SendMessageInternal(messageHeader, reply);
            }
        }

        /// <summary>
        /// Replies with the current subscription. It has no try block, so a failure reading or
        /// parsing the file is not turned into a reply here.
        /// </summary>
        private void HandleGetSparkSubscription(TallelorMessageHeader messageHeader)
        {
            SparkSubscriptionInfo result = GetSparkSubscription();
            SendMessageInternal(messageHeader, result);
        }

        /// <summary>
        /// Builds the subscription reply from the factory identity plus, when the file exists, the
        /// release, channel and URL stored in it.
        /// </summary>
        private static SparkSubscriptionInfo GetSparkSubscription()
        {
            SparkSubscriptionInfo result;
            var fileName = SystemInfo.HardwareInfo.TargetPathInfo.GetCloudPath(Tallelor.System.Hardware.CloudPaths.SparkSubscriptionFile);
            if (File.Exists(fileName))
            {
                string text = File.ReadAllText(fileName);
                // Only the release, channel and URL are taken from the file; the device id always
                // comes from factory info.
                var record = JsonUtility.Deserialize<SparkSubscription>(text);
                result = new SparkSubscriptionInfo
                {
                    DeviceId = SystemInfo.HardwareInfo.FactoryInfo.DeviceId.ToString(),
                    ChannelName = record.ChannelName,
                    ReleaseName = record.ReleaseName,
                    SubscriptionUrl = record.SubscriptionUrl,
                    DeviceKey = deviceSigningKey,
                    SerialNumber = SystemInfo.HardwareInfo.FactoryInfo.SerialNumber,
                    PartNumber = SystemInfo.HardwareInfo.FactoryInfo.PartNumber
                };
            }
            else
            {
                // Without a stored subscription, the release, channel and URL stay "", and callers
                // then pass an empty URL to the login.
                result = new SparkSubscriptionInfo
                {
                    DeviceId = SystemInfo.HardwareInfo.FactoryInfo.DeviceId.ToString(),
                    DeviceKey = deviceSigningKey,
                    SerialNumber = SystemInfo.HardwareInfo.FactoryInfo.SerialNumber,
                    PartNumber = SystemInfo.HardwareInfo.FactoryInfo.PartNumber
                };
            }

            return result;
        }

        /// <summary>
        /// Overwrites any existing subscription with the given one and acknowledges with an empty
        /// reply.
        /// </summary>
        private void HandleSetSparkSubscription(TallelorMessageHeader messageHeader, SparkSubscription sparkSubscription)
        {
            var fileName = SystemInfo.HardwareInfo.TargetPathInfo.GetCloudPath(Tallelor.System.Hardware.CloudPaths.SparkSubscriptionFile);
            var directory = Path.GetDirectoryName(fileName);

            // The directory is created first because File.WriteAllText throws when the target
            // directory does not exist.
            if (!Directory.Exists(directory))
                Directory.CreateDirectory(directory);

            File.WriteAllText(fileName, JsonUtility.Serialize(sparkSubscription));

            // The header-only reply is the acknowledgement that
            // SparkServiceClient.SetSparkSubscription waits for.
            SendMessageInternal(messageHeader);
        }


        /// <summary>
        /// Derives a fingerprint from the device id, signs it with the private key, and logs in as
        /// a connected display identified by device id. The signature is passed as a SecureString,
        /// and the last two arguments are null.
        /// </summary>
        private Tallelor.Spark.DataTransferObjects.AuthorizationDTO GetDeviceAuthorizationToken(string url, Guid deviceId, string privateKey)
        {
            string fingerPrint = SecurityUtilities.GenerateFingerPrint(deviceId);
            string deviceSignature = SecurityUtilities.GetDeviceSignature(fingerPrint, privateKey);

            return SparkDisplayClient.SharedSparkClient.LoginToSpark(url, SparkEndPointType.ConnectedDisplay, SecurityGroopType.DeviceId, fingerPrint, SecureLocalStrings.ToSecureString(deviceSignature), null, null);
        }

    }
}
