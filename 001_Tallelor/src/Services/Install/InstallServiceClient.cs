/*
 * Runs a package install by starting an install service and a client against it in parallel, then
 * reporting the final result. StartServiceAndInstall either hosts InstallService in a local
 * runtime or unpacks the package's command-line installer into a temporary directory and runs it
 * as a separate process. Meanwhile a second task sends an InstallPackage request and blocks until
 * the InstallCompleteInfo reply arrives. Progress and log notifications from the service go
 * through OnHandleReceive to the optional InstallerUI, as does console output from the external
 * installer. InstallServiceMessages is passed to the base constructor and maps each id to its
 * request and response types.
 */
using Tallelor.Installer.Components;
using Tallelor.Installer.InstallEngine;
using Tallelor.ServiceFramework;
using Tallelor.System;
using static Tallelor.System.SystemInfo;
using Hardware = Tallelor.System.Hardware;
using Tallelor.Utility;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Threading;
using System.Threading.Tasks;

namespace Tallelor.Services.Install
{
    public class InstallServiceClient : TallelorClientBase<InstallMessageTypes.Ids>
    {
        /// <summary>
        /// Optional; every use is null-conditional, so with no UI set all notifications are
        /// dropped.
        /// </summary>
        private IInstallerUI installerUI;

        public IInstallerUI InstallerUI { get => installerUI; set => installerUI = value; }

        public InstallServiceClient() : base(ConfigurationLoader.GetServiceConfig("InstallService"), new InstallServiceMessages())
        {

        }

        /// <summary>
        /// Supplies an in-process InstallService, built from this client's ServiceConfig, as the
        /// default endpoint.
        /// </summary>
        protected override ITallelorServiceEndpoint OnCreateDefaultService()
        {
            return new InstallService(ServiceConfig);
        }

        public InstallResult StartServiceAndInstall(string installFile, string passCode, bool useLocalInstaller)
        {
            // Start the Install Service, either locally or through the packaged installer
            var serverTask = Task.Run(() =>
            {
                // This blocks until the local runtime shuts down, so serverTask finishes only
                // after that shutdown.
                if (useLocalInstaller)
                {
                    TallelorRuntime.CreateBuilder()
                                 .AddServices(new InstallService())
                                 .StartLocalRuntime()
                                 .WaitForShutdown();
                }
                else
                {
                    UnPackInstaller(installFile, out var path, out var args);

                    TallelorLogging.LogMessage(TallelorVerbosity.Medium, "Path = " + path + ", Args = " + args);
                    RunServiceOutOfProcess(path, args);
                    TallelorLogging.LogMessage(TallelorVerbosity.Medium, "Installer Process Finished.");

                    // Deletes the whole unpacked directory, which is the parent of the installer
                    // executable, after the process returns.
                    Directory.Delete(Path.GetDirectoryName(path), true);
                }
            });

            // Start the Install Client 
            var clientTask = Task.Run<InstallCompleteInfo>(() =>
            {
                return ExecuteInstall(installFile, passCode);
            });

            // The server side is awaited first; after it ends, the client reply gets at most 5000
            // ms more.
            serverTask.Wait();

            var result = InstallResult.UnknownError;

            // if we see a completion from the service, report it, otherwise shut down the runtime
            if (clientTask.Wait(5000))
            {
                TallelorLogging.LogMessage(TallelorVerbosity.Medium, "Client Completed Successfully");
                installerUI?.InstallComplete(clientTask.Result);
                result = clientTask.Result.Result;
            }
            else
            {
                TallelorLogging.LogMessage(TallelorVerbosity.Medium, "Installer Client Process Ended Abnormally");
                // If no reply arrives in time, the runtime is asked to shut down and is awaited,
                // and the UI is told the install failed with UnknownError.
                CurrentRuntime.RequestShutdown();
                CurrentRuntime.WaitForShutdown();

                result = InstallResult.UnknownError;
                installerUI?.InstallComplete(new InstallCompleteInfo() { Result = InstallResult.UnknownError, Message = "The install process did not end successfully" });
            }

            // The package file is deleted in both outcomes, successful or not.
            File.Delete(installFile);
            return result;
        }

        protected override void OnHandleReceive(TallelorMessageHeader messageHeader, object message)
        {
            // Each case casts message to the type registered for that id. InstallPackage and any
            // unknown id fall through to default and are ignored.
            switch (messageHeader.TransportId.IntToEnum<InstallMessageTypes.Ids>())
            {
                case InstallMessageTypes.Ids.InstallProgress:
                    installerUI?.InstallProgress((InstallProgressInfo)message);
                    break;
                case InstallMessageTypes.Ids.InstallLog:
                    installerUI?.Log((InstallLogInfo)message);
                    break;
                default:
                    break;
            }
        }

        #region Private Message Handlers

        private InstallCompleteInfo ExecuteInstall(string installFile, string passKey)
        {
            // Because the timeout is int.MaxValue, the only bound on how long the caller waits is
            // the 5000 ms check in StartServiceAndInstall.
            return SendNotificationWithResponse<InstallCompleteInfo>(InstallMessageTypes.Ids.InstallPackage, new InstallPackageRequest() { InstallPackagePath = installFile, InstallPassKey = passKey }, int.MaxValue);
        }

        #endregion

        #region Private Methods

        void RunServiceOutOfProcess(string installerPath, string installerArgs)
        {
            // make install program runnable. Linux Only
            if (!global::System.OperatingSystem.IsWindows())
            {
                var chmodInfo = new ProcessStartInfo("chmod");
                chmodInfo.ArgumentList.Add("+x");
                chmodInfo.ArgumentList.Add(installerPath);
                // The installer is started only after chmod has exited. Process.Start can return
                // null, hence the null-conditional call.
                Process.Start(chmodInfo)?.WaitForExit();
            }

            // Empty lines are skipped and error-stream lines are logged as Error. Any exception
            // thrown by the UI is swallowed so it cannot escape the progress callback.
            IProgress<CommandOutput> progress = new Progress<CommandOutput>((CommandOutput info) =>
            {
                try
                {
                    if (!string.IsNullOrEmpty(info.Data))
                    {
                        if (!info.Error)
                            installerUI?.Log(new InstallLogInfo() { LogMessage = info.Data, LogMessageType = LogMessageType.Information });
                        else
                            installerUI?.Log(new InstallLogInfo() { LogMessage = info.Data, LogMessageType = LogMessageType.Error });

                    }

                }
                catch (Exception) { }
            }
            );

            ProcessUtility.RunProcessAsync(installerPath, installerArgs, null, progress, CancellationToken.None);
        }

        void UnPackInstaller(string path, out string pathToInstallerFile, out string installerArguments)
        {
            var tempPath = HardwareInfo.TargetPathInfo.GetRootPaths(Hardware.RootPaths.TempRoot);
            // if the directory doesn't exist, create it
            if (!Directory.Exists(tempPath)) Directory.CreateDirectory(tempPath);

            using var stream = new FileStream(path, FileMode.Open);
            // The using declaration keeps the package stream open until the method returns, so the
            // engine can still read it when GetComponentAttributes is called later.
            InstallEngineBase installEngine = InstallEngineBase.GetInstallEngine(stream, null);

            // We have an installer file to extract
            string tempZipPath = HardwareInfo.TargetPathInfo.GetTempFileName() + ".zip";
            installerUI?.InstallProgress(new InstallProgressInfo() { Message = "Extracting Installer..." });
            installerUI?.Log(new InstallLogInfo() { LogMessage = $"Extracting Installer to {tempZipPath}" });
            using (var installerStream = new FileStream(tempZipPath, FileMode.Create))
            {
                // Only the command-line component is extracted. The inner using closes the zip
                // file before ZipFile reads it.
                installEngine.ExtractPackage(CommandLineComponent.CommandLineComponentType, installerStream, null);
            }

            // Create a temporary UnZip dir and inflate the zip
            string tmpDirName = HardwareInfo.TargetPathInfo.GetTempFileName();
            Directory.CreateDirectory(tmpDirName);
            if (Directory.Exists(tmpDirName)) Directory.Delete(tmpDirName, true);

            installerUI?.InstallProgress(new InstallProgressInfo() { Message = "Inflating Installer..." });
            installerUI?.Log(new InstallLogInfo() { LogMessage = $"Inflating Installer to {tmpDirName}" });
            ZipFile.ExtractToDirectory(tempZipPath, tmpDirName);
            // The zip is removed once its contents have been inflated.
            File.Delete(tempZipPath);

            // get the path and args for this platform.  Only Command Line Installer is run from an Tallelor Install
            Dictionary<string, string> attributes = installEngine.GetComponentAttributes(CommandLineComponent.CommandLineComponentType);
            // Both keys must be present, or the indexer throws KeyNotFoundException. For example,
            // with tmpDirName /tmp/abc and installerFileName setup, the result is /tmp/abc/setup,
            // and /tmp/abc is deleted once the process finishes.
            pathToInstallerFile = Path.Combine(tmpDirName, attributes["installerFileName"]);
            installerArguments = attributes["installerArgs"];
            installerUI?.Log(new InstallLogInfo() { LogMessage = "Path: " + pathToInstallerFile + " Args:" + installerArguments });
        }

        #endregion



    }

    internal class InstallServiceMessages : TallelorMessagesBase
    {
        public InstallServiceMessages()
        {
            RegisterServiceRequest(InstallMessageTypes.Ids.InstallPackage, typeof(InstallPackageRequest), typeof(InstallCompleteInfo));
            // Progress and log ids use the same type as both request and response.
            RegisterServiceRequest(InstallMessageTypes.Ids.InstallProgress, typeof(InstallProgressInfo), typeof(InstallProgressInfo));
            RegisterServiceRequest(InstallMessageTypes.Ids.InstallLog, typeof(InstallLogInfo), typeof(InstallLogInfo));
        }
    }
}
