/*
 * Serves every platform query with fixed values and accepts every setting without touching
 * hardware: brightness reads 100, the buzzer reads disabled at 1000 Hz and 50 percent, USB mode is
 * Unknown and both voltages are 0 mV. Only Reboot and ShutdownApplication have an effect: the
 * first goes through LinuxSystemUtilities and the second ends the process with the given exit
 * code.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace Tallelor.Services.System.Platform
{
    [ExcludeFromCodeCoverage]
    class PiServiceImplementation : IServiceImplementation
    {
        #region ID Strings
        public string GetHardwareModel()
        {
            return string.Empty;
        }
        public string GetHardwareSerialNumber()
        {
            return string.Empty;
        }
        #endregion

        public void SetBrightness(int percent)
        {
        }
        public int GetBrightness()
        {
            return 100;
        }
        public BuzzerConfig GetBuzzerConfig()
        {
            return new BuzzerConfig { IsEnabled = false, FrequencyInHz = 1000, VolumePct = 50 };
        }
        public void SetBuzzerConfig(BuzzerConfig buzzerConfig)
        {

        }
        public UsbInfo GetUsbInfo()
        {
            UsbInfo info = new UsbInfo();
            info.Mode = UsbMode.Unknown;
            info.MountPoint = "";
            return info;
        }
        public void SetUsbInfo(UsbInfo usbInfo)
        {
        }
        void IServiceImplementation.SetRS485Config(SerialRS485 serialRS485Config)
        {
        }
        void IServiceImplementation.Reboot()
        {
            LinuxSystemUtilities.Reboot();
        }

        void IServiceImplementation.ShutdownApplication(int shutDownCode)
        {
            // Environment.Exit ends the process at once with this code, so nothing after the call
            // runs.
            Environment.Exit(shutDownCode);
        }

        public VoltageValue GetVBat()
        {
            VoltageValue value = new VoltageValue();
            value.MilliVolts = 0;

            return value;
        }

        public IgnitionState GetIGNPin()
        {
            IgnitionState value = new IgnitionState();
            value.MilliVolts = 0;
            // Ignition is always reported On, so a caller waiting for an Off state never gets one
            // from this implementation.
            value.State = IgnitionStates.On;

            return value;
        }

        public UpdateTouchscreenReply UpdateTouchscreen(UpdateTouchscreen updateTouchscreen)
        {
            // The status is Undetermined rather than a failure, and the reason text names the
            // platform.
            return new UpdateTouchscreenReply { ReplyStatus = Tallelor.System.MessageReplyStatus.Undetermined, ReplyReason = "Not Implemented on Pi" };
        }

        public double GetCPUTemp()
        {
            // Double.MinValue marks that no temperature is available; the Windows implementation
            // reports 0 instead.
            return Double.MinValue;
        }

        public Dictionary<string, string> GetPlatformVersions()
        {
            return new Dictionary<string, string>();
        }

        public void SetBootLogo(string logoPath)
        {

        }
    }
}
