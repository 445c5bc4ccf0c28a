using ProtoBuf;


namespace Tallelor.Services.System
{
    /// <summary>
    /// The System Message Types.
    /// </summary>
    [ProtoContract]
    public class SystemMessageTypes : IExtensible
    {
        /// <summary>
        /// Holds fields not defined in this contract so protobuf-net can round-trip them.
        /// </summary>
        private IExtension __pbn__extensionData;
        IExtension IExtensible.GetExtensionObject(bool createIfMissing)
            => Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);

        /// <summary>
        /// Numeric values are the wire ids; changing one breaks compatibility with services that
        /// use the old number, so new ids should take unused values.
        /// </summary>
        [ProtoContract]
        public enum Ids
        {
            /// <summary>
            /// Zero is the protobuf default and marks an unset id, so it is never a real request.
            /// </summary>
            [ProtoEnum(Name="NO_MESSAGE")]
            NoMessage = 0,

            //
            // Echos the data directly back to the client.
            // Request: EchoValue, Response: EchoValue
            // 
            [ProtoEnum(Name="ECHO")]
            Echo = 1,

            //
            // Get the system status information on each service, the number
            // of message ids they've received and sent.
            // Request: EmptyNotification, Response: ServiceInfo
            //  
            [ProtoEnum(Name="GET_SERVICE_INFO")]
            GetServiceInfo = 4,

            //
            // Get the system and chip information.
            // Request: EmptyNotification, Response: GetHardwareInformationReply
            //
            [ProtoEnum(Name="GET_HARDWARE_INFORMATION")]
            GetHardwareInformation = 8,

            //
            // Starts a file upload.
            // Request: LoadApplication, Response: LoadApplicationReply
            //
            [ProtoEnum(Name="LOAD_APPLICATION")]
            LoadApplication = 10,

            //
            // For file uploads, sends the requestors file data.
            // Request: LoadApplicationData, Response: LoadApplicationDataReply
            //
            [ProtoEnum(Name="LOAD_APPLICATION_DATA")]
            LoadApplicationData = 12,

            //
            // For file uploads, cancels a client file upload.
            // Request: LoadApplicationCancelled, Response: LoadApplicationCancelled
            //
            [ProtoEnum(Name="LOAD_APPLICATION_CANCELLED")]
            LoadApplicationCancelled = 14,

            //
            // Gets or sets the display brightness.
            //
            [ProtoEnum(Name="GET_BRIGHTNESS")]
            GetBrightness = 15,

            /// <summary>
            /// Gets and sets use separate ids; gaps between numbers are not reused.
            /// </summary>
            [ProtoEnum(Name="SET_BRIGHTNESS")]
            SetBrightness = 17,

            //
            // Gets or sets the USB mode.
            //
            [ProtoEnum(Name="GET_USB_INFO")]
            GetUsbInfo = 18,

            [ProtoEnum(Name ="SET_USB_INFO")]
            SetUsbInfo = 20,

            [ProtoEnum(Name = "GET_BUZZER_CONFIG")]
            GetBuzzerConfig = 21,

            [ProtoEnum(Name = "SET_BUZZER_CONFIG")]
            SetBuzzerConfig = 22,

            /// <summary>
            /// Request: RS485ConfigNotification, Response: EmptyNotification.
            /// </summary>
            [ProtoEnum(Name="SET_RS485_CONFIG")]
            SetRS485Config = 23,

            /// <summary>
            /// Request: EmptyNotification, Response: VoltageValue.
            /// </summary>
            [ProtoEnum(Name="GET_VBAT")]
            GetVBat = 25,

            /// <summary>
            /// Request: EmptyNotification, Response: IgnitionState.
            /// </summary>
            [ProtoEnum(Name="GET_IGN_PIN")]
            GetIGNPin = 26,

            /// <summary>
            /// Sent by the service without a request when ignition turns off; carries an
            /// EmptyNotification.
            /// </summary>
            [ProtoEnum(Name="IGNITION_OFF_NOTIFICATION")]
            IgnitionOffNotification = 27,

            [ProtoEnum(Name="IGNITION_ON_NOTIFICATION")]
            IgnitionOnNotification = 28,

            /// <summary>
            /// Request: UpdateTouchscreen, Response: UpdateTouchscreenReply.
            /// </summary>
            [ProtoEnum(Name="UPDATE_TOUCHSCREEN")]
            UpdateTouchscreen = 29,

            /// <summary>
            /// Request: BootLogoInfo, Response: EmptyNotification.
            /// </summary>
            [ProtoEnum(Name="SET_BOOT_LOGO")]
            SetBootLogo = 30,

            //
            // Shutdown services or system.
            // Request: ShutdownInformation, Response: EmptyNotification
            //
            [ProtoEnum(Name = "REQUEST_SHUTDOWN")]
            RequestShutdown = 100,
            // Replies, notifications and terminal messages that the service receives but does not handle.
            [ProtoEnum(Name="VERSION")]
            Version = 2,
            [ProtoEnum(Name="ECHO_REPLY")]
            EchoReply = 3,
            [ProtoEnum(Name="GET_SERVICE_INFO_REPLY")]
            GetServiceInfoReply = 5,
            [ProtoEnum(Name="START_PSEUDO_TERMINAL")]
            StartPseudoTerminal = 6,
            [ProtoEnum(Name="CONFIGURE_PSEUDO_TERMINAL")]
            ConfigurePseudoTerminal = 7,
            [ProtoEnum(Name="GET_HARDWARE_INFORMATION_REPLY")]
            GetHardwareInformationReply = 9,
            [ProtoEnum(Name="LOAD_APPLICATION_REPLY")]
            LoadApplicationReply = 11,
            [ProtoEnum(Name="LOAD_APPLICATION_DATA_REPLY")]
            LoadApplicationDataReply = 13,
            [ProtoEnum(Name="STOP_PSEUDO_TERMINAL")]
            StopPseudoTerminal = 16,
            [ProtoEnum(Name="TEST")]
            Test = 99,
            [ProtoEnum(Name="NOTIFY_SHUTDOWN")]
            NotifyShutdown = 101,
        }
    }
}
