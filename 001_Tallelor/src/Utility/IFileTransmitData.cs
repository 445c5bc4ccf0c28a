/*
 * One data chunk of an upload, tied to UploadId and carrying a CRC-32 value.
 */
namespace Tallelor.Utility
{
    internal interface IFileTransmitData{
        int UploadId { get; set; }
        byte[] MessageData { get; set; }
        int Crc32 { get; set; }
    }
}
