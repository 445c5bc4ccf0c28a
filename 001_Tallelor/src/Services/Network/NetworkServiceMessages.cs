/*
 * Registers the wire contract for the network service. Each request id is paired with the type its
 * payload is read as and the type its reply is read as, and each notification id with its single
 * payload type. NetworkService and NetworkServiceClient are each built with this table, so a type
 * changed here must match what the handlers send and cast.
 */
using Tallelor.ServiceFramework;

namespace Tallelor.Services.Network
{
    class NetworkServiceMessages : TallelorMessagesBase
    {
        public NetworkServiceMessages() 
        {
            RegisterServiceRequest(NetworkMessageTypes.Ids.GetAdapters, typeof(EmptyNotification), typeof(AvailableAdapters));
            RegisterServiceRequest(NetworkMessageTypes.Ids.EnableAdapter, typeof(AdapterRequest), typeof(AdapterInfo));
            RegisterServiceRequest(NetworkMessageTypes.Ids.DisableAdapter, typeof(AdapterRequest), typeof(AdapterInfo));
            RegisterServiceRequest(NetworkMessageTypes.Ids.GetAdapterConfiguration, typeof(AdapterRequest), typeof(AdapterConfiguration));
            RegisterServiceRequest(NetworkMessageTypes.Ids.SetAdapterConfiguration, typeof(AdapterConfiguration), typeof(EmptyNotification));
            RegisterServiceRequest(NetworkMessageTypes.Ids.DiscoverNetworks, typeof(AdapterRequest), typeof(WirelessNetworkInfoList));
            RegisterServiceRequest(NetworkMessageTypes.Ids.ConnectToNetwork, typeof(WirelessConnectionRequest), typeof(WirelessConnectionResponse));
            RegisterServiceRequest(NetworkMessageTypes.Ids.DisconnectNetwork, typeof(AdapterRequest), typeof(WirelessConnectionNotification));
            RegisterServiceRequest(NetworkMessageTypes.Ids.GetNetworkProfiles, typeof(ProfileRequest), typeof(NetworkProfilesList));
            RegisterServiceRequest(NetworkMessageTypes.Ids.SetNetworkProfiles, typeof(NetworkProfilesList), typeof(EmptyNotification));
            RegisterServiceRequest(NetworkMessageTypes.Ids.GetIPInfo, typeof(AdapterRequest), typeof(IPInfo));

            // Notifications answer no request; the service sends them on their own headers for
            // connection state, adapter readiness and signal changes.
            RegisterServiceNotification(NetworkMessageTypes.Ids.ConnectionStateNotification, typeof(WirelessConnectionNotification));

            RegisterServiceNotification(NetworkMessageTypes.Ids.NetworkAdapterReady, typeof(AdapterInfo));
            RegisterServiceNotification(NetworkMessageTypes.Ids.WirelessSignalChanged, typeof(WirelessNetworkInfo));
        }
    }
}
