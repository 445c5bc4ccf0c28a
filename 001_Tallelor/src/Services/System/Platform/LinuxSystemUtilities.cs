/*
 * Linux-side helpers: a managed mirror of the kernel's serial_rs485 struct with a bit helper and a
 * default, libc open and ioctl bindings to read or apply it on a serial device, and a reboot
 * through /sbin/reboot.
 */
using Microsoft.Win32.SafeHandles;

using System;
using System.Runtime.InteropServices;

namespace Tallelor.Services.System.Platform
{
    /// <summary>
    /// Defines the required C structure and values to get and set the serial_rs485 struct of a device.
    /// </summary>
    public struct SerialRS485
    {
        public uint flags;
        public uint delay_rts_before_send;
        public uint delay_rts_after_send;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 5)]
        public uint[] padding;

        /// <summary>
        /// Takes the struct by ref because it is a value type; with flags 0b11, flag 0b10 and
        /// enable false, the result is 0b01.
        /// </summary>
        public static void SetRS485FieldBit(ref SerialRS485 serial_rs485_config, uint flag, bool enable)
        {
            if (enable)
            {
                serial_rs485_config.flags |= flag;
            }
            else
            {
                serial_rs485_config.flags &= ~flag;
            }

        }

        public static SerialRS485 GetDefaultRS485Config()
        {
            return new SerialRS485()
            {
                flags = SerialRS485Constants.SER_RS485_ENABLED | SerialRS485Constants.SER_RS485_RTS_ON_SEND,
                delay_rts_after_send = 60,
                delay_rts_before_send = 60
            };
        }

    }

    internal class LinuxSystemUtilities
    {
        [DllImport("libc", EntryPoint = "open", CharSet = CharSet.Ansi, SetLastError = true)]
        internal static extern SafeFileHandle Open(string pathname, int flags);

        [DllImport("libc", EntryPoint = "ioctl", SetLastError = true)]
        internal static extern int Ioctl(SafeFileHandle serialHandle, int request, ref SerialRS485 rs485_conf);

        /// <summary>
        /// Reads the errno saved by calls marked SetLastError, so read it straight after Open or
        /// Ioctl fails, before another interop call overwrites it.
        /// </summary>
        public static int Errno => Marshal.GetLastWin32Error();

        internal static void Reboot()
        {
            Console.WriteLine("/sbin/reboot");
            Tallelor.Utility.ProcessUtility.RunProcess("/sbin/reboot", null, null, out string _, out string _);
        }
    }
}
