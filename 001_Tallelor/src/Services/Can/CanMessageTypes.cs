/*
 * Declares the protobuf-net contracts for the CAN service. One is an id enum naming each request
 * and notification the service exchanges; the other is the payload of a message that is sent again
 * on a timer. The ProtoEnum names are the wire names, and the integer values are what gets
 * serialized. Both classes implement IExtensible, so fields they do not declare are kept on
 * deserialization rather than lost.
 */
using ProtoBuf;

namespace Tallelor.Services.Can
{
    /// <summary>
    /// Message ids of the CAN service (CanServiceMessages). The numbers are a guess; they only
    /// matter against a real unit.
    /// </summary>
    [ProtoContract]
    public class CanMessageTypes : IExtensible
    {
        /// <summary>
        /// Holds fields not recognized during deserialization; protobuf-net creates it on demand
        /// through GetExtensionObject.
        /// </summary>
        private IExtension __pbn__extensionData;
        IExtension IExtensible.GetExtensionObject(bool createIfMissing)
            => Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);

        [ProtoContract]
        public enum Ids
        {
            /// <summary>
            /// Zero is the protobuf default for an enum, so an unset id reads back as NoMessage.
            /// </summary>
            [ProtoEnum(Name="NO_MESSAGE")]
            NoMessage = 0,

            [ProtoEnum(Name="OPEN_COMMUNCATION_CHANNEL")]
            OpenCommuncationChannel = 1,

            [ProtoEnum(Name="CLOSE_COMMUNCATION_CHANNEL")]
            CloseCommuncationChannel = 2,

            [ProtoEnum(Name="SEND_CAN_MESSAGES")]
            SendCanMessages = 3,

            [ProtoEnum(Name="SEND_RECURRING_CAN_MESSAGE")]
            SendRecurringCanMessage = 4,

            [ProtoEnum(Name="CAN_MESSAGES_RECEIVED")]
            CanMessagesReceived = 5,

            [ProtoEnum(Name="NETWORK_STATE_CHANGED")]
            NetworkStateChanged = 6,

            [ProtoEnum(Name="APPLY_MESSAGE_FILTER")]
            ApplyMessageFilter = 7,

            [ProtoEnum(Name="CAN_SERVICE_IS_READY_NOTIFICATION")]
            CanServiceIsReadyNotification = 8,

            [ProtoEnum(Name="COPROCESSOR_IS_READY_NOTIFICATION")]
            CoprocessorIsReadyNotification = 9,

            [ProtoEnum(Name="COPROCESSOR_HEARTBEAT")]
            CoprocessorHeartbeat = 10,
        }
    }

    /// <summary>
    /// A message the service sends again every Interval milliseconds.
    /// </summary>
    [ProtoContract]
    public class RecurringCanMessage : IExtensible
    {
        private IExtension __pbn__extensionData;
        IExtension IExtensible.GetExtensionObject(bool createIfMissing)
            => Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);

        [ProtoMember(1, Name="can_port")]
        public uint CanPort { get; set; }

        [ProtoMember(2, Name="interval")]
        public uint Interval { get; set; }

        /// <summary>
        /// The frame to repeat; it stays null when the field is absent on the wire.
        /// </summary>
        [ProtoMember(3, Name="message")]
        public CanMessageData Message { get; set; }
    }
}
