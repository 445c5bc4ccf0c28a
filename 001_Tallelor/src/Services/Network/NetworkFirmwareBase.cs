/*
 * Contract for network module firmware: local install, remote install over SSH and SCP clients,
 * per-platform firmware bytes, and boot and shutdown control.
 */
using System;
using Tallelor.System;
using Tallelor.System.Hardware;
using Tallelor.Utility;
using Renci.SshNet;
using Tallelor.Services.Network.ESPWifi;

namespace Tallelor.Services.Network
{
    interface NetworkFirmwareBase
    {
        void Init();
        void InstallLocal(string pathToFirmware);
        void InstallRemote(HardwareInfo info, SshClient sshClient, ScpClient scpClient, IProgress<string> progress);
        byte[] GetData(PlatformFamily family);
        void Boot();
        void Shutdown();
    }
}
