/*
 * Defines two byte-packed interop structs for error and device-info records. Pack = 1 removes
 * padding, so each field sits right after the previous one.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;

namespace Tallelor.Utility.ECOM
{
    [ExcludeFromCodeCoverage]
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal struct ErrorMessage
    {
        public uint ErrorFIFOSize;
        public byte ErrorCode;
        public byte ErrorData;
        /// <summary>
        /// Because of Pack = 1, this double starts at offset 6 (4 + 1 + 1), and the whole struct is
        /// 16 bytes.
        /// </summary>
        public double Timestamp;
        public byte reserved1;
        public byte reserved2;
    }

    [ExcludeFromCodeCoverage]
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal struct DeviceInfo
    {
        /// <summary>
        /// Field sizes add up to 22 bytes: 4+1+1+1+1+4+4+4+2.
        /// </summary>
        public uint SerialNumber;
        public byte CANOpen;
        public byte SEROpen;
        public byte _reserved;
        public byte SyncCANTx;
        public uint DeviceHandle;
        public uint reserved1;
        public uint reserved2;
        public ushort reserved3;
    }
}
