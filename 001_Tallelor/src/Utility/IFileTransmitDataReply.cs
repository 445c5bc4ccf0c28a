/*
 * Answers one data chunk for an UploadId with a reply status.
 */
using Tallelor.System;
namespace Tallelor.Utility
{
    internal interface IFileTransmitDataReply
    {
        int UploadId { get; set; }
        MessageReplyStatus ReplyStatus { get; set; }
    }
}
