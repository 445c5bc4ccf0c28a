using Tallelor.ServiceFramework;
using static Tallelor.System.SystemInfo;
using System;
using System.Collections.Generic;
using System.Threading;

namespace Tallelor.Services.Network.Platform
{
    internal class UbuntuNetworkImplementation : NetworkPlatformImplementationBase
    {
        private CancellationTokenSource tokenSource = new CancellationTokenSource();
        private AutoResetEvent disconnectListenerCompleted = new AutoResetEvent(false);

        protected override List<AdapterInfo> GetAdapterList()
        {
            return HardwareInfo.NetworkInfo.AdapterInfoList;
        }

        protected override void OnEnableAdapter(AdapterInfo adapter, AdapterConfiguration configuration)
        {
            adapter.CurrentState = AdapterState.Enabled;
        }

        protected override void OnDisableAdapter(AdapterInfo adapter)
        {
            adapter.CurrentState = AdapterState.Disabled;
        }

        protected override void OnCreateAdapterConfiguration(AdapterConfiguration config, AdapterInfo item)
        {
        }

        protected override WirelessNetworkInfoList OnGetDiscoveredNetworks(string adapterId)
        {
            // The result has the adapter id but no networks, so callers always get an empty scan.
            return new WirelessNetworkInfoList() { AdapterId = adapterId };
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

        /// <summary>
        /// No radio to join: it follows the steps of a connect (remember the profile, wait for an
        /// IP address and the time) and ends Connected once the adapter has an address, Failed
        /// otherwise, so the request always gets its final answer.
        /// </summary>
        protected override void OnConnect(TallelorMessageHeader messageHeader, WirelessConnectionRequest connectionRequest)
        {
            NetworkService.SendConnectionStateNotification(messageHeader, WirelessConnectionState.ClientConnecting, connectionRequest.AdapterId, "");
            if (connectionRequest.Remember)
                NetworkProfileHelper.AddNetworkProfile(connectionRequest);
            // The && stops at the IP address wait: if it fails, WaitForTimeSync is never called
            // and no ClientWaitingForTime notification is sent.
            bool connected = WaitForIPAddress(messageHeader, connectionRequest) && WaitForTimeSync(messageHeader, connectionRequest);
            NetworkService.SendConnectionStateNotification(messageHeader, connected ? WirelessConnectionState.ClientConnected : WirelessConnectionState.ClientConnectionFailed, connectionRequest.AdapterId, connectionRequest.Ssid);
        }

        protected override void OnDisconnect(TallelorMessageHeader header, string adapterId)
        {
            // Reports Disconnected straight away with an empty SSID, since there is no link to
            // tear down.
            NetworkService.SendConnectionStateNotification(header, WirelessConnectionState.ClientDisconnected, adapterId, "");
        }

        protected override bool WaitForTimeSync(TallelorMessageHeader messageHeader, WirelessConnectionRequest connectionRequest)
        {
            NetworkService.SendConnectionStateNotification(messageHeader, WirelessConnectionState.ClientWaitingForTime, connectionRequest.AdapterId, connectionRequest.Ssid);
            // Sends the same waiting notification as the device implementation but does not wait,
            // so time sync always counts as done.
            return true;
        }
    }
}
