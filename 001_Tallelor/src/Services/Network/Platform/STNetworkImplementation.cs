/*
 * Drives an ESP-based Wi-Fi module on Linux for the network service. It enables and disables the
 * adapter, scans for networks, joins and leaves them, and reports each connection state through
 * NetworkService notifications. Every call to the module goes through interopList, which maps an
 * adapter id to one ESPInterop and a named mutex; AcquireInterop locks that mutex, and the
 * InteropLock it returns releases it when its using block ends. OnCreateAdapterConfiguration must
 * register an adapter before any other method can take its lock. After a successful connect, a
 * background task polls the link every second under the same lock, and OnDisconnect uses
 * tokenSource and disconnectListenerCompleted to stop that task and wait for it.
 */
using Tallelor.ServiceFramework;
using Tallelor.Services.Network.ESPWifi;
using static Tallelor.System.SystemInfo;
using Mono.Unix.Native;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Tallelor.Services.Network.Platform
{
    internal class STNetworkImplementation : NetworkPlatformImplementationBase
    {
        /// <summary>
        /// Cancellation source of the running disconnect listener, or null when no listener runs.
        /// The listener sets it back to null itself when its loop ends, so OnDisconnect only waits
        /// when a listener is still alive.
        /// </summary>
        private CancellationTokenSource tokenSource = null;
        /// <summary>
        /// Set by the listener task as its last step; OnDisconnect blocks on it after cancelling,
        /// so the module is not disconnected while the listener still holds or wants the lock.
        /// </summary>
        private AutoResetEvent disconnectListenerCompleted = new AutoResetEvent(false);

        #region Interop Utility

        /// <summary>
        /// Per-adapter pairing of one ESPInterop with one mutex. The protected parameterless
        /// constructor lets InteropLock be built empty and filled from an existing entry by
        /// CreateLock.
        /// </summary>
        private class InteropData
        {
            internal ESPInterop ESPInterop { get; set; }
            protected Mutex Mutex { get; set; }
            protected string AdapterID { get; set; }

            protected InteropData()
            {
            }

            internal InteropData(string adapterId)
            {
                this.ESPInterop = new Services.Network.ESPWifi.ESPInterop();
                this.AdapterID = adapterId;
                // The mutex name is built from the adapter id, so every lock taken for the same
                // adapter contends on the same name.
                this.Mutex = new Mutex(false, "ESPMutex_" + this.AdapterID);
            }

            /// <summary>
            /// Returns a new lock object that shares this entry's interop and mutex; it is not
            /// locked until Lock is called.
            /// </summary>
            public InteropLock CreateLock()
            {
                return new InteropLock() { AdapterID = this.AdapterID, ESPInterop = this.ESPInterop, Mutex = this.Mutex };
            }
        }

        /// <summary>
        /// Disposable handle for one held mutex. The using blocks below call Lock through
        /// AcquireInterop and release it in Dispose on the same thread. A Mutex must be released by
        /// the thread that owns it.
        /// </summary>
        private class InteropLock : InteropData, IDisposable
        {
            internal void Lock()
            {
                TallelorLogging.LogMessage(TallelorVerbosity.Low, "STNetImp: Acquiring Lock on " + this.AdapterID);
                this.Mutex.WaitOne();
            }

            /// <summary>
            /// Implemented explicitly, so it is reached only through IDisposable, as a using
            /// statement does.
            /// </summary>
            void IDisposable.Dispose()
            {
                TallelorLogging.LogMessage(TallelorVerbosity.Low, "STNetImp: Releasing Lock on " + this.AdapterID);
                this.Mutex.ReleaseMutex();
            }
        }

        private class InteropList
        {
            /// <summary>
            /// Static, so the registry is shared by every instance of this class for the life of
            /// the process.
            /// </summary>
            private static Dictionary<string, InteropData> interfaceList = new Dictionary<string, InteropData>();

            internal void Add(AdapterInfo item)
            {
                // Indexer assignment, so registering the same adapter id again replaces its entry
                // with a new interop and a new mutex object under the same name.
                InteropList.interfaceList[item.AdapterId] = new InteropData(item.AdapterId);
            }

            /// <summary>
            /// Looks the adapter up, takes its mutex, blocking until any other holder releases it,
            /// and hands back the held lock; callers must dispose it to release the mutex.
            /// </summary>
            internal InteropLock AcquireInterop(string adapterId)
            {
                InteropData interop = InteropList.interfaceList[adapterId];
                if (interop != null)
                {
                    InteropLock port = interop.CreateLock();
                    port.Lock();
                    return port;
                }

                return null;
            }
        }

        #endregion

        /// <summary>
        /// Static like the registry it wraps, so all instances lock the same adapters.
        /// </summary>
        private static InteropList interopList = new InteropList();

        /// <summary>
        /// Firmware driver created when an Esp32 adapter, or one with no module type, is enabled;
        /// later disable calls shut down whichever driver was created last.
        /// </summary>
        private NetworkFirmwareBase firmware;

        protected override List<AdapterInfo> GetAdapterList()
        {
            return HardwareInfo.NetworkInfo.AdapterInfoList;
        }

        protected override void OnEnableAdapter(AdapterInfo adapter, AdapterConfiguration config)
        {
            using (InteropLock connection = interopList.AcquireInterop(adapter.AdapterId))
            {
                if (connection != null)
                {
                    // For other module types no firmware is created here, so the field keeps its
                    // earlier value and the Boot call below is skipped if it is still null.
                    if (adapter.Module == ModuleType.Esp32 || adapter.Module == ModuleType.None)
                    {
                        TallelorLogging.LogMessage(TallelorVerbosity.Low, "STNetImp: Initializing ESP Firmware");
                        this.firmware = new ESPNetworkFirmware();
                        this.firmware.Init();
                    }

                    TallelorLogging.LogMessage(TallelorVerbosity.Low, "STNetImp: Booting ESP Module");
                    this.firmware?.Boot();
                    TallelorLogging.LogMessage(TallelorVerbosity.Low, "STNetImp: Configuring ESP Module");
                    // Runs while the adapter lock is still held, so the module is not touched by
                    // another caller between boot and configuration.
                    ConfigureAdapter(connection, config);

                    TallelorLogging.LogMessage(TallelorVerbosity.Low, "STNetImp: Starting Network Adapter");
                    LinuxNetworkUtilities.StartAdapter(adapter.AdapterId);
                }

                // The state is set even when no lock was obtained, because this line sits outside
                // the null check.
                adapter.CurrentState = AdapterState.Enabled;
            }
        }

        protected override void OnDisableAdapter(AdapterInfo adapter)
        {
            using (InteropLock connection = interopList.AcquireInterop(adapter.AdapterId))
            {
                if (connection != null)
                {
                    LinuxNetworkUtilities.StopAdapter(adapter.AdapterId);
                    this.firmware?.Shutdown();
                }

                adapter.CurrentState = AdapterState.Disabled;
            }
        }

        protected override void OnCreateAdapterConfiguration(AdapterConfiguration config, AdapterInfo item)
        {
            // Registration has to come first: AcquireInterop on the next line can only find
            // adapters that Add has put in the list.
            interopList.Add(item);
            using (InteropLock connection = interopList.AcquireInterop(config.AdapterId))
            {
                if (connection != null)
                {
                    if (config.AdapterMode == AdapterMode.Client)
                    {
                        NetworkServiceHelper.ReadClientConfiguration(config, false);
                    }
                    if (config.AdapterMode == AdapterMode.AccessPoint)
                    {
                        NetworkServiceHelper.ReadAccessPointConfiguration(config, false);
                    }
                }
            }
        }

        /// <summary>
        /// Reads the module's station MAC into the configuration, then puts the module into the
        /// configured mode and writes the client and access-point settings for whichever mode flags
        /// are set.
        /// </summary>
        private void ConfigureAdapter(InteropLock connection, AdapterConfiguration updateConfiguration)
        {
            if (connection != null)
            {
                // Set the adapter MAC
                string wiFiMacAddress = connection.ESPInterop.WifiGetMAC(WifiMode.WIFI_MODE_STA);

                // Retries the MAC read with a 100 ms sleep each time and gives up with an
                // exception once iteration passes 25, after 26 retries and about 2.6 seconds of
                // sleeping.
                int iteration = 0;
                while (string.IsNullOrEmpty(wiFiMacAddress))
                {
                    TallelorLogging.LogMessage(TallelorVerbosity.Medium, $"STNetImp: Failed to Read Module - Retrying {iteration}");
                    wiFiMacAddress = connection.ESPInterop.WifiGetMAC(WifiMode.WIFI_MODE_STA);
                    Thread.Sleep(100);
                    iteration++;
                    if (iteration > 25)
                        throw new ApplicationException("STNetImp: Could not initialize WiFi Module");
                }

                updateConfiguration.OverrideMacAddress = wiFiMacAddress;
                TallelorLogging.LogMessage(TallelorVerbosity.Medium, "STNetImp: Using built in MAC " + wiFiMacAddress);
                // Converts between AdapterMode and WifiMode by their numeric values, and only
                // writes the mode when it differs.
                AdapterMode mode = (AdapterMode)connection.ESPInterop.WifiGetMode();
                if (mode != updateConfiguration.AdapterMode)
                    connection.ESPInterop.WifiSetMode((WifiMode)updateConfiguration.AdapterMode);

                // The mode is tested as a flag, so a configuration with both flags runs both
                // blocks; the access-point block runs second, so its mode is the one set last.
                if (updateConfiguration.AdapterMode.HasFlag(AdapterMode.Client) && updateConfiguration.ClientConfiguration != null)
                {
                    CommandResult result = connection.ESPInterop.WifiSetMode(WifiMode.WIFI_MODE_STA);
                    TallelorLogging.LogMessage(TallelorVerbosity.Low, $"STNetImp: Set WiFi mode to STA ({result})");
                    NetworkServiceHelper.WriteClientConfiguration(updateConfiguration);
                }

                if (updateConfiguration.AdapterMode.HasFlag(AdapterMode.AccessPoint) && updateConfiguration.AccessPointConfiguration != null)
                {
                    CommandResult result = connection.ESPInterop.WifiSetMode(WifiMode.WIFI_MODE_AP);
                    TallelorLogging.LogMessage(TallelorVerbosity.Low, $"STNetImp: Set WiFi mode to AP ({result})");
                    NetworkServiceHelper.WriteAccessPointConfiguration(updateConfiguration);
                }
            }
        }

        protected override WirelessNetworkInfoList OnGetDiscoveredNetworks(string adapterId)
        {
            // Keyed by SSID so that several entries for the same network name, which the scan can
            // return, collapse into one entry.
            Dictionary<string, WirelessNetworkInfo> discoveredNetworks = new Dictionary<string, WirelessNetworkInfo>();
            List<ESPHostedWifiScanList> networks = null;
            using (var connection = interopList.AcquireInterop(adapterId))
            {
                TallelorLogging.LogMessage(TallelorVerbosity.Low, "STNetImp: Start scanning for networks after InteropLock");
                // The lock covers only the scan itself; the results are converted after it has
                // been released.
                networks = connection.ESPInterop.WifiStartScanning();
            }

            foreach (var item in networks)
            {
                // Entries with an empty SSID are dropped from the list.
                if (!string.IsNullOrEmpty(item.ssid))
                {
                    WifiEncryptionMode encryptionMode = (WifiEncryptionMode)item.encryptionMode;

                    SecurityType securityType;
                    switch (encryptionMode)
                    {
                        case WifiEncryptionMode.WIFI_AUTH_WPA2_PSK:
                        case WifiEncryptionMode.WIFI_AUTH_WPA_WPA2_PSK:
                        case WifiEncryptionMode.WIFI_AUTH_WPA3_PSK:
                        case WifiEncryptionMode.WIFI_AUTH_WPA2_WPA3_PSK:
                            securityType = SecurityType.Wpa2;
                            break;
                        default:
                            securityType = SecurityType.NoSecurity;
                            break;
                    }

                    WirelessNetworkInfo wirelessNetwork = new WirelessNetworkInfo()
                    {
                        Ssid = item.ssid,
                        SignalLevel = GetQuality(item.rssi),
                        SecurityType = securityType
                    };

                    if (discoveredNetworks.TryGetValue(wirelessNetwork.Ssid, out WirelessNetworkInfo existingNetwork))
                    {
                        // Keeps the strongest signal seen for the SSID. The security type stays
                        // that of the first entry found.
                        existingNetwork.SignalLevel = existingNetwork.SignalLevel < wirelessNetwork.SignalLevel ? wirelessNetwork.SignalLevel : existingNetwork.SignalLevel;
                    }
                    else
                    {
                        discoveredNetworks[wirelessNetwork.Ssid] = wirelessNetwork;
                    }
                }
            }

            WirelessNetworkInfoList wirelessNetworkInfoList = new WirelessNetworkInfoList() { AdapterId = adapterId };
            wirelessNetworkInfoList.Networks.AddRange(discoveredNetworks.Values);
            TallelorLogging.LogMessage(TallelorVerbosity.Low, "STNetImp: Finished scanning for networks");
            return wirelessNetworkInfoList;
        }

        /// <summary>
        /// Maps RSSI in dBm to a signal level by doubling its distance above -100: -100 gives 0,
        /// -70 gives 60, and -50 gives 100.
        /// </summary>
        private static int GetQuality(int rssi)
        {
            return 2 * (rssi + 100);
        }

        protected override NetworkProfilesList OnGetProfiles(ProfileRequest profileRequest)
        {
            if (profileRequest.UseOSProfiles)
                throw new NotImplementedException();
            return NetworkProfileHelper.GetNetworkProfiles(profileRequest.AdapterId);
        }

        protected override void OnSetProfiles(NetworkProfilesList profilesList)
        {
            NetworkProfileHelper.SetNetworkProfiles(profilesList);
        }

        protected override void OnConnect(TallelorMessageHeader messageHeader, WirelessConnectionRequest connectionRequest)
        {
            AdapterConfiguration config = GetAdapterConfiguration(connectionRequest.AdapterId);
            // An adapter that is only in access-point mode is refused at once with a failed
            // notification. A mode that also has the client flag is not equal to AccessPoint and
            // goes on.
            if (config.AdapterMode == AdapterMode.AccessPoint)
            {
                NetworkService.SendConnectionStateNotification(messageHeader, WirelessConnectionState.ClientConnectionFailed, connectionRequest.AdapterId, connectionRequest.Ssid);
                TallelorLogging.LogMessage(TallelorVerbosity.Low, "STNetImp: OnConnect Failed - AdapterMode is in AccessPoint mode");
                return;
            }

            using (InteropLock connection = interopList.AcquireInterop(connectionRequest.AdapterId))
            {
                TallelorLogging.LogMessage(TallelorVerbosity.Low, "STNetImp: Starting OnConnect after InteropLock - " + connectionRequest.Ssid);
                // The decrypted copy supplies only the SSID and passkey sent to the module;
                // notifications and the saved profile use the request as received.
                WirelessConnectionRequest decryptedConnectionRequest = NetworkProfileHelper.DecryptNetwork(connectionRequest);

                ESPHostedStationConfig stationConfig = new ESPHostedStationConfig
                {
                    ssid = decryptedConnectionRequest.Ssid,
                    password = decryptedConnectionRequest.PassKey,
                    listenInterval = 5,
                    wpa3Supported = false,
                };

                NetworkService.SendConnectionStateNotification(messageHeader, WirelessConnectionState.ClientConnecting, connectionRequest.AdapterId, connectionRequest.Ssid);
                ConnectResult result = connection.ESPInterop.WifiConnect(stationConfig);
                if (result == ConnectResult.Success)
                {
                    NetworkService.SendConnectionStateNotification(messageHeader, WirelessConnectionState.ClientIdentifying, connectionRequest.AdapterId, connectionRequest.Ssid);
                    // The profile is saved as soon as the module accepts the join, before the IP
                    // address and time checks, so it stays saved even if those checks fail.
                    if (connectionRequest.Remember)
                        NetworkProfileHelper.AddNetworkProfile(connectionRequest);

                    LinuxNetworkUtilities.AdapterRequestDHCPAddress(connectionRequest.AdapterId);
                    bool networkConfiguredCorrectly = WaitForIPAddress(messageHeader, connectionRequest);
                    if (networkConfiguredCorrectly)
                    {
                        bool timeSyncSuccess = WaitForTimeSync(messageHeader, connectionRequest);
                        if (timeSyncSuccess)
                            NetworkService.SendConnectionStateNotification(messageHeader, WirelessConnectionState.ClientConnected, connectionRequest.AdapterId, connectionRequest.Ssid);
                        else
                        {
                            // We Didn't Connect
                            // Tell Network Controller to Disconnect
                            Disconnect(messageHeader, connectionRequest.AdapterId);
                            NetworkService.SendConnectionStateNotification(messageHeader, WirelessConnectionState.ClientConnectionFailed, connectionRequest.AdapterId, connectionRequest.Ssid);
                            TallelorLogging.LogMessage(TallelorVerbosity.Low, "STNetImp: OnConnect Failed - WaitForTimeSync Failed");
                        }

                        // The lock is still held here, so the listener task's first poll waits on
                        // the mutex until this using block ends.
                        ListenForDisconnect(messageHeader, connectionRequest);
                    }
                    else
                    {
                        // We Didn't Connect
                        // Tell Network Controller to Disconnect
                        Disconnect(messageHeader, connectionRequest.AdapterId);
                        NetworkService.SendConnectionStateNotification(messageHeader, WirelessConnectionState.ClientConnectionFailed, connectionRequest.AdapterId, connectionRequest.Ssid);
                        TallelorLogging.LogMessage(TallelorVerbosity.Low, "STNetImp: OnConnect Failed - WaitForIPAddress Failed");
                    }
                }
                else
                {
                    NetworkService.SendConnectionStateNotification(messageHeader, WirelessConnectionState.ClientConnectionFailed, connectionRequest.AdapterId, connectionRequest.Ssid);
                    TallelorLogging.LogMessage(TallelorVerbosity.Low, $"STNetImp: OnConnect Failed - ESPInterop.WifiConnect Failed - {result}");
                }

                TallelorLogging.LogMessage(TallelorVerbosity.Low, "STNetImp: Finished OnConnect - " + connectionRequest.Ssid);
            }
        }

        /// <summary>
        /// Stops a running listener first, then disconnects the module under the adapter lock and
        /// reports Disconnected or Failed with an empty SSID.
        /// </summary>
        protected override void OnDisconnect(TallelorMessageHeader header, string adapterId)
        {
            // The listener has to be stopped before the module disconnect. Its loop takes the same
            // lock each second, so this thread waits for it before taking the lock.
            if (tokenSource != null)
            {
                tokenSource.Cancel();
                disconnectListenerCompleted.WaitOne();
            }

            using (InteropLock connection = interopList.AcquireInterop(adapterId))
            {
                CommandResult result = connection.ESPInterop.WifiDisconnect();
                Console.WriteLine("Disconnect {0}", result);
                if (result == CommandResult.Success)
                    NetworkService.SendConnectionStateNotification(header, WirelessConnectionState.ClientDisconnected, adapterId, "");
                else
                {
                    NetworkService.SendConnectionStateNotification(header, WirelessConnectionState.ClientConnectionFailed, adapterId, "");
                    TallelorLogging.LogMessage(TallelorVerbosity.Low, $"STNetImp: OnDisconnect Failed - WifiDisconnect() {result}");
                }
            }
        }

        protected override bool WaitForTimeSync(TallelorMessageHeader messageHeader, WirelessConnectionRequest connectionRequest)
        {
            NetworkService.SendConnectionStateNotification(messageHeader, WirelessConnectionState.ClientWaitingForTime, connectionRequest.AdapterId, connectionRequest.Ssid);
            // Blocks for up to the number of seconds given in the request and returns whether the
            // clock was synchronized.
            return LinuxNetworkUtilities.WaitForTimeSync(connectionRequest.WaitForTimeSyncSeconds);
        }

        /// <summary>
        /// Starts a background task that polls the module's connection status once a second under
        /// the adapter lock. It reports the signal level each time and ends when the link drops, a
        /// read fails or cancellation is requested.
        /// </summary>
        private void ListenForDisconnect(TallelorMessageHeader header, WirelessConnectionRequest connectionRequest)
        {
            tokenSource = new CancellationTokenSource();
            Task t = Task.Run(() =>
            {
                ESPHostedStationConfig stationConfig = new ESPHostedStationConfig();

                // Cancellation is only checked here, so OnDisconnect may wait up to one sleep
                // period plus a poll before the task finishes.
                while ((tokenSource != null) && (!tokenSource.IsCancellationRequested))
                {
                    CommandResult result = CommandResult.Failure;
                    using (var connection = interopList.AcquireInterop(connectionRequest.AdapterId))
                    {
                        result = connection.ESPInterop.WifiGetConnectionStatus(ref stationConfig);
                    }

                    if (result == CommandResult.Success)
                    {
                        NetworkService.SendWirelessNetworkInfo(header, new WirelessNetworkInfo()
                        {
                            Ssid = connectionRequest.Ssid,
                            State = WirelessConnectionState.ClientConnectionSignalChanged,
                            SignalLevel = GetQuality(stationConfig.rssi),
                        });

                        // A successful read whose status is anything other than "success" means
                        // the link is gone; Disconnected is sent and the loop stops.
                        if (stationConfig.status != "success")
                        {
                            // We lost our connection, notify disconnected
                            NetworkService.SendConnectionStateNotification(header, WirelessConnectionState.ClientDisconnected, connectionRequest.AdapterId, connectionRequest.Ssid);
                            break;
                        }
                    }
                    else
                    {
                        // A failed read reports Disconnected only when the status says not
                        // connected; either way the loop stops.
                        if (stationConfig.status == "not_connected")
                        {
                            NetworkService.SendConnectionStateNotification(header, WirelessConnectionState.ClientDisconnected, connectionRequest.AdapterId, connectionRequest.Ssid);
                        }
                        else
                        {
                            Console.WriteLine("ESP Comms Error");
                        }
                        
                        break;
                    }

                    Thread.Sleep(1000);
                }

                // Clearing the source before signalling lets a later OnDisconnect skip the wait
                // once the task has already ended.
                tokenSource = null;
                disconnectListenerCompleted.Set();
            }, tokenSource.Token);
        }
    }
}
