/*
 * Network adapter record that is used both as a protobuf message and as an entry read from the
 * hardware configuration. SetProperty maps the configuration's camelCase keys onto the properties.
 * CurrentState has no configuration key, so it keeps its default there.
 */
using ProtoBuf;
using System.ComponentModel;
using Tallelor.Utility;

namespace Tallelor.Services.Network
{
    /// <summary>
    /// Protobuf contract; also filled from the hardware configuration's "adapterInfoList".
    /// </summary>
    [ProtoContract]
    public class AdapterInfo : ICanDeserializeBase, IExtensible
    {
        private IExtension __pbn__extensionData;
        IExtension IExtensible.GetExtensionObject(bool createIfMissing)
            => Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);

        /// <summary>
        /// protobuf-net skips writing a member equal to its DefaultValue, and the initializer makes
        /// a missing field read back as an empty string rather than null.
        /// </summary>
        [ProtoMember(1, Name = @"adapter_id")]
        [DefaultValue("")]
        public string AdapterId { get; set; } = "";
        [ProtoMember(2, Name = @"adapter_type")]
        public NetworkAdapterType AdapterType { get; set; }
        [ProtoMember(3, Name = @"description")]
        [DefaultValue("")]
        public string Description { get; set; } = "";
        [ProtoMember(4, Name = @"current_state")]
        public AdapterState CurrentState { get; set; }
        [ProtoMember(5, Name = @"module")]
        public ModuleType Module { get; set; }

        internal override void SetProperty(string propertyName, string value)
        {
            // Key names are case-sensitive and unknown keys are ignored. Enum text is parsed
            // ignoring case, so "wificlient" gives WifiClient, while unrecognised text throws
            // ArgumentException.
            if (propertyName == "adapterId") AdapterId = value;
            else if (propertyName == "adapterType") AdapterType = Enum.Parse<NetworkAdapterType>(value, true);
            else if (propertyName == "description") Description = value;
            else if (propertyName == "module") Module = Enum.Parse<ModuleType>(value, true);
        }
    }
}
