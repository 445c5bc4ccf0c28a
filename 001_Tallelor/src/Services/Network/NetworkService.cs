/*
 * Hosts the network service. The constructor picks a platform-specific implementation, and each
 * incoming request id becomes one call on it, with the result sent back on the request's header.
 * Most requests are answered straight away. EnableAdapter answers first and then sends a
 * NetworkAdapterReady notification. ConnectToNetwork is answered later, when
 * SendConnectionStateNotification reports a final state. Init receives this service, which gives
 * the implementation access to the internal send methods for signal and connection-state
 * notifications.
 */
using Tallelor.ServiceFramework;
using Tallelor.Services.Network.Platform;
using Tallelor.System;
using Tallelor.Utility;
using System;
using System.Runtime.InteropServices.ComTypes;

namespace Tallelor.Services.Network
{
    [TallelorService(Name)]
    public class NetworkService : TallelorServiceBase<NetworkMessageTypes.Ids>
    {
        public const string Name = "NetworkService";
        /// <summary>
        /// Set once in the constructor; every handler goes through this one instance.
        /// </summary>
        NetworkPlatformImplementationBase networkInterface;

        /// <summary>
        /// Any platform other than the three listed throws NotImplementedException, so the
        /// constructor fails.
        /// </summary>
        internal static NetworkPlatformImplementationBase GetInterop()
        {
            switch (SystemInfo.CurrentPlatform)
            {
                case PlatformFamily.Windows64:
                    return new WindowsNetworkImplementation();

                case PlatformFamily.OpenViewLinux:
                    return new STNetworkImplementation();

                case PlatformFamily.Ubuntu64:
                    return new UbuntuNetworkImplementation();
            }
            throw new NotImplementedException();
        }

        public NetworkService() : this(ConfigurationLoader.GetServiceConfig(Name)) { }

        public NetworkService(ServiceConfiguration config) : base(config, new NetworkServiceMessages())
        {
            using (var t = new TallelorStopwatch("Create NetworkService"))
            {
                // The implementation must exist before Init runs, and Init gets this service so it
                // can send notifications back. The stopwatch times the two stages separately.
                networkInterface = GetInterop();
                t.ResetTiming("Interop Loaded");
                networkInterface.Init(this);
                t.StopTiming("Network Init Completed");
            }
        }

        /// <summary>
        /// Messages are cast with as, so a payload of the wrong type reaches its handler as null,
        /// and handlers that read AdapterId then throw. Ids not listed here get no reply at all.
        /// </summary>
        protected override void OnHandleReceive(TallelorMessageHeader messageHeader, object message)
        {
            switch ((NetworkMessageTypes.Ids)messageHeader.TransportId)
            {
                case NetworkMessageTypes.Ids.GetAdapters:
                    GetAdapters(messageHeader);
                    break;

                case NetworkMessageTypes.Ids.GetAdapterConfiguration:
                    GetAdapterConfiguration(messageHeader, message as AdapterRequest);
                    break;

                case NetworkMessageTypes.Ids.SetAdapterConfiguration:
                    SetAdapterConfiguration(messageHeader, message as AdapterConfiguration);
                    break;

                case NetworkMessageTypes.Ids.EnableAdapter:
                    EnableAdapter(messageHeader, message as AdapterRequest);
                    break;

                case NetworkMessageTypes.Ids.DisableAdapter:
                    DisableAdapter(messageHeader, message as AdapterRequest);
                    break;

                case NetworkMessageTypes.Ids.DiscoverNetworks:
                    Discover(messageHeader, message as AdapterRequest);
                    break;

                case NetworkMessageTypes.Ids.GetNetworkProfiles:
                    GetNetworkProfiles(messageHeader, message as ProfileRequest);
                    break;

                case NetworkMessageTypes.Ids.SetNetworkProfiles:
                    SetNetworkProfiles(messageHeader, message as NetworkProfilesList);
                    break;

                case NetworkMessageTypes.Ids.ConnectToNetwork:
                    ConnectToNetwork(messageHeader, message as WirelessConnectionRequest);
                    break;

                case NetworkMessageTypes.Ids.DisconnectNetwork:
                    Disconnect(messageHeader, message as AdapterRequest);
                    break;

                case NetworkMessageTypes.Ids.GetIPInfo:
                    GetIpInfo(messageHeader, message as AdapterRequest);
                    break;
            }
        }

        private void GetIpInfo(TallelorMessageHeader messageHeader, AdapterRequest adapterRequest)
        {
            var resp = networkInterface.GetIPInfo(adapterRequest);
            SendMessageInternal(messageHeader, resp);
        }

        /// <summary>
        /// The caller's reply carries no data. The adapter state arrives in the NetworkAdapterReady
        /// notification, which is sent after the implementation's EnableAdapter returns.
        /// </summary>
        void EnableAdapter(TallelorMessageHeader messageHeader, AdapterRequest adapterRequest)
        {
            // Return the notification that the adapter has been requested to startup ... we dont wait for it to finish
            SendMessageInternal(messageHeader, null);

            // Now send the network adapter ready notification
            var notificationHeader = new TallelorMessageHeader { TransportId = EnumExtensions.EnumToInt(NetworkMessageTypes.Ids.NetworkAdapterReady) };
            var notification = networkInterface.EnableAdapter(adapterRequest);
            SendMessageInternal(notificationHeader, notification, true);
        }

        /// <summary>
        /// Unlike enabling, disabling waits for the implementation and sends its result back as the
        /// reply.
        /// </summary>
        void DisableAdapter(TallelorMessageHeader messageHeader, AdapterRequest adapterRequest)
        {
            var notification = networkInterface.DisableAdapter(adapterRequest);
            SendMessageInternal(messageHeader, notification);
        }

        private void ConnectToNetwork(TallelorMessageHeader messageHeader, WirelessConnectionRequest connectionRequest)
        {
            networkInterface.Connect(messageHeader, connectionRequest);
            // Whether we can connect or not is a latter on event: the request is answered once,
            // with the final state, by SendConnectionStateNotification.
        }

        /// <summary>
        /// The empty reply goes out after the implementation's Disconnect returns; a null request
        /// throws before anything is sent.
        /// </summary>
        private void Disconnect(TallelorMessageHeader messageHeader, AdapterRequest request)
        {
            networkInterface.Disconnect(messageHeader, request.AdapterId);
            // Whether we can disconnect or not is a latter on event
            SendMessageInternal(messageHeader, null);
        }

        private void GetNetworkProfiles(TallelorMessageHeader messageHeader, ProfileRequest profileRequest)
        {
            var result = networkInterface.GetProfiles(profileRequest);
            SendMessageInternal(messageHeader, result);
        }

        private void SetNetworkProfiles(TallelorMessageHeader messageHeader, NetworkProfilesList profileRequest)
        {
            networkInterface.SetProfiles(profileRequest);
            SendMessageInternal(messageHeader, null);
        }

        void GetAdapters(TallelorMessageHeader messageHeader)
        {
            var adapters = networkInterface.GetAdapters();
            SendMessageInternal(messageHeader, adapters);
        }

        void GetAdapterConfiguration(TallelorMessageHeader messageHeader, AdapterRequest request)
        {
            var config = networkInterface.GetAdapterConfiguration(request.AdapterId);
            SendMessageInternal(messageHeader, config);
        }

        /// <summary>
        /// The empty reply is sent only after the implementation has applied the configuration;
        /// SetNetworkProfiles follows the same order.
        /// </summary>
        void SetAdapterConfiguration(TallelorMessageHeader messageHeader, AdapterConfiguration adapterConfiguration)
        {
            networkInterface.UpdateConfiguration(adapterConfiguration);
            SendMessageInternal(messageHeader, null);
        }

        void Discover(TallelorMessageHeader messageHeader, AdapterRequest request)
        {
            var networksList = networkInterface.Discover(request.AdapterId);
            SendMessageInternal(messageHeader, networksList);
        }

        /// <summary>
        /// Sent with a fresh WirelessSignalChanged header as a notification, not as a reply to a
        /// request.
        /// </summary>
        internal void SendWirelessNetworkInfo(TallelorMessageHeader messageHeader, WirelessNetworkInfo info)
        {
            var notificationHeader = new TallelorMessageHeader { TransportId = EnumExtensions.EnumToInt(NetworkMessageTypes.Ids.WirelessSignalChanged) };
            SendMessageInternal(notificationHeader, info, true);
        }
        /// <summary>
        /// Every state change is published as a ConnectionStateNotification. Only ClientConnected
        /// and ClientConnectionFailed also answer the pending ConnectToNetwork request on
        /// messageHeader, so any other state leaves the caller waiting. Example: a run that reports
        /// two other states and then ClientConnected sends three notifications and one reply.
        /// </summary>
        internal void SendConnectionStateNotification(TallelorMessageHeader messageHeader, WirelessConnectionState connectionResult, string adapterId, string ssid)
        {
            WirelessConnectionNotification response = new WirelessConnectionNotification { AdapterId = adapterId, State = connectionResult, Ssid = ssid };
            var notificationHeader = new TallelorMessageHeader { TransportId = EnumExtensions.EnumToInt(NetworkMessageTypes.Ids.ConnectionStateNotification) };
            SendMessageInternal(notificationHeader, response, true);
            if (connectionResult == WirelessConnectionState.ClientConnected || connectionResult == WirelessConnectionState.ClientConnectionFailed)
                SendMessageInternal(messageHeader, new WirelessConnectionResponse { AdapterId = adapterId, Ssid = ssid, State = connectionResult });
        }
    }
}
