/*
 * Uploads a stream to a system service in chunks over a request/reply client. LoadFile first
 * announces the file with a LoadApplication message. If that reply is Success, it reads chunks
 * sized by the reply's MaxBytesPerMessage, sends each as LoadApplicationData tagged with the
 * reply's UploadId, and reports progress as it goes. CancelTransfer, called from another thread,
 * signals the token source that LoadFile creates for each call; the loop checks it before each
 * chunk, and the finally block then sends LoadApplicationCancelled.
 */
using Tallelor.Installer;
using Tallelor.System;
using System;
using System.IO;
using System.Threading;

namespace Tallelor.Utility
{
    using Services.System;

    internal class FileTransferClientHelper
    {
        /// <summary>
        /// Replaced at the start of each LoadFile call; a CancelTransfer before the first call does
        /// nothing because of its null check.
        /// </summary>
        private CancellationTokenSource cancellationTokenSource;

        private readonly Tallelor.Services.System.SystemServiceClient client;
        private readonly int defaultTimeout = 5000;

        /// <summary>
        /// Overwritten by each chunk reply, so it holds the latest chunk's status.
        /// </summary>
        private MessageReplyStatus finalResult = MessageReplyStatus.Timeout;

        public FileTransferClientHelper(Tallelor.Services.System.SystemServiceClient client)
        {
            this.client = client;
        }

        /// <summary>
        /// Blocks until the whole stream is sent, cancelled, refused with Error, or a chunk send
        /// throws. Returns the status of the last chunk reply, or Timeout if no chunk was sent.
        /// </summary>
        public MessageReplyStatus LoadFile(Stream stream, bool autoload, IProgress<FileTransmitProgressInfo> progress)
        {
            cancellationTokenSource = new CancellationTokenSource();
            finalResult = MessageReplyStatus.Timeout;

            //Load Application
            var payload = new LoadApplication { Autoload = autoload, FileName = "autoload" + Installer.PackageType.opvEncrypted.GetFileExtension(true), TimeoutInMs = defaultTimeout, FileSize = (int)stream.Length };
            
            progress.Report(new FileTransmitProgressInfo() { Message = "Starting File Transfer for " + payload.FileName + "\n" });

            // Blocks for the load reply; its UploadId ties each later chunk and the cancel message
            // to this transfer.
            var loadResponse = client.SendNotificationWithResponse<LoadApplicationReply>(SystemMessageTypes.Ids.LoadApplication, payload, int.MaxValue);

            try
            {
                // The chunk size is set by the service in its reply to the load request.
                byte[] copyBuffer = new byte[loadResponse.MaxBytesPerMessage];
                int lastPercent = 0;

                //Only load if there is a success
                if (loadResponse.ReplyStatus == MessageReplyStatus.Success)
                {
                    // Ends when the stream is fully read, a cancel is requested, or an Error reply
                    // breaks out; Position and Length need a seekable stream.
                    while (stream.Position < stream.Length && !cancellationTokenSource.Token.IsCancellationRequested)
                    {
                        int bytesRead = stream.Read(copyBuffer, 0, copyBuffer.Length);
                        if (bytesRead > 0) //if not zero bytes read then send
                        {
                            // The whole array is sent as MessageData, so a short read must shrink
                            // it to exactly the bytes read; e.g. a 300 KB file with 128 KB chunks
                            // sends 128, 128, then a 44 KB array.
                            if (copyBuffer.Length > bytesRead)
                                Array.Resize(ref copyBuffer, bytesRead);

                            var payloadCopy = new LoadApplicationData { UploadId = loadResponse.UploadId, MessageData = copyBuffer };
                            var transferResponse = client.SendNotificationWithResponse<LoadApplicationDataReply>(SystemMessageTypes.Ids.LoadApplicationData, payloadCopy, int.MaxValue);

                            // An Error reply means the service stopped taking this file, so the
                            // upload ends with that result.
                            finalResult = transferResponse.ReplyStatus;
                            if (finalResult == MessageReplyStatus.Error)
                                break;
                        }

                        // Truncated to a whole percent: 655,360 of 1,000,000 bytes gives 65.5,
                        // then 65.
                        int progressPercent = (int)(((float)stream.Position / (float)stream.Length) * 100);

                        // Reports only when the percent reaches a new multiple of 5; at 65 the
                        // line shows 13 dots.
                        if (lastPercent != progressPercent && (progressPercent % 5 == 0))
                        {
                            string display = new string('.', progressPercent / 5);
                            progress.Report(new FileTransmitProgressInfo() { PercentComplete = lastPercent, Message = "\n" + display + " " + progressPercent + "% Uploaded" });
                            lastPercent = progressPercent;
                        }
                    }
                }
            }
            catch (OperationCanceledException) { }

            finally
            {
                // On the service side, the cancel message leads to EndTransfer, which deletes the
                // partial temp file.
                if (cancellationTokenSource.IsCancellationRequested)
                {
                    var cancellation = new LoadApplicationCancelled { UploadId = loadResponse.UploadId };
                    client.SendNotificationWithResponse<LoadApplicationDataReply>(SystemMessageTypes.Ids.LoadApplicationCancelled, cancellation, int.MaxValue); //notify server load is cancelled
                }

                //Send final message that transfer is no longer in progress.
                progress.Report(new FileTransmitProgressInfo() { Message = "\nFinished File Transfer for File:" + payload.FileName + " with Result:" + finalResult.ToString() + "\n", PercentComplete = 100 });
            }

            return finalResult;
        }

        public void CancelTransfer()
        {
                        cancellationTokenSource?.Cancel();
        }
    }
}
