/*
 * Defines protobuf-net message contracts for CAN port calibration, client calibration, message
 * data, port state and message results. CanApplicationCalibration maps a port key to a
 * CanPortConfiguration, which groups communication, message, diagnostic and custom platform
 * sections, while CanClientCalibration carries communication and message fields side by side in
 * one message. Every type implements IExtensible, so fields the contract does not declare are kept
 * in a private extension slot and written back on serialization. The numbers in ProtoMember, not
 * property order or names, identify fields on the wire, so changing one breaks compatibility with
 * data already written.
 */
using System.Collections.Generic;
using System.ComponentModel;
using ProtoBuf;

namespace Tallelor.Services.Can;

[ProtoContract]
public class CanApplicationCalibration : IExtensible
{
	/// <summary>
	/// Serialized as a protobuf map under tag 2; the getter-only dictionary is filled in place when
	/// reading, so callers add entries rather than assign a new dictionary.
	/// </summary>
	[ProtoMember(2)]
	[ProtoMap]
	public Dictionary<uint, CanPortConfiguration> CanPortConfigurations { get; } =
		new Dictionary<uint, CanPortConfiguration>();
	/// <summary>
	/// Holds fields read from the wire that this contract does not declare; GetExtensionObject
	/// creates it lazily only when createIfMissing is true.
	/// </summary>
	private IExtension? __pbn__extensionData;
	IExtension IExtensible.GetExtensionObject(bool createIfMissing) =>
		Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);
}

[ProtoContract]
public class CanPortConfiguration : IExtensible
{
	/// <summary>
	/// Each section is nullable and stays null when its field is absent from the input, so readers
	/// must check before use.
	/// </summary>
	[ProtoMember(1)]
	public CommunicationConfiguration? CommunicationConfiguration { get; set; }

	[ProtoMember(2)]
	public MessageConfiguration? MessageConfiguration { get; set; }

	[ProtoMember(3)]
	public DiagnosticMessageConfiguration? DiagnosticMessageConfiguration { get; set; }

	[ProtoMember(4)]
	public CustomPlatformCalibration? CustomPlatformCalibration { get; set; }

	private IExtension? __pbn__extensionData;
	IExtension IExtensible.GetExtensionObject(bool createIfMissing) =>
		Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);
}

[ProtoContract]
public class CommunicationConfiguration : IExtensible
{
	[ProtoMember(1, Name = "can_port")]
	public uint CanPort { get; set; }

	[ProtoMember(2, Name = "can_baud_rate")]
	public CanBaudRate CanBaudRate { get; set; }

	/// <summary>
	/// Tag 5 is declared between tags 2 and 3; only the tag numbers matter for the wire format, not
	/// where the property sits.
	/// </summary>
	[ProtoMember(5, Name = "can_interface")]
	public CanInterface CanInterface { get; set; }

	/// <summary>
	/// DefaultValue matches the empty initializer, so protobuf-net skips writing an empty path, and
	/// a missing field reads back as an empty string rather than null.
	/// </summary>
	[ProtoMember(3, Name = "can_interface_path")]
	[DefaultValue("")]
	public string CanInterfacePath { get; set; } = "";

	[ProtoMember(6, Name = "local_ip_address")]
	[DefaultValue("")]
	public string LocalIpAddress { get; set; } = "";

	[ProtoMember(7, Name = "remote_ip_address")]
	[DefaultValue("")]
	public string RemoteIpAddress { get; set; } = "";

	private IExtension? __pbn__extensionData;
	IExtension IExtensible.GetExtensionObject(bool createIfMissing) =>
		Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);
}

[ProtoContract]
public class MessageConfiguration : IExtensible
{
	[ProtoMember(1, Name = "nodes")]
	public List<NodeDefinition> Nodes { get; } = new();

	[ProtoMember(2, Name = "messages")]
	public List<MessageDefinition> Messages { get; } = new();
	private IExtension? __pbn__extensionData;
	IExtension IExtensible.GetExtensionObject(bool createIfMissing) =>
		Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);
}

[ProtoContract]
public class IsoTPNodeDefinition : IExtensible
{
	[ProtoMember(5, Name = "transmit_id")]
	public int TransmitId { get; set; }

	[ProtoMember(6, Name = "receive_id")]
	public int ReceiveId { get; set; }
	private IExtension? __pbn__extensionData;
	IExtension IExtensible.GetExtensionObject(bool createIfMissing) =>
		Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);
}

[ProtoContract]
public class DiagnosticMessageConfiguration : IExtensible
{
	/// <summary>
	/// With no declared members, any fields this message carries are kept only in the extension
	/// data and survive a read and write unchanged.
	/// </summary>
	private IExtension? __pbn__extensionData;
	IExtension IExtensible.GetExtensionObject(bool createIfMissing) =>
		Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);
}

[ProtoContract]
public class ClientCanFilter : IExtensible
{
	[ProtoMember(1, Name = "can_port")]
	public uint CanPort { get; set; }

	/// <summary>
	/// Packed encoding writes all IDs as one length-delimited field; the array has no initializer,
	/// so it is null on a new instance.
	/// </summary>
	[ProtoMember(2, Name = "can_id_list", IsPacked = true)]
	public uint[] CanIdLists { get; set; }

	private IExtension? __pbn__extensionData;
	IExtension IExtensible.GetExtensionObject(bool createIfMissing) =>
		Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);
}

[ProtoContract]
public class CustomPlatformCalibration : IExtensible
{
	private IExtension? __pbn__extensionData;
	IExtension IExtensible.GetExtensionObject(bool createIfMissing) =>
		Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);
}

[ProtoContract]
public class CanClientCalibration : IExtensible
{
	[ProtoMember(1, Name = "name")]
	[DefaultValue("")]
	public string Name { get; set; } = "";

	/// <summary>
	/// Unlike the uint CanPort in CommunicationConfiguration and ClientCanFilter, the port here is
	/// text under tag 3.
	/// </summary>
	[ProtoMember(3, Name = "can_port")]
	[DefaultValue("")]
	public string CanPort { get; set; } = "";

	[ProtoMember(4, Name = "baud_rate")]
	public CanBaudRate BaudRate { get; set; }

	[ProtoMember(5, Name = "can_interface")]
	public CanInterface CanInterface { get; set; }

	[ProtoMember(6, Name = "local_ip_address")]
	[DefaultValue("")]
	public string LocalIpAddress { get; set; } = "";

	[ProtoMember(7, Name = "remote_ip_address")]
	[DefaultValue("")]
	public string RemoteIpAddress { get; set; } = "";

	/// <summary>
	/// Tags 2, 8 and 9 are not declared in this type, so any such fields in the input end up in the
	/// extension data.
	/// </summary>
	[ProtoMember(10, Name = "nodes")]
	public List<NodeDefinition> Nodes { get; } = new();

	[ProtoMember(11, Name = "messages")]
	public List<MessageDefinition> Messages { get; } = new();

	private IExtension? __pbn__extensionData;
	IExtension IExtensible.GetExtensionObject(bool createIfMissing) =>
		Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);
}

[ProtoContract]
public class CanMessageDataCollection : IExtensible
{
	[ProtoMember(1, Name = "can_port")]
	public uint CanPort { get; set; }

	[ProtoMember(2, Name = "messages")]
	public List<CanMessageData> Messages { get; } = new();
	private IExtension? __pbn__extensionData;
	IExtension IExtensible.GetExtensionObject(bool createIfMissing) =>
		Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);
}

[ProtoContract]
public class CanMessageData : IExtensible
{
	[ProtoMember(1, Name = "id")]
	public uint Id { get; set; }

	/// <summary>
	/// Dlc is a separate field from Data, and nothing here checks it against the length of Data.
	/// </summary>
	[ProtoMember(3, Name = "dlc")]
	public uint Dlc { get; set; }

	/// <summary>
	/// Nullable with no initializer, so a message read without tag 10 has Data left null.
	/// </summary>
	[ProtoMember(10, Name = "data")]
	public byte[]? Data { get; set; }
	private IExtension? __pbn__extensionData;
	IExtension IExtensible.GetExtensionObject(bool createIfMissing) =>
		Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);
}

[ProtoContract]
public class CanState : IExtensible
{
	[ProtoMember(1, Name = "can_port")]
	public uint CanPort { get; set; }

	[ProtoMember(2, Name = "current_address")]
	public uint CurrentAddress { get; set; }

	/// <summary>
	/// Map from an int key to a uint address under tag 3, filled in place like the port map in
	/// CanApplicationCalibration.
	/// </summary>
	[ProtoMember(3, Name = "node_addresses")]
	[ProtoMap]
	public Dictionary<int, uint> NodeAddresses { get; } = new Dictionary<int, uint>();

	private IExtension? __pbn__extensionData;
	IExtension IExtensible.GetExtensionObject(bool createIfMissing) =>
		Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);
}

[ProtoContract]
public class CanMessageResult : IExtensible
{
	[ProtoMember(1, Name = "status")]
	public MessageStatus Status { get; set; }

	/// <summary>
	/// An empty message equals the declared default and is omitted when writing.
	/// </summary>
	[ProtoMember(2, Name = "message")]
	[DefaultValue("")]
	public string Message { get; set; } = "";

	private IExtension? __pbn__extensionData;
	IExtension IExtensible.GetExtensionObject(bool createIfMissing) =>
		Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);
}
