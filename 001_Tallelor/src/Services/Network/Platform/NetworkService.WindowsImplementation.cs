/*
 * Implements the network platform operations on Windows through the SimpleWifi WLAN client.
 * GetAdapterList creates the client and fills interfaceList, keyed by interface GUID. Every later
 * operation turns its AdapterId string back into a GUID to find its interface, so adapters must be
 * listed first. Discovery scans the adapter and merges duplicate SSIDs. A connect only goes ahead
 * when an OS profile named after the SSID exists. ManageConnection hooks a per-adapter
 * notification handler that forwards intermediate states, connects synchronously, waits for an IP
 * address and time sync, then sends one final state.
 */
using Tallelor.ServiceFramework;
using System.Collections.Generic;
using System;
using System.Linq;
using System.Xml.Linq;
using SimpleWifi.Win32;
using SimpleWifi.Win32.Interop;
using System.Diagnostics;
using System.Threading;
using System.Text;

namespace Tallelor.Services.Network.Platform
{
    internal class WindowsNetworkImplementation : NetworkPlatformImplementationBase
    {
        #region Private fields
        /// <summary>
        /// Replaced with a new WlanClient on every GetAdapterList call.
        /// </summary>
        private WlanClient client;
        /// <summary>
        /// Entries are only added or overwritten, never removed, so interfaces seen earlier stay
        /// reachable by their GUID.
        /// </summary>
        private Dictionary<Guid, WlanInterface> interfaceList = new Dictionary<Guid, WlanInterface>();
        private AutoResetEvent connectionListenerCompleted = new AutoResetEvent(false);
        /// <summary>
        /// The connection handler each adapter has, so the next connect can remove it.
        /// </summary>
        private Dictionary<WlanInterface, WlanInterface.WlanConnectionNotificationEventHandler> connectionHandlers = new Dictionary<WlanInterface, WlanInterface.WlanConnectionNotificationEventHandler>();
        #endregion

        /// <summary>
        /// List the Adapters on the device and instantiate the list of detail fields
        /// </summary>
        protected override List<AdapterInfo> GetAdapterList()
        {
            List<AdapterInfo> lstAdapter = new List<AdapterInfo>();
            client = new WlanClient();

            if (client.Interfaces != null)
            {
                foreach (WlanInterface interfaceAdapter in client.Interfaces)
                {
                    // The indexer replaces the entry for a GUID already stored, where Add would
                    // throw on repeated listing.
                    interfaceList[interfaceAdapter.InterfaceGuid] = interfaceAdapter;
                    if (interfaceAdapter != null)
                    {
                        // Every interface is reported as a Wi-Fi client, and its AdapterId is the
                        // GUID string that the other methods parse back.
                        lstAdapter.Add(new AdapterInfo()
                        {
                            AdapterType = NetworkAdapterType.WifiClient,
                            Description = interfaceAdapter.InterfaceDescription,
                            AdapterId = interfaceAdapter.InterfaceGuid.ToString()
                        });
                    }
                }
            }
            return lstAdapter;
        }

        /// <summary>
        /// Enable or activate an Adapter on the device
        /// </summary>
        protected override void OnEnableAdapter(AdapterInfo adapter, AdapterConfiguration configuration)
        {
            // Only the recorded state changes; no OS call is made, and the calling thread is
            // blocked for five seconds.
            adapter.CurrentState = AdapterState.Enabled;
            Thread.Sleep(5000);
        }

        /// <summary>
        /// Disable/Deactivate an Adapter
        /// </summary>
        protected override void OnDisableAdapter(AdapterInfo adapter)
        {
            adapter.CurrentState = AdapterState.Disabled;
        }

        /// <summary>
        /// Instantiate the Adapter level configurations for Wifi
        /// </summary>
        protected override void OnCreateAdapterConfiguration(AdapterConfiguration config, AdapterInfo item)
        {

        }

        /// <summary>
        /// Get the list of networks that were discovered by the Adapter
        /// </summary>
        protected override WirelessNetworkInfoList OnGetDiscoveredNetworks(string adapterId)
        {
            // Guid.Parse throws on a malformed id, and the dictionary indexer throws
            // KeyNotFoundException for an adapter that was never listed.
            var wifiInterface = this.interfaceList[Guid.Parse(adapterId)];
            Dictionary<string, WirelessNetworkInfo> scanSSIDList = new Dictionary<string, WirelessNetworkInfo>();

            //Scan to make sure the networks are up to date
            wifiInterface.Scan();

            foreach (WlanAvailableNetwork network in wifiInterface.GetAvailableNetworkList(0))
            {
                WlanAvailableNetwork localNetwork = network;
                var networkInfo = new WirelessNetworkInfo()
                {
                    Ssid = Encoding.UTF8.GetString(localNetwork.dot11Ssid.SSID).Trim('\0'),
                    SignalLevel = (int)localNetwork.wlanSignalQuality,
                    State = localNetwork.flags.HasFlag(WlanAvailableNetworkFlags.Connected) ? WirelessConnectionState.ClientConnected : WirelessConnectionState.ClientDisconnected
                };
                switch (localNetwork.dot11DefaultAuthAlgorithm)
                {
                    case Dot11AuthAlgorithm.IEEE80211_Open:
                        networkInfo.SecurityType = SecurityType.NoSecurity;
                        break;
                    case Dot11AuthAlgorithm.WPA_PSK:
                    case Dot11AuthAlgorithm.RSNA_PSK:
                        networkInfo.SecurityType = SecurityType.Wpa2;
                        break;
                    case Dot11AuthAlgorithm.WPA:
                        networkInfo.SecurityType = SecurityType.Wpa2;
                        break;
                    default:
                        networkInfo.SecurityType = SecurityType.NotSupportedType;
                        break;
                }

                // Networks with an empty SSID are dropped. For duplicates the first entry is kept
                // and only its state can change: a disconnected "Home" followed by a connected
                // "Home" gives one entry with the first entry's signal and security but
                // ClientConnected.
                if (!string.IsNullOrEmpty(networkInfo.Ssid))
                {
                    if (!scanSSIDList.ContainsKey(networkInfo.Ssid))
                        scanSSIDList[networkInfo.Ssid] = networkInfo;
                    else
                    {
                        if (networkInfo.State == WirelessConnectionState.ClientConnected)
                        {
                            // Override with the connected network, if is conencted
                            scanSSIDList[networkInfo.Ssid].State = WirelessConnectionState.ClientConnected;
                        }
                    }
                }
            }

            var networkList = new WirelessNetworkInfoList()
            {
                AdapterId = adapterId,
            };

            networkList.Networks.AddRange(scanSSIDList.Values);

            return networkList;
        }

        /// <summary>
        /// Get the currently stored network profiles
        /// Networks are stored in different configuration buckets
        /// </summary>
        protected override NetworkProfilesList OnGetProfiles(ProfileRequest profileRequest)
        {
            var networkProfileList = new NetworkProfilesList()
            {
                AdapterId = profileRequest.AdapterId
            };

            // Without OS profiles the answer comes entirely from NetworkProfileHelper, and the
            // list built above is used only on the OS path.
            if (!profileRequest.UseOSProfiles)
                return NetworkProfileHelper.GetNetworkProfiles(profileRequest.AdapterId);

            var wifiInterface = this.interfaceList[Guid.Parse(profileRequest.AdapterId)];
            if (wifiInterface != null)
            {
                foreach (var profile in wifiInterface.GetProfiles())
                {
                    var xmlString = wifiInterface.GetProfileXml(profile.profileName);
                    // First throws if a profile's XML has no authentication or encryption element,
                    // which aborts the whole listing.
                    var xmle = XDocument.Parse(xmlString)
                           .Root.Descendants().First(x => x.Name.LocalName == "authentication").Value;
                    var xmle2 = XDocument.Parse(xmlString)
                           .Root.Descendants().First(x => x.Name.LocalName == "encryption").Value;
                    // Each OS profile is reported under its profile name, with an empty pass key
                    // and no credentials read from the XML.
                    networkProfileList.NetworkProfiles.Add(new WirelessConnectionRequest()
                    {
                        Remember = true,
                        Ssid = profile.profileName,
                        AdapterId = profileRequest.AdapterId,
                        PassKey = String.Empty,
                        Encrypted = false
                    });

                }

            }
            return networkProfileList;

        }

        /// <summary>
        /// Set/Add a network profile to the configurations
        /// </summary>
        protected override void OnSetProfiles(NetworkProfilesList profilesList)
        {
            NetworkProfileHelper.SetNetworkProfiles(profilesList);
        }

        /// <summary>
        /// Connect to a specified Wi-fi Network with supplied credentials.
        /// </summary>
        protected override void OnConnect(TallelorMessageHeader header, WirelessConnectionRequest connectionRequest)
        {
            // Connects only when an OS profile with a name equal to the SSID already exists;
            // otherwise the request is answered as failed.
            var wifiInterface = this.interfaceList[Guid.Parse(connectionRequest.AdapterId)];            
            // The profile name must equal the SSID exactly, with case-sensitive string comparison.
            WlanProfileInfo[] profile = wifiInterface.GetProfiles();
            if (Array.Exists(profile, x => x.profileName == connectionRequest.Ssid))
                ManageConnection(header, wifiInterface, connectionRequest);
            else
                NetworkService.SendConnectionStateNotification(header, WirelessConnectionState.ClientConnectionFailed, connectionRequest.AdapterId, connectionRequest.Ssid);
        }

        /// <summary>
        /// Disconnect from a Wi-fi Networks by diconnecting the Adapter
        /// </summary>
        protected override void OnDisconnect(TallelorMessageHeader header, string adapterId)
        {
            var wifiInterface = this.interfaceList[Guid.Parse(adapterId)];
            {
                // The disconnected notification below is sent afterwards, with an empty SSID,
                // whatever the adapter does.
                wifiInterface.Disconnect();
            }
            NetworkService.SendConnectionStateNotification(header, WirelessConnectionState.ClientDisconnected, adapterId, string.Empty);
        }

        #region Private methods
        /// <summary>Manage a connection to the network</summary>
        private void ManageConnection(TallelorMessageHeader header, WlanInterface adapter, WirelessConnectionRequest connectionRequest)
        {
            // The previous connect's handler is removed, so only this request's header and
            // request are used.
            adapter.WlanConnectionNotification -= connectionHandlers.GetValueOrDefault(adapter);
            // The handler captures this call's header and request. It forwards every state except
            // ClientConnected, because that state is sent once at the end, after the IP and time
            // waits.
            connectionHandlers[adapter] = delegate (WlanNotificationData notifyData, WlanConnectionNotificationData connNotifyData)
            {
                WirelessConnectionState state = GetNotificationState(notifyData, connNotifyData);

                if (state != WirelessConnectionState.ClientConnected)
                    NetworkService.SendConnectionStateNotification(header, state, connectionRequest.AdapterId, connectionRequest.Ssid);
            };
            // The stored delegate is the exact instance removed at the next connect; on the first
            // connect GetValueOrDefault gives null, and removing null has no effect.
            adapter.WlanConnectionNotification += connectionHandlers[adapter];

            // The timeout is given in milliseconds, so a wait of 10 seconds becomes 10000.
            bool hasConnected = adapter.ConnectSynchronously(WlanConnectionMode.Profile, Dot11BssType.Any, connectionRequest.Ssid, (connectionRequest.WaitForConnectionSeconds * 1000));
            if (hasConnected)
            {
                // The profile is saved in the helper's store only after a successful connect.
                if (connectionRequest.Remember)
                    NetworkProfileHelper.AddNetworkProfile(connectionRequest);

                var hasValidIp = WaitForIPAddress(header, connectionRequest);
                var hasValidTime = WaitForTimeSync(header, connectionRequest);
            }

            // The final state depends only on hasConnected; the results of the IP and time waits
            // do not change it.
            NetworkService.SendConnectionStateNotification(header, hasConnected ? WirelessConnectionState.ClientConnected : WirelessConnectionState.ClientConnectionFailed,
                connectionRequest.AdapterId, connectionRequest.Ssid);

        }

        /// <summary>
        /// Starts from ClientReady, so any notification code not listed below stays ClientReady and
        /// is logged. The boxed code matches at most one of the two enum checks. An ACM
        /// ConnectionAttemptFail, for example, becomes ClientConnectionFailed, while an MSM
        /// RoamingStart counts as ClientConnected and is therefore not forwarded by the connection
        /// handler.
        /// </summary>
        private WirelessConnectionState GetNotificationState(WlanNotificationData notifyData, WlanConnectionNotificationData connNotifyData)
        {
            var notificationState = WirelessConnectionState.ClientReady;

            if (notifyData.NotificationCode is WlanNotificationCodeMsm)
            {
                switch ((WlanNotificationCodeMsm)notifyData.NotificationCode)
                {
                    case WlanNotificationCodeMsm.Authenticating:
                        notificationState = WirelessConnectionState.ClientIdentifying;
                        break;
                    case WlanNotificationCodeMsm.Connected:
                    case WlanNotificationCodeMsm.RoamingStart:
                        notificationState = WirelessConnectionState.ClientConnected;
                        break;
                    case WlanNotificationCodeMsm.Disconnected:
                        notificationState = WirelessConnectionState.ClientDisconnected;
                        break;
                    default:
                        Tallelor.ServiceFramework.TallelorLogging.LogMessage(Tallelor.ServiceFramework.TallelorVerbosity.Low, $"   MSM:{notifyData.NotificationCode}");
                        break;
                }
            }

            if (notifyData.NotificationCode is WlanNotificationCodeAcm)
            {
                switch ((WlanNotificationCodeAcm)notifyData.NotificationCode)
                {
                    case WlanNotificationCodeAcm.ConnectionStart:
                        notificationState = WirelessConnectionState.ClientConnecting;
                        break;
                    case WlanNotificationCodeAcm.ConnectionComplete:
                        notificationState = WirelessConnectionState.ClientConnected;
                        break;
                    case WlanNotificationCodeAcm.ConnectionAttemptFail:
                        notificationState = WirelessConnectionState.ClientConnectionFailed;
                        break;
                    case WlanNotificationCodeAcm.Disconnected:
                        notificationState = WirelessConnectionState.ClientDisconnected;
                        break;
                    case WlanNotificationCodeAcm.Disconnecting:
                        notificationState = WirelessConnectionState.ClientDisconnecting;
                        break;
                    default:
                        Tallelor.ServiceFramework.TallelorLogging.LogMessage(Tallelor.ServiceFramework.TallelorVerbosity.Low, $"   ACM:{notifyData.NotificationCode}");
                        break;

                }

            }
            Debug.WriteLine($"     GNS:{notificationState}");
            return notificationState;
        }

        protected override bool WaitForTimeSync(TallelorMessageHeader messageHeader, WirelessConnectionRequest connectionRequest)
        {
            // Sends the waiting-for-time state and reports success immediately, without waiting.
            this.NetworkService.SendConnectionStateNotification(messageHeader, WirelessConnectionState.ClientWaitingForTime, connectionRequest.AdapterId,connectionRequest.Ssid);
            return true;
        }
        #endregion
    }

}
