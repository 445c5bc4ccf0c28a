/*
 * Describes one signal inside a CAN message as a protobuf contract. It records where the bits sit
 * (start bit, length, byte order), how the raw value is typed, scaled and offset, its limits and
 * unit, its multiplexing role and group, the receiving nodes and a map of value labels. The Valid
 * properties near the top only forward to the plain properties and add data-annotation ranges, so
 * validation can check limits without touching the wire format.
 */
using Tallelor.System;
using ProtoBuf;

using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

namespace Tallelor.Services.Can;

[ProtoContract]
public class MessageSignalDefinition : IExtensible
{
    # region LibraryImplementation
    /// <summary>
    /// Although MuxGroup is a uint, validation caps it at 255, so a group of 256 reads from the
    /// wire but fails this check.
    /// </summary>
    [Range(0, 255)]
    public uint MuxGroupValid
    {
        get { return MuxGroup; }
        set { MuxGroup = value; }
    }

    /// <summary>
    /// These ranges start at zero, so a negative minimum, maximum or default such as -40 fails
    /// validation even though the protobuf field accepts it.
    /// </summary>
    [Range(0, double.MaxValue)]
    public double MinimumValid
    {
        get { return Minimum; }
        set { Minimum = value; }
    }

    [Range(0, double.MaxValue)]
    public double MaximumValid
    {
        get { return Maximum; }
        set { Maximum = value; }
    }

    [Range(0, double.MaxValue)]
    public double DefaultValid
    {
        get { return DefaultValue; }
        set { DefaultValue = value; }
    }
    #endregion

    private IExtension __pbn__extensionData;
    IExtension IExtensible.GetExtensionObject(bool createIfMissing) => Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);

    [ProtoMember(1, Name = "id")]
    public uint Id { get; set; }

    /// <summary>
    /// Because the default-value attribute is the empty string, protobuf-net omits an empty name
    /// when writing. The initializer keeps the name empty rather than null when the field is absent
    /// on read.
    /// </summary>
    [ProtoMember(2, Name = "name")]
    [DefaultValue("")]
    public string Name { get; set; } = "";

    [ProtoMember(3, Name = "start_bit")]
    public uint StartBit { get; set; }

    [ProtoMember(4, Name = "bit_length")]
    public uint BitLength { get; set; }

    [ProtoMember(5, Name = "byte_order")]
    public ByteOrder ByteOrder { get; set; }

    [ProtoMember(6, Name = "value_type")]
    public ValueType ValueType { get; set; }

    [ProtoMember(7, Name = "default_value")]
    public double DefaultValue { get; set; }

    [ProtoMember(8, Name = "scale")]
    public double Scale { get; set; }

    [ProtoMember(9, Name = "offset")]
    public double Offset { get; set; }

    [ProtoMember(10, Name = "minimum")]
    public double Minimum { get; set; }

    [ProtoMember(11, Name = "maximum")]
    public double Maximum { get; set; }

    [ProtoMember(12, Name = "unit")]
    [DefaultValue("")]
    public string Unit { get; set; } = "";

    [ProtoMember(13, Name = "mux_role")]
    public MuxRole MuxRole { get; set; }

    [ProtoMember(14, Name = "mux_group")]
    public uint MuxGroup { get; set; }

    [ProtoMember(15, Name = "comment")]
    [DefaultValue("")]
    public string Comment { get; set; } = "";

    /// <summary>
    /// Tag 21 is packed, so the ids are written as one length-delimited block. The property starts
    /// as null, not an empty array, until ids are assigned or read.
    /// </summary>
    [ProtoMember(21, Name = "receiver_node_id", IsPacked = true)]
    public int[] ReceiverNodeIds { get; set; } = default!;

    /// <summary>
    /// The map has no setter, so protobuf-net fills the existing dictionary. Each entry maps an
    /// integer raw value to a text label.
    /// </summary>
    [ProtoMember(20, Name = "values")]
    [ProtoMap]
    public Dictionary<int, string> Values { get; } = new Dictionary<int, string>();
    /// <summary>
    /// For Name "Speed", StartBit 8 and BitLength 16 this returns "Speed Bit:(8 Len:16)".
    /// </summary>
    public override string ToString()
    {
        return $"{this.Name} Bit:({this.StartBit} Len:{this.BitLength})";
    }
}
