/*
 * Wraps Linux command-line tools to bring adapters up and down, set hardware addresses, request
 * DHCP leases, wait for clock synchronisation, and make ethap0 serve DHCP. Each command goes
 * through ProcessUtility.RunProcess, and adapter names and MAC strings are passed through
 * QuoteArgument. stderr text is printed to the console or turned into a false result, never
 * thrown. EnableDHCPServer writes a systemd-networkd definition and then restarts networking
 * through NetworkServiceHelper.
 */
using Tallelor.ServiceFramework;
using Tallelor.Services.Network.Platform;
using Tallelor.Utility;
using NetMQ.Sockets;
using System;
using System.IO;
using System.Text;
using Tallelor.Services.Network.ESPWifi;

namespace Tallelor.Services.Network
{
    internal class LinuxNetworkUtilities
    {
        /// <summary>
        /// Returns once networkctl exits; because stderr is only printed, the caller cannot tell
        /// from this call whether the link came up.
        /// </summary>
        public static void StartAdapter(string adapterId)
        {
            TallelorLogging.LogMessage(TallelorVerbosity.Low, "COMMAND: networkctl up " + adapterId);
            string stdout, stderr;
            ProcessUtility.RunProcess("networkctl", $"up {QuoteArgument(adapterId)}", null, out stdout, out stderr);
            if (stderr != "")
                Console.WriteLine("stderr: " + stderr);
        }

        public static void StopAdapter(string adapterId)
        {
            TallelorLogging.LogMessage(TallelorVerbosity.Low, "networkctl down " + adapterId);
            string stdout, stderr;
            ProcessUtility.RunProcess("networkctl", $"down {QuoteArgument(adapterId)}", null, out stdout, out stderr);
            if (stderr != "")
                Console.WriteLine("stderr: " + stderr);
        }

        /// <summary>
        /// Unlike WifiEnableAPDevice, this does not take the adapter down and back up around the
        /// address write.
        /// </summary>
        public static void AssignMACAddress(string adapterId, string mac)
        {
            TallelorLogging.LogMessage(TallelorVerbosity.Low, "/sbin/ifconfig " + adapterId + " hw ether " + mac);
            string stdout, stderr;
            ProcessUtility.RunProcess("/sbin/ifconfig", $"{QuoteArgument(adapterId)} hw ether {QuoteArgument(mac)}", null, out stdout, out stderr);
            if (stderr != "")
                Console.WriteLine("stderr: " + stderr);
        }

        /// <summary>
        /// networkctl reconfigure reapplies the adapter's network configuration, which restarts
        /// DHCP when the adapter is set up for it.
        /// </summary>
        public static void AdapterRequestDHCPAddress(string adapterId)
        {
            TallelorLogging.LogMessage(TallelorVerbosity.Low, "Requesting IP Address: networkctl reconfigure " + adapterId);
            string stdout, stderr;
            ProcessUtility.RunProcess("networkctl", $"reconfigure {QuoteArgument(adapterId)}", null, out stdout, out stderr);
            if (stderr != "")
                Console.WriteLine("stderr: " + stderr);
        }

        /// <summary>
        /// Builds one argument by the rules .NET uses to split a process argument string: the value
        /// is wrapped in double quotes, each quote is escaped, and a run of backslashes is doubled
        /// only when it comes before a quote or the closing quote. Example: a\"b (a, backslash,
        /// quote, b) counts one backslash, then the quote gets 1*2+1 = 3 backslashes, giving
        /// "a\\\"b". x\ gives "x\\", and null gives "".
        /// </summary>
        static string QuoteArgument(string value)
        {
            var sb = new StringBuilder("\"");
            int backslashes = 0;
            foreach (char c in value ?? "")
            {
                // Backslashes are held back until the next character shows whether they stand
                // before a quote.
                if (c == '\\') { backslashes++; continue; }
                sb.Append('\\', c == '"' ? backslashes * 2 + 1 : backslashes);
                backslashes = 0;
                sb.Append(c);
            }
            // Trailing backslashes are doubled so the closing quote stays unescaped.
            sb.Append('\\', backslashes * 2);
            sb.Append('"');
            return sb.ToString();
        }

        /// <summary>
        /// Returns true at once for a timeout of zero or less. Otherwise it restarts timesyncd once and
        /// checks its status until synchronized or out of time, and returns false as soon as
        /// timedatectl writes anything to stderr.
        /// </summary>
        internal static bool WaitForTimeSync(int timeoutSeconds)
        {
            if (timeoutSeconds <= 0)
            {
                Console.WriteLine("Skipping Time Sync");
                return true;
            }

            var timeoutTime = DateTime.Now.AddSeconds(timeoutSeconds);
            // The service is restarted once; its status is then checked once a second.
            TallelorLogging.LogMessage(TallelorVerbosity.Low, "Restarting Time Sync Service");
            string stdout, stderr;
            ProcessUtility.RunProcess("systemctl", "restart systemd-timesyncd.service", null, out stdout, out stderr);
            if (stderr != "")
                Console.WriteLine("stderr: " + stderr);
            while (timeoutTime > DateTime.Now)
            {
                TallelorLogging.LogMessage(TallelorVerbosity.Low, "Waiting for Time Sync...");
                ProcessUtility.RunProcess("timedatectl", "status", null, out stdout, out stderr);
                if (stderr != "")
                {
                    Console.WriteLine("stderr: " + stderr);
                    return false;
                }
                // Matches the exact status line timedatectl prints; any other output counts as not
                // yet synchronized, and the loop sleeps and checks again.
                if (stdout.Contains("System clock synchronized: yes"))
                    return true;
                global::System.Threading.Thread.Sleep(1000);
            }
            TallelorLogging.LogMessage(TallelorVerbosity.Low, $"System clock not synchronized given {timeoutSeconds}s timeout");
            return false;
        }


        /// <summary>
        /// Takes ethap0 down, writes the new MAC, and brings ethap0 back up, in that order. Each
        /// step runs even if the step before it printed an error.
        /// </summary>
        public static void WifiEnableAPDevice(string mac)
        {
            TallelorLogging.LogMessage(TallelorVerbosity.Low, "/sbin/ifconfig ethap0 down");
            string stdout, stderr;
            ProcessUtility.RunProcess("/sbin/ifconfig", "ethap0 down", null, out stdout, out stderr);
            if (stderr != "")
                Console.WriteLine("stderr: " + stderr);
            TallelorLogging.LogMessage(TallelorVerbosity.Low, "/sbin/ifconfig ethap0 hw ether");
            ProcessUtility.RunProcess("/sbin/ifconfig", $"ethap0 hw ether {QuoteArgument(mac)}", null, out stdout, out stderr);
            if (stderr != "")
                Console.WriteLine("stderr: " + stderr);
            TallelorLogging.LogMessage(TallelorVerbosity.Low, "/sbin/ifconfig ethap0 up");
            ProcessUtility.RunProcess("/sbin/ifconfig", "ethap0 up", null, out stdout, out stderr);
            if (stderr != "")
                Console.WriteLine("stderr: " + stderr);
        }

        public static void EnableDHCPServer(DHCPServerConfig config)
        {
            var profilePath = "/run/systemd/network/";
            // File.CreateText replaces any earlier version of this definition.
            var configPath = profilePath + "10-ethap0.network";

            try
            {
                if (!Directory.Exists(profilePath))
                {
                    _ = Directory.CreateDirectory(profilePath);
                }

                // Ethernet allocated unique API host address via DHCP connection
                using (var sw = File.CreateText(configPath))
                {
                    sw.WriteLine("[Match]");
                    sw.WriteLine("Name=ethap0");
                    sw.WriteLine("");
                    sw.WriteLine("[Network]");
                    sw.WriteLine("DHCPServer=yes");
                    sw.WriteLine($"Address={config.address}/{config.addressMask}");
                    sw.WriteLine("");
                    sw.WriteLine("[DHCPServer]");
                    sw.WriteLine($"PoolOffset={config.poolOffset}");
                    sw.WriteLine($"PoolSize={config.poolSize}");
                    sw.WriteLine("EmitDNS=yes");
                    sw.WriteLine("DNS=" + config.dns);
                }
            }
            catch (Exception exception)
            {
                // If creating the folder or writing the file fails, the method returns here and no
                // restart happens.
                Console.WriteLine("Failed to create systemd network definition: {0}", exception.ToString());
                return;
            }

            // The restart runs only after the using block has closed the file, so the services
            // read the complete definition.
            NetworkServiceHelper.RestartNetworkServices();
        }
    }
}
