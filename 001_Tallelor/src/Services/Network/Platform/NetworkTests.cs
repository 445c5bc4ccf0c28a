/*
 * Runs an interactive console check of the network service in process: it lists adapters,
 * configures the first Wi-Fi client adapter for DHCP, enables it, then repeatedly scans, connects
 * to a network the user picks and disconnects. Each asynchronous step is paired with a static
 * AutoResetEvent that Client_NotificationReceived sets when the matching notification arrives, so
 * the handler is attached before the host starts and each WaitOne returns only after that
 * notification. The loop ends when the user types q or makes no valid choice; the adapter is then
 * disabled, saved profiles are printed and replaced, and the runtime shuts down.
 */
using Tallelor.ServiceFramework;
using Tallelor.System;
using System;
using System.Linq;
using System.Threading;

namespace Tallelor.Services.Network.Platform
{
    internal class NetworkTests
    {
        /// <summary>
        /// Each event releases one WaitOne and then resets itself; a Set that comes before the wait
        /// is kept, so an early notification isn't lost.
        /// </summary>
        static AutoResetEvent enableComplete = new AutoResetEvent(false);
        static AutoResetEvent connectComplete = new AutoResetEvent(false);
        static AutoResetEvent disconnectComplete = new AutoResetEvent(false);

        public static void TestNetworkService()
        {
            Console.WriteLine("Starting Runtimes");

            // Start with the network service in process
            ConfigurationLoader.SelectRuntimeConfig(TransportType.InProcess);

            // Test Looking for a device
            var client = new NetworkServiceClient();
            // Subscribing before the host starts ensures that no notification is missed.
            client.NotificationReceived += Client_NotificationReceived;

            // Start the general purpose service host
            var host = TallelorRuntime.CreateBuilder()
                .AddClients(client)
                .StartWithInternalServices();

            Console.WriteLine("Getting Adapters");
            var adapterList = client.GetNetworkAdapters();
            // Only WifiClient adapters are used below; First throws InvalidOperationException when
            // none is present.
            Console.WriteLine($"Found {adapterList.Adapters.Count} Adapters");

            // Get the wireless client adapters
            var wirelessAdapters = adapterList.Adapters.Where(x => x.AdapterType == NetworkAdapterType.WifiClient);

            // Choose first available wireless adapter
            var adapter = wirelessAdapters.First();

            var adapterRequest = new AdapterRequest()
            {
                AdapterId = adapter.AdapterId
            };

            Console.WriteLine();
            Console.WriteLine($"Adapter: {adapter.Description}\r\n is of type {adapter.AdapterType.ToString()} with AdapterId {adapter.AdapterId}");
            var networkConfiguration = client.GetNetworkConfiguration(adapterRequest);

            Console.WriteLine();
            Console.WriteLine($"Adapter is Configured for {adapter.AdapterType}");
            // The fetched configuration is reused with only its client settings replaced by plain
            // DHCP.
            networkConfiguration.ClientConfiguration = new IPConfiguration() { ConnectionType = IPAddressConfiguration.Dhcp };

            Console.WriteLine();
            Console.WriteLine("Setting Configuration for " + networkConfiguration.AdapterId);
            client.SetNetworkConfiguration(networkConfiguration);

            Console.WriteLine();
            Console.WriteLine("Enable Adapter " + adapterRequest.AdapterId);
            client.EnableAdapter(adapterRequest);
            Console.WriteLine("Waiting for Adapter To Be Ready");

            // No timeout: the test blocks until a NetworkAdapterReady notification arrives.
            enableComplete.WaitOne();

            string command = "";

            while (command != "q")
            {
                Console.WriteLine();
                Console.WriteLine("List Networks in Range");
                var wirelessNetworkList = client.DiscoverNetworks(adapterRequest);

                // Numbering starts at 1 to match the choices that ChooseAP accepts.
                int index = 1;

                Console.WriteLine();
                Console.WriteLine("Discovered Networks");
                foreach (var network in wirelessNetworkList.Networks)
                    Console.WriteLine($"  {index++}  SSID:{network.Ssid} Signal:{network.SignalLevel} SecurityType:{network.SecurityType} ");

                var ssid = ChooseAP(wirelessNetworkList);

                if (ssid != "")
                {
                    Console.WriteLine("Enter password for " + ssid + ":");
                    var password = Console.ReadLine();
                    Console.WriteLine();
                    Console.WriteLine("Connecting to Network:" + ssid);

                    // A null password from end of input becomes an empty string; the passkey is
                    // sent unencrypted, with up to 30 seconds allowed to obtain an address.
                    var wirelessConnectionRequest = new WirelessConnectionRequest() { AdapterId = adapterRequest.AdapterId, Ssid = ssid, PassKey = password ?? "", Remember = true, Encrypted = false, WaitForIPAddressSeconds = 30 };
                    client.Connect(wirelessConnectionRequest);

                    // Released by both ClientConnected and ClientConnectionFailed, so the address
                    // below is also queried after a failed attempt.
                    connectComplete.WaitOne();

                    var ipInfo = client.GetIPInfo(adapterRequest);
                    Console.WriteLine("  Address is " + ipInfo.IPAddress);
                    Console.WriteLine();
                    Console.WriteLine("You should now be able to access the Internet from another shell.");
                    Console.WriteLine("Hit <enter> to disconnect.");
                    Console.WriteLine("Hit <q> to disconnect and end program.");
                    command = Console.ReadLine();

                    Console.WriteLine();
                    Console.WriteLine("Disconnecting Network:" + ssid);

                    client.Disconnect(adapterRequest);
                    // Waits for ClientDisconnected so the next scan starts from a disconnected
                    // adapter.
                    disconnectComplete.WaitOne();
                }
                else
                    command = "q"; // Nothing chosen (or end of input): end, as ESPTest does.
            }

            // Reached only after q or an empty choice ends the loop.
            client.DisableAdapter(adapterRequest);

            Console.WriteLine();
            Console.WriteLine("Network Profiles");

            var profiles = client.GetNetworkProfiles(new ProfileRequest() { AdapterId = adapterRequest.AdapterId });
            foreach (var profile in profiles.NetworkProfiles) Console.WriteLine("   SSID:" + profile.Ssid + " SecurityType:" + profile.PassKey);

            // Saves a list that carries only the adapter id, replacing whatever profiles the
            // session stored.
            client.SetNetworkProfiles(new NetworkProfilesList() { AdapterId = adapterRequest.AdapterId });

            host.RequestShutdown();
            // The host is asked to stop first, then every runtime is shut down.
            TallelorRuntime.ShutdownAll();
        }

        private static string ChooseAP(WirelessNetworkInfoList apList)
        {
            var chosenSSID = string.Empty;
            Console.WriteLine("Please enter the number of the AP to connect: ");

            var input = Console.ReadLine();
            // Example: with three networks, "2" picks Networks[1]; "0", "4", text or null input
            // (end of input) leave the empty string, which ends the loop.
            var isNum = int.TryParse(input, out int chosen);
            if (isNum)
            {
                if (chosen > 0 && chosen <= apList.Networks.Count)
                {
                    var chosenAP = apList.Networks[chosen - 1];
                    chosenSSID = chosenAP.Ssid;
                }
            }
            return chosenSSID;
        }

        private static void Client_NotificationReceived(object? sender, NotificationEventArgs<NetworkMessageTypes.Ids> e)
        {
            // Runs on the notification's thread; other notification ids are ignored.
            if (e.TransportId == NetworkMessageTypes.Ids.ConnectionStateNotification)
            {
                var notification = e.NotificationObject as WirelessConnectionNotification;
                Console.WriteLine("   Connection Status Update " + notification.State.ToString());

                // A failed connection also releases the wait, so the test doesn't hang on a wrong
                // password.
                if (notification.State == WirelessConnectionState.ClientConnected || notification.State == WirelessConnectionState.ClientConnectionFailed) connectComplete.Set();
                if (notification.State == WirelessConnectionState.ClientDisconnected) disconnectComplete.Set();

            }
            else if (e.TransportId == NetworkMessageTypes.Ids.NetworkAdapterReady)
            {
                enableComplete.Set();
            }
        }
    }
}
