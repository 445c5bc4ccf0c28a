/*
 * Declares the structs and enums that carry Wi-Fi station, soft-AP, scan and DHCP data across
 * interop marshalling. Most strings are marshalled as fixed-size inline character buffers whose
 * lengths come from Constants. The enums mirror numeric codes on the native side. Field order,
 * buffer sizes and member numbers must therefore stay in step with that side.
 */
using System.Runtime.InteropServices;

namespace Tallelor.Services.Network.ESPWifi
{
    internal enum CommandResult
    {
        Success = 0,
        /// <summary>
        /// unchecked lets the 0xffffffff literal, which does not fit in int, convert to -1.
        /// </summary>
        Failure = unchecked((int)0xffffffff)
    };

    internal struct MacString
    {
        /// <summary>
        /// ByValTStr embeds the string as a fixed array of SizeConst characters inside the struct.
        /// A longer string is cut to fit, leaving room for the terminating null.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = Constants.MAC_LENGTH)]
        public string mac;
    }

    internal struct ESPHostedWifiConnectedStationsList
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = Constants.BSSID_LENGTH)]
        public string bssid;
        public int rssi;
    }

    /// <summary>
    /// The station (client) connection: what WifiConnect sends and WifiGetConnectionStatus fills.
    /// status is "success" while connected.
    /// </summary>
    internal struct ESPHostedStationConfig
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = Constants.SSID_LENGTH)]
        public string ssid;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = Constants.PASSWORD_LENGTH)]
        public string password;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = Constants.BSSID_LENGTH)]
        public string bssid;
        /// <summary>
        /// A plain bool field marshals as a 4-byte integer by default, not as one byte.
        /// </summary>
        public bool wpa3Supported;
        public int rssi;
        public int channel;
        public int encryptionMode;
        public int listenInterval;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = Constants.STATUS_LENGTH)]
        public string status;
    }

    internal struct ESPHostedSoftAPConfig
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = Constants.SSID_LENGTH)]
        public string ssid;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = Constants.PASSWORD_LENGTH)]
        public string password;
        public int channel;
        public int encryptionMode;
        public int MaxConnections;
        public bool ssidHidden;
        /// <summary>
        /// No WifiBandwidth member is 0, so a default-initialized ESPHostedSoftAPConfig holds an
        /// unnamed bandwidth until this field is set.
        /// </summary>
        public WifiBandwidth bandwidth;
    }

    /// <summary>
    /// One access point heard by a scan; an empty ssid is a hidden network.
    /// </summary>
    internal struct ESPHostedWifiScanList
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = Constants.SSID_LENGTH)]
        public string ssid;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = Constants.BSSID_LENGTH)]
        public string bssid;
        public int rssi;
        public int channel;
        public int encryptionMode;
    }

    /// <summary>
    /// No member is 0, so default(WifiPowerSaveMode) is not a named mode.
    /// </summary>
    internal enum WifiPowerSaveMode
    {
        WIFI_PS_MIN_MODEM = 1,
        WIFI_PS_MAX_MODEM = 2,
        WIFI_PS_INVALID = 3
    };

    /// <summary>
    /// These members reuse WifiEncryptionMode's numbers 0, 2, 3 and 4, so a cast between the two
    /// enums keeps the meaning for these modes. WEP (1) has no counterpart here.
    /// </summary>
    internal enum WifiSupportedEncryptionMode
    {
        WIFI_AP_AUTH_OPEN = 0,
        WIFI_AP_AUTH_WPA_PSK = 2,
        WIFI_AP_AUTH_WPA2_PSK = 3,
        WIFI_AP_AUTH_WPA_WPA2_PSK = 4,
    };

    internal struct DHCPServerConfig
    {
        /// <summary>
        /// These strings have no MarshalAs, so they are marshalled as pointers to separate strings
        /// rather than as inline buffers.
        /// </summary>
        public string address;
        public int addressMask;
        public int poolOffset;
        public int poolSize;
        public string dns;
    }

    internal enum ConnectResult
    {
        Success = 0,
        /// <summary>
        /// Failure is -1, the same as CommandResult.Failure, while 2 and 3 give specific reasons a
        /// connect failed.
        /// </summary>
        Failure = unchecked((int)0xffffffff),
        NotFound = 2,
        InvalidPassword = 3,
    }

    /// <summary>
    /// The sbyte backing limits members to -128..127. The largest value here is 80.
    /// </summary>
    internal enum WifiTxPowerLevel : sbyte
    {
        WIFI_TX_POWER_LEVEL_2dB = 8,
        WIFI_TX_POWER_LEVEL_5dB = 20,
        WIFI_TX_POWER_LEVEL_7dB = 28,
        WIFI_TX_POWER_LEVEL_8dB = 34,
        WIFI_TX_POWER_LEVEL_11dB = 44,
        WIFI_TX_POWER_LEVEL_13dB = 52,
        WIFI_TX_POWER_LEVEL_14dB = 56,
        WIFI_TX_POWER_LEVEL_15dB = 60,
        WIFI_TX_POWER_LEVEL_16dB = 66,
        WIFI_TX_POWER_LEVEL_18dB = 72,
        WIFI_TX_POWER_LEVEL_20dB = 80,
    }

    internal enum WifiBandwidth
    {
        WIFI_BANDWIDTH_HT20 = 1,
        WIFI_BANDWIDTH_HT40 = 2,
    };

    internal enum WifiMode
    {
        WIFI_MODE_NONE = 0,
        WIFI_MODE_STA = 1,
        WIFI_MODE_AP = 2,
        /// <summary>
        /// APSTA's 3 is the bitwise OR of STA (1) and AP (2). MAX is one past the last mode.
        /// </summary>
        WIFI_MODE_APSTA = 3,
        WIFI_MODE_MAX = 4
    };

    internal enum WifiEncryptionMode
    {
        WIFI_AUTH_OPEN = 0,
        WIFI_AUTH_WEP = 1,
        WIFI_AUTH_WPA_PSK = 2,
        WIFI_AUTH_WPA2_PSK = 3,
        WIFI_AUTH_WPA_WPA2_PSK = 4,
        WIFI_AUTH_WPA2_ENTERPRISE = 5,
        WIFI_AUTH_WPA3_PSK = 6,
        WIFI_AUTH_WPA2_WPA3_PSK = 7,
        /// <summary>
        /// MAX (8) is one past WPA2_WPA3_PSK (7).
        /// </summary>
        WIFI_AUTH_MAX = 8,
    }
}
