using Tallelor.Services.Network.ESPWifi;
using System;
using System.Collections.Generic;

namespace Tallelor.Services.Network.ESPWifi;

/// <summary>
/// Interactive console test for the ESP-hosted Wi-Fi module. A failed check prints "ERROR" and the
/// sequence carries on rather than throwing.
/// </summary>
internal class ESPTest
{
    #region Private Members

    // Mac addresses to be used for station and AP modes.
    private const string FAIL_MAC = "77:88:99:aa:bb:cc"; // Test an invalid MAC address.
    /// <summary>
    /// FAIL_MAC differs from GOOD_MAC only in the first octet. 0x77 has its lowest bit set, which
    /// marks a multicast address that cannot be assigned to an interface, while 0x76 clears that
    /// bit.
    /// </summary>
    private const string GOOD_MAC = "76:88:99:aa:bb:cc"; // Test a valid MAC address.
    /// <summary>
    /// Differs from GOOD_MAC in the last octet so the station and AP interfaces keep distinct
    /// addresses. The same value enables the Linux AP device when the AP is configured.
    /// </summary>
    private const string AP_MAC = "76:88:99:aa:bb:cd";   // MAC Address to be used for the AP.

    #endregion

    #region Public Methods

    /// <summary>
    /// Sets and checks station mode first, then reads the station MAC, scans, and connects to the
    /// chosen AP. If no AP is chosen, only the final prompt and the cleanup run.
    /// </summary>
    public static void RunTest()
    {
        Console.WriteLine("\nStarting Tallelor.Services.Wifi.ESPhosted.Test");
            
        ESPInterop wifiCtrl = new ESPInterop();

        // Set WiFi Mode to Station
        wifiCtrl.WifiSetMode(WifiMode.WIFI_MODE_STA);

        // Verify WiFi Mode was set to Station
        WifiMode mode = wifiCtrl.WifiGetMode();
        if (mode != WifiMode.WIFI_MODE_STA)
            Console.WriteLine($"ERROR: Mode = {mode}");

        // Store the current MAC address to be used for the Linux side adapter when connected.
        string currentMAC = wifiCtrl.WifiGetMAC(WifiMode.WIFI_MODE_STA);
        Console.WriteLine($"CURRENT MAC IS = {currentMAC}");

        Console.WriteLine("\nScanning for APs");
        var apList = wifiCtrl.WifiStartScanning();

        // Prompt user to choose the AP
        string apToConnect = ChooseAP(apList);

        // An empty string means no valid selection was made. The connect and adapter steps are
        // skipped, but the cleanup below still runs.
        if (apToConnect != "")
        {
            // Prompt user for password
            Console.WriteLine("Enter password for " + apToConnect + ":");
            // ReadLine returns null at end of input, which becomes an empty password.
            string password = Console.ReadLine() ?? "";

            Console.WriteLine("Connecting to " + apToConnect);
            ConnectToAP(wifiCtrl, apToConnect, password);

            // The cleanup at the end stops this same adapter name again, so change both together.
            string adapter = "ethsta0";

            // Stop the adapter while we sync it to the ESPHosted device
            LinuxNetworkUtilities.StopAdapter(adapter);

            // Used to sync the MAC address of the Linux side adapter to this station's MAC address.
            LinuxNetworkUtilities.AssignMACAddress(adapter, currentMAC);
                
            // Restart the Linux side adapter
            LinuxNetworkUtilities.StartAdapter(adapter);

            // Force a DHCP request to configure the adapter.
            LinuxNetworkUtilities.AdapterRequestDHCPAddress(adapter);

            // Display status of the connection
            DisplayConnectionStatus(wifiCtrl);
            Console.WriteLine("\nYou should now be able to access the Internet from another shell.");
        }
            
        Console.Write("\nHit <enter> to disconnect and end program.");
        Console.ReadLine();

        // Display connected stations
        var stationList = wifiCtrl.WifiConnectedStations();
        DisplayConnectedStations(stationList);

        // Clean up
        LinuxNetworkUtilities.StopAdapter("ethsta0");
        // Runs whether or not a connection was made, so the adapter is stopped even when it was
        // never started here.
        wifiCtrl.WifiDisconnect();

        Console.WriteLine("\nEnd of Program");
    }

    /// <summary>
    /// Reads the mode before and after the switch. A mismatch is printed, not thrown.
    /// </summary>
    private static void TestModeSwitch(ESPInterop wifi, WifiMode newMode)
    {
        Console.WriteLine("\nTest Mode Switch");
        Console.WriteLine("================");

        // Get Current Mode
        WifiMode mode = wifi.WifiGetMode();
        Console.WriteLine($"Current Mode = {mode}");

        // Set WiFi Mode to the new mode
        Console.WriteLine($"Setting mode to {newMode}.");
        wifi.WifiSetMode(newMode);

        // Verify WiFi Mode was set to the new mode
        mode = wifi.WifiGetMode();
        if (mode != newMode)
            Console.WriteLine($"ERROR: Mode = {mode}");

        Console.WriteLine($"Current Mode = {mode}");
    }

    /// <summary>
    /// Return values of the set calls are ignored, so the values read back are the only sign of
    /// what the module accepted.
    /// </summary>
    private static void TestMACAddress(ESPInterop wifi)
    {
        Console.WriteLine("\nTest Setting MAC Address");
        Console.WriteLine("========================");
        WifiMode mode = WifiMode.WIFI_MODE_STA;
        string mac = wifi.WifiGetMAC(mode);

        Console.WriteLine($"Original MAC Addr of Wifi Module is " + mac);

        Console.WriteLine($"Trying to set invalid MAC to {FAIL_MAC}");
        wifi.WifiSetMAC(mode, FAIL_MAC);

        Console.WriteLine($"Setting valid MAC to {GOOD_MAC}");
        wifi.WifiSetMAC(mode, GOOD_MAC);
        mac = wifi.WifiGetMAC(mode);
        Console.WriteLine("Current MAC Addr is " + mac);

        Console.WriteLine($"Setting AP MAC to {AP_MAC}");
        mode = WifiMode.WIFI_MODE_AP;
        wifi.WifiSetMAC(mode, AP_MAC);
        mac = wifi.WifiGetMAC(mode);
        Console.WriteLine("Current AP MAC Addr is " + mac);
    }

    /// <summary>
    /// Always ends on WIFI_PS_MIN_MODEM, so the mode read at the start is not restored.
    /// </summary>
    private static void TestPowerSaveMode(ESPInterop wifi)
    {
        Console.WriteLine("\nTest Power Saving Mode");
        Console.WriteLine("======================");
        WifiPowerSaveMode mode = wifi.WifiGetPowerSaveMode();
        Console.WriteLine($"Current power save mode is {mode}");

        // Set the power save mode to maximum saving of power at the expense of bandwidth.
        Console.WriteLine($"Setting power save mode to {WifiPowerSaveMode.WIFI_PS_MAX_MODEM}.");
        wifi.WifiSetPowerSaveMode(WifiPowerSaveMode.WIFI_PS_MAX_MODEM);

        // Verify mode was set.
        mode = wifi.WifiGetPowerSaveMode();
        if (mode != WifiPowerSaveMode.WIFI_PS_MAX_MODEM) Console.WriteLine($"ERROR: Mode = {mode}");

        // Set the power save mode back to normal.
        Console.WriteLine($"Setting power save mode to normal, i.e. mode = {WifiPowerSaveMode.WIFI_PS_MIN_MODEM}.");
        wifi.WifiSetPowerSaveMode(WifiPowerSaveMode.WIFI_PS_MIN_MODEM);

        // Verify mode was set.
        mode = wifi.WifiGetPowerSaveMode();
        if (mode != WifiPowerSaveMode.WIFI_PS_MIN_MODEM) Console.WriteLine($"ERROR: Mode = {mode}");

        Console.WriteLine($"Current Mode = {mode}");
    }

    private static void TestTransmitPower(ESPInterop wifi)
    {
        Console.WriteLine("\nTest Change Maximum Transmit Power");
        Console.WriteLine("==================================");
        // Read the current Maximum Tx Power
        WifiTxPowerLevel level = wifi.WifiGetTxPower();
        Console.WriteLine($"Current Tx Power is {level}");

        Console.WriteLine("Enter a new Maximum Tx Power. Valid options are:");
        // The listing below unboxes each WifiTxPowerLevel value to sbyte, so the enum must stay
        // sbyte-backed; any other underlying type throws InvalidCastException.
        string? input;
        // Display list to the user - numbers and text name for each power setting.
        foreach (sbyte v in Enum.GetValues(typeof(WifiTxPowerLevel)))
        {
            Console.WriteLine($"({v}) {Enum.GetName(typeof(WifiTxPowerLevel), v)}");
        }

        Console.WriteLine("Enter the number shown in parenthesis or <enter> to leave as is.");
        // Loops until an empty line or end of input (null). Each valid entry is applied at once,
        // so several levels can be tried in one run.
        while ((input = Console.ReadLine()) != null && input != "")
        {
            // TryParse limits input to -128..127. IsDefined needs a value of the enum's underlying
            // type, which is why an sbyte is passed; an int here would throw ArgumentException.
            if (sbyte.TryParse(input, out sbyte inputNum) && Enum.IsDefined(typeof(WifiTxPowerLevel), inputNum))
            {
                Console.WriteLine($"Setting Max Tx Power to: {(WifiTxPowerLevel)inputNum}");
                wifi.WifiSetTxPower((WifiTxPowerLevel)inputNum);

                // Read and display the new Maximum Tx Power
                level = wifi.WifiGetTxPower();
                Console.WriteLine($"New Tx Power is {level}");
            }
            else
            {
                Console.WriteLine("\nError: Invalid number (" + input + ") entered.");
            }

            Console.WriteLine("\nEnter a new number or <enter> to continue.");
        }
    }

    /// <summary>
    /// The module fills the config through the ref argument, and only its connection fields are
    /// printed.
    /// </summary>
    private static void DisplayConnectionStatus(ESPInterop wifi)
    {
        ESPHostedStationConfig status = new ESPHostedStationConfig();
        wifi.WifiGetConnectionStatus(ref status);
        Console.WriteLine("AP's bssid i.e. MAC address " + status.bssid);

        Console.WriteLine($"Is wpa3 supported: {status.wpa3Supported}");

        Console.WriteLine($"AP's rssi: {status.rssi}");

        Console.WriteLine($"AP's channel number {status.channel}");

        Console.WriteLine($"AP's encryption mode {status.encryptionMode}");

        Console.WriteLine("Status: " + status.status);
    }

    /// <summary>
    /// Prints nothing when the list is empty. Numbering starts at 1.
    /// </summary>
    private static void DisplayConnectedStations(List<ESPHostedWifiConnectedStationsList> stationList)
    {
        int i = 1;
        if (stationList.Count > 0)
        {
            Console.WriteLine($"\nFound {stationList.Count} connected stations.");
            foreach (ESPHostedWifiConnectedStationsList station in stationList)
            {
                Console.WriteLine($"\n========({i++})=========");
                Console.WriteLine("BSSID: " + station.bssid);
                Console.WriteLine($"RSSI: {station.rssi}");
            }
        }
    }

    private static void DisplayAPs(List<ESPHostedWifiScanList> apList)
    {
        int i = 1;
        Console.WriteLine($"\nFound {apList.Count} AP's");

        foreach (ESPHostedWifiScanList ap in apList)
        {
            Console.WriteLine($"\n========({i++})=========");
            Console.WriteLine("AP SSID: " + ap.ssid);
            Console.WriteLine("AP BSSID: " + ap.bssid);
            Console.WriteLine($"AP RSSI: {ap.rssi}");
            Console.WriteLine($"AP Channel: {ap.channel}");
            Console.WriteLine($"AP Encryption Mode: {ap.encryptionMode}");
        }
    }

    /// <summary>
    /// Returns the SSID for a 1-based choice. Non-numeric input, an out-of-range number or end of
    /// input returns an empty string, and with an empty scan list every number is out of range.
    /// </summary>
    private static string ChooseAP(List<ESPHostedWifiScanList> apList)
    {
        string ap = "";
        DisplayAPs(apList);

        Console.WriteLine("Please enter the number of the AP to connect: ");
        string inputString = Console.ReadLine() ?? "";
        if (Int32.TryParse(inputString, out int inputNum))
        {
            if ((inputNum > 0) && (inputNum <= apList.Count))
            {
                // Display numbers start at 1, so choice 3 reads apList[2].
                ap = apList[inputNum - 1].ssid;
            }
        }

        return ap;
    }

    private static void ConnectToAP(ESPInterop wifi, string ssid, string password)
    {
        ESPHostedStationConfig config = new ESPHostedStationConfig();
        config.ssid = ssid;
        config.password = password;
        config.listenInterval = 5;
        config.wpa3Supported = false;

        wifi.WifiConnect(config);
    }

    /// <summary>
    /// Prompts for SSID, channel and encryption mode, then sends the AP settings to the module
    /// before enabling the Linux AP device and DHCP server.
    /// </summary>
    private static void TestConfigureAP(ESPInterop wifi)
    {
        ESPHostedSoftAPConfig config = new ESPHostedSoftAPConfig();

        string? input;
        // Repeats while the length is outside 1–31. End of input gives null, which leaves the loop
        // and returns without configuring anything.
        do
        {
            Console.WriteLine("Enter an SSID for the AP (1-31 characters):");
            input = Console.ReadLine();
        } while (input is { Length: < 1 or > 31 });

        if (input == null)
            return;

        config.ssid = input;

        int inputNum = 0;
        do
        {
            Console.WriteLine("Enter channel number (1-11):");
            input = Console.ReadLine();
        } while (input != null && !(Int32.TryParse(input, out inputNum) && inputNum >= 1 && inputNum <= 11));

        if (input == null)
            return;

        config.channel = inputNum;

        // Display list to the user - numbers and text name for each option.
        Console.WriteLine("Encryption mode, valid options are:");
        // The listing unboxes each value to int, so WifiSupportedEncryptionMode must stay
        // int-backed; the IsDefined check below likewise passes an int.
        foreach (int mode in Enum.GetValues(typeof(WifiSupportedEncryptionMode)))
        {
            Console.WriteLine($"  ({mode}) {Enum.GetName(typeof(WifiSupportedEncryptionMode), mode)}");
        }

        do
        {
            Console.WriteLine($"Enter the number in parenthesis: ");
            input = Console.ReadLine();
        } while (input != null && (!Int32.TryParse(input, out inputNum) ||
                 !Enum.IsDefined(typeof(WifiSupportedEncryptionMode), inputNum)));

        if (input == null)
            return;

        config.encryptionMode = inputNum;
        // Any mode above 0 asks for a password, while mode 0 always gets an empty one.
        if (config.encryptionMode > 0)
        {
            // Prompt user for password if encryption mode is enabled
            Console.WriteLine("Enter password for " + config.ssid + " (8-63 characters):");
            input = Console.ReadLine();
            // Input over 63 characters, or end of input, falls back to an empty password.
            if (input == null || input.Length > 63)
                input = "";

            config.password = input;
        }
        else
        {
            config.password = "";
        }

        // Configure all other AP settings

        // Broadcast SSID as visible to all users
        config.ssidHidden = false;

        // Accept up to 10 stations
        config.MaxConnections = 10;

        // Use HT20 bandwidth
        config.bandwidth = WifiBandwidth.WIFI_BANDWIDTH_HT20;

        wifi.WifiSetAPConfiguration(config);

        // Enable the AP device
        LinuxNetworkUtilities.WifiEnableAPDevice(AP_MAC);

        // Set up a simple DHCP server
        DHCPServerConfig dhcpConfig = new DHCPServerConfig
        {
            address = "192.168.4.1",
            addressMask = 24,
            poolOffset = 100,
            poolSize = 50,
            dns = "8.8.8.8"
        };
        LinuxNetworkUtilities.EnableDHCPServer(dhcpConfig);
    }

    /// <summary>
    /// Fills the config through the ref argument and prints each field, then the object's ToString
    /// output.
    /// </summary>
    private static void TestGetAPConfig(ESPInterop wifi)
    {
        ESPHostedSoftAPConfig config = new ESPHostedSoftAPConfig();
        wifi.WifiGetAPConfiguration(ref config);

        Console.WriteLine("Current AP Config:");
        Console.WriteLine("  SSID: " + config.ssid);
        Console.WriteLine($"  SSID Hidden? {config.ssidHidden}");
        Console.WriteLine("  Password: " + config.password);
        Console.WriteLine($"  Channel: {config.channel}");
        Console.WriteLine($"  Bandwidth: {config.bandwidth}");
        Console.WriteLine($"  Encryption Mode: {config.encryptionMode}");
        Console.WriteLine();
        Console.WriteLine(config.ToString());
    }
    #endregion
}
