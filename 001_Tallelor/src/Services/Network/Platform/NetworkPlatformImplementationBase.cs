using Tallelor.ServiceFramework;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;

namespace Tallelor.Services.Network.Platform
{
    /// <summary>
    /// What NetworkService asks of a platform: the adapters and their configurations are kept
    /// here, the platform work is done by the On* methods of each implementation.
    /// </summary>
    internal abstract class NetworkPlatformImplementationBase
    {
        private List<AdapterInfo> adapters = new List<AdapterInfo>();
        private readonly Dictionary<string, AdapterConfiguration> configurations = new Dictionary<string, AdapterConfiguration>();

        protected NetworkService NetworkService { get; private set; }

        protected abstract List<AdapterInfo> GetAdapterList();
        protected abstract void OnEnableAdapter(AdapterInfo adapter, AdapterConfiguration configuration);
        protected abstract void OnDisableAdapter(AdapterInfo adapter);
        protected abstract void OnCreateAdapterConfiguration(AdapterConfiguration config, AdapterInfo item);
        protected abstract WirelessNetworkInfoList OnGetDiscoveredNetworks(string adapterId);
        protected abstract NetworkProfilesList OnGetProfiles(ProfileRequest profileRequest);
        protected abstract void OnSetProfiles(NetworkProfilesList profilesList);
        protected abstract void OnConnect(TallelorMessageHeader messageHeader, WirelessConnectionRequest connectionRequest);
        protected abstract void OnDisconnect(TallelorMessageHeader header, string adapterId);

        /// <summary>
        /// Creates one configuration per adapter: client mode for a WiFi client, access point mode
        /// for an access point, no mode otherwise.
        /// </summary>
        public void Init(NetworkService networkService)
        {
            NetworkService = networkService;
            adapters = GetAdapterList();
            foreach (var item in adapters)
            {
                var config = new AdapterConfiguration()
                {
                    AdapterId = item.AdapterId,
                    AdapterMode = item.AdapterType == NetworkAdapterType.WifiClient ? AdapterMode.Client
                        : item.AdapterType == NetworkAdapterType.WifiAccessPoint ? AdapterMode.AccessPoint : AdapterMode.NoMode
                };
                OnCreateAdapterConfiguration(config, item);
                configurations[item.AdapterId] = config;
            }
        }

        public AvailableAdapters GetAdapters()
        {
            adapters = GetAdapterList();
            var result = new AvailableAdapters();
            result.Adapters.AddRange(adapters);
            return result;
        }

        public AdapterConfiguration GetAdapterConfiguration(string adapterId)
        {
            return configurations[adapterId];
        }

        /// <summary>
        /// Kept until the adapter is next enabled, which applies it.
        /// </summary>
        public void UpdateConfiguration(AdapterConfiguration configuration)
        {
            configurations[configuration.AdapterId] = configuration;
        }

        public AdapterInfo EnableAdapter(AdapterRequest request)
        {
            var adapter = adapters.First(x => x.AdapterId == request.AdapterId);
            OnEnableAdapter(adapter, configurations[adapter.AdapterId]);
            return adapter;
        }

        public AdapterInfo DisableAdapter(AdapterRequest request)
        {
            var adapter = adapters.First(x => x.AdapterId == request.AdapterId);
            OnDisableAdapter(adapter);
            return adapter;
        }

        public WirelessNetworkInfoList Discover(string adapterId)
        {
            return OnGetDiscoveredNetworks(adapterId);
        }

        public NetworkProfilesList GetProfiles(ProfileRequest profileRequest)
        {
            return OnGetProfiles(profileRequest);
        }

        public void SetProfiles(NetworkProfilesList profilesList)
        {
            OnSetProfiles(profilesList);
        }

        /// <summary>
        /// The attempt reports through NetworkService.SendConnectionStateNotification with this
        /// request's header. It runs on the service's handler thread, because the final answer goes
        /// out on the router socket, which only that thread may use.
        /// </summary>
        public void Connect(TallelorMessageHeader messageHeader, WirelessConnectionRequest connectionRequest)
        {
            OnConnect(messageHeader, connectionRequest);
        }

        public void Disconnect(TallelorMessageHeader header, string adapterId)
        {
            OnDisconnect(header, adapterId);
        }

        /// <summary>
        /// The first IPv4 address of the operating system's interface named like the adapter;
        /// empty when there is none.
        /// </summary>
        public IPInfo GetIPInfo(AdapterRequest request)
        {
            var address = NetworkInterface.GetAllNetworkInterfaces()
                .Where(x => x.Name == request.AdapterId)
                .SelectMany(x => x.GetIPProperties().UnicastAddresses)
                .FirstOrDefault(x => x.Address.AddressFamily == AddressFamily.InterNetwork);
            return new IPInfo() { IPAddress = address?.Address.ToString() ?? "" };
        }

        /// <summary>
        /// Reports ClientWaitingForIp, then checks once a second until the adapter has an address
        /// or WaitForIPAddressSeconds have passed.
        /// </summary>
        protected bool WaitForIPAddress(TallelorMessageHeader messageHeader, WirelessConnectionRequest connectionRequest)
        {
            NetworkService.SendConnectionStateNotification(messageHeader, WirelessConnectionState.ClientWaitingForIp, connectionRequest.AdapterId, connectionRequest.Ssid);
            var request = new AdapterRequest() { AdapterId = connectionRequest.AdapterId };
            var timeoutTime = DateTime.Now.AddSeconds(connectionRequest.WaitForIPAddressSeconds);
            while (GetIPInfo(request).IPAddress == "")
            {
                if (DateTime.Now >= timeoutTime)
                    return false;
                Thread.Sleep(1000);
            }
            return true;
        }

        protected virtual bool WaitForTimeSync(TallelorMessageHeader messageHeader, WirelessConnectionRequest connectionRequest)
        {
            return true;
        }
    }
}
