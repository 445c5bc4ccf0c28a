using System;
using System.IO;
using System.Collections.Generic;
using System.Timers;
using Timer = System.Timers.Timer;
using Tallelor.System;
using Tallelor.System.Hardware;

namespace Tallelor.Utility
{
    /// <summary>
    /// Service side of an upload: writes chunks to a temp file in the watch folder and renames it
    /// on completion or timeout. Live transfers are kept in a static map keyed by the file name
    /// hash.
    /// </summary>
    internal class FileTransferServiceHelper
    {
        public IFileTransmit TransmitInfo { get => transmitInfo; }

        private readonly IFileTransmit transmitInfo;
        private readonly int uploadId;
        private readonly FileStream fileStream;
        /// <summary>
        /// Kept below the IPC buffer size, because chunks larger than the buffer fail to send.
        /// </summary>
        private readonly int maxBytesPerMessage = 128 * 1024; //can go to small and slow transfer or way to large which would fail.  most messages are 64k max set this to 128k (should be smaller than ipc buffer or breaks);
        private readonly Timer timer = new Timer();

        private const string tempExtension = ".temp";

        /// <summary>
        /// Not synchronized, so it is only valid if all transfer messages are handled on one
        /// thread.
        /// </summary>
        private static readonly Dictionary<int,FileTransferServiceHelper> transfersInProgress = new Dictionary<int, FileTransferServiceHelper>();
        private FileTransferServiceHelper(int uploadId, IFileTransmit transmitInfo) 
        {
            this.transmitInfo = transmitInfo;
            this.uploadId = uploadId;

            string path = Tallelor.System.SystemInfo.HardwareInfo.TargetPathInfo.GetInstallerPath(InstallerPaths.WatchFolder);

            //Since we are waiting for this file this is good enough to create the directory
            if (!Directory.Exists(path))
                Directory.CreateDirectory(path);

            var fullOutputFile = Path.Combine(path, transmitInfo.FileName + tempExtension);
            // FileMode.Create truncates any temp file left by an earlier transfer with the same
            // name.
            fileStream = new FileStream(fullOutputFile, FileMode.Create);

            //add timertimimg
            timer.Interval = transmitInfo.TimeoutInMs;
            // The timer starts here, and GetLoadReply restarts it, so an unanswered load also
            // times out.
            timer.Enabled = true;
            timer.AutoReset = false;
            timer.Elapsed += Timer_Elapsed;
        }

        public static FileTransferServiceHelper CreateFileTransferHelper(IFileTransmit transmitInfo)
        {
            // Rejects names that resolve outside the watch folder, such as ones containing "..".
            if (!IsInsideWatchFolder(transmitInfo.FileName))
                return null;

            // The upload id is this hash, so a second load of the same name is refused while the
            // first is still running.
            var checksum = HashCode32.GetHashCode32(transmitInfo.FileName);
            var exists = transfersInProgress.TryGetValue(checksum, out FileTransferServiceHelper transfer);
            
            //Check for collision
            if (!exists)
            {
                var helper = new FileTransferServiceHelper(checksum, transmitInfo);
                transfersInProgress.Add(checksum, helper);
                return helper;
            }
            return null;
        }

        private static bool IsInsideWatchFolder(string fileName)
        {
            if (string.IsNullOrEmpty(fileName))
                return false;

            string basePath = Path.GetFullPath(SystemInfo.HardwareInfo.TargetPathInfo.GetInstallerPath(InstallerPaths.WatchFolder));
            string baseWithSeparator = Path.TrimEndingDirectorySeparator(basePath) + Path.DirectorySeparatorChar;
            string fullPath = Path.GetFullPath(Path.Combine(basePath, fileName));
            return fullPath.StartsWith(baseWithSeparator, StringComparison.Ordinal);
        }

        internal static bool TryGetFileTransferHelper(int uploadID, out FileTransferServiceHelper transferHelper)
        {
           return transfersInProgress.TryGetValue(uploadID, out transferHelper);
        }

        internal T GetLoadReply<T>() where T : IFileTransmitReply, new()
        {
            timer.Start();
            return new T { FileName = TransmitInfo.FileName, UploadId = uploadId, MaxBytesPerMessage = maxBytesPerMessage, ReplyStatus = MessageReplyStatus.Success };
        }

        internal T HandleData<T>(IFileTransmitData message) where T : class, IFileTransmitDataReply, new()
        {
            //check if the payload is for this upload (this is an assert because it should already have been checked)
            if (message.UploadId != uploadId)
                return null;

            // The timer is paused while writing so a slow disk write is not counted as client
            // silence.
            timer.Stop();
            var response = new T();

            try
            {
                fileStream.Write(message.MessageData, 0, message.MessageData.Length);
            }
            catch
            {
                // The transfer ends here, so its name is free for a new upload.
                EndTransfer();
                response.ReplyStatus = MessageReplyStatus.Error;
                return response;
            }

            //If the length is greater than or equal to the expected size of the file then transfer is complete
            if (fileStream.Length >= TransmitInfo.FileSize)
            {
                EndTransfer();
                response.ReplyStatus = MessageReplyStatus.Success;
            }
            else
            {
                timer.Start();
                response.ReplyStatus = MessageReplyStatus.Continue;
            }

            return response;
        }

        internal T HandleClientCancellation<T>(IFileTransmitCancelled message) where T : class, IFileTransmitDataReply, new()
        {
            EndTransfer();
            return new T { ReplyStatus = MessageReplyStatus.Cancelled };
        }

        /// <summary>
        /// This runs on a thread pool thread, possibly while a chunk is being handled.
        /// </summary>
        private void Timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            //Stop transferring data as this should have been init'd from client send
            EndTransfer();
        }

        /// <summary>
        /// Only a complete file is moved to the final name; a cancelled, failed or timed-out
        /// transfer's partial temp file is deleted.
        /// </summary>
        private void EndTransfer()
        {
            timer.Stop();
            bool complete = fileStream.Length >= TransmitInfo.FileSize;
            fileStream.Dispose();
            //transfer complete - remove from dictionary
            transfersInProgress.Remove(uploadId);

            string path = SystemInfo.HardwareInfo.TargetPathInfo.GetInstallerPath(InstallerPaths.WatchFolder);
            var fullOutputFile = Path.Combine(path, TransmitInfo.FileName);
            if (!complete)
            {
                File.Delete(fullOutputFile + tempExtension);
                return;
            }

            //delete the file if it exists and write the temp file as the final
            if (File.Exists(fullOutputFile))
                File.Delete(fullOutputFile);

            File.Move(fullOutputFile + tempExtension, fullOutputFile);
        }
    }
}
