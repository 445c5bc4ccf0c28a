/*
 * Wraps the Wi-Fi functions of one native shared library through P/Invoke, turning managed enums
 * into native ints and native result codes back into enums. Each public method of ESPInterop makes
 * a single native call and holds no state between calls. The two list methods copy a native array
 * of structs into a managed list and then hand the buffer back to the library through
 * esp_hosted_free.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Tallelor.Services.Network.ESPWifi
{    
    internal class ESPInterop
    {
        /// <summary>
        /// Every import below binds to this one shared library, which the runtime loads the first
        /// time any of these functions is called.
        /// </summary>
        private const string NativeLibraryName = "TallelorLib/Tallelor.Wifi.ST.so";

        [DllImport(NativeLibraryName)]
        private static extern int wifi_get_mode(out int mode);

        [DllImport(NativeLibraryName)]
        private static extern int wifi_set_mode(int mode);

        /// <summary>
        /// The native side writes into the caller's MacString through the reference, with strings
        /// marshalled as narrow ANSI characters.
        /// </summary>
        [DllImport(NativeLibraryName, CharSet = CharSet.Ansi)]
        private static extern int wifi_get_mac(int mode, ref MacString mac);

        [DllImport(NativeLibraryName, CharSet = CharSet.Ansi)]
        private static extern int wifi_set_mac(int mode, [MarshalAs(UnmanagedType.LPStr)]string mac);

        [DllImport(NativeLibraryName)]
        private static extern int wifi_get_power_save_mode(out int mode);

        [DllImport(NativeLibraryName)]
        private static extern int wifi_set_power_save_mode(int mode);

        /// <summary>
        /// Transmit power crosses the boundary as a signed byte, so the WifiTxPowerLevel values
        /// must fit in -128..127.
        /// </summary>
        [DllImport(NativeLibraryName)]
        private static extern int wifi_get_curr_tx_power(out sbyte tx_power);

        [DllImport(NativeLibraryName)]
        private static extern int wifi_set_max_tx_power(sbyte tx_power);
        
        [DllImport(NativeLibraryName)]
        private static extern int wifi_disconnect_ap();

        /// <summary>
        /// Passed by value, so the native side gets a copy of the struct; the ref variant below
        /// lets it fill the caller's struct instead.
        /// </summary>
        [DllImport(NativeLibraryName)]
        private static extern int wifi_set_ap_config(ESPHostedStationConfig ap_config);

        [DllImport(NativeLibraryName)]
        private static extern int wifi_get_ap_config(ref ESPHostedStationConfig ap_config);
        
        /// <summary>
        /// Releases the buffers returned by wifi_ap_scan_list and wifi_connected_stations_list.
        /// </summary>
        [DllImport(NativeLibraryName)]
        private static extern void esp_hosted_free(IntPtr ptr);

        /// <summary>
        /// Returns a pointer to a contiguous array of records, with the element count set through
        /// the out parameter.
        /// </summary>
        [DllImport(NativeLibraryName)]
        private static extern IntPtr wifi_ap_scan_list(out int count);

        [DllImport(NativeLibraryName)]
        private static extern int wifi_set_softap_config(ESPHostedSoftAPConfig softap_config);

        [DllImport(NativeLibraryName)]
        private static extern int wifi_get_softap_config(ref ESPHostedSoftAPConfig softap_config);

        [DllImport(NativeLibraryName)]
        private static extern IntPtr wifi_connected_stations_list(out int count);

        [DllImport(NativeLibraryName)]
        private static extern int wifi_stop_softap();

        public ESPInterop()
        {
        }

        public WifiMode WifiGetMode()
        {
            int mode;
            wifi_get_mode(out mode);

            return (WifiMode)mode;
        }

        public CommandResult WifiSetMode(WifiMode mode)
        {
            return (CommandResult)wifi_set_mode((int)mode);
        }

        public string WifiGetMAC(WifiMode mode)
        {
            MacString MAC = new MacString();
            wifi_get_mac((int)mode, ref MAC);

            // A null mac field means nothing was written back; an empty string is returned so
            // callers never receive null.
            if (MAC.mac == null)
                return ("");

            return MAC.mac;
        }

        public void WifiSetMAC(WifiMode mode, string mac)
        {
            wifi_set_mac((int)mode, mac);
        }

        public void WifiSetTxPower(WifiTxPowerLevel power)
        {
            wifi_set_max_tx_power((sbyte)power);
        }

        public WifiTxPowerLevel WifiGetTxPower()
        {
            sbyte currentLvl;
            wifi_get_curr_tx_power(out currentLvl);

            return (WifiTxPowerLevel)currentLvl;
        }

        public CommandResult WifiSetPowerSaveMode(WifiPowerSaveMode mode)
        {
            return (CommandResult)wifi_set_power_save_mode((int)mode);
        }

        public WifiPowerSaveMode WifiGetPowerSaveMode()
        {
            int mode;
            wifi_get_power_save_mode(out mode);

            return (WifiPowerSaveMode)mode;
        }

        public ConnectResult WifiConnect(ESPHostedStationConfig apConfig)
        {
            return (ConnectResult)wifi_set_ap_config(apConfig);
        }

        public CommandResult WifiGetConnectionStatus(ref ESPHostedStationConfig apConfig)
        {
            return (CommandResult)wifi_get_ap_config(ref apConfig);
        }

        public List<ESPHostedWifiScanList> WifiStartScanning()
        {
            List<ESPHostedWifiScanList> recordList = new List<ESPHostedWifiScanList>();
            int count;
            // Records sit back to back: with a count of 3 and a marshalled size s, they are read
            // at offsets 0, s and 2s.
            IntPtr records = wifi_ap_scan_list(out count);
            IntPtr currentRecord = records;

            for (int i = 0; i < count; i++)
            {
                var record = Marshal.PtrToStructure<ESPHostedWifiScanList>(currentRecord);
                recordList.Add(record);
                // The stride is the managed marshalled size, so the struct layout must match the
                // native element size or later records are read from the wrong offsets.
                currentRecord = IntPtr.Add(currentRecord, Marshal.SizeOf(record));
            }

            // PtrToStructure has already copied every record into managed values, so the buffer
            // can be freed here; with a count of 0 the loop is skipped and the buffer is still
            // freed.
            esp_hosted_free(records);

            return recordList;           
        }

        public CommandResult WifiDisconnect()
        {
            return (CommandResult)wifi_disconnect_ap();
        }

        public void WifiSetAPConfiguration(ESPHostedSoftAPConfig apConfig)
        {
            wifi_set_softap_config(apConfig);
        }

        public void WifiGetAPConfiguration(ref ESPHostedSoftAPConfig apConfig)
        {
            wifi_get_softap_config(ref apConfig);
        }

        public List<ESPHostedWifiConnectedStationsList> WifiConnectedStations()
        {
            List<ESPHostedWifiConnectedStationsList> recordList = new List<ESPHostedWifiConnectedStationsList>();
            int count;
            IntPtr records = wifi_connected_stations_list(out count);
            IntPtr currentRecord = records;

            for (int i = 0; i < count; i++)
            {
                // Same copy-then-advance walk as the scan list, using the connected-station record
                // layout.
                var record = Marshal.PtrToStructure<ESPHostedWifiConnectedStationsList>(currentRecord);
                recordList.Add(record);
                currentRecord = IntPtr.Add(currentRecord, Marshal.SizeOf(record));
            }

            esp_hosted_free(records);

            return recordList;
        }
    }

    internal class Constants
    {
        public const int SSID_LENGTH = 32;
        public const int PASSWORD_LENGTH = 64;
        public const int BSSID_LENGTH = 17;
        public const int MAC_LENGTH = 18;
        public const int STATUS_LENGTH = 14;
    }
}
