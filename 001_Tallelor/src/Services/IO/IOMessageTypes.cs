/*
 * Declares the protobuf-net ids of the IO service's messages, which IOService and IOServiceClient
 * use as transport ids. The Set and Get ids carry a single pin, while the Retrieve ids return
 * whole lists.
 */
using ProtoBuf;

namespace Tallelor.Services.IO
{
    [ProtoContract]
    public class IOMessageTypes : IExtensible
    {
        private IExtension __pbn__extensionData;
        IExtension IExtensible.GetExtensionObject(bool createIfMissing)
            => Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);

        [ProtoContract]
        public enum Ids
        {
            /// <summary>
            /// IOService's switch has no case for this id, so such a message gets no reply.
            /// </summary>
            [ProtoEnum(Name="NO_MESSAGE")]
            NoMessage = 0,

            [ProtoEnum(Name="SET_DIGITAL_OUTPUT")]
            SetDigitalOutput = 1,

            [ProtoEnum(Name="SET_ANALOG_OUTPUT")]
            SetAnalogOutput = 2,

            [ProtoEnum(Name="GET_ANALOG_INPUT")]
            GetAnalogInput = 3,

            [ProtoEnum(Name="GET_DIGITAL_INPUT")]
            GetDigitalInput = 4,

            [ProtoEnum(Name="RETRIEVE_DIGITAL_INPUTS")]
            RetrieveDigitalInputs = 5,

            [ProtoEnum(Name="RETRIEVE_ANALOG_INPUTS")]
            RetrieveAnalogInputs = 6,

            [ProtoEnum(Name="RETRIEVE_DIGITAL_OUTPUTS")]
            RetrieveDigitalOutputs = 7,

            [ProtoEnum(Name="RETRIEVE_ANALOG_OUTPUTS")]
            RetrieveAnalogOutputs = 8,
        }
    }
}
