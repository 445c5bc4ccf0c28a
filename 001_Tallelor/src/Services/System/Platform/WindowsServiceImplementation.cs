/*
 * Reads the hardware serial number and model by running the wmic command-line tool and parsing its
 * text output. Every other platform call returns a fixed value or does nothing. Reboot has no
 * effect here, while ShutdownApplication ends the process with the given code.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Tallelor.System;

namespace Tallelor.Services.System.Platform
{
    class WindowsServiceImplementation : IServiceImplementation
    {
        #region IDStrings
        public string GetHardwareSerialNumber()
        {
            return GetWMICValue("bios get serialnumber");
        }
        public string GetHardwareModel()
        {
            return GetWMICValue("csproduct get name");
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


        /// <summary>
        /// Runs wmic with the given arguments and keeps the text from the first line break onward,
        /// which drops the column header. It then strips every remaining CR and LF and trims, so
        /// "Name  \r\nBox 1  \r\n" yields "Box 1". Standard output is read to the end before
        /// waiting for exit, so a full output pipe cannot leave the child blocked.
        /// </summary>
        static private string GetWMICValue(string args)
        {
            ProcessStartInfo startInfo = new ProcessStartInfo
            {
                FileName = "wmic",
                Arguments = args,
                RedirectStandardOutput = true,
                UseShellExecute = false
            };

            Process wmic = Process.Start(startInfo);
            string value = wmic.StandardOutput.ReadToEnd();
            wmic.WaitForExit();
            return value.Substring(value.IndexOf("\r\n")).Replace("\r", "").Replace("\n", "").Trim();
        }

        void IServiceImplementation.SetRS485Config(SerialRS485 serial_rs485_config)
        {
        }

        #region madness
        void IServiceImplementation.Reboot()
        {
        }

        void IServiceImplementation.ShutdownApplication(int shutDownCode)
        {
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
            value.State = IgnitionStates.On;

            return value;
        }

        public UpdateTouchscreenReply UpdateTouchscreen(UpdateTouchscreen updateTouchscreen)
        {
            return new UpdateTouchscreenReply { ReplyStatus = Tallelor.System.MessageReplyStatus.Undetermined, ReplyReason = "Not Implemented on Windows" };
        }

        public double GetCPUTemp()
        {
            // Reports 0 where the Pi and Ubuntu versions report Double.MinValue.
            return 0;
        }

        public Dictionary<string, string> GetPlatformVersions()
        {
            return new Dictionary<string, string>();
        }

        void IServiceImplementation.SetBootLogo(string logoPath)
        {
            
        }
        #endregion
    }
}
