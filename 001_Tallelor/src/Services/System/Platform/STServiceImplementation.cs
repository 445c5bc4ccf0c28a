/*
 * Drives the ST board's hardware through Linux sysfs files, a native shared library, an ioctl on
 * the RS-485 serial port and shell commands. Brightness and buzzer values are converted between
 * percent or hertz and the raw units of the backlight and PWM drivers on every read and write. USB
 * role switching shares a cancellation source, a background task and the current mount point
 * between the two branches of SetUsbInfo. In host mode a poller starts and mounts the first FAT
 * stick it finds; in device mode the poller is stopped and the stick unmounted. GetIGNPin keeps
 * the last ignition state in a field, so readings between its two thresholds leave that state
 * unchanged.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Tallelor.ServiceFramework;
using Tallelor.Services.IO;
using Tallelor.System;
using Tallelor.Utility;
using Microsoft.Win32.SafeHandles;

namespace Tallelor.Services.System.Platform
{
    [ExcludeFromCodeCoverage]
    class STServiceImplementation : IServiceImplementation
    {
        /// <summary>
        /// Relative path of the native library used by the DllImport declarations below; it is
        /// resolved on the first call, so a missing library shows up then and not at construction.
        /// </summary>
        public const string NativeLibraryName = "TallelorLib/Tallelor.Services.ST.so";

        #region External
        [DllImport(NativeLibraryName)]
        static extern int EchoValue(int x);
        /// <summary>
        /// SetUsbRoleMode takes 0 for host and 1 for device, as SetUsbInfo uses it.
        /// </summary>
        [DllImport(NativeLibraryName)]
        static extern void SetUsbRoleMode(int mode);
        #endregion


        #region private fields
        /// <summary>
        /// task and tokenSource are set together when host mode starts and cleared together when
        /// device mode stops them; a non-null tokenSource is what tells the device branch that a
        /// poller exists.
        /// </summary>
        private Task task = null;
        private CancellationTokenSource tokenSource = null;
        /// <summary>
        /// Written by the background poller once a stick is mounted and read by the device branch
        /// to decide whether to unmount; an empty string means nothing is mounted.
        /// </summary>
        private string currentMountPoint = "";
        private const string firmwareModelNumberPath = "/sys/firmware/devicetree/base/model";
        private const string firmwareSerialNumberPath = "/sys/firmware/devicetree/base/serial-number";
        private const string backlightDriverPath = "/sys/devices/platform/panel_backlight/backlight/panel_backlight";
        private const string usbRoleDriverPath = "/sys/devices/platform/soc/49000000.usb-otg/usb_role/49000000.usb-otg-role-switch/role";
        /// <summary>
        /// Set by BuzzerInit so the PWM channel export check runs only once per instance.
        /// </summary>
        private bool buzzerInit = false;
        private const string buzzerExportPath = "/sys/class/pwm/pwmchip4/export";
        private const string buzzerDriverPath = "/sys/class/pwm/pwmchip4/pwm0";
        private const string SerialPortName = "/dev/ttySTM1\0";



        private string[] logoFileTypes = new string[] { ".png", ".jpg" };
        /// <summary>
        /// Last ignition state computed by GetIGNPin, starting as Unknown; it persists between
        /// calls, which gives the two thresholds their hysteresis.
        /// </summary>
        IgnitionStates state = IgnitionStates.Unknown;
        #endregion

        /// <summary>
        /// Applies an RS-485 configuration to the serial port with the Linux TIOCSRS485 ioctl,
        /// passing the struct by reference. A failed open or a failed ioctl throws with the errno
        /// captured by LinuxSystemUtilities. The using declaration closes the handle both on
        /// success and when an exception is thrown.
        /// </summary>
        private void CallIoctl(SerialRS485 serialRS485Config)
        {
            const int O_RDWR = 0x2;
            // O_NDELAY opens the port without waiting on the modem control lines.
            const int O_NDELAY = 0x800;
            const int TIOCSRS485 = 0x542F;

            using SafeFileHandle fileHandle = LinuxSystemUtilities.Open(SerialPortName, O_RDWR | O_NDELAY);
            if (fileHandle.IsInvalid)
            {
                throw new Exception($"There was an error opening the serial port handle. Errno: {LinuxSystemUtilities.Errno}");
            }

            int ioctl_status = LinuxSystemUtilities.Ioctl(fileHandle, TIOCSRS485, ref serialRS485Config);
            if (ioctl_status == -1)
            {
                throw new Exception($"Ioctl returned an error. Errno: {LinuxSystemUtilities.Errno}");
            }
        }

        #region ID Strings
        string IServiceImplementation.GetHardwareModel()
        {
            return File.ReadAllText(firmwareModelNumberPath).Trim();
        }
        string IServiceImplementation.GetHardwareSerialNumber()
        {
            // Device-tree string properties end in a NUL byte, which Trim does not remove, hence
            // the Replace.
            return File.ReadAllText(firmwareSerialNumberPath).Trim().Replace("\0", "");
        }
        #endregion

        #region BUZZER
        /// <summary>
        /// Writing channel number 0 to the pwmchip export file asks the kernel to create the pwm0
        /// directory; the directory check skips the export when that directory already exists.
        /// </summary>
        private void BuzzerInit()
        {
            if (!Directory.Exists(buzzerDriverPath))
            {
                Console.WriteLine("Exporting Channel - Initialzing Buzzer");
                File.WriteAllText(buzzerExportPath, "0");
            }
            buzzerInit = true;

        }
        /// <summary>
        /// Converts the PWM driver's nanosecond period and duty cycle back to hertz and percent,
        /// the inverse of SetBuzzerConfig. Full volume is a duty of half the period, so volume =
        /// duty / (period × 0.005). For example, period 500000 ns and duty 62500 ns give 62500 /
        /// 2500 = 25 percent and 1000000000 / 500000 = 2000 Hz. A zero duty cycle reports volume 0
        /// and a zero period reports 0 Hz.
        /// </summary>
        BuzzerConfig IServiceImplementation.GetBuzzerConfig()
        {
            if (!buzzerInit)
                BuzzerInit();

            int _dutyCycle = Int32.Parse((File.ReadAllText(Path.Combine(buzzerDriverPath, "duty_cycle")).Trim()));
            int _period = Int32.Parse((File.ReadAllText(Path.Combine(buzzerDriverPath, "period")).Trim()));
            return new BuzzerConfig
            {
                IsEnabled = (Int32.Parse(File.ReadAllText(Path.Combine(buzzerDriverPath, "enable")).Trim()) == 1 ? true : false),
                VolumePct = _dutyCycle == 0 ? 0 : (int)(_dutyCycle / (_period * .5 * .01)),
                FrequencyInHz = _period == 0 ? 0 : (1000000000 / _period)
            };
        }
        /// <summary>
        /// Converts hertz and percent into the PWM driver's nanosecond period and duty cycle, then
        /// writes them along with the enable flag.
        /// </summary>
        void IServiceImplementation.SetBuzzerConfig(BuzzerConfig buzzerConfig)
        {
            if (!buzzerInit)
                BuzzerInit();

            //Clamp Values
            buzzerConfig.FrequencyInHz =  Math.Max(Math.Min(buzzerConfig.FrequencyInHz, 5000), 1);
            buzzerConfig.VolumePct = Math.Max(Math.Min(buzzerConfig.VolumePct, 100), 0);
            // Because frequency has been clamped to at least 1 Hz, this division is never by zero.
            // For example, 2000 Hz gives a 500000 ns period, and 25 percent volume then gives a
            // duty of (500000 / 2) × 0.25 = 62500 ns.
            int period = 1000000000 / buzzerConfig.FrequencyInHz;
            int duty_cycle = (int)((period / 2f) * ((float)buzzerConfig.VolumePct / 100f));
            int enabled = buzzerConfig.IsEnabled ? 1 : 0;

            // The kernel PWM interface rejects a period shorter than the current duty cycle, so an
            // old duty above the new period is zeroed first. An example is going from 500 Hz at
            // full volume (duty 1000000 ns) to 2000 Hz (period 500000 ns). The new duty is at most
            // half the period, so writing period, then duty, then enable stays valid.
            int oldDutyCycle = Int32.Parse((File.ReadAllText(Path.Combine(buzzerDriverPath, "duty_cycle")).Trim()));
            if (oldDutyCycle > period)
                File.WriteAllText(Path.Combine(buzzerDriverPath, "duty_cycle"), "0");

            File.WriteAllText(Path.Combine(buzzerDriverPath, "period"), period.ToString());
            File.WriteAllText(Path.Combine(buzzerDriverPath, "duty_cycle"), duty_cycle.ToString());
            File.WriteAllText(Path.Combine(buzzerDriverPath, "enable"), enabled.ToString());

        }
        #endregion
        #region Brightness


        /// <summary>
        /// Maps 0..100 percent onto the backlight's 0..max_brightness range after clamping,
        /// rounding up so any nonzero percent gives a nonzero level. For example, max 255 and 50
        /// percent give ceil(50 / 0.392...) = ceil(127.5) = 128.
        /// </summary>
        void IServiceImplementation.SetBrightness(int percent)
        {
            if (percent < 0)
                percent = 0;
            else if (percent > 100)
                percent = 100;

            int max = Int32.Parse(File.ReadAllText(Path.Combine(backlightDriverPath, "max_brightness")));
            int targetBrightness = (int)Math.Ceiling(percent / (100.0f / max));

            File.WriteAllText(Path.Combine(backlightDriverPath, "brightness"), targetBrightness.ToString());
        }
        /// <summary>
        /// Inverse of SetBrightness, rounding down; for example, with max 255, level 128 reads back
        /// as floor(128 × 100 / 255) = floor(50.2) = 50, the percent that was set. max_brightness
        /// is read on every call.
        /// </summary>
        int IServiceImplementation.GetBrightness()
        {
            using TallelorStopwatch sw = new("GetBrightness");

            int max = Int32.Parse(File.ReadAllText(Path.Combine(backlightDriverPath, "max_brightness")));
            string val = File.ReadAllText(Path.Combine(backlightDriverPath, "brightness"));

            return (int)Math.Floor(int.Parse(val) * (100.0f / max));
        }
        #endregion


        /// <summary>
        /// Reads the role switch's current value: "host" is reported as Host, "none" as Device and
        /// anything else as Unknown. MountPoint is returned empty even while a stick is mounted.
        /// </summary>
        public UsbInfo GetUsbInfo()
        {
            UsbInfo usbInfo = new UsbInfo();
            usbInfo.MountPoint = "";

            string tmp = File.ReadAllText(usbRoleDriverPath).Trim();
            if ("host" == tmp) 
                usbInfo.Mode = UsbMode.Host;
            else if("none" == tmp)
                usbInfo.Mode = UsbMode.Device;
            else 
                usbInfo.Mode = UsbMode.Unknown;

            return usbInfo;
        }
        /// <summary>
        /// Host mode first switches the port role through the native library. It then starts a
        /// background task that runs blkid once a second looking for a vfat device; the first one
        /// found is mounted at usbInfo.MountPoint, recorded in currentMountPoint, and the task
        /// ends. Device mode cancels the task and waits for it, unmounts anything it mounted and
        /// clears the shared fields, and only then switches the role to device. Other modes do
        /// nothing.
        /// </summary>
        public void SetUsbInfo(UsbInfo usbInfo)
        {

            //Set Host
            if (usbInfo.Mode == UsbMode.Host)
            {
                SetUsbRoleMode(0); //Run in host mode
                tokenSource = new CancellationTokenSource();
                task = Task.Run(
                    () =>
                    {
                        while (!tokenSource.IsCancellationRequested)
                        {
                            // The -l option asks blkid for a single matching device, so with
                            // several FAT sticks attached only one is mounted.
                            ProcessUtility.RunProcessScript("/sbin/blkid -l -t TYPE=\"vfat\" -o device", null, out string mountPoints, out string error);
                            // Empty output means no device has been found yet; the loop sleeps for
                            // a second and then checks for cancellation, so a cancel takes effect
                            // within about a second.
                            if (mountPoints != "")
                            {
                                string mountPoint = mountPoints.Trim();
                                Console.WriteLine("Found USB Stick at " + mountPoint);
                                var mountStartInfo = new global::System.Diagnostics.ProcessStartInfo("mount");
                                mountStartInfo.ArgumentList.Add(mountPoint);
                                mountStartInfo.ArgumentList.Add(usbInfo.MountPoint ?? "");
                                var result = global::System.Diagnostics.Process.Start(mountStartInfo);
                                result.WaitForExit();
                                Console.WriteLine("Mounted USB Stick at " + mountPoint + " on " + usbInfo.MountPoint);
                                currentMountPoint = usbInfo.MountPoint;
                                return;
                            }
                            Thread.Sleep(1000);
                        }
                    }, tokenSource.Token);
            }
            else if (usbInfo.Mode == UsbMode.Device)
            {
                if (tokenSource != null)
                {
                    tokenSource.Cancel();
                    // Waiting for the task before reading currentMountPoint ensures the poller is
                    // not still mounting while the unmount decision is made.
                    task.Wait();
                    tokenSource = null;
                    task = null;
                    if (currentMountPoint != "")
                    {
                        var umountStartInfo = new global::System.Diagnostics.ProcessStartInfo("umount");
                        umountStartInfo.ArgumentList.Add(currentMountPoint ?? "");
                        var result = global::System.Diagnostics.Process.Start(umountStartInfo);
                        result.WaitForExit();
                        Console.WriteLine("Unmounted USB Stick at " + currentMountPoint);
                        currentMountPoint = "";
                    }
                }
                // The role switches to device only after any mounted stick has been unmounted.
                SetUsbRoleMode(1); //Run in device mode
            }
        }


        void IServiceImplementation.SetRS485Config(SerialRS485 serial_rs485_config)
        {
            CallIoctl(serial_rs485_config);
        }
        void IServiceImplementation.Reboot()
        {
            LinuxSystemUtilities.Reboot();
        }

        void IServiceImplementation.ShutdownApplication(int shutDownCode)
        {
            // The systemctl stop is started without being awaited and Environment.Exit follows
            // straight away, so this process ends with shutDownCode whether or not the stop has
            // run.
            TallelorLogging.LogMessage(TallelorVerbosity.Medium, "Requesting Application Service Shut Down...");
            ProcessUtility.RunProcessAsync("systemctl", $"stop Tallelor.Application", null, new Progress<CommandOutput>(), CancellationToken.None);
            Environment.Exit(shutDownCode);
        }

        public VoltageValue GetVBat()
        {

            // For example, a raw reading of 1000 times this multiplier gives about 11980.39.
            double resMulti = 11.980392156862747; //See Hardware Resides schematic
            ADCUtils adc = new ADCUtils();

            VoltageValue batteryValue = new VoltageValue();
            float volts = adc.GetVoltsRawValue(ADCInput.VBAT);

            batteryValue.MilliVolts = (volts * resMulti);

            return batteryValue;
        }

        public IgnitionState GetIGNPin()
        {

            // A value of -1 marks that the ADC scale file is absent and no reading was taken.
            double IGNVoltage = -1;
            if (File.Exists("/sys/devices/platform/soc/48003000.adc/48003000.adc:adc@0/iio:device0/in_voltage_scale"))
            {
                double resMulti = 11.980392156862747; //See Hardware Resides schematic
                ADCUtils adc = new ADCUtils();

                float volts = adc.GetVoltsRawValue(ADCInput.IGN_PIN);
                IGNVoltage = (volts * resMulti);
            }


            //Compute the IgnitionsStatus
            if (IGNVoltage != -1 && (IGNVoltage < 950))
            {
                // Only a real reading below 950 sets Off, and only one above 1360 sets On.
                // Readings in between, or no reading at all, leave the stored state as it was, so
                // 1200 after an Off stays Off and 1200 after an On stays On. Until a reading
                // crosses one of the thresholds, the state stays Unknown.
                state = IgnitionStates.Off;
            }
            else if (IGNVoltage > 1360)
            {
                state = IgnitionStates.On;
            }

            // MilliVolts is -1 when no reading was taken, while State still carries the last
            // computed value.
            return new IgnitionState { MilliVolts = IGNVoltage, State = state };
        }

        /// <summary>
        /// Always collects the touchscreen's IDs and versions into the reply first. It then chooses
        /// a branch by which files exist: both configuration and firmware, configuration only, or
        /// neither. Each branch sets Success, so the Undetermined status set here is replaced
        /// unless an exception escapes.
        /// </summary>
        public UpdateTouchscreenReply UpdateTouchscreen(UpdateTouchscreen updateTouchscreen)
        {

            UpdateTouchscreenReply replyMessage = new UpdateTouchscreenReply { ReplyStatus = Tallelor.System.MessageReplyStatus.Undetermined, ReplyReason = "Not Implemented on ST" };

            var siDict = GetScreenInfo();

            foreach (var kvp in siDict)
                replyMessage.VersionInfoes.Add(kvp.Key, kvp.Value);

            //Platform constants
            string ConfigurationFileLocation = "/lib/firmware/maxtouch.cfg";
            string FirmwareFileLocation = "/lib/firmware/maxtouch.fw";
            string ConfigurationFileUpdateProcess = "/sys/bus/i2c/drivers/atmel_mxt_ts/0-004a/update_cfg";
            string FirmwareFileUpdateProcess = "/sys/bus/i2c/drivers/atmel_mxt_ts/0-004a/update_fw";


            // The files are copied into /lib/firmware under fixed names and the driver's update
            // node is given that path through a shell echo. The copies are then deleted; a failed
            // copy throws out of the method.
            if (File.Exists(updateTouchscreen.ConfigurationFileName) && File.Exists(updateTouchscreen.FirmwareFileName))
            {
                File.Copy(updateTouchscreen.FirmwareFileName, FirmwareFileLocation, true);
                File.Copy(updateTouchscreen.ConfigurationFileName, ConfigurationFileLocation, true);
                ProcessUtility.RunProcessScript($"echo {FirmwareFileLocation} > {FirmwareFileUpdateProcess}", null, out string stdOutFw, out string stdErrFw);
                File.Delete(FirmwareFileLocation);
                File.Delete(ConfigurationFileLocation);
                replyMessage.ReplyStatus = Tallelor.System.MessageReplyStatus.Success;
                replyMessage.ReplyReason = "Updated touchscreen firmware and configuration.";
            }

            else if (File.Exists(updateTouchscreen.ConfigurationFileName))
            {
                File.Copy(updateTouchscreen.ConfigurationFileName, ConfigurationFileLocation, true);
                ProcessUtility.RunProcessScript($"echo {ConfigurationFileLocation} > {ConfigurationFileUpdateProcess}", null, out string stdOutCfg, out string stdErrCfg);
                File.Delete(ConfigurationFileLocation);
                replyMessage.ReplyStatus = Tallelor.System.MessageReplyStatus.Success;
                replyMessage.ReplyReason = "Updated touchscreen configuration.";
            }

            else //just return the version ids
            {
                // Reached whenever the configuration file is missing, including when only the
                // firmware file exists, so a firmware file on its own is not applied.
                replyMessage.ReplyStatus = Tallelor.System.MessageReplyStatus.Success;
                replyMessage.ReplyReason = "Returned touchscreen VendorId and ProductId.  No updates applied.";
            }
            return replyMessage;
        }
        /// <summary>
        /// Reads the touch controller's identifiers from driver sysfs files and leaves "DNE" in any
        /// value it could not read. Exceptions are swallowed, so callers always receive all five
        /// keys.
        /// </summary>
        static Dictionary<string, string> GetScreenInfo()
        {
            //Find screen touch driver VendorId and ProductId
            string TouchVendorID = "DNE";
            string TouchProductID = "DNE";
            try
            {
                string tmp = File.ReadAllText("/sys/bus/i2c/drivers/atmel_mxt_ts/0-004a/object");
                // Takes the 11 characters after the "T38:" line, expected as four space-separated
                // byte pairs. Vendor and product are each built by swapping their two bytes, so
                // "12 34 56 78" gives vendor 0x3412 and product 0x7856.
                var subStr = tmp.Substring(tmp.IndexOf("T38:\n") + "T38:\n".Length, 11).Split(' ');
                TouchVendorID = "0x" + subStr[1] + subStr[0];
                TouchProductID = "0x" + subStr[3] + subStr[2];
            }
            catch { }


            string TouchFirmwareVersion = "DNE";
            string TouchHardwareVersion = "DNE";
            string TouchConfigCRC = "DNE";

            // The three reads share one try block, so a failure leaves that value and every later
            // one as "DNE", while earlier values keep what was read.
            try 
            { 
                //Find Firmware, HW and Config CRC Information
                TouchFirmwareVersion = File.ReadAllText("/sys/devices/platform/soc/5c002000.i2c/i2c-0/0-004a/fw_version");
                TouchHardwareVersion = File.ReadAllText("/sys/devices/platform/soc/5c002000.i2c/i2c-0/0-004a/hw_version");
                TouchConfigCRC = File.ReadAllText("/sys/devices/platform/soc/5c002000.i2c/i2c-0/0-004a/config_crc");
            }
            catch { }

            return new Dictionary<string, string>
            {
                { "TouchVendorID", TouchVendorID },
                { "TouchProductID", TouchProductID },
                { "TouchHardwareVersion", TouchHardwareVersion},
                { "TouchFirmwareVersion", TouchFirmwareVersion},
                { "TouchConfigCRC",       TouchConfigCRC}
            };
        }


        /// <summary>
        /// Get the device CPU temperature
        /// </summary>
        /// <returns></returns>
        public double GetCPUTemp()
        {
            // The hwmon file holds millidegrees Celsius, so 45123 becomes 45.123; if the file is
            // missing, 0 is returned.
            string cpuTempAddress = "/sys/devices/virtual/thermal/thermal_zone0/hwmon0/temp1_input";
            if (File.Exists(cpuTempAddress))
            {
                int milliCelsius = Int32.Parse(File.ReadAllText(cpuTempAddress));
                return milliCelsius / 1000.0;
            }
            else
                return 0;
        }

        /// <summary>
        /// Get version information about the current bsp version and the touchscreen.
        /// </summary>
        /// <returns>
        /// Dictionary<string, string> of strings describing versions.
        /// </returns>
        public Dictionary<string, string> GetPlatformVersions()
        {
            // The "BSP Version:" label is stripped from the bsp-info output and the result
            // trimmed; the screen info keys are added afterwards, and none of them collide with
            // BSPVersion.
            ProcessUtility.RunProcessScript("bsp-info -v", "", out string bspVersionsString, out string stderr);

            Dictionary<string, string> versionInfoes = new Dictionary<string, string>
            {
                { "BSPVersion", bspVersionsString.Replace("BSP Version:", "").Trim()}
            };

            //Get screen info and append
            var siDict = GetScreenInfo();

            foreach (var kvp in siDict)
                versionInfoes.Add(kvp.Key, kvp.Value);

            return versionInfoes;
        }

        /// <summary>
        /// Silently ignores a path that does not exist or does not end in .png or .jpg. The
        /// extension check is case-sensitive, so .PNG is refused. Otherwise the installer's boot
        /// logo file is overwritten with a copy.
        /// </summary>
        void IServiceImplementation.SetBootLogo(string logoPath)
        {
            if (!File.Exists(logoPath))
                return;

            if (!logoFileTypes.Any(x => logoPath.EndsWith(x)))
                return;

            //Get the path
            string logoPathDestination = Tallelor.System.SystemInfo.HardwareInfo.TargetPathInfo.GetInstallerPath(Tallelor.System.Hardware.InstallerPaths.BootLogoFileName);
            File.Copy(logoPath, logoPathDestination, true);
        }
    }
}
