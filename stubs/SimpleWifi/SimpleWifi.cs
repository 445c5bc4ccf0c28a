// Stand-in for SimpleWifi, the Windows native WLAN API (wlanapi.dll) wrapper used by
// 001_Tallelor/src/Services/Network/Platform/NetworkService.WindowsImplementation.cs.
// It holds only the members that file calls, so that it compiles. The WLAN API exists only on
// Windows and no registry here serves the library, so every call throws
// PlatformNotSupportedException: the Windows network implementation cannot run with it.
using SimpleWifi.Win32.Interop;

namespace SimpleWifi.Win32
{
    public class WlanClient
    {
        public WlanClient()
        {
            // SimpleWifi's own WlanClient opens a native WLAN handle here and lists the
            // interfaces; this one throws, so the caller never gets a client or any WlanInterface.
            throw new PlatformNotSupportedException("SimpleWifi stand-in: the Windows WLAN API is not available");
        }

        public WlanInterface[] Interfaces => throw new PlatformNotSupportedException();
    }

    public class WlanInterface
    {
        public delegate void WlanConnectionNotificationEventHandler(WlanNotificationData notifyData, WlanConnectionNotificationData connNotifyData);

        /// <summary>
        /// Never raised here, unlike SimpleWifi, which raises it from its native notification
        /// callback.
        /// </summary>
        public event WlanConnectionNotificationEventHandler WlanConnectionNotification;

        public Guid InterfaceGuid => throw new PlatformNotSupportedException();
        public string InterfaceDescription => throw new PlatformNotSupportedException();

        public void Scan() => throw new PlatformNotSupportedException();
        public WlanAvailableNetwork[] GetAvailableNetworkList(WlanGetAvailableNetworkFlags flags) => throw new PlatformNotSupportedException();
        public WlanProfileInfo[] GetProfiles() => throw new PlatformNotSupportedException();
        public string GetProfileXml(string profileName) => throw new PlatformNotSupportedException();
        public void Disconnect() => throw new PlatformNotSupportedException();
        public bool ConnectSynchronously(WlanConnectionMode connectionMode, Dot11BssType bssType, string profile, int connectTimeout) => throw new PlatformNotSupportedException();
    }
}

namespace SimpleWifi.Win32.Interop
{
    [Flags]
    public enum WlanGetAvailableNetworkFlags
    {
        IncludeAllAdhocProfiles = 1,
        IncludeAllManualHiddenProfiles = 2
    }

    [Flags]
    public enum WlanAvailableNetworkFlags
    {
        Connected = 1,
        HasProfile = 2
    }

    public enum Dot11AuthAlgorithm : uint
    {
        IEEE80211_Open = 1,
        IEEE80211_SharedKey = 2,
        WPA = 3,
        WPA_PSK = 4,
        WPA_None = 5,
        RSNA = 6,
        RSNA_PSK = 7
    }

    public enum Dot11BssType
    {
        Infrastructure = 1,
        Independent = 2,
        Any = 3
    }

    public enum WlanConnectionMode
    {
        Profile = 0,
        TemporaryProfile,
        DiscoverySecure,
        DiscoveryUnsecure,
        Auto,
        Invalid
    }

    public enum WlanNotificationCodeAcm
    {
        ConnectionStart = 9,
        ConnectionComplete = 10,
        ConnectionAttemptFail = 11,
        Disconnecting = 20,
        Disconnected = 21
    }

    public enum WlanNotificationCodeMsm
    {
        Authenticating = 2,
        Connected = 6,
        RoamingStart = 7,
        Disconnected = 10
    }

    public struct Dot11Ssid
    {
        public uint SSIDLength;
        public byte[] SSID;
    }

    public struct WlanAvailableNetwork
    {
        public Dot11Ssid dot11Ssid;
        public uint wlanSignalQuality;
        public Dot11AuthAlgorithm dot11DefaultAuthAlgorithm;
        public WlanAvailableNetworkFlags flags;
    }

    public struct WlanProfileInfo
    {
        public string profileName;
    }

    public struct WlanNotificationData
    {
        /// <summary>
        /// SimpleWifi returns the code as an ACM or MSM enum value; here reading it throws.
        /// </summary>
        public object NotificationCode => throw new PlatformNotSupportedException();
    }

    public struct WlanConnectionNotificationData
    {
        public string profileName;
    }
}
