/*
 * Describes one CAN message in a calibration as a protobuf-net contract: its id, name, comment,
 * length, frame type, CRC type, sender, cycle time and signals. Field number 9 is not used, and
 * the signals are field 10.
 */
using ProtoBuf;

using System.Collections.Generic;
using System.ComponentModel;

namespace Tallelor.Services.Can;

[ProtoContract]
public class MessageDefinition : IExtensible
{
    /// <summary>
    /// The raw CAN id; MessageType says whether it is a standard or an extended frame.
    /// </summary>
    [ProtoMember(1, Name = "id")]
    public uint Id { get; set; }

    /// <summary>
    /// The DefaultValue matches the initializer, so protobuf-net skips writing an empty string, and
    /// a missing field reads back as "" rather than null.
    /// </summary>
    [ProtoMember(2, Name = "name")]
    [DefaultValue("")]
    public string Name { get; set; } = "";

    [ProtoMember(3, Name = "comment")]
    [DefaultValue("")]
    public string Comment { get; set; } = "";

    [ProtoMember(4, Name = "dlc")]
    public uint Dlc { get; set; }

    [ProtoMember(5, Name = "message_type")]
    public MessageType MessageType { get; set; }

    [ProtoMember(6, Name = "crc_type")]
    public CrcType CrcType { get; set; }

    [ProtoMember(7, Name = "transmitter_node_id")]
    public int TransmitterNodeId { get; set; }

    [ProtoMember(8, Name = "cycle_time")]
    public uint CycleTime { get; set; }

    /// <summary>
    /// This list has only a getter, so protobuf-net adds the deserialized signals into the existing
    /// list.
    /// </summary>
    [ProtoMember(10, Name = "signals")]
    public List<MessageSignalDefinition> Signals { get; } = new();

    private IExtension __pbn__extensionData;
    IExtension IExtensible.GetExtensionObject(bool createIfMissing) =>
        Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);

}
