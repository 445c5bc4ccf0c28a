/*
 * Runs one package install at a time for requests that arrive through the service framework, and
 * answers the requester with progress, log and completion messages. OnHandleReceive passes
 * InstallPackage requests to ExecuteInstall. ExecuteInstall records the request header in
 * clientHeader, opens the package file, and hands the stream to an install engine picked by
 * InstallEngineBase, running it with this service as an argument. SendInstallProgress and SendLog
 * address their replies through clientHeader, which is set only while ExecuteInstall runs. Sending
 * the completion message also asks the runtime to shut down.
 */
using Tallelor.Installer;
using Tallelor.Installer.InstallEngine;
using Tallelor.ServiceFramework;
using Tallelor.System;
using Tallelor.Utility;
using Microsoft.Extensions.Hosting;

namespace Tallelor.Services.Install
{
    [TallelorService("InstallService")]
    public class InstallService : TallelorServiceBase<InstallMessageTypes.Ids>
    {

        public const string Name = nameof(InstallService);

        private InstallProgressInfo? lastInfo;
        public InstallService() : this(ConfigurationLoader.GetServiceConfig("InstallService"))
        {
        }

        /// <summary>
        /// Header of the request being installed. A non-null value means an install is running, and
        /// it is cleared after the completion message goes out.
        /// </summary>
        private TallelorMessageHeader clientHeader = null;

        public InstallService(ServiceConfiguration config) : base(config, new InstallServiceMessages())
        {
        }

        protected override void OnHandleReceive(TallelorMessageHeader messageHeader, object message)
        {
            switch (EnumExtensions.IntToEnum<InstallMessageTypes.Ids>(messageHeader.TransportId))
            {
                case InstallMessageTypes.Ids.InstallPackage:
                {
                    var request = message as InstallPackageRequest;
                    ExecuteInstall(messageHeader, request);
                } break;
            }
        }

        private void ExecuteInstall(TallelorMessageHeader messageHeader, InstallPackageRequest request)
        {
            if (clientHeader != null)
            {
                // The refusal goes back on the new request's own header, and clientHeader keeps
                // pointing at the running install.
                SendMessageInternal(messageHeader, new InstallCompleteInfo { Message = "Install in Progress", Result = InstallResult.PreviousInstallInProgress});
                return;
            }

            clientHeader = messageHeader;
            InstallCompleteInfo result = null;
            try
            {
                // FileMode.Open throws when the file is missing. That case, and a null request
                // from a message of the wrong type, both end as ExceptionThrownDuringInstall
                // carrying the exception message.
                using (var fileStream = new FileStream(request.InstallPackagePath, FileMode.Open))
                {
                    InstallEngineBase install = InstallEngineBase.GetInstallEngine(fileStream);
                    result = install.RunInstall(this, request.InstallPassKey);
                }
            }
            catch (Exception ex)
            {
                result = new InstallCompleteInfo { Message = ex.Message, Result = InstallResult.ExceptionThrownDuringInstall };
            }

            // Must run before clientHeader is cleared, because SendInstallComplete sends on it.
            SendInstallComplete(result);
            clientHeader = null;
        }

        internal void SendInstallProgress(InstallProgressInfo info)
        {
            // Repeats are dropped when the percent equals the last sent update and either the
            // message is the same or UpdatePercentOnly is set. Example: the last update was 40%
            // 'Copying'. A new 40% 'Copying' is skipped, 40% 'Extracting' is sent unless
            // UpdatePercentOnly is set, and 41% is always sent.
            if (this.lastInfo?.PercentComplete == info.PercentComplete &&
                (this.lastInfo?.Message == info.Message ||
                info.UpdatePercentOnly))
            {
                return;
            }

            var responseHeader = CreateReplyMessageHeader(clientHeader, InstallMessageTypes.Ids.InstallProgress);
            SendMessageInternal(responseHeader, info);
            this.lastInfo = info;
        }

        internal void SendLog(InstallLogInfo info)
        {
            var responseHeader = CreateReplyMessageHeader(clientHeader, InstallMessageTypes.Ids.InstallLog);
            responseHeader.TransportId =
                EnumExtensions.EnumToInt(InstallMessageTypes.Ids.InstallLog);
            SendMessageInternal(responseHeader, info);
        }
        internal void SendInstallComplete(InstallCompleteInfo info)
        {
            SendMessageInternal(clientHeader, info);
            // Shutdown is requested on a thread-pool task, so this method returns and
            // ExecuteInstall can clear clientHeader without waiting for it.
            Task.Run(() =>
            {
                this.CurrentRuntime.RequestShutdown();
            });
        }
        
    }
}
