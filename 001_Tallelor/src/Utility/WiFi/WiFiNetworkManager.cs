/*
 * Tracks nearby Wi-Fi networks and the connection state of one Wi-Fi client adapter through a
 * NetworkServiceClient. Init stores the client and optional dispatcher, subscribes
 * HandleDataMessage to notifications and configures the first Wi-Fi client adapter on a background
 * task, which sets defaultAdapterRequest. An adapter-ready notification starts DiscoverNetworks,
 * whose result UpdateNetworkList copies into AvailableNetworks. The shared selectedIndex is moved
 * by MoveUp, MoveDown, the SelectedNetwork setter and notifications, and ConnectNetwork uses it to
 * pick the target SSID. Init must be called before any other member that uses the client.
 */
using Tallelor.Dispatch;
using Tallelor.ServiceFramework;
using Tallelor.Services.Network;

namespace Tallelor.Utility.WiFi
{
    #nullable enable
    public sealed class WiFiNetworkManager
    {
        private NetworkServiceClient client;

        public event EventHandler? NetworkListChanged;
        public event EventHandler<WirelessConnectionState>? ConnectionStateChanged;
        public event EventHandler<WirelessNetworkInfo>? SelectedNetworkChanged;

        // Boolean flag that indicates if a Wireless Adapter has been found and enabled to search for networks.
        public bool AdapterEnabled { get; private set; } = false;
        private Dispatcher dispatcher;
        /// <summary>
        /// Null until ConfigureAdapter finds a Wi-Fi client adapter, so connect, disconnect and
        /// discovery calls made before that pass a null request.
        /// </summary>
        private AdapterRequest defaultAdapterRequest;

        public WirelessNetworkInfo? ConnectedNetwork { get; private set; } = null;
        
        /// Gets the currently selected network.
        private int selectedIndex = 0;
        /// <summary>
        /// The getter repairs a stale index: with three networks and selectedIndex 5 it resets the
        /// index to 0 and returns the first network. With no networks it returns a new placeholder
        /// whose SSID is "No Networks Found".
        /// </summary>
        public WirelessNetworkInfo SelectedNetwork {
            get {
                if (selectedIndex >= 0 && selectedIndex < AvailableNetworks.Count)
                {
                    return AvailableNetworks[selectedIndex];
                } else if (AvailableNetworks.Count > 0)
                {
                    selectedIndex = 0;
                    return AvailableNetworks.First();
                }
                return new WirelessNetworkInfo() { Ssid = "No Networks Found", SignalLevel = 0 };
            }
            set {
                if (value != null)
                {
                    // IndexOf gives -1 for a value not in the list, so the getter then falls back
                    // to the first network and resets the index to 0.
                    selectedIndex = AvailableNetworks.IndexOf(value);
                    SelectedNetworkChanged?.Invoke(this, SelectedNetwork);
                }
            }
        }

        /// <summary>
        /// Holds at most one request per SSID added by ConnectNetwork; HandleDataMessage removes
        /// the entry when a connection to that SSID fails.
        /// </summary>
        private readonly List<WirelessConnectionRequest> networkProfilesList = new List<WirelessConnectionRequest>();
        /// <summary>
        /// Matches by SSID of the current selection, so with an empty list it compares against the
        /// placeholder SSID.
        /// </summary>
        public WirelessConnectionRequest? SelectedNetworkProfile => networkProfilesList.FirstOrDefault((WirelessConnectionRequest x) => x.Ssid == SelectedNetwork?.Ssid);

        /// Gets the connection state of the network.
        public WirelessConnectionState ConnectionState { get; private set; } = WirelessConnectionState.ClientDisconnected;

        /// Gets the list of connected network acesspoints.
        public List<WirelessNetworkInfo> AvailableNetworks { get; private set; } = new List<WirelessNetworkInfo>();

        public WiFiNetworkManager()
        {
        }

        /// <summary>
        /// Connects to the currently selected network.
        /// </summary>
        public void ConnectNetwork(string password = null, int waitTime = 30, int ipWaitTime = 60, int timeSyncWaitTime = 60)
        {
            WirelessConnectionRequest profile;
            // A new request is made only when none is saved for this SSID (an open network has no
            // password). Otherwise the saved request is reused and the password is ignored.
            if(SelectedNetworkProfile == null)
            {
                // A null password becomes an empty PassKey, and AdapterId comes from the adapter
                // chosen in ConfigureAdapter.
                profile = new WirelessConnectionRequest() { AdapterId = defaultAdapterRequest.AdapterId, PassKey = password ?? "", Remember = true, Ssid = SelectedNetwork.Ssid, WaitForConnectionSeconds = waitTime, WaitForIPAddressSeconds = ipWaitTime, WaitForTimeSyncSeconds = timeSyncWaitTime };
                networkProfilesList.Add(profile);
            }
            else
            {
                profile = SelectedNetworkProfile;
            }
            // Locking on the client serializes this call with the other locked client calls,
            // including the adapter setup task started by Init.
            lock (client)
            {
                client.Connect(profile);
            }
        }

        /// <summary>
        /// Disconnects from the current network.
        /// </summary>
        public void Disconnect()
        {
            lock (client)
            {
                client.Disconnect(defaultAdapterRequest);
            }
        }

        /// <summary>
        /// Update the list of Available Networks.
        /// </summary>
        public void DiscoverNetworks()
        {
            AvailableNetworks.Clear();
            // Listeners are told the list is empty before the scan runs, so they do not keep
            // showing stale entries.
            NetworkListChanged?.Invoke(this, EventArgs.Empty);
            if (dispatcher != null)
            {
                // The discovery call and UpdateNetworkList are handed to the dispatcher, so this
                // method returns without waiting for the list.
                dispatcher.InvokeDispatcherAsync(() => client.DiscoverNetworks(defaultAdapterRequest), UpdateNetworkList);
            }
            else
            {
                var task = Task.Run(() =>
                {
                    lock (client)
                    {
                        return client.DiscoverNetworks(defaultAdapterRequest);
                    }
                });
                // Reading Result blocks the caller until discovery finishes; the list is then
                // rebuilt on this thread.
                UpdateNetworkList(task.Result);
            }
        }

        public IPInfo GetIPInfo()
        {
            return client.GetIPInfo(defaultAdapterRequest);
        }

        /// <summary>
        /// Moves up to the next connection network in the list.  The list loops if end of list is reached.
        /// </summary>
        public void MoveUp()
        {
            // Wraps upward: with three networks, index 0 becomes -1 and then 2. With an empty list
            // the index ends at -1, and SelectedNetwork returns the placeholder.
            selectedIndex--;

            if (selectedIndex >= AvailableNetworks.Count)
                selectedIndex = 0;

            if (selectedIndex < 0)
                selectedIndex = AvailableNetworks.Count - 1;

            SelectedNetworkChanged?.Invoke(this, SelectedNetwork);
        }

        /// <summary>
        /// Moves down to the next connection network in the list.  The list loops if start of list is reached.
        /// </summary>
        public void MoveDown()
        {
            // Wraps downward: with three networks, index 2 becomes 3 and then 0. The first check
            // also resets an index left too large by a shorter list.
            selectedIndex++;

            if (selectedIndex >= AvailableNetworks.Count)
                selectedIndex = 0;

            if (selectedIndex < 0)
                selectedIndex = AvailableNetworks.Count - 1;

            SelectedNetworkChanged?.Invoke(this, SelectedNetwork);
        }

        /// <summary>
        /// Only TallelorNotificationArgs are handled. A connection notification is matched by its
        /// object type, while the signal and adapter-ready cases are matched by TransportId.
        /// </summary>
        public void HandleDataMessage(object? model, EventArgs args)
        {
            if (args is NetworkServiceClient.TallelorNotificationArgs notificationArgs)
            {
                object notification = notificationArgs.NotificationObject;
                if(notification is WirelessConnectionNotification info)
                {
                    if (info.State == WirelessConnectionState.ClientConnectionFailed)
                    {
                        // Dropping the saved request for the failed SSID makes the next
                        // ConnectNetwork build a new one, so a corrected password is used.
                        networkProfilesList.Remove(networkProfilesList.FirstOrDefault((WirelessConnectionRequest x) => x.Ssid == info.Ssid));
                    }
                    if (info.State != WirelessConnectionState.ClientDisconnected)
                    {
                        // Every state except ClientDisconnected, failure included, records the
                        // matching network as connected and selects it. The network is null when
                        // the SSID is not in the current list.
                        var network = AvailableNetworks.FirstOrDefault((WirelessNetworkInfo x) => x.Ssid == info.Ssid);
                        if(network != null)
                            selectedIndex = AvailableNetworks.IndexOf(network);
                        ConnectedNetwork = network;
                    }
                    else
                    {
                        ConnectedNetwork = null;
                    }
                    ConnectionState = info.State;

                    ConnectionStateChanged?.Invoke(this, ConnectionState);
                }
                else if (notificationArgs.TransportId == NetworkMessageTypes.Ids.WirelessSignalChanged)
                {
                    WirelessNetworkInfo info2 = notificationArgs.NotificationObject as WirelessNetworkInfo;
                    TallelorLogging.LogMessage(TallelorVerbosity.Low, $"Signal: {info2.SignalLevel} Network: {info2.Ssid}");
                }
                else if (notificationArgs.TransportId == NetworkMessageTypes.Ids.NetworkAdapterReady)
                {
                    // Some drivers may not start the adpater until requested...
                    AdapterEnabled = true;
                    // Discovery starts only when the adapter reports ready, not in Init.
                    DiscoverNetworks();
                }
            }
        }

        /// <summary>
        /// The client and dispatcher must be set before anything else here uses them. Notifications
        /// are routed through the given dispatcher when there is one, otherwise straight
        /// from the client event.
        /// </summary>
        public void Init(NetworkServiceClient client, Dispatcher dispatcher = null)
        {
            // Both fields are stored before the handler is registered, so a notification that
            // arrives at once finds them set.
            this.client = client;
            this.dispatcher = dispatcher;
            lock (client)
            {
                if (dispatcher != null)
                    dispatcher.RegisterCallback(HandleDataMessage, client);
                else
                    client.NotificationReceived += HandleDataMessage;
            }

            // The task is not awaited, so Init returns before the adapter is configured and
            // ConfigureAdapter's result is discarded.
            var startTask = Task.Run(() =>
            {
               
                using (TallelorStopwatch trace = new TallelorStopwatch("Start Networking"))
                {
                    ConfigureAdapter(client);                    
                }
            });
        }

        private void UpdateNetworkList(WirelessNetworkInfoList list)
        {
            // Rebuilt from scratch on each result. If several entries report ClientConnected, the
            // last one sets the state, ConnectedNetwork and the selection.
            AvailableNetworks.Clear();
            foreach (WirelessNetworkInfo network in list.Networks)
            {
                AvailableNetworks.Add(network);
                if (network.State == WirelessConnectionState.ClientConnected)
                {
                    ConnectionState = network.State;
                    ConnectedNetwork = network;
                    selectedIndex = AvailableNetworks.Count - 1;
                }
            }
            NetworkListChanged?.Invoke(this, EventArgs.Empty);
            // Raised after every rebuild, even when the state has not changed.
            ConnectionStateChanged?.Invoke(this, ConnectionState);
        }

        /// <summary>
        /// Configure the Adapter for WiFi client use.
        /// </summary>
        private bool ConfigureAdapter(NetworkServiceClient client)
        {
            AvailableAdapters avail;
            AdapterInfo adap;
            lock (client)
            {
                TallelorLogging.LogMessage(TallelorVerbosity.Low, "Getting Adapters 2000");
                // The Wi-Fi client is taken as the first adapter whose type is WifiClient; other
                // adapters are ignored.
                avail = client.GetNetworkAdapters(2000);
                adap = avail.Adapters.FirstOrDefault((AdapterInfo x) => x.AdapterType == NetworkAdapterType.WifiClient);
                TallelorLogging.LogMessage(TallelorVerbosity.Low, $"Recieved {avail.Adapters.Count}  {adap != null} Adapters");

                if (adap == null)
                {
                    // Returning here leaves defaultAdapterRequest unset, and the adapter is never
                    // enabled.
                    return false;
                }

                defaultAdapterRequest = new AdapterRequest() { AdapterId = adap?.AdapterId };
                AdapterConfiguration config = client.GetNetworkConfiguration(defaultAdapterRequest);
                TallelorLogging.LogMessage(TallelorVerbosity.Low, "Configuring WiFi Adapter");
                TallelorLogging.LogMessage(TallelorVerbosity.Low, $"    Adapter is Configured for {adap.AdapterType}");

                // Replaces the adapter's client IP settings with DHCP before the configuration is
                // written back.
                config.ClientConfiguration = new IPConfiguration() { ConnectionType = IPAddressConfiguration.Dhcp };
                TallelorLogging.LogMessage(TallelorVerbosity.Low, "");
                TallelorLogging.LogMessage(TallelorVerbosity.Low, "    Setting Configuration for " + config.AdapterId);
                client.SetNetworkConfiguration(config);
                avail = client.GetNetworkAdapters();
                // The adapter list is queried again after the new configuration, and the return
                // value reflects this second lookup.
                adap = avail.Adapters.FirstOrDefault((AdapterInfo x) => x.AdapterType == NetworkAdapterType.WifiClient);
                client.EnableAdapter(defaultAdapterRequest);
            }
            return (adap != null);
        }
    }
    #nullable disable
}
