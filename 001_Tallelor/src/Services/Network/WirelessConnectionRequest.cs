/*
 * Carries a wireless connect request as a protobuf-net message: adapter, SSID, pass key, two
 * flags, and three wait limits in seconds. The constructor sets the limits to 60, 30 and 30, and
 * these values stay when a field is absent from the received data.
 */
using ProtoBuf;
using System.ComponentModel;

namespace Tallelor.Services.Network
{
    [ProtoContract]
    public class WirelessConnectionRequest : IExtensible
    {
        /// <summary>
        /// Holds fields this class does not define, so they survive when the message is serialized
        /// again.
        /// </summary>
        private IExtension __pbn__extensionData;

        public WirelessConnectionRequest()
        {
            WaitForConnectionSeconds = 60;
            WaitForIPAddressSeconds = 30;
            WaitForTimeSyncSeconds = 30;
        }

        /// <summary>
        /// The ProtoMember numbers are each field's identity on the wire; numbers 2 and 3 are
        /// unused here, and renumbering any field breaks compatibility with existing senders.
        /// </summary>
        [ProtoMember(1, Name = @"adapter_id")]
        [DefaultValue("")]
        public string AdapterId { get; set; } = "";
        [ProtoMember(4, Name = @"ssid")]
        [DefaultValue("")]
        public string Ssid { get; set; } = "";
        [ProtoMember(5, Name = @"pass_key")]
        [DefaultValue("")]
        public string PassKey { get; set; } = "";
        [ProtoMember(6, Name = @"remember")]
        public bool Remember { get; set; }
        [ProtoMember(7, Name = @"encrypted")]
        public bool Encrypted { get; set; }
        [ProtoMember(8, Name = @"wait_for_connection_seconds")]
        public int WaitForConnectionSeconds { get; set; }
        [ProtoMember(9, Name = @"wait_for_ip_address_seconds")]
        public int WaitForIPAddressSeconds { get; set; }
        [ProtoMember(10, Name = @"wait_for_time_sync_seconds")]
        public int WaitForTimeSyncSeconds { get; set; }
        IExtension IExtensible.GetExtensionObject(bool createIfMissing)
          => ProtoBuf.Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);
    }
}
