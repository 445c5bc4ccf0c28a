/*
 * Client-side counterpart of IOService. Each public method sends one IOMessageTypes id, with the
 * pin object where one is needed, and waits for the typed reply through
 * SendNotificationWithResponse. OnCreateDefaultService supplies an IOService built from the same
 * configuration.
 */
using Tallelor.ServiceFramework;
using Tallelor.System;

namespace Tallelor.Services.IO
{
    /// <summary>
    /// Lists the IO pins and reads or sets them through the IOService.
    /// </summary>
    public class IOServiceClient : TallelorClientBase<IOMessageTypes.Ids>
    {
        /// <summary>
        /// nameof(IOService) yields "IOService", the same configuration key that IOService's
        /// parameterless constructor uses.
        /// </summary>
        public IOServiceClient() : this(ConfigurationLoader.GetServiceConfig(nameof(IOService))) { }

        public IOServiceClient(ServiceConfiguration config) : base(config, new IOServiceMessages())
        { }

        protected override ITallelorServiceEndpoint OnCreateDefaultService()
        {
            return new IOService(ServiceConfig);
        }

        /// <summary>
        /// The Retrieve methods send only the id, with no payload.
        /// </summary>
        public AnalogInputList RetrieveAnalogInputs()
        {
            return SendNotificationWithResponse<AnalogInputList>(IOMessageTypes.Ids.RetrieveAnalogInputs);
        }

        public AnalogOutputList RetrieveAnalogOutputs()
        {
            return SendNotificationWithResponse<AnalogOutputList>(IOMessageTypes.Ids.RetrieveAnalogOutputs);
        }

        public DigitalInputList RetrieveDigitalInputs()
        {
            return SendNotificationWithResponse<DigitalInputList>(IOMessageTypes.Ids.RetrieveDigitalInputs);
        }

        public DigitalOutputList RetrieveDigitalOutputs()
        {
            return SendNotificationWithResponse<DigitalOutputList>(IOMessageTypes.Ids.RetrieveDigitalOutputs);
        }

        /// <summary>
        /// Analog and digital reads share GetInputResponse; only the id tells the service which
        /// backend call to make.
        /// </summary>
        public GetInputResponse GetAnalogInput(AnalogInput input)
        {
            return SendNotificationWithResponse<GetInputResponse>(IOMessageTypes.Ids.GetAnalogInput, input);
        }

        public GetInputResponse GetDigitalInput(DigitalInput input)
        {
            return SendNotificationWithResponse<GetInputResponse>(IOMessageTypes.Ids.GetDigitalInput, input);
        }

        /// <summary>
        /// Analog and digital writes share SetOutputResponse in the same way.
        /// </summary>
        public SetOutputResponse SetAnalogOutput(AnalogOutput output)
        {
            return SendNotificationWithResponse<SetOutputResponse>(IOMessageTypes.Ids.SetAnalogOutput, output);
        }

        public SetOutputResponse SetDigitalOutput(DigitalOutput output)
        {
            return SendNotificationWithResponse<SetOutputResponse>(IOMessageTypes.Ids.SetDigitalOutput, output);
        }
    }
}
