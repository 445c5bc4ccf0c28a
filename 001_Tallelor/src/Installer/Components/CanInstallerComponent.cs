/*
 * Builds and installs the CAN calibration component of a package. At package build,
 * OnCreatePackageStream reads each port's JSON calibration file listed in the package information
 * and merges them into one CanApplicationCalibration keyed by port. It serializes that calibration
 * with protobuf-net into an in-memory stream, which becomes the component's data. At install,
 * OnInstallComponent has the install engine extract those bytes into the file named by
 * GetCalibrationPath. When the package lists no calibration files, no PackageComponent is
 * produced.
 */
using Tallelor.Installer.InstallEngine;
using Tallelor.Services.Can;
using Tallelor.Services.Install;
using Tallelor.System.Hardware;
using Tallelor.Utility;
using ProtoBuf;
using System;
using System.IO;

namespace Tallelor.Installer.Components
{
    /// <summary>
    /// Ships the CAN calibration of each port, read from the package's calibration files, as one
    /// CanApplicationCalibration written to the CAN service's data folder at install.
    /// </summary>
    internal class CanInstallerComponent : InstallEngineComponent
    {
        public const string PackageName = "Can";

        /// <summary>
        /// The file is placed in the "can" subfolder of the service data root; GetCalibrationPath
        /// joins the three parts.
        /// </summary>
        public const string CalibrationFileName = "CanApplicationCalibration.bin";

        public static readonly Guid CanComponentType = new Guid("6B0E2C57-1D8F-4C2A-9E5B-3F7A2D4C8E61");

        public override Guid ComponentType => CanComponentType;

        public override bool IsRequiredComponent => false;

        public override string ComponentName => PackageName;

        public static string GetCalibrationPath()
        {
            return Path.Combine(Tallelor.System.SystemInfo.HardwareInfo.TargetPathInfo.GetRootPaths(RootPaths.ServiceDataRoot), "can", CalibrationFileName);
        }

        protected override PackageComponent OnCreatePackageStream(string buildLocation, PackageInformation info, IProgress<PackageProgressInfo> progress = null)
        {
            // A null or empty list returns null instead of a PackageComponent, so there is nothing
            // to ship or install.
            if (info.CanCalibrationFiles == null || info.CanCalibrationFiles.Count == 0) return null;

            var calibration = new CanApplicationCalibration();
            // Each entry's Key is the CAN port and its Value is the file path; the indexer
            // assignment below means a repeated port replaces the earlier configuration rather
            // than throwing.
            foreach (var item in info.CanCalibrationFiles)
            {
                // Calibration paths are relative to the folder holding the package info file.
                var path = Path.GetFullPath(item.Value, Path.GetDirectoryName(info.GetPackageInfoPath()));
                // A missing file or invalid JSON throws out of package creation, because nothing
                // here catches it.
                var clientCalibration = JsonUtility.Deserialize<CanClientCalibration>(File.ReadAllText(path));

                var port = new CanPortConfiguration()
                {
                    CommunicationConfiguration = new CommunicationConfiguration()
                    {
                        CanPort = item.Key,
                        CanBaudRate = clientCalibration.BaudRate,
                        CanInterface = clientCalibration.CanInterface,
                        LocalIpAddress = clientCalibration.LocalIpAddress,
                        RemoteIpAddress = clientCalibration.RemoteIpAddress
                    },
                    MessageConfiguration = new MessageConfiguration()
                };
                // Nodes and messages are copied as they are into the port's message configuration,
                // with no filtering or renumbering.
                port.MessageConfiguration.Nodes.AddRange(clientCalibration.Nodes);
                port.MessageConfiguration.Messages.AddRange(clientCalibration.Messages);
                calibration.CanPortConfigurations[item.Key] = port;
            }

            var data = new MemoryStream();
            Serializer.Serialize(data, calibration);
            // The stream is rewound so that whoever reads Data starts at the first byte instead of
            // at the end, where nothing would be read.
            data.Seek(0, SeekOrigin.Begin);

            return new PackageComponent()
            {
                ComponentType = CanComponentType,
                Data = data,
                Version = VersionUtility.GetAppVersionString()
            };
        }

        /// <summary>
        /// There is nothing to clean up, because the data lives in a memory stream and no temporary
        /// files are written.
        /// </summary>
        protected override void OnCleanup(string buildLocation, PackageComponent componentData, PackageInformation info, IProgress<PackageProgressInfo> progress = null)
        {
        }

        protected override InstallResult OnInstallComponent(InstallContext context, PackageComponent item)
        {
            try
            {
                var destinationPath = GetCalibrationPath();
                // Creates the "can" folder on a first install; if the folder already exists, this
                // does nothing.
                Directory.CreateDirectory(Path.GetDirectoryName(destinationPath));
                // FileMode.Create truncates an existing file, so no bytes from an older, longer
                // calibration remain after the new one is written.
                using (var fs = new FileStream(destinationPath, FileMode.Create))
                {
                    context.InstallEngine.ExtractPackage(ComponentType, fs, context.Progress);
                }

                context.Log?.Report(new InstallLogInfo() { LogMessageType = LogMessageType.Information, LogMessage = $"Installed CAN Calibration at {destinationPath}" });
            }
            catch (Exception e)
            {
                // Failures are logged at Information level with their stack trace and reported as
                // ExceptionThrownDuringInstall instead of being rethrown.
                context.Log?.Report(new InstallLogInfo() { LogMessageType = LogMessageType.Information, LogMessage = e.Message + e.StackTrace });
                return InstallResult.ExceptionThrownDuringInstall;
            }
            return InstallResult.Success;
        }
    }
}
