using Tallelor.ServiceFramework;
using Tallelor.System;
using Tallelor.Utility;
using Tallelor.Services.System.Platform;

using System;
using System.Threading.Tasks;
using System.IO.Compression;
using System.IO;

namespace Tallelor.Services.System
{
    /// <summary>
    /// Allows an application to query the service system for configuration and other information.
    /// </summary>
    public class SystemServiceClient : TallelorClientBase<SystemMessageTypes.Ids>
    {
        /// <summary>
        /// The parameterless constructor reads the configuration registered under the SystemService
        /// name, so the service must be present in the loaded configuration before this client is
        /// created.
        /// </summary>
        public SystemServiceClient() : this(ConfigurationLoader.GetServiceConfig(nameof(SystemService))) { }

        /// <summary>
        /// Supplies an in-process SystemService built from the same configuration when no external
        /// endpoint is used.
        /// </summary>
        protected override ITallelorServiceEndpoint OnCreateDefaultService()
        {
            return new SystemService(ServiceConfig);
        }

        public SystemServiceClient(Tallelor.System.ServiceConfiguration config) : base(config, new SystemServiceMessages())
        { }

        /// <summary>
        /// Round-trips the string through the service unchanged, which makes it a cheap
        /// connectivity check.
        /// </summary>
        public string EchoValue(string dataValue)
        {
            EchoValue request = new EchoValue(){ DataValue = dataValue };
            EchoValue reply = SendNotificationWithResponse<EchoValue>(SystemMessageTypes.Ids.Echo, request);
            return reply.DataValue;
        }

        public ServiceInfo GetRunningServices()
        {
            return SendNotificationWithResponse<ServiceInfo>(SystemMessageTypes.Ids.GetServiceInfo);
        }

        /// <summary>
        /// Waits for the reply up to timeoutInMs; the default of int.MaxValue means the call can
        /// block indefinitely if the service never answers.
        /// </summary>
        public void RequestServiceShutdown(ShutdownTypes type = ShutdownTypes.ShutdownServices, int exitCode = 0, int timeoutInMs = int.MaxValue)
        {
            // The reply is typed as GetHardwareInformationReply although RequestShutdown is
            // registered with an EmptyNotification response, and the result is discarded.
            GetHardwareInformationReply reply = SendNotificationWithResponse<GetHardwareInformationReply>(
                                                        SystemMessageTypes.Ids.RequestShutdown,
                                                        new ShutdownInformation() { ShutdownType = type, ShutdownCode = exitCode },
                                                        timeoutInMs);
        }

        /// <summary>
        /// Passes null as the request body because GetHardwareInformation is registered with an
        /// EmptyNotification request.
        /// </summary>
        public GetHardwareInformationReply GetHardwareInformation( int timeoutInMs = int.MaxValue)
        {
            return SendNotificationWithResponse<GetHardwareInformationReply>(SystemMessageTypes.Ids.GetHardwareInformation, null, timeoutInMs);
        }

        /// <summary>
        /// Holds only the most recent transfer helper, so CancelLoadApplication affects the last
        /// upload started, not earlier ones still running.
        /// </summary>
        private FileTransferClientHelper client;
        /// <summary>
        /// Async helper function to load a file to install from a Stream.
        /// </summary>
        /// <param name="stream">Stream object containing file data.</param>
        /// <param name="autoLoad">True to have the file automatically installed based on the file extension, false to just save the file.</param>
        /// <param name="progress">Caller provided object to receive status updates about the current progress (or any error condition).</param>
        /// <returns>On successful completion returns a result code from the MessageReplyStatus enum.</returns>
        public Task<MessageReplyStatus> LoadApplicationAsync(Stream stream, bool autoLoad, IProgress<FileTransmitProgressInfo> progress)
        {
            // The helper is replaced before the task starts so a cancel issued right after this
            // call reaches the new transfer; the task keeps its own helper.
            var helper = client = new FileTransferClientHelper(this);
            return Task.Run(() =>
            {
                return helper.LoadFile(stream, autoLoad, progress);
            });
        }

        /// <summary>
        /// Function to cancel an in progress LoadApplication operation.
        /// </summary>
        public void CancelLoadApplication()
        {
            // Does nothing when no upload has been started yet.
            client?.CancelTransfer();
        }

        /// <summary>
        /// Loads a file and if valid begins the install process.
        /// </summary>
        /// <param name="pathToFile">Local path to a file to load.</param>
        public void LoadApplicationInternal(string pathToFile)
        {
            // A missing file skips the upload silently, but the shutdown request below is still
            // sent.
            if (File.Exists(pathToFile) == true)
            {
                using (FileStream fileStream = new FileStream(pathToFile, FileMode.Open, FileAccess.Read))
                {
                    // Input progress callback
                    Progress<FileTransmitProgressInfo> progress = new Progress<FileTransmitProgressInfo>( info  => {
                        Console.WriteLine($"InternalLoad: {info.PercentComplete}% - {info.Message}");
                        });

                    // autoLoad is true so the service installs the file based on its extension
                    // instead of only storing it.
                    var task = LoadApplicationAsync( fileStream, true, progress);

                    // wait for the task to complete
                    MessageReplyStatus status = task.GetAwaiter().GetResult();

                    // Any status other than Success aborts with an exception before the shutdown
                    // request is sent.
                    if( status != MessageReplyStatus.Success)
                    {
                        throw new ApplicationException("Loading " + pathToFile + " for automatic install failed.");
                    }
                }
             }
            //
            // This will return immediately as a shutdown in progress will no longer respond to the request.
            //
            RequestServiceShutdown(ShutdownTypes.ShutdownApplication);
        }

        public BrightnessInfo GetBrightness()
        {
            return SendNotificationWithResponse<BrightnessInfo>(SystemMessageTypes.Ids.GetBrightness);
        }

        public BrightnessInfo SetBrightness(BrightnessInfo brightnessInfo)
        {
            return SendNotificationWithResponse<BrightnessInfo>(SystemMessageTypes.Ids.SetBrightness, brightnessInfo);
        }

        public BuzzerConfig GetBuzzerConfig()
        {
            return SendNotificationWithResponse<BuzzerConfig>(SystemMessageTypes.Ids.GetBuzzerConfig);
        }

        public void SetBuzzerConfig(BuzzerConfig buzzerConfig)
        {
            SendNotificationWithResponse<EmptyNotification>(SystemMessageTypes.Ids.SetBuzzerConfig, buzzerConfig);
        }

        public UsbInfo GetUsbInfo()
        {
            return SendNotificationWithResponse<UsbInfo>(SystemMessageTypes.Ids.GetUsbInfo);
        }

        public void SetUsbInfo(UsbInfo usbInfo)
        {
            SendNotificationWithResponse<EmptyNotification>(SystemMessageTypes.Ids.SetUsbInfo, usbInfo);
        }

        /// <summary>
        /// Sends the SerialRS485 configuration values to the SystemService.
        /// </summary>
        /// <param name="serialRS485Config">The RS485 configuration to send.</param>
        public void SetRS485Config(Tallelor.Services.System.Platform.SerialRS485 serialRS485Config)
        {
            // Copies only the three fields the service uses; the padding array of the native
            // struct is not sent.
            RS485ConfigNotification request = new RS485ConfigNotification()
            {
                Flags = serialRS485Config.flags,
                DelayRtsAfterSend = serialRS485Config.delay_rts_after_send,
                DelayRtsBeforeSend = serialRS485Config.delay_rts_before_send
            };

            SendNotificationWithResponse<EmptyNotification>(SystemMessageTypes.Ids.SetRS485Config, request);
        }

        public VoltageValue GetVBat()
        {
            return SendNotificationWithResponse<VoltageValue>(SystemMessageTypes.Ids.GetVBat);
        }

        public IgnitionState GetIGNPin()
        {
            return SendNotificationWithResponse<IgnitionState>(SystemMessageTypes.Ids.GetIGNPin);
        }

        /// <summary>
        /// Empty file names are sent as empty strings, matching the message defaults.
        /// </summary>
        public UpdateTouchscreenReply UpdateTouchscreen(string configurationFilename = "", string firmwareFilename = "")
        {
            UpdateTouchscreen request = new UpdateTouchscreen()
            {
                ConfigurationFileName = configurationFilename, FirmwareFileName = firmwareFilename
            };

            return SendNotificationWithResponse<UpdateTouchscreenReply>(SystemMessageTypes.Ids.UpdateTouchscreen, request);
        }

        /// <summary>
        /// Sends a notification to the SystemService to replace the boot-up logo with a user provided image.
        /// </summary>
        /// <param name="bootLogoInfo">Information about the image to use.</param>
        public void SetBootLogo(BootLogoInfo bootLogoInfo)
        {
            SendNotificationWithResponse<EmptyNotification>(SystemMessageTypes.Ids.SetBootLogo, bootLogoInfo);
        }
    }
}
