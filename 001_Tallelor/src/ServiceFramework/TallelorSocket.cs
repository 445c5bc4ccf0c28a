/*
 * Shared parts of the messaging transport: the protobuf message header carried in the header
 * frame, an empty notification body, and the abstract socket that ClientSocket and ServiceSocket
 * implement. That socket connects, disconnects, and sends and receives header and data frames.
 */
using Tallelor.Utility;
using ProtoBuf;
using ProtoBuf.Meta;
using System.Net.Http.Headers;

namespace Tallelor.ServiceFramework
{
    [ProtoContract]
    public class TallelorMessageHeader : IExtensible
    {
        /// <summary>
        /// Holds fields unknown to this contract, so they survive a deserialize and reserialize
        /// round trip.
        /// </summary>
        private IExtension? extensionData;
        IExtension IExtensible.GetExtensionObject(bool createIfMissing) => Extensible.GetExtensionObject(ref extensionData, createIfMissing);

        [ProtoMember(1, Name = "transport_id")] public int TransportId { get; set; }
        [ProtoMember(2, Name = "client_message_id")] public int ClientMessageId { get; set; }
        [ProtoMember(3, Name = "client_id")] public byte[]? ClientId { get; set; }
    }


    [ProtoContract]
    public class EmptyNotification : IExtensible
    {
        private IExtension? extensionData;
        IExtension IExtensible.GetExtensionObject(bool createIfMissing) => Extensible.GetExtensionObject(ref extensionData, createIfMissing);
    }

    public abstract class TallelorSocket
    {
        internal abstract void Connect();

        internal abstract void Disconnect();

        internal abstract void SendMessage(byte[] header, byte[] data, byte[]? clientId, bool sendAsNotification);

        /// <summary>
        /// Upper bound, in milliseconds, to which ReceiveMessage implementations clamp a larger
        /// timeout.
        /// </summary>
        protected const int maxTimeoutValue = 10080000;

        internal abstract bool ReceiveMessage(out byte[]? header, out byte[]? data, out byte[]? clientId, bool receiveAsNotification, int timeOutInMs = int.MaxValue);
        internal ITallelorEndPoint EndPoint { get; init; }

        public bool IsConnected { get; set; }

    }
}
