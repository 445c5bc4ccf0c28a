/*
 * Protobuf-net enum contracts for CAN settings and messages: bit rate, CRC kind, frame and
 * transport types, node addressing, signal value types, multiplexing roles and the interface that
 * carries traffic. ProtoEnum names set a member's schema name where it differs from the C# name.
 * Protobuf encodes the numeric values, so those numbers must stay fixed.
 */
#pragma warning disable 0414, 1591
#region Designer generated code

using ProtoBuf;
using scg = global::System.Collections.Generic;
namespace Tallelor.Services.Can {
  #region Enums
  [ProtoContract]
  public enum CanBaudRate {
    [ProtoEnum(Name = "Baud_250kb")]
    Baud250kb = 0,
    [ProtoEnum(Name = "Baud_500kb")]
    Baud500kb = 1,
    [ProtoEnum(Name = "Baud_1mb")]
    Baud1mb = 2,
  }

  [ProtoContract]
  public enum CrcType {
    None = 0,
    [ProtoEnum(Name = "CRC6")]
    Crc6 = 1,
    CheckSum = 2,
    [ProtoEnum(Name = "TSC1")]
    Tsc1 = 3,
  }

  [ProtoContract]
  public enum MessageType {
    [ProtoEnum(Name = "RAW_STANDARD_FRAME")]
    RawStandardFrame = 0,
    [ProtoEnum(Name = "RAW_EXTENDED_FRAME")]
    RawExtendedFrame = 1,
    /// <summary>
    /// Value 2 is unused here and J1939ExtendedFrame is 3; closing that gap would change the
    /// encoded value of existing messages.
    /// </summary>
    [ProtoEnum(Name = "J1939_EXTENDED_FRAME")]
    J1939ExtendedFrame = 3,
  }

  [ProtoContract]
  public enum MessageStatus {
    [ProtoEnum(Name = "success")]
    Success = 0,
    [ProtoEnum(Name = "error")]
    Error = 1,
  }

  [ProtoContract]
  public enum TransportProtocol {
    [ProtoEnum(Name = "RAW")]
    Raw = 0,
    J1939 = 1,
    [ProtoEnum(Name = "ISO_TP")]
    IsoTp = 2,
  }

  [ProtoContract]
  public enum NodeAddressType {
    [ProtoEnum(Name = "static")]
    Static = 0,
    [ProtoEnum(Name = "system_address")]
    SystemAddress = 1,
    [ProtoEnum(Name = "system_function_address")]
    SystemFunctionAddress = 2,
    [ProtoEnum(Name = "system_instance_address")]
    SystemInstanceAddress = 3,
  }

  [ProtoContract]
  public enum ValueType {
    Signed = 0,
    Unsigned = 1,
    /// <summary>
    /// Value 2 is skipped here as well, so Float encodes as 3 and Double as 4.
    /// </summary>
    Float = 3,
    Double = 4,
    Enum = 5,
  }

  [ProtoContract]
  public enum MuxRole {
    NotMultiplexed = 0,
    Multiplexor = 1,
    Multiplexed = 2,
  }

  [ProtoContract]
  public enum CanInterface {
    NoUsed = 0,
    Coprocessor = 1,
    SocketCan = 2,
  }

  #endregion

}

#endregion Designer generated code
