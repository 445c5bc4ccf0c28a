/*
 * Notice that the transfer with this UploadId was cancelled.
 */
namespace Tallelor.Utility
{
    internal interface IFileTransmitCancelled
    {
        int UploadId { get; set; }
    }
}
