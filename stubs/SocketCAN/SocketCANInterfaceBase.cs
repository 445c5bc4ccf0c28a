// Stand-in for the SocketCANSharp library's CanFrame and the SocketCANInterfaceBase class that
// 001_Tallelor/src/Utility/SocketCAN/SocketCANInterface.cs derives from (neither is served by a
// package registry). Only the members SocketCANInterface calls, over a Linux raw CAN socket
// (AF_CAN, SOCK_RAW, CAN_RAW) through libc.
using System;
using System.Runtime.InteropServices;

namespace SocketCANSharp
{
    /// <summary>
    /// The kernel's struct can_frame (16 bytes). CanId carries the extended (bit 31) and RTR
    /// (bit 30) flags as SocketCAN does.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe struct CanFrame
    {
        public uint CanId;
        public byte Length;
        private byte pad;
        private byte res0;
        private byte len8Dlc;
        public fixed byte Data[8];
    }

    public class SocketCANInterfaceBase
    {
        const int AF_CAN = 29;
        const int SOCK_RAW = 3;
        const int CAN_RAW = 1;
        const int SOL_SOCKET = 1;
        const int SO_RCVTIMEO = 20;

        [StructLayout(LayoutKind.Sequential)]
        struct SockAddrCan
        {
            public ushort Family;
            public int IfIndex;
            public ulong Address;
        }

        [StructLayout(LayoutKind.Sequential)]
        struct TimeVal
        {
            public nint Seconds;
            public nint Microseconds;
        }

        [DllImport("libc", SetLastError = true)] static extern int socket(int domain, int type, int protocol);
        [DllImport("libc", SetLastError = true)] static extern uint if_nametoindex(string name);
        [DllImport("libc", SetLastError = true)] static extern int bind(int fd, ref SockAddrCan address, int length);
        [DllImport("libc", SetLastError = true)] static extern int setsockopt(int fd, int level, int name, ref TimeVal value, int length);
        [DllImport("libc", SetLastError = true)] static extern unsafe nint read(int fd, CanFrame* frame, nint count);
        [DllImport("libc", SetLastError = true)] static extern unsafe nint write(int fd, CanFrame* frame, nint count);

        private readonly string interfaceName;
        private readonly TimeSpan readTimeout;
        private int fd = -1;

        public SocketCANInterfaceBase(string interfaceNameArg) : this(interfaceNameArg, TimeSpan.FromSeconds(1)) { }

        public SocketCANInterfaceBase(string interfaceNameArg, TimeSpan readTimeoutArg)
        {
            interfaceName = interfaceNameArg;
            readTimeout = readTimeoutArg;
        }

        /// <summary>
        /// Opens the raw socket, bound to the interface, with the read timeout set.
        /// </summary>
        public void Start()
        {
            fd = socket(AF_CAN, SOCK_RAW, CAN_RAW);
            if (fd < 0) throw new InvalidOperationException($"CAN socket: errno {Marshal.GetLastPInvokeError()}");
            var address = new SockAddrCan() { Family = AF_CAN, IfIndex = (int)if_nametoindex(interfaceName) };
            if (address.IfIndex == 0 || bind(fd, ref address, Marshal.SizeOf<SockAddrCan>()) < 0)
                throw new InvalidOperationException($"CAN interface {interfaceName}: errno {Marshal.GetLastPInvokeError()}");
            var timeout = new TimeVal() { Seconds = (nint)readTimeout.TotalSeconds, Microseconds = readTimeout.Milliseconds * 1000 };
            setsockopt(fd, SOL_SOCKET, SO_RCVTIMEO, ref timeout, Marshal.SizeOf<TimeVal>());
        }

        public unsafe bool TryWriteMessage(CanFrame msg)
        {
            return write(fd, &msg, sizeof(CanFrame)) == sizeof(CanFrame);
        }

        /// <summary>
        /// False when nothing arrived within the read timeout.
        /// </summary>
        public unsafe bool TryReadMessage(ref CanFrame msg)
        {
            fixed (CanFrame* frame = &msg)
            {
                return read(fd, frame, sizeof(CanFrame)) == sizeof(CanFrame);
            }
        }
    }
}
