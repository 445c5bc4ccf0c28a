/*
 * Answers the platform interface without hardware. ID strings report "Not Supported", brightness
 * reads 100 and the buzzer reads disabled at 1000 Hz and 50 percent. Voltages read 0 mV with
 * ignition On, and every setter does nothing. Reboot goes through LinuxSystemUtilities and
 * ShutdownApplication ends the process.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace Tallelor.Services.System.Platform
{
    [ExcludeFromCodeCoverage]
    class UbuntuServiceImplementation : IServiceImplementation
    {
        #region IDStrings
        string IServiceImplementation.GetHardwareModel()
        {
            return "Not Supported Hardware Model";
        }
        string IServiceImplementation.GetHardwareSerialNumber()
        {
            return "Not Supported Serial Number";
        }
        #endregion
        void IServiceImplementation.SetBrightness(int percent)
        {
        }
        int IServiceImplementation.GetBrightness()
        {
            return 100;
        }
        public UsbInfo GetUsbInfo()
        {
            // Mode is never assigned, so it keeps the UsbMode default rather than the Unknown that
            // the Pi and Windows versions set explicitly.
            UsbInfo info = new UsbInfo();
            info.MountPoint = "";
            return info;
        }
        public void SetUsbInfo(UsbInfo usbInfo)
        {
        }
        public BuzzerConfig GetBuzzerConfig()
        {
            return new BuzzerConfig { IsEnabled = false, FrequencyInHz = 1000, VolumePct = 50 };
        }
        public void SetBuzzerConfig(BuzzerConfig buzzerConfig)
        {

        }
        void IServiceImplementation.SetRS485Config(SerialRS485 serial_rs485_config)
        {
        }
        void IServiceImplementation.Reboot()
        {
            LinuxSystemUtilities.Reboot();
        }

        void IServiceImplementation.ShutdownApplication(int shutDownCode)
        {
            Environment.Exit(shutDownCode);
        }

        /// <summary>
        /// A public method alongside the explicit interface implementation above; calls made
        /// through IServiceImplementation reach the explicit one, not this one.
        /// </summary>
        public void SetRS485Config(SerialRS485 serial_rs485_config)
        {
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
            value.State = IgnitionStates.On;

            return value;
        }

        public UpdateTouchscreenReply UpdateTouchscreen(UpdateTouchscreen updateTouchscreen)
        {
            return new UpdateTouchscreenReply { ReplyStatus = Tallelor.System.MessageReplyStatus.Undetermined, ReplyReason = "Not Implemented on Ubuntu" };
        }

        public double GetCPUTemp()
        {
            // Double.MinValue signals that no temperature is available.
            return Double.MinValue;
        }

        public Dictionary<string, string> GetPlatformVersions()
        {
            return new Dictionary<string, string>();
        }

        void IServiceImplementation.SetBootLogo(string logoPath)
        {
        }
    }
}
