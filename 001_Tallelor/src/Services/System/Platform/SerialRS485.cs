using System.Runtime.InteropServices;

namespace Tallelor.Services.System.Platform
{
    /// <summary>
    /// Sequential layout of five uints mirrors the head of the kernel serial_rs485 structure passed
    /// to TIOCSRS485.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal unsafe struct SerialRS485
    {
        /// <summary>
        /// The properties below index into this buffer, so their order fixes the field positions.
        /// </summary>
        public fixed uint flags_list[5];

        public uint flags
        {
            get { return flags_list[0]; }
            set { flags_list[0] = value; }
        }

        public uint delay_rts_before_send
        {
            get { return flags_list[1]; }
            set { flags_list[1] = value; }
        }

        public uint delay_rts_after_send
        {
            get { return flags_list[2]; }
            set { flags_list[2] = value; }
        }

        public uint addr_recv
        {
            get { return flags_list[3]; }
            set { flags_list[3] = value; }
        }

        public uint addr_dest
        {
            get { return flags_list[4]; }
            set { flags_list[4] = value; }
        }
    }
}
