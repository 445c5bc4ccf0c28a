/*
 * Describes one CAN network node as a protobuf message: id, name, comment, an is-self flag, and
 * the transport protocol with optional J1939 and IsoTP details. The library region only adds a
 * range check over the id.
 */
using Tallelor.System;
using ProtoBuf;

using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

namespace Tallelor.Services.Can;

[ProtoContract]
public class NodeDefinition : IExtensible
{
    [ProtoMember(1, Name="id")]
    public int Id { get; set; }

    [ProtoMember(2, Name="name")]
    [DefaultValue("")]
    public string Name { get; set; } = "";

    [ProtoMember(3, Name="comment")]
    [DefaultValue("")]
    public string Comment { get; set; } = "";

    [ProtoMember(4, Name="is_self")]
    public bool IsSelf { get; set; }

    #region TransportProtocols

    /// <summary>
    /// Tags 8 to 10 carry no Name, unlike tags 1 to 4. The two detail objects are not created here,
    /// so either stays null unless it is assigned or read from the wire.
    /// </summary>
    [ProtoMember(8)]
    public TransportProtocol TransportProtocol { get; set; }

    [ProtoMember(9)]
    public J1939NodeDefinition J1939Info { get; set; }

    [ProtoMember(10)]
    public IsoTPNodeDefinition IsoInfo { get; set; }

    #endregion

    #region LibraryImplementation

    /// <summary>
    /// Validation through IdValid rejects negative ids such as -1, while the wire field itself
    /// accepts any int.
    /// </summary>
    [Range(0, int.MaxValue)]
    public int IdValid
    {
        get { return Id; }
        set { Id = value; }
    }

    #endregion


    private IExtension __pbn__extensionData;

    IExtension IExtensible.GetExtensionObject(bool createIfMissing) => Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);
}
