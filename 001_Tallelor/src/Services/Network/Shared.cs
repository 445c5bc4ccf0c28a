/*
 * Protobuf enums that describe network modules and adapters: module kind, adapter type, enabled
 * state, addressing method and operating mode. In each enum the zero member is what a reader gets
 * when the field is absent. So None, NoAdapterType, Disabled, Dhcp and NoMode are the implied
 * values of unset fields, and any new member must not take zero.
 */
using System.ComponentModel.DataAnnotations;
using System.Net.NetworkInformation;
using ProtoBuf;

namespace Tallelor.Services.Network
{
    [ProtoContract]
    public enum ModuleType
    {
        [ProtoEnum(Name = "NONE")]
        None = 0,
        [ProtoEnum(Name = "ESP32")]
        Esp32 = 1
    }
    [ProtoContract]
    public enum NetworkAdapterType
    {
        [ProtoEnum(Name = "NO_ADAPTER_TYPE")]
        NoAdapterType = 0,
        [ProtoEnum(Name = "ETHERNET")]
        Ethernet = 1,
        [ProtoEnum(Name = "WIFI_CLIENT")]
        WifiClient = 2,
        [ProtoEnum(Name = "WIFI_ACCESS_POINT")]
        WifiAccessPoint = 3,
    }
    [ProtoContract]
    public enum AdapterState
    {
        [ProtoEnum(Name = "DISABLED")]
        Disabled = 0,
        [ProtoEnum(Name = "ENABLED")]
        Enabled = 1
    }
    [ProtoContract]
    public enum IPAddressConfiguration
    {
        [ProtoEnum(Name = "DHCP")]
        Dhcp = 0,
        [ProtoEnum(Name = "STATIC_IP")]
        StaticIP = 1
    }
    [ProtoContract]
    public enum AdapterMode
    {
        [ProtoEnum(Name = "NO_MODE")]
        NoMode = 0,
        [ProtoEnum(Name = "CLIENT")]
        Client = 1,
        [ProtoEnum(Name = "ACCESS_POINT")]
        AccessPoint = 2
    }
}
