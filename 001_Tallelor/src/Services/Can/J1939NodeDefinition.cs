/*
 * Holds the J1939 addressing for a node as a protobuf message with tags 4 to 7: an address type
 * and three integer values. The wrapper properties in the library region read and write the same
 * values and add only a range check. The extension field keeps undeclared fields when a message is
 * read and written again.
 */
using Tallelor.System;
using ProtoBuf;

using System.ComponentModel.DataAnnotations;

namespace Tallelor.Services.Can;

[ProtoContract]
public class J1939NodeDefinition : IExtensible
{
    [ProtoMember(4, Name = "address_type")]
    public NodeAddressType AddressType { get; set; }
    [ProtoMember(5, Name = "address_value_one")]
    public int AddressValueOne { get; set; }
    [ProtoMember(6, Name = "address_value_two")]
    public int AddressValueTwo { get; set; }
    [ProtoMember(7, Name = "address_value_three")]
    public int AddressValueThree { get; set; }

    #region Library Implementation
    /// <summary>
    /// The Valid wrappers are not protobuf members, so they add nothing to the wire. Validating
    /// through them rejects negative addresses: for example, -1 fails while 0 passes.
    /// </summary>
    [Range(0, int.MaxValue)]
    public int AddressOneValid
    {
        get { return AddressValueOne; }
        set { AddressValueOne = value; }
    }
    [Range(0, int.MaxValue)]
    public int AddressTwoValid
    {
        get { return AddressValueTwo; }
        set { AddressValueTwo = value; }
    }
    [Range(0, int.MaxValue)]
    public int AddressThreeValid
    {
        get { return AddressValueThree; }
        set { AddressValueThree = value; }
    }
    #endregion

    private IExtension __pbn__extensionData;

    IExtension IExtensible.GetExtensionObject(bool createIfMissing) => Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);
}
