/*
 * Transport kind and byte order. Only ByteOrder is a protobuf contract.
 */
using ProtoBuf;

namespace Tallelor.System
{
    public enum TransportType
    {
        InProcess,
        TCP
    }

    [ProtoContract]
    public enum ByteOrder
    {
        LittleEndian,
        BigEndian
    }
}
