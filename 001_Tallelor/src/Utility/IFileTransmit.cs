/*
 * Request to send a file: its name, its size and a millisecond timeout.
 */
namespace Tallelor.Utility
{
    internal interface IFileTransmit{
        string FileName { get; set; }
        int FileSize { get; set; }
        int TimeoutInMs { get; set; }
    }
}
