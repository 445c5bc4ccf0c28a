/*
 * Answers a transmit request with an UploadId, the file name, a per-message byte limit and a
 * status.
 */
using Tallelor.System;
namespace Tallelor.Utility
{
    internal interface IFileTransmitReply
    {
        int UploadId { get; set; }
        string FileName { get; set; }
        int MaxBytesPerMessage { get; set; }
        MessageReplyStatus ReplyStatus { get; set; }
    }
}
