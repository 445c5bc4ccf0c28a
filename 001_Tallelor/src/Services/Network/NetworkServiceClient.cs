/*
 * Gives callers a typed, blocking API over the network service: each method sends one request id
 * with its payload and waits for the reply type registered in NetworkServiceMessages. Where a
 * timeout parameter is offered, it defaults to int.MaxValue milliseconds. Enable, disable,
 * discover, connect and disconnect always wait int.MaxValue. OnCreateDefaultService builds an
 * in-process NetworkService.
 */
using Tallelor.ServiceFramework;
using Tallelor.System;
using System.Runtime.CompilerServices;

namespace Tallelor.Services.Network
{
    public class NetworkServiceClient : TallelorClientBase<NetworkMessageTypes.Ids>
    {
        public NetworkServiceClient() : this(ConfigurationLoader.GetServiceConfig(NetworkService.Name)) { }
        public NetworkServiceClient(ServiceConfiguration config) : base(config, new NetworkServiceMessages()) { }

        /// <summary>
        /// Passes this client's ServiceConfig, so both sides use the settings loaded under
        /// NetworkService.Name.
        /// </summary>
        protected override ITallelorServiceEndpoint OnCreateDefaultService()
        {
            return new NetworkService(ServiceConfig);
        }

        /// <summary>
        /// Returns as soon as the service's empty acknowledgement arrives, which the service sends
        /// before enabling the adapter; readiness is reported later through the NetworkAdapterReady
        /// notification.
        /// </summary>
        public void EnableAdapter(AdapterRequest adapterRequest)
        {
            SendNotificationWithResponse<EmptyNotification>(NetworkMessageTypes.Ids.EnableAdapter, adapterRequest, int.MaxValue);
        }

        public void DisableAdapter(AdapterRequest adapterRequest)
        {
            SendNotificationWithResponse<EmptyNotification>(NetworkMessageTypes.Ids.DisableAdapter, adapterRequest, int.MaxValue);
        }

        public AvailableAdapters GetNetworkAdapters(int timeoutInMs = int.MaxValue)
        {
            // The payload is null for this request, which is registered with EmptyNotification as
            // its request type.
            return SendNotificationWithResponse<AvailableAdapters>(NetworkMessageTypes.Ids.GetAdapters, null, timeoutInMs);
        }

        public AdapterConfiguration GetNetworkConfiguration(AdapterRequest adapterConfigurationRequest, int timeoutInMs = int.MaxValue)
        {
            return SendNotificationWithResponse<AdapterConfiguration>(NetworkMessageTypes.Ids.GetAdapterConfiguration, adapterConfigurationRequest, timeoutInMs);
        }

        public IPInfo GetIPInfo(AdapterRequest adapterConfigurationRequest, int timeoutInMs = int.MaxValue)
        {
            return SendNotificationWithResponse<IPInfo>(NetworkMessageTypes.Ids.GetIPInfo, adapterConfigurationRequest, timeoutInMs);
        }

        public void SetNetworkConfiguration(AdapterConfiguration adapterConfiguration, int timeoutInMs = int.MaxValue)
        {
            SendNotificationWithResponse<EmptyNotification>(NetworkMessageTypes.Ids.SetAdapterConfiguration, adapterConfiguration, timeoutInMs);
        }
        public WirelessNetworkInfoList DiscoverNetworks(AdapterRequest adapterRequest)
        {
            return SendNotificationWithResponse<WirelessNetworkInfoList>(NetworkMessageTypes.Ids.DiscoverNetworks, adapterRequest, int.MaxValue);
        }

        public NetworkProfilesList GetNetworkProfiles(ProfileRequest profileRequest, int timeoutInMs = int.MaxValue)
        {
            return SendNotificationWithResponse<NetworkProfilesList>(NetworkMessageTypes.Ids.GetNetworkProfiles, profileRequest, timeoutInMs);
        }

        public void SetNetworkProfiles(NetworkProfilesList profiles, int timeoutInMs = int.MaxValue)
        {
            SendNotificationWithResponse<EmptyNotification>(NetworkMessageTypes.Ids.SetNetworkProfiles, profiles, timeoutInMs);
        }

        /// <summary>
        /// The service answers this request only once the connection reaches ClientConnected or
        /// ClientConnectionFailed, and the wait is int.MaxValue ms, so the call blocks until one of
        /// those states is reported. The response object is discarded.
        /// </summary>
        public void Connect(WirelessConnectionRequest connection)
        {
            // This connection method returns once the attempt is in progress, via a notification
            SendNotificationWithResponse<WirelessConnectionResponse>(NetworkMessageTypes.Ids.ConnectToNetwork, connection, int.MaxValue);
        }

        public void Disconnect(AdapterRequest adapterRequest)
        {
            // Uses the untyped overload; the service's reply to a disconnect has no body.
            SendNotificationWithResponse(NetworkMessageTypes.Ids.DisconnectNetwork, adapterRequest, int.MaxValue);
        }
    }
}
