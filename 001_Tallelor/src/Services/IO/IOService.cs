/*
 * Hosts the IO service. The constructor picks a platform backend from the current platform and
 * initialises it with the hardware IO description. For each received message, OnHandleReceive
 * dispatches by transport id to that backend and sends the result back with the incoming header.
 * Ids without a case, such as NoMessage, get no reply.
 */
using Tallelor.ServiceFramework;
using Tallelor.System;
using Tallelor.Services.IO.Platform;
using Tallelor.Utility;

namespace Tallelor.Services.IO
{
    /// <summary>
    /// Service that lists the unit's IO pins, reads its inputs and sets its outputs.
    /// </summary>
    [TallelorService("IOService")]
    public class IOService : TallelorServiceBase<IOMessageTypes.Ids>
    {
        public const string Name = "IOService";

        /// <summary>
        /// Chosen once in the constructor and shared by every request.
        /// </summary>
        IOServiceImplementationBase coreInterop;

        /// <summary>
        /// Windows64 gets the Windows backend and OpenViewLinux gets STServiceImplementation; any
        /// other platform throws PlatformNotSupportedException, so the service cannot be
        /// constructed there.
        /// </summary>
        internal static IOServiceImplementationBase GetInterop()
        {
            switch (SystemInfo.CurrentPlatform)
            {
                case PlatformFamily.Windows64:
                    return new WindowsServiceImplementation();
                case PlatformFamily.OpenViewLinux:
                    return new STServiceImplementation();
                default:
                    throw new PlatformNotSupportedException();
            }
        }

        /// <summary>
        /// Looks up the configuration under the same "IOService" string as Name and the service
        /// attribute.
        /// </summary>
        public IOService() : this(ConfigurationLoader.GetServiceConfig("IOService"))
        {
        }

        public IOService(ServiceConfiguration config) : base(config, new IOServiceMessages())
        {
            coreInterop = GetInterop();
            // Init runs before the constructor returns, so the backend is ready before any message
            // is handled.
            coreInterop.Init(SystemInfo.HardwareInfo.IOInfo);
        }

        protected override void OnHandleReceive(TallelorMessageHeader messageHeader, object message)
        {
            // If the payload is not of the expected type, the `as` casts below yield null, and
            // that null is passed on to the backend.
            switch (messageHeader.TransportId.IntToEnum<IOMessageTypes.Ids>())
            {
                case IOMessageTypes.Ids.SetDigitalOutput: SendMessageInternal(messageHeader, coreInterop.SetDigitalOut(message as DigitalOutput)); break;
                case IOMessageTypes.Ids.SetAnalogOutput: SendMessageInternal(messageHeader, coreInterop.SetAnalogOut(message as AnalogOutput)); break;
                case IOMessageTypes.Ids.GetAnalogInput: SendMessageInternal(messageHeader, coreInterop.GetAnalogInput(message as AnalogInput)); break;
                case IOMessageTypes.Ids.GetDigitalInput: SendMessageInternal(messageHeader, coreInterop.GetDigitalInput(message as DigitalInput)); break;
                case IOMessageTypes.Ids.RetrieveDigitalInputs: SendMessageInternal(messageHeader, coreInterop.RetrieveDigitalInputs()); break;
                case IOMessageTypes.Ids.RetrieveAnalogInputs: SendMessageInternal(messageHeader, coreInterop.RetrieveAnalogInputs()); break;
                case IOMessageTypes.Ids.RetrieveDigitalOutputs: SendMessageInternal(messageHeader, coreInterop.RetrieveDigitalOutputs()); break;
                case IOMessageTypes.Ids.RetrieveAnalogOutputs: SendMessageInternal(messageHeader, coreInterop.RetrieveAnalogOutputs()); break;
            }
        }
    }
}
