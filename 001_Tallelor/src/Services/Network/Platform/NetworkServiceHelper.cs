/*
 * Writes and reads systemd-networkd .network files for a client adapter, filled in from text
 * templates for static or DHCP addressing. GetPaths gives each adapter two files, a "10-" file in
 * the folder from CreateSystemManagerRuntimePath and a "20-" default in the folder from
 * CreateSystemManagerPath, and rejects adapter ids that would place either file outside its
 * folder. WriteClientConfiguration picks one of them, writes the filled template and then restarts
 * systemd-networkd on Linux. ReadClientConfiguration prefers the 10- file and parses it with
 * ParseNetworkFile into the fixed sections and keys that CreateDefaultValues seeds.
 */
using static Tallelor.System.SystemInfo;
using Tallelor.Utility;
using Tallelor.Properties;

using Tallelor.ServiceFramework;
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Principal;

namespace Tallelor.Services.Network.Platform
{
    internal class NetworkServiceHelper
    {
        // Linux .network Sections and Values
        private const string matchSection = "Match";
        /// <summary>
        /// These names both seed the parse dictionaries and read values back out of them; every
        /// lookup on them ignores case.
        /// </summary>
        private const string matchName = "Name";
        private const string linkSection = "Link";
        private const string linkMacKey = "MacAddress";
        private const string networkSection = "Network";
        private const string dhcpEnabledName = "DHCP";
        private const string dnsName = "DNS";
        private const string ipAddressName = "Address";
        private const string gatewayName = "Gateway";


        public static void WriteClientConfiguration(AdapterConfiguration updateConfiguration)
        {
            GetPaths(updateConfiguration.AdapterId, out var pathToUserLinuxNetDFile, out var pathToSystemLinuxNetDFile);
            var savePath = string.Empty;

            // Write the device network configuration
            if (updateConfiguration.SaveAsDefault)
            {
                // systemd-networkd applies the first matching .network file in lexical file-name
                // order, so a leftover 10- file would win over the new 20- default; deleting it
                // lets the default take effect.
                savePath = pathToSystemLinuxNetDFile;
                if (File.Exists(pathToUserLinuxNetDFile)) File.Delete(pathToUserLinuxNetDFile);
            }
            else
            {
                savePath = pathToUserLinuxNetDFile;
            }


            var configContents = string.Empty;
            // Placeholders are replaced as plain text; a null value removes its placeholder. The
            // DHCP template takes only the adapter id and MAC, so any IP, DNS or gateway values
            // are dropped.
            if (updateConfiguration.ClientConfiguration.ConnectionType == IPAddressConfiguration.StaticIP)
            {
                configContents = Resources.WirelessClientStatic;
                configContents = configContents.Replace("<ADAPTERID>", updateConfiguration.AdapterId);
                configContents = configContents.Replace("<MAC>", updateConfiguration.OverrideMacAddress);
                configContents = configContents.Replace("<ADDRESS>", updateConfiguration.ClientConfiguration.IPAddress);
                configContents = configContents.Replace("<DNS>", updateConfiguration.ClientConfiguration.Dns);
                configContents = configContents.Replace("<GATEWAY>", updateConfiguration.ClientConfiguration.GatewayIP);
            }
            else
            {
                configContents = Resources.WirelessClientDHCP;
                configContents = configContents.Replace("<ADAPTERID>", updateConfiguration.AdapterId);
                configContents = configContents.Replace("<MAC>", updateConfiguration.OverrideMacAddress);
            }

            var dir = Path.GetDirectoryName(savePath);
            // The target folder may not exist yet, and WriteAllText does not create it.
            if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);

            TallelorLogging.LogMessage(TallelorVerbosity.Low, "Network Configuration for " + updateConfiguration.AdapterId + " to " + savePath);
            File.WriteAllText(savePath, configContents);
            // systemd-networkd only picks up the rewritten file after the restart.
            RestartNetworkServices();
        }

        public static void WriteAccessPointConfiguration(AdapterConfiguration updateConfiguration)
        {
        }

        public static void ReadAccessPointConfiguration(AdapterConfiguration updateConfiguration, bool readDefault = false)
        {
        }

        public static void ReadClientConfiguration(AdapterConfiguration updateConfiguration, bool readDefault = false)
        {
            GetPaths(updateConfiguration.AdapterId, out var pathToUserLinuxNetDFile, out var pathToSystemLinuxNetDFile);
            var readPath = pathToUserLinuxNetDFile;

            // The system default is read when no 10- file exists or when readDefault is set; the
            // non-short-circuit | still evaluates both sides.
            if  ((!File.Exists(pathToUserLinuxNetDFile)) | readDefault) readPath = pathToSystemLinuxNetDFile;

            var networkValues = ParseNetworkFile(readPath);
            // Keys missing from the file stay as the empty strings seeded by CreateDefaultValues,
            // so these lookups don't throw. Only the exact value "YES" counts as DHCP, so "yes" or
            // "ipv4" is read as StaticIP.
            updateConfiguration.ClientConfiguration = new IPConfiguration()
            {
                ConnectionType = networkValues[networkSection][dhcpEnabledName] == "YES" ? IPAddressConfiguration.Dhcp : IPAddressConfiguration.StaticIP,
                IPAddress = networkValues[networkSection][ipAddressName],
                GatewayIP = networkValues[networkSection][gatewayName],
                Dns = networkValues[networkSection][dnsName]
            };
        }

        public static bool RestartNetworkServices()
        {
            // On any other OS nothing is run and success is reported.
            if (!OperatingSystem.IsLinux()) return true;

            try
            {
                ProcessUtility.RunProcess("/bin/systemctl", "restart systemd-networkd", null, out var output, out var errors);

                // Any text on stderr counts as failure, and an exception from launching the
                // process is swallowed and reported as false.
                if (errors != "")
                {
                    TallelorLogging.LogMessage(TallelorVerbosity.High, "Error Restarting Network: " + errors);
                    return false;
                }
                else
                {
                    TallelorLogging.LogMessage(TallelorVerbosity.Medium, "Network Services Restarted");
                    return true;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static void GetPaths(string adapterID, out string pathToUserLinuxNetDFile, out string pathToSystemLinuxNetDFile)
        {
            var userFolder = LinuxPathInfo.CreateSystemManagerRuntimePath("network");
            // The 10- prefix sorts before the 20- default, so when both files exist the first one
            // is applied by systemd-networkd.
            var pathPrefix = userFolder + "/10-" + adapterID;
            pathToUserLinuxNetDFile = pathPrefix + "-Client.network";
            // Example: id "a/b" gives ".../10-a/b-Client.network", whose parent is ".../10-a", so
            // CheckFileInFolder throws.
            CheckFileInFolder(userFolder, pathToUserLinuxNetDFile, adapterID);

            var systemFolder = LinuxPathInfo.CreateSystemManagerPath("network");
            pathPrefix = systemFolder + "/20-" + adapterID;
            pathToSystemLinuxNetDFile = pathPrefix + "-Client.network";
            CheckFileInFolder(systemFolder, pathToSystemLinuxNetDFile, adapterID);
        }

        private static void CheckFileInFolder(string folder, string filePath, string adapterID)
        {
            var fullFolder = Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder));
            // The file's full parent folder must equal the folder itself, compared ordinally; an
            // id with a separator or one that resolves elsewhere fails this test.
            if (!string.Equals(Path.GetDirectoryName(Path.GetFullPath(filePath)), fullFolder, StringComparison.Ordinal))
                throw new ArgumentException("Invalid adapter id: " + adapterID, nameof(adapterID));
        }

        private static Dictionary<string, Dictionary<string,string>> ParseNetworkFile(string pathToLoad)
        {
            // Starting from the seeded defaults means a missing file returns all empty values
            // rather than null.
            var networkDict = CreateDefaultValues();
            Dictionary<string, string>? currentSection = null;

            if (File.Exists(pathToLoad))
            {
                var fileLines = File.ReadAllLines(pathToLoad);

                foreach (var line in fileLines)
                {
                    // Example: "[Network]" becomes "Network]", then "Network" after trimming; a
                    // header with leading whitespace is not recognized.
                    if (line.StartsWith("["))
                    {
                        var workingLine = line.Substring(1).Trim().TrimEnd(']');
                        // An unknown section sets currentSection to null, so its keys are skipped
                        // until the next known header; lines before any header are skipped too.
                        networkDict.TryGetValue(workingLine, out currentSection);
                        continue;
                    }

                    if (line.Contains('=') && currentSection != null)
                    {
                        var key = line.Substring(0, line.IndexOf("=")).Trim();
                        var value = line.Substring(line.IndexOf("=") + 1).Trim();

                        // filter out unsupported
                        if (currentSection.ContainsKey(key)) currentSection[key] = value;
                    }
                }
            }
            return networkDict;

        }

        private static Dictionary<string, Dictionary<string, string>> CreateDefaultValues()
        {
            // Case-insensitive comparers let "[network]" or "dns=" match the constant names.
            var networkDict = new Dictionary<string, Dictionary<string, string>>(StringComparer.InvariantCultureIgnoreCase);
            networkDict.Add(matchSection, new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase)
            {
                {matchName,string.Empty }
            });
            networkDict.Add(linkSection, new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase)
            {

                {linkMacKey,string.Empty}
            });
            networkDict.Add(networkSection, new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase)
            {
                { dhcpEnabledName,string.Empty}, { dnsName,string.Empty }, { ipAddressName,string.Empty }, { gatewayName,string.Empty }
            });
            return networkDict;
        }
    }
}
