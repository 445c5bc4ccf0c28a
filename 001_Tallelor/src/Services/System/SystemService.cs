/*
 * Runs the system service: it dispatches each incoming framework message by transport id to a
 * handler, and the handler usually replies through SendMessageInternal using the request's header.
 * Hardware work goes through a platform-specific IServiceImplementation, chosen in the constructor
 * from the current platform. The constructor picks that implementation first, because loading
 * settings may read brightness from it; it then applies the stored brightness and collects the
 * version strings that hardware information replies later copy. Brightness is persisted as JSON in
 * a settings file under the service data root. When a notification address is configured, a
 * background task polls the ignition pin every second and sends on or off notifications when the
 * state changes.
 */
using Tallelor.ServiceFramework;
using Tallelor.System;
using Tallelor.System.Hardware;
using Tallelor.Services.System.Platform;
using Tallelor.Utility;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Tallelor.Services.System
{
    /// <summary>
    /// Service that handles system level requests such as hardware information, brightness, shutdown and application loading.
    /// </summary>
    [TallelorService("SystemService")]
    public class SystemService : TallelorServiceBase<SystemMessageTypes.Ids>
    {
        public const string Name = "SystemService";
        /// <summary>
        /// Version strings, keyed like the GetHardwareInformationReply constants. GetVersions
        /// replaces the whole dictionary with the platform's map, then adds application, SDK and
        /// installer entries.
        /// </summary>
        Dictionary<string, string> platformVersions = new();

        /// <summary>
        /// Executable file name with every ".exe" removed; for example, "Viewer.exe" gives
        /// "Viewer".
        /// </summary>
        private static string appName = Path.GetFileName(Environment.ProcessPath).Replace(".exe","");
        /// <summary>
        /// True when the installer UI executable path ends with this process's name, meaning the
        /// running process is that installer UI.
        /// </summary>
        private static bool isInstaller = SystemInfo.HardwareInfo.TargetPathInfo.GetInstallerPath(InstallerPaths.InstallerUIExecutablePath).EndsWith(appName);
        /// <summary>
        /// Computed once, when the class is first used, and sent unchanged in every hardware
        /// information reply.
        /// </summary>
        private static string deviceSigningKey = SystemInfo.HardwareInfo.GetDeviceSigningKey(true);

        IServiceImplementation coreInterop;
        SystemSettings settings;

        /// <summary>
        /// Created only when a notification address is configured. Otherwise it stays null, which
        /// is why the finalizer uses ?.
        /// </summary>
        CancellationTokenSource cancelNotifications;

        /// <summary>
        /// Chooses the implementation from SystemInfo.CurrentPlatform. Any other platform throws
        /// PlatformNotSupportedException, so the service cannot be constructed there.
        /// </summary>
        internal static IServiceImplementation GetInterop()
        {
            switch (SystemInfo.CurrentPlatform)
            {
                case PlatformFamily.Windows64:
                    return new WindowsServiceImplementation();
                case PlatformFamily.Ubuntu64:
                    return new UbuntuServiceImplementation();
                case PlatformFamily.OpenViewLinux:
                    return new STServiceImplementation();
                default:
                    throw new PlatformNotSupportedException();
            }
        }

        /// <summary>
        /// Parameterless construction reads the configuration stored under "SystemService".
        /// </summary>
        public SystemService() : this(ConfigurationLoader.GetServiceConfig("SystemService"))
        {
        }

        public SystemService(ServiceConfiguration config) : base(config,new SystemServiceMessages())
        {
            using (TallelorStopwatch stopwatch = new TallelorStopwatch("Create SystemService"))
            {
                stopwatch.ResetTiming("Interop Found");
                // Must run before LoadSystemSettings, which calls coreInterop.GetBrightness when
                // no usable settings exist.
                coreInterop = GetInterop();
                settings = LoadSystemSettings();
                // Pushes the loaded, or freshly read, brightness percentage to the hardware.
                InitSystemSettings(settings);
                stopwatch.ResetTiming("Settings Loaded");
                GetVersions();
                stopwatch.ResetTiming("Hardware Info Loaded");


                // This thread is for getting notifications for the ignition status
                if (!string.IsNullOrEmpty(config.NotificationConnectionAddress))
                {
                    cancelNotifications = new CancellationTokenSource();
                    // The polling loop runs on a task until cancelNotifications is cancelled. The
                    // delay's Wait then throws, and the catch logs that as the loop's end.
                    Task.Factory.StartNew(() =>
                    {
                        try
                        {
                            // Last state that was notified. Starting at Unknown means the first On
                            // or Off reading after the socket connects produces a notification.
                            IgnitionStates state = IgnitionStates.Unknown;
                            TallelorLogging.LogMessage(TallelorVerbosity.Low, "Ignition Monitor Started");
                            while (!cancelNotifications.IsCancellationRequested)
                            {
                                IgnitionState ignState = coreInterop.GetIGNPin();
                                // Changes are noticed only once the socket is connected, so the first one is not dropped.
                                if (Socket.IsConnected && IgnitionNotification(state, ignState.State) is SystemMessageTypes.Ids notification)
                                {
                                    TallelorLogging.LogMessage(TallelorVerbosity.Low, $"Ignition Monitor: IgnitionState is {ignState.State}");
                                    // Updated only when a notification is sent, so a change seen
                                    // while the socket is disconnected is still reported once it
                                    // connects.
                                    state = ignState.State;
                                    // The notification id travels in TransportId, with an
                                    // EmptyNotification as the body.
                                    TallelorMessageHeader ignHeader = new TallelorMessageHeader
                                    {
                                        TransportId = notification.EnumToInt()
                                    };
                                    SendMessageInternal(ignHeader, new EmptyNotification(), true);
                                }
                                // Sets the polling interval to one second; cancelling the token
                                // ends the wait early.
                                Task.Delay(1000, cancelNotifications.Token).Wait();
                            }
                        }
                        catch (Exception nex)
                        {
                            TallelorLogging.LogMessage(TallelorVerbosity.High, "Ignition notifications terminated with exception: " + nex.Message);
                            TallelorLogging.LogMessage(TallelorVerbosity.High, nex.StackTrace);
                        }
                    });
                    stopwatch.StopTiming("Ignition Thread Started");
                }
            }
        }

        /// <summary>
        /// The notification for a change of the ignition state, or null when there is none to send.
        /// </summary>
        internal static SystemMessageTypes.Ids? IgnitionNotification(IgnitionStates previous, IgnitionStates current)
        {
            // Examples: Unknown to On gives IgnitionOnNotification, and On to On gives null. On to
            // Unknown also gives null, so the loop keeps On as its state and a later Off still
            // notifies.
            if (previous == current)
                return null;
            return current switch
            {
                IgnitionStates.On => SystemMessageTypes.Ids.IgnitionOnNotification,
                IgnitionStates.Off => SystemMessageTypes.Ids.IgnitionOffNotification,
                _ => null
            };
        }

        /// <summary>
        /// Order matters: the file and SDK assignments overwrite any same-named keys returned by
        /// the platform.
        /// </summary>
        void GetVersions()
        {
            platformVersions = coreInterop.GetPlatformVersions();

            // Get application and SDK info
            string applicationVersionFileName = SystemInfo.HardwareInfo.TargetPathInfo.GetInstallerPath(InstallerPaths.ApplicationVersion);
            if (File.Exists(applicationVersionFileName))
                platformVersions["ApplicationVersion"] = File.ReadAllText(applicationVersionFileName);
            // SDKVersion is always set, while the two file-based entries appear only when their
            // files exist.
            platformVersions["SDKVersion"] = VersionUtility.GetAppVersionString();
            string installerVersionFileName = SystemInfo.HardwareInfo.TargetPathInfo.GetInstallerPath(InstallerPaths.InstallerVersion);
            if (File.Exists(installerVersionFileName))
                platformVersions["InstallerVersion"] = File.ReadAllText(installerVersionFileName);
        }

        ~SystemService()
        {
            // Stops the ignition polling loop when the object is finalized; it does nothing when
            // no loop was started.
            cancelNotifications?.Cancel();
        }

        protected override void OnHandleReceive(TallelorMessageHeader messageHeader, object message)
        {

            // Ids with no case fall through and get no reply, just like the listed reply and
            // notification ids.
            switch (messageHeader.TransportId.IntToEnum<SystemMessageTypes.Ids>())
            {
                case SystemMessageTypes.Ids.Echo: HandleEchoValue(messageHeader, message); break;
                case SystemMessageTypes.Ids.GetServiceInfo: HandleGetServiceInfo(messageHeader); break;
                case SystemMessageTypes.Ids.RequestShutdown: HandleShutdown(messageHeader, message as ShutdownInformation); break;
                case SystemMessageTypes.Ids.GetHardwareInformation: HandleGetHardwareInformation(messageHeader); break;
                case SystemMessageTypes.Ids.LoadApplication:
                case SystemMessageTypes.Ids.LoadApplicationData:
                case SystemMessageTypes.Ids.LoadApplicationCancelled:
                    HandleLoadApplicationMessage(messageHeader, message);
                    break;
                case SystemMessageTypes.Ids.GetBrightness: HandleGetBrightness(messageHeader); break;
                case SystemMessageTypes.Ids.SetBrightness: HandleSetBrightness(messageHeader, message as BrightnessInfo); break;
                case SystemMessageTypes.Ids.GetBuzzerConfig: HandleGetBuzzerConfig(messageHeader); break;
                case SystemMessageTypes.Ids.SetBuzzerConfig: HandleSetBuzzerConfig(messageHeader, message as BuzzerConfig); break;
                case SystemMessageTypes.Ids.GetUsbInfo: HandleGetUsbInfo(messageHeader); break;
                case SystemMessageTypes.Ids.SetUsbInfo: HandleSetUsbInfo(messageHeader, message as UsbInfo); break;
                case SystemMessageTypes.Ids.SetRS485Config: HandleSetRS485Config(messageHeader,(RS485ConfigNotification)message); break;
                case SystemMessageTypes.Ids.GetVBat: HandleGetVBat(messageHeader); break;
                case SystemMessageTypes.Ids.GetIGNPin: HandleGetIGNPin(messageHeader); break;

                case SystemMessageTypes.Ids.UpdateTouchscreen:
                    Console.WriteLine("SystemService: OnHandleReceive: UpdateTouchscreen");
                    HandleUpdateTouchscreen(messageHeader, message as UpdateTouchscreen);
                    break;

                case SystemMessageTypes.Ids.SetBootLogo: HandleSetBootLogo(messageHeader, message as BootLogoInfo); break;

                // Notifications we don't handle
                case SystemMessageTypes.Ids.Version: break;
                case SystemMessageTypes.Ids.EchoReply: break;
                case SystemMessageTypes.Ids.GetServiceInfoReply: break;
                case SystemMessageTypes.Ids.GetHardwareInformationReply: break;
                case SystemMessageTypes.Ids.NotifyShutdown: break;
                case SystemMessageTypes.Ids.LoadApplicationReply: break;
                case SystemMessageTypes.Ids.LoadApplicationDataReply: break;
                case SystemMessageTypes.Ids.StartPseudoTerminal: break;
                case SystemMessageTypes.Ids.ConfigurePseudoTerminal: break;
                case SystemMessageTypes.Ids.StopPseudoTerminal: break;
                case SystemMessageTypes.Ids.IgnitionOffNotification: break;
                case SystemMessageTypes.Ids.IgnitionOnNotification: break;
                // We don't currently support a test notification, so we ignore it.
                case SystemMessageTypes.Ids.Test: break;
            }
        }

        /// <summary>
        /// The shutdown notification is sent first, before any of the three actions. Other
        /// ShutdownTypes values only send the notification.
        /// </summary>
        void HandleShutdown(TallelorMessageHeader messageHeader, ShutdownInformation message)
        {
            SendShutdownNotification(messageHeader);
            if (message.ShutdownType == ShutdownTypes.ShutdownServices)
            {
                // RequestShutdown runs on a separate task, so this handler returns without waiting
                // for it.
                Task.Run(() =>
                {
                    CurrentRuntime.RequestShutdown();
                });
            }
            else if (message.ShutdownType == ShutdownTypes.ShutdownApplication)
            {
                coreInterop.ShutdownApplication(message.ShutdownCode);
            }
            else if (message.ShutdownType == ShutdownTypes.Reboot)
            {
                coreInterop.Reboot();
            }
        }

        /// <summary>
        /// Upload protocol: LoadApplication opens a transfer, LoadApplicationData delivers data for
        /// an UploadId, and LoadApplicationCancelled ends a transfer.
        /// </summary>
        void HandleLoadApplicationMessage(TallelorMessageHeader messageHeader, object message)
        {
            if (message is LoadApplication loadApplication)
            {
                // Set up for transmitter receive
                //          - Create the File Transfer helper and provide the request with the UUID 
                FileTransferServiceHelper ftsh = FileTransferServiceHelper.CreateFileTransferHelper(loadApplication);
                // A null helper is reported as an upload of this file already in progress.
                if (ftsh != null)
                {
                    LoadApplicationReply replyMessage = ftsh.GetLoadReply<LoadApplicationReply>();
                    SendMessageInternal(messageHeader, replyMessage);
                    Debug.WriteLine("File Upload Started " + loadApplication.FileName);
                }
                else
                {
                    LoadApplicationReply replyMessage = new LoadApplicationReply{ReplyStatus=MessageReplyStatus.Error,ReplyReason="Upload for file "+loadApplication.FileName+" is already in progress."};
                    SendMessageInternal(messageHeader, replyMessage);
                    Debug.WriteLine("File Upload Rejected " + loadApplication.FileName);
                }
            }
            else if (message is LoadApplicationData loadApplicationData)
            {
                //          - Get the File Transfer helper and pass the request to it.
                //              This will create the destination file, save the data, and handle the file into full completion
                //          - Send a LoadApplicationDataReply with the appropriate information.
                if (FileTransferServiceHelper.TryGetFileTransferHelper(loadApplicationData.UploadId, out var ftsh))
                {
                    LoadApplicationDataReply replyMessage = ftsh.HandleData<LoadApplicationDataReply>(loadApplicationData);
                    // A null reply means nothing is sent for this piece of data.
                    if (replyMessage != null)
                    {
                        SendMessageInternal(messageHeader, replyMessage);
                        // If we successfully recieve an entire file, raise an event so it can be processed
                        if (replyMessage.ReplyStatus == MessageReplyStatus.Success)
                        {
                            LoadApplication originalMessage = ftsh.TransmitInfo as LoadApplication;

                            // The received file's path is the installer watch folder joined with
                            // the file name from the original LoadApplication request.
                            string fileName = Path.Combine(SystemInfo.HardwareInfo.TargetPathInfo.GetInstallerPath(InstallerPaths.WatchFolder), originalMessage.FileName);
                            AutoLoadReceived?.Invoke(this, new LoadApplicationCompleteEventArgs() { FileName = fileName, Autoload=originalMessage.Autoload });
                        }
                    }
                }
                else
                {
                    // An unknown UploadId gets an error reply that echoes the id back.
                    SendMessageInternal(messageHeader, new LoadApplicationDataReply{UploadId=loadApplicationData.UploadId,ReplyStatus= MessageReplyStatus.Error,ReplyReason="No Transfer Found in Progress for Id" });
                }
            }
            else if (message is LoadApplicationCancelled loadApplicationCancelled)
            {
                //          - Get the File Transfer helper and pass the request to it.
                //              This will stop the file transfer and throw away the saved data, if any.
                if (FileTransferServiceHelper.TryGetFileTransferHelper(loadApplicationCancelled.UploadId, out var ftsh))
                {
                    LoadApplicationDataReply replyMessage = ftsh.HandleClientCancellation<LoadApplicationDataReply>(loadApplicationCancelled);
                    SendMessageInternal(messageHeader, replyMessage);
                }

            }
        }

        /// <summary>
        /// Combines the static name, key and installer flag, the versions gathered at construction,
        /// and a CPU temperature read freshly on each request.
        /// </summary>
        void HandleGetHardwareInformation(TallelorMessageHeader messageHeader)
        {
            GetHardwareInformationReply replyMessage = new GetHardwareInformationReply
            {
                SerialNumber = SystemInfo.HardwareInfo.FactoryInfo.SerialNumber,
                PartNumber = SystemInfo.HardwareInfo.FactoryInfo.PartNumber,
                DeviceId = SystemInfo.HardwareInfo.FactoryInfo.DeviceId.ToString(),
                PlatformFamily = SystemInfo.HardwareInfo.FactoryInfo.PlatformFamily,
                PlatformQualifier = SystemInfo.HardwareInfo.FactoryInfo.PlatformQualifier,
                ApplicationName = appName,
                DeviceKey = deviceSigningKey,
                IsInstaller = isInstaller,
                CpuTempInC = coreInterop.GetCPUTemp(),
            };
            // Copies entries one by one because VersionInfoes is getter-only.
            foreach (var kvp in platformVersions)
                replyMessage.VersionInfoes[kvp.Key] = kvp.Value;
            SendMessageInternal(messageHeader, replyMessage);
        }

        public void SendShutdownNotification(TallelorMessageHeader messageHeader)
        {
            // Replies with no body, reusing the caller's header.
            SendMessageInternal(messageHeader,null);
        }

        void HandleGetServiceInfo(TallelorMessageHeader messageHeader)
        {
            ServiceInfo serviceInfo = new ServiceInfo();
            // Adds one ServiceStats entry per runtime endpoint.
            foreach (var info in GetServiceInfo())
                serviceInfo.ServiceStats.Add(info);
            SendMessageInternal(messageHeader, serviceInfo);
        }
        
        void HandleEchoValue(TallelorMessageHeader messageHeader, object message)
        {
            object resultMessage;
            // Used for testing purposes, might be useful to check connections
            resultMessage = new EchoValue
            {
                DataValue = (message as EchoValue).DataValue + " From Server"
            };

            SendMessageInternal(messageHeader, resultMessage);
        }

        void HandleGetBrightness(TallelorMessageHeader messageHeader)
        {
            // Reports the cached settings, not a fresh read from the hardware.
            SendMessageInternal(messageHeader, settings.BrightnessInfo);
        }

        void HandleSetBrightness(TallelorMessageHeader messageHeader, BrightnessInfo brightnessInfo)
        {
            // The hardware and the cached settings change on every call, but the file is written
            // only when Persist is true, so an unpersisted change is lost at the next start.
            coreInterop.SetBrightness(brightnessInfo.Percentage);
            settings.BrightnessInfo.Percentage = brightnessInfo.Percentage;
            if(brightnessInfo.Persist)
                SaveSystemSettings();
            // The reply echoes the stored settings, confirming the new percentage.
            HandleGetBrightness(messageHeader);
        }

        void HandleGetBuzzerConfig(TallelorMessageHeader messageHeader)
        {
            SendMessageInternal(messageHeader, coreInterop.GetBuzzerConfig());
        }

        void HandleSetBuzzerConfig(TallelorMessageHeader messageHeader, BuzzerConfig buzzerConfig)
        {
            coreInterop.SetBuzzerConfig(buzzerConfig);
            // An empty reply acknowledges the change.
            SendMessageInternal(messageHeader, null);
        }

        void HandleGetUsbInfo(TallelorMessageHeader messageHeader)
        {
            SendMessageInternal(messageHeader, coreInterop.GetUsbInfo());
        }

        void HandleSetUsbInfo(TallelorMessageHeader messageHeader, UsbInfo usbInfo)
        {
            coreInterop.SetUsbInfo(usbInfo);
            SendMessageInternal(messageHeader, null);
        }

        void HandleSetRS485Config(TallelorMessageHeader messageHeader, RS485ConfigNotification serial_config)
        {
            // Copies the message fields into the platform SerialRS485 value that is handed to the
            // implementation.
            Tallelor.Services.System.Platform.SerialRS485 serial_rs485 = new Tallelor.Services.System.Platform.SerialRS485()
            {
                flags = serial_config.Flags,
                delay_rts_after_send = serial_config.DelayRtsAfterSend,
                delay_rts_before_send = serial_config.DelayRtsBeforeSend
            };
            coreInterop.SetRS485Config(serial_rs485);
            SendMessageInternal(messageHeader, null);
        }

        internal List<ServiceStats> GetServiceInfo()
        {
            List<ServiceStats> stats = new();
            foreach (var ep in CurrentRuntime.EndPoints)
            {
                ITallelorServiceEndpoint sep = ep.Value as ITallelorServiceEndpoint;
                stats.Add(new ServiceStats
                {
                    ServiceAddress = sep.ServiceConfig.ListenAddress,
                    ServiceName = sep.ServiceConfig.ServiceName,
                    ReceiveMessageCount = sep.MessageReceiveCount,
                    SendMessageCount = sep.MessageSendCount
                });
            }
            return stats;
        }

        public event EventHandler<LoadApplicationCompleteEventArgs> AutoLoadReceived;

        /// <summary>
        /// There are three outcomes. With no file, or a file that deserializes to null, it returns
        /// new settings holding the current hardware brightness. If the file lacks BrightnessInfo,
        /// that part is filled in the same way. Otherwise the file's content is returned as stored.
        /// </summary>
        private SystemSettings LoadSystemSettings()
        {
            var settingsFile = GetSettingsPath();

            if (File.Exists(settingsFile))
            {
                SystemSettings settings = JsonUtility.Deserialize<SystemSettings>(File.ReadAllText(settingsFile));
                if (settings == null)
                {
                    Console.WriteLine("LoadSystemSettings: systemSettings is null...");
                    return new SystemSettings()
                    {
                        BrightnessInfo = new BrightnessInfo()
                        {
                            Percentage = coreInterop.GetBrightness()
                        }
                    };
                }
                else if (settings.BrightnessInfo == null)
                {
                    Console.WriteLine("LoadSystemSettings: systemSettings.BrightnessInfo is null...");
                    settings.BrightnessInfo = new BrightnessInfo()
                    {
                        Percentage = coreInterop.GetBrightness()
                    };
                    return settings;
                }
                else
                {
                    return settings;
                }
            }
            return new SystemSettings()
            {
                BrightnessInfo = new BrightnessInfo()
                {
                    Percentage = coreInterop.GetBrightness()
                }
            };
        }

        private void SaveSystemSettings()
        {
            var settingsFile = GetSettingsPath();
            // Overwrites the whole file with the serialized settings.
            File.WriteAllText(settingsFile,JsonUtility.Serialize(settings));
        }

        private void InitSystemSettings(SystemSettings systemSettings)
        {
            coreInterop.SetBrightness(systemSettings.BrightnessInfo.Percentage);
        }

        /// <summary>
        /// Creates the "system" directory when it is missing, so callers can write to the returned
        /// path directly.
        /// </summary>
        private static string GetSettingsPath()
        {
            var dataRoot = Path.Combine(SystemInfo.HardwareInfo.TargetPathInfo.GetRootPaths(RootPaths.ServiceDataRoot), "system");
            if (!Directory.Exists(dataRoot))
                Directory.CreateDirectory(dataRoot);
            return Path.Combine(dataRoot, "settings.json");
        }

        void HandleGetVBat(TallelorMessageHeader messageHeader)
        {
            VoltageValue vbat = coreInterop.GetVBat();
            SendMessageInternal(messageHeader, vbat);
        }

        void HandleGetIGNPin(TallelorMessageHeader messageHeader)
        {
            IgnitionState ign = coreInterop.GetIGNPin();
            SendMessageInternal(messageHeader, ign);
        }

        void HandleUpdateTouchscreen(TallelorMessageHeader messageHeader, UpdateTouchscreen updateTouchscreen)
        {
            // The platform implementation builds the whole reply, including its status, reason and
            // touch version map.
            UpdateTouchscreenReply replyMessage = coreInterop.UpdateTouchscreen(updateTouchscreen);
            SendMessageInternal(messageHeader, replyMessage);
        }

        void HandleSetBootLogo(TallelorMessageHeader messageHeader, BootLogoInfo bootLogoInfo)
        {
            // Only the path is passed on; the platform implementation does the work.
            coreInterop.SetBootLogo(bootLogoInfo.Path);
            // No reply content for this
            SendMessageInternal(messageHeader, null);
        }
    }

    /// <summary>
    /// Serialized as settings.json. It holds the brightness that is restored to the hardware at
    /// startup.
    /// </summary>
    public class SystemSettings
    {
        public BrightnessInfo BrightnessInfo {  get; set; }
    }
}
