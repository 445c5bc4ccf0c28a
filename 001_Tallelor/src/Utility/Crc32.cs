using System;
using System.IO;

namespace Tallelor.Utility
{
    /// <summary>
    /// CRC-32 calculation.
    ///             We're only using this to verify that the data is unzipped correctly.
    /// </summary>
    internal static class Crc32
    {
        /// <summary>
        /// The normal, non-reflected CRC-32 polynomial; bits are processed most significant first.
        /// </summary>
        const uint Crc32Polynomial = 0x04C11DB7u;
        public const uint Crc32Seed = 0xEDB88320u;

        /// <summary>
        /// GenerateCrcTable
        /// Generate a standard CRC32 table for faster CRC calculation
        /// </summary>
        /// <param name="size">word size in bytes</param>
        /// <returns></returns>
        private static uint[] GenerateCrcTable(int size)
        {
            uint value;
            // Shift that puts a byte into the top 8 bits of the word, for example 24 when size is
            // 4.
            int elements = (size - 1) * 8;

            uint[] crcTable = new uint[256];
            for (value = 0; value < 256; value++)
            {
                // Eight shift-and-xor steps give each byte value's remainder, so the main loop
                // needs one lookup per byte.
                uint temp = unchecked(value << elements);
                int count;
                for (count = 0; count < 8; count++)
                    if ((temp & ((uint)1 << (size * 8 - 1))) != 0)
                        temp = unchecked((temp << 1) ^ Crc32Polynomial);
                    else
                        temp = unchecked(temp << 1);
                crcTable[value] = temp;
            }

            return crcTable;
        }

        /// <summary>
        /// CRC lookup table support up to 32-bits wide
        /// </summary>
        private readonly static uint[] Crc32Table = GenerateCrcTable(4);

        /// <summary>
        /// SetCrc32InitValue
        /// Sets Initial value for CRC32 calculation.
        /// </summary>
        /// <param name="start"></param>
        /// <returns></returns>
        public static uint SetCrc32InitValue(uint start)
        {
            // A start of zero returns zero without using the table.
            uint crc32Value = 0;
            if (start != 0)
            {
                uint temp;
                int count = 32;

                // Feeds start through the table one byte at a time, high byte first, as if those
                // four bytes were data.
                while (count > 0)
                {
                    count -= 8;
                    temp = (start >> count) & (0xFF);
                    crc32Value = unchecked(Crc32Table[((int)((crc32Value >> 24) ^ temp) & 0xFF)] ^ (crc32Value << 8));
                }
            }
            return crc32Value;
        }

        /// <summary>
        /// Calculate CRC-32 
        /// </summary>
        /// <param name="data">data to be calculated for CRC</param>
        /// <param name="seekStart">whether or not to seek to start position of stream</param>
        /// <param name="lengthToProcess">length of bytes to process from current stream position</param>
        /// <returns>the CRC of data, read only</returns>
        public static uint CalculateCrc32(Stream data, bool seekStart = true, int lengthToProcess = -1)
        {
            if (data == null)
                throw new ArgumentNullException("data");

            uint crc32 = SetCrc32InitValue(unchecked(Crc32Seed));

            var buffer = new Byte[32768];
            // -1 means the full stream length, counted no matter where the stream is positioned.
            int restLength = lengthToProcess == -1 ? (int)data.Length : lengthToProcess;
            if (seekStart)
                data.Seek(0, SeekOrigin.Begin);

            while (restLength > 0)
            {
                int readLength = Math.Min(restLength, buffer.Length);
                int readSize = data.Read(buffer, 0, readLength);
                // A stream shorter than expected ends the loop, and the CRC covers only the bytes
                // actually read.
                if (readSize <= 0)
                    break;
                // The index is the top CRC byte xor the data byte. The result is not inverted at
                // the end.
                for (var i = 0; i < readSize; i++)
                    crc32 = unchecked(Crc32Table[(int)((crc32 >> 24) ^ buffer[i])] ^ (crc32 << 8));
                restLength -= readSize;
            }
            return crc32;
        }
    }

}
