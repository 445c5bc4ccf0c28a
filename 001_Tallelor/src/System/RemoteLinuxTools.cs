/*
 * Prepares a device for provisioning, either the local machine or a remote Linux display reached
 * over SSH and SCP. Prep is the entry point and stores the progress reporter that every later step
 * writes to. On the remote path it checks the firmware, clears old data and services, and uploads
 * and unpacks the dependency, installer and UI packages. It then installs a start script and a
 * systemd unit, pushes firmware, uploads signed factory files and reboots. Each remote stage
 * checks a shared cancellation source that Cancel sets. Static helpers open connections, lock or
 * unlock device logins, and maintain local SSH keys and config.
 */
using System.Net.NetworkInformation;
using Tallelor.Installer;
using Tallelor.Installer.Components;
using Tallelor.Installer.InstallEngine;
using Tallelor.Services.Install;
using Tallelor.Spark;
using Tallelor.Spark.Client;
using Tallelor.Spark.DataTransferObjects;
using Tallelor.System.Hardware;
using Tallelor.Utility;
using Renci.SshNet;
using Renci.SshNet.Common;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using Mono.Unix;

namespace Tallelor.System
{
    /// <summary>
    /// Cancel only sets a flag; the stage that is running finishes, and the stages after it are
    /// skipped because each one checks tokenSource first.
    /// </summary>
    public class RemoteLinuxTools:ICanCancel 
    {
        public RemoteLinuxTools()
        {
        }

        public const string HardwareModelPrefix = "HardwareModel:";
        /// <summary>
        /// GetHardwareId looks for this label in the installer's output and reads the text after
        /// it, up to the next newline.
        /// </summary>
        public const string HardwareIdPrefix = "HardwareSerialNumber:";

        /// <summary>
        /// This source is shared by every stage and is never reset. After Cancel, every guarded
        /// stage is skipped on this instance, including on later Prep calls.
        /// </summary>
        private readonly CancellationTokenSource tokenSource = new();
        /// <summary>
        /// This field is null until Prep assigns it, so the private steps that report through it
        /// depend on Prep having run first.
        /// </summary>
        protected IProgress<string> progress;

        /// <summary>
        /// The private key named in info is used only if that file exists; otherwise the client
        /// connects with the user name and an empty password. With requireKey, a missing key file
        /// throws before any connection is tried. The client is returned already connected, and the
        /// caller must disconnect it.
        /// </summary>
        public static SshClient CreateSshClient(IConnectionInfo info, bool requireKey = false)
        {
            PrivateKeyFile privateKeyFile = null;
            if (File.Exists(info.PrivateKeyFile))
                privateKeyFile = new PrivateKeyFile(info.PrivateKeyFile);

            if (requireKey && privateKeyFile is null)
                throw new ApplicationException("A private key file is required when requireKey == true.");

            SshClient client;
            if (privateKeyFile != null)
                client = new SshClient(info.HostName, info.UserName, new PrivateKeyFile[] { privateKeyFile });
            else
                client = new SshClient(info.HostName, info.UserName, "");

            // The 30-second limit covers the initial handshake. After connecting, the limit drops
            // to 5 seconds for later operations on this client.
            client.ConnectionInfo.Timeout = TimeSpan.FromSeconds(30);
            client.Connect();
            client.ConnectionInfo.Timeout = TimeSpan.FromSeconds(5);

            return client;
        }

        /// <summary>
        /// Chooses the key the same way as CreateSshClient, but the SCP client uses a 5-second
        /// timeout even while connecting.
        /// </summary>
        public static ScpClient CreateScpClient(IConnectionInfo info, bool requireKey = false)
        {
            PrivateKeyFile privateKeyFile = null;
            if (File.Exists(info.PrivateKeyFile))
                privateKeyFile = new PrivateKeyFile(info.PrivateKeyFile);

            if (requireKey && privateKeyFile is null)
                throw new ApplicationException("A private key file is required when requireKey == true.");

            ScpClient client;
            if (privateKeyFile != null)
                client = new ScpClient(info.HostName, info.UserName, new PrivateKeyFile[] { privateKeyFile });
            else
                client = new ScpClient(info.HostName, info.UserName, "");

            client.ConnectionInfo.Timeout = TimeSpan.FromSeconds(5);
            client.Connect();

            return client;
        }

        /// <summary>
        /// Returns false when the local command-line installer package is missing or the firmware
        /// check fails. Windows families and Ubuntu64 are prepared on this machine; every other
        /// family is prepared over SSH. On the remote path, the result comes from
        /// PrepDisplayInternal.
        /// </summary>
        public bool Prep(ITargetConnectionInfo connectionInfo, SparkConnectionInfo sparkInfo, IProgress<string> progress, ManufacturingInfo manufacturingInfo = null)
        {
            this.progress = progress;

            var installerPackagePath = InstallerToolPaths.GetInstallerPackagePath(connectionInfo.PlatformFamily);
            if (!Directory.Exists(installerPackagePath))
            {
                progress.Report($"Path to Installer (Command Line) was not found {installerPackagePath} in {Environment.CurrentDirectory}");
                return false;
            }

            // The later steps write device id, part number, serial and MAC address into this
            // object's FactoryInfo before it is serialized.
            var hardwareInfo =
                    HardwareInfo.GetHardwareInfo(connectionInfo.PlatformFamily, connectionInfo.PlatformQualifier);

            if (connectionInfo.PlatformFamily is PlatformFamily.Windows64 or PlatformFamily.Windows32 || connectionInfo.PlatformFamily == PlatformFamily.Ubuntu64)
            {
                return PrepLocalMachine(hardwareInfo);
            }
            else
            {

                SshClient sshClient;

                // A failed first connection is retried once. If the retry also throws, the
                // exception leaves Prep.
                try
                {
                    sshClient = CreateSshClient(connectionInfo);
                }
                catch (Exception e)
                {
                    sshClient = CreateSshClient(connectionInfo);
                }

                // The SCP connection is opened separately from SSH; the finally block disconnects
                // both, whether the steps succeed, return false or throw.
                ScpClient scpClient = CreateScpClient(connectionInfo);

                try
                {
                    // The whole remote sequence runs only when the firmware version and code name
                    // pass; otherwise Prep falls through and returns false.
                    if (IsCompatibleFirmware(hardwareInfo, sshClient, progress))
                        return PrepDisplayInternal(hardwareInfo, sshClient, scpClient, sparkInfo, manufacturingInfo);
                }
                finally
                {
                    sshClient.Disconnect();
                    scpClient.Disconnect();
                }


            }

            return false;

        }

        /// <summary>
        /// Clears the local factory folder and then writes the new files, checking for cancellation
        /// before each step. It returns true even when both steps were skipped.
        /// </summary>
        protected bool PrepLocalMachine(HardwareInfo hardwareInfo)
        {
            if (!tokenSource.IsCancellationRequested)
            {
                ClearLocalMachine(hardwareInfo);
            }

            if (!tokenSource.IsCancellationRequested)
            {
                PushLocalMachineHardwareInfo(hardwareInfo);
            }


            return true;
        }

        /// <summary>
        /// Environment variables in RootPath are expanded, so a Windows path such as
        /// %ProgramData%\x resolves to the real folder. A null RootPath becomes an empty string,
        /// Directory.Exists reports false for it, and nothing is deleted.
        /// </summary>
        private void ClearLocalMachine(HardwareInfo info)
        {
            progress.Report("Removing Existing Provisioning Data...");
            var path = Environment.ExpandEnvironmentVariables(info.FactoryInfo.RootPath ?? "");
            if (Directory.Exists(path))
                Directory.Delete(path, true);
        }

        /// <summary>
        /// Collects every factory file in memory, keyed by its target path. It then records a
        /// checksum of each file in a manifest, adds the manifest and its signature, and only then
        /// writes all the files. This ordering means a failure before the final loop writes no
        /// factory files.
        /// </summary>
        private void PushLocalMachineHardwareInfo(HardwareInfo info)
        {
            Dictionary<string, MemoryStream> streams = new();

            // The local path uses a random GUID, so every local prep gives the machine a new
            // identity. The remote path instead derives the id from the hardware serial.
            info.FactoryInfo.DeviceId = Guid.NewGuid();
            var deviceId = info.FactoryInfo.DeviceId.ToString();
            var infoPath = info.TargetPathInfo.GetFactoryPath(FactoryPaths.HardwareRoot);
            progress.Report("");
            progress.Report("Creating Factory Info Folder at " + infoPath);
            Directory.CreateDirectory(infoPath);

            progress.Report($"Pushing new Factory Info File for Platform {info.FactoryInfo.PlatformFamily}...");

            var factoryInfoJson = JsonUtility.Serialize(info);
            streams.Add(info.TargetPathInfo.GetFactoryPath(FactoryPaths.HardwareInformationFile),
                new MemoryStream(Encoding.UTF8.GetBytes(factoryInfoJson)));

            // Generates a fresh 2048-bit pair on each call: Key holds the private key text and
            // Value the public key text, and both are stored as device signing key files.
            var newKeys = RSAEncryption.GenerateNewKeyPair(2048);
            var privateKey = newKeys.Key;
            var publicKey = newKeys.Value;

            streams.Add(info.TargetPathInfo.GetFactoryPath(FactoryPaths.HardwareDeviceSigningKeyFile),
                new MemoryStream(Encoding.UTF8.GetBytes(privateKey)));

            streams.Add(info.TargetPathInfo.GetFactoryPath(FactoryPaths.HardwareDeviceSigningPublicKeyFile),
                new MemoryStream(Encoding.UTF8.GetBytes(publicKey)));

            var publicKeyBinary = Encoding.UTF8.GetBytes(Properties.Resources.UntrustedPublicKey);
            streams.Add(info.TargetPathInfo.GetFactoryPath(FactoryPaths.HardwarePackageValidationKeyFile),
                        new MemoryStream(publicKeyBinary));

            var factoryManifest = new FactoryManifest();
            factoryManifest.DeviceId = deviceId;
            factoryManifest.DevicePublicKey = publicKey;

            // The manifest covers only the four files added so far; the manifest and its signature
            // are added after this loop, so they are not listed in it. Each stream is rewound so
            // the checksum is taken from the first byte.
            foreach (var item in streams)
            {
                item.Value.Seek(0, SeekOrigin.Begin);

                factoryManifest.FileInfo.Add(new FactoryManifestFileInfo()
                {
                    CheckSum = RSAEncryption.GetChecksum(item.Value),
                    Path = item.Key
                });
            }

            var manifestBinary = Encoding.UTF8.GetBytes(JsonUtility.Serialize(factoryManifest));
            streams.Add(info.TargetPathInfo.GetFactoryPath(FactoryPaths.HardwareManifestFile), new MemoryStream(manifestBinary));

            // The serialized manifest bytes are signed with the embedded private key resource. The
            // resulting signature is written next to the manifest.
            var manifestSignatureBinary =
                RSAEncryption.GetSignatureWithKey(manifestBinary, Properties.Resources.UntrustedPrivateKey, 2048);
            streams.Add(info.TargetPathInfo.GetFactoryPath(FactoryPaths.HardwareManifestSignatureFile),
                new MemoryStream(manifestSignatureBinary));

            // Writes each collected file to its path. The parent folders other than HardwareRoot
            // must already exist, because only HardwareRoot is created above.
            foreach (var item in streams)
            {
                item.Value.Seek(0, SeekOrigin.Begin);

                File.WriteAllBytes(item.Key, item.Value.ToArray());
            }
        }

        /// <summary>
        /// Runs the remote stages in a fixed order, and each stage depends on the ones before it.
        /// For example, PushHardwareInfo must follow the command-line installer upload, because
        /// GetHardwareId runs that executable on the device. Returns false for a missing local
        /// package or for cancellation; errors from commands come out as exceptions.
        /// </summary>
        protected bool PrepDisplayInternal(HardwareInfo info, SshClient sshClient, ScpClient scpClient, SparkConnectionInfo sparkInfo, ManufacturingInfo? manufacturingInfo = null)
        {
            var installerUIPackagePath = InstallerToolPaths.GetInstallerUIPackagePath(info.PlatformFamily);
            if (!Directory.Exists(installerUIPackagePath))
            {
                progress.Report($"Path to InstallerUI was not found {installerUIPackagePath} in {Environment.CurrentDirectory}");
                return false;
            }

            var installerPackagePath = InstallerToolPaths.GetInstallerPackagePath(info.PlatformFamily);
            if (!Directory.Exists(installerPackagePath))
            {
                progress.Report($"Path to Installer (Command Line) was not found {installerPackagePath} in {Environment.CurrentDirectory}");
                return false;
            }

            // The login chosen here must match the shared client PushHardwareInfo calls: the
            // provisioning client when manufacturing data is supplied, the team client otherwise.
            if (manufacturingInfo != null)
                sparkInfo.LoginToProvisioningClient();
            else
                sparkInfo.LoginToTeamClient();

            // This step runs even if Cancel was already called, so existing data is removed and
            // the services are killed before the first cancellation check.
            ClearAndStopInstaller(info, sshClient);

            if (!tokenSource.IsCancellationRequested)
                RestartResizehelper(sshClient);

            if (!tokenSource.IsCancellationRequested)
                TempExecuteBSPMods(info, sshClient, scpClient);

            if (!tokenSource.IsCancellationRequested)
            {
                // Uploads and unpacks the command-line installer and makes its executable
                // runnable. The later hardware-id query calls this executable.
                PushFactoryExecutable(info, sshClient, scpClient, installerPackagePath, info.TargetPathInfo.GetInstallerPath(InstallerPaths.CommandLineRoot),
                                                info.TargetPathInfo.GetInstallerPath(InstallerPaths.CommandLineExecutablePath));
            }

            if (!tokenSource.IsCancellationRequested)
            {
                PushFactoryExecutable(info, sshClient, scpClient, installerUIPackagePath, info.TargetPathInfo.GetInstallerPath(InstallerPaths.InstallerUIRoot),
                    info.TargetPathInfo.GetInstallerPath(InstallerPaths.InstallerUIExecutablePath));
            }


            if (!tokenSource.IsCancellationRequested)
                PushStartScript(info, sshClient, scpClient);

            if (!tokenSource.IsCancellationRequested) 
                TempInstallScript(info, sshClient, scpClient);

            // The firmware component is chosen by platform and installs itself through the same
            // open SSH and SCP clients.
            if (!tokenSource.IsCancellationRequested)
                NetworkFirmwareComponent.GetPlatformFirmware(info).InstallRemote(info, sshClient, scpClient, progress);

            if (!tokenSource.IsCancellationRequested)
                PushHardwareInfo(info, sshClient, scpClient, sparkInfo, manufacturingInfo);

            if (!tokenSource.IsCancellationRequested)
            {
                Reboot(info, sshClient, scpClient);
            }

            // Reports failure if Cancel was called at any point, even if every stage had already
            // run.
            return !tokenSource.IsCancellationRequested;
        }

        /// <summary>
        /// Any output on stderr counts as failure; the exception message carries stdout, not
        /// stderr.
        /// </summary>
        private void RestartResizehelper(SshClient sshClient)
        {
            progress.Report("Restarting Resize Helper");
            SshCommand result = sshClient.RunCommand("systemctl restart resize-helper");
            if (result.Error != string.Empty)
                throw new Exception(result.Result);
        }

        /// <summary>
        /// Removes the factory root on the device. A "No such" error is tolerated, so a device with
        /// no prior data does not fail here. The kill commands' results are ignored, so a service
        /// that is not running is not an error.
        /// </summary>
        private void ClearAndStopInstaller(HardwareInfo info, SshClient sshClient)
        {
            progress.Report("Removing Existing Provisioning Data...");
            var dir = info.FactoryInfo.RootPath ?? "";
            var clearFolder = sshClient.RunCommand("rm -r " + dir);
            if (clearFolder.Error != string.Empty && !clearFolder.Error.Contains("No such"))
                throw new Exception(clearFolder.Result);

            progress.Report("Stop Application if Running...");
            sshClient.RunCommand("systemctl kill Tallelor.Application");
            Thread.Sleep(1000);

            progress.Report("Stop Installer if Running...");
            sshClient.RunCommand("systemctl kill Tallelor.Installer");
        }

        /// <summary>
        /// Push Provisioning Keys to Target
        /// </summary>
        private void PushHardwareInfo(HardwareInfo info, SshClient sshClient, ScpClient scpClient, 
            SparkConnectionInfo sparkInfo, ManufacturingInfo ? manufacturingInfo = null)
        {
            // With manufacturing data, a new factory record is created through the provisioning
            // client and must come back matching. Without it, an existing record is fetched; if
            // none is found, a placeholder identity is used and the manifest is left unsigned.
            // Both branches then upload the same set of generated files.
            bool isFactoryProvisioned = false;
            Dictionary<string, MemoryStream> streams = new();

            // The id comes from the installer already on the device, so this step needs the
            // command-line installer uploaded first.
            var deviceHardwareId = GetHardwareId(info, sshClient);

            var factoryInfoJson = string.Empty;
            if (manufacturingInfo != null)
            {
                var deviceId = FactoryInfo.CreateDeviceId(info.PlatformFamily, deviceHardwareId);

                info.FactoryInfo.PartNumber = manufacturingInfo.PartNumber;
                info.FactoryInfo.SerialNumber = manufacturingInfo.SerialNumber;
                info.FactoryInfo.MacAddress = manufacturingInfo.MacAddress;
                info.FactoryInfo.DeviceId = deviceId;
                factoryInfoJson = JsonUtility.Serialize(info);

                DeviceFactoryInfoDTO item = new DeviceFactoryInfoDTO()
                {
                    DeviceID = info.FactoryInfo.DeviceId,
                    DeviceHardwareID = deviceHardwareId,
                    MacAddress = manufacturingInfo.MacAddress,
                    PartNumber = manufacturingInfo.PartNumber,
                    SerialNumber = manufacturingInfo.SerialNumber,
                    PlatformFamily = info.PlatformFamily.ToString(),
                    PlatformQualifier = info.PlatformQualifier,
                    FactoryInfo = factoryInfoJson
                };

                var returned = SparkProvisioningClient.SharedSparkClient.CreateFactoryInfo(item);

                // The record counts as saved only if all five identifying fields come back equal;
                // any mismatch throws before any file is uploaded.
                bool saved = item.SerialNumber == returned.SerialNumber
                    && item.PartNumber == returned.PartNumber
                    && item.MacAddress == returned.MacAddress
                    && item.DeviceHardwareID == returned.DeviceHardwareID
                    && item.DeviceID == returned.DeviceID;


                if (!saved)
                    throw new ApplicationException("The Factory Was not Completely Saved...Erroring Out.");

                isFactoryProvisioned = true;

            }
            else
            {
                DeviceFactoryInfoDTO existingInfo = null;

                try
                {
                    existingInfo = SparkTeamClient.SharedSparkClient.GetFactoryInfo(info.PlatformFamily.ToString(), deviceHardwareId);
                    // The device counts as provisioned only when a record comes back with a
                    // non-empty DeviceID. An exception from the lookup is swallowed and leaves the
                    // device unprovisioned.
                    isFactoryProvisioned = existingInfo.DeviceID != Guid.Empty;
                }
                catch
                {
                }

                if (!isFactoryProvisioned)
                {
                    // The fallback record sets no MacAddress, so the factory info written below
                    // carries a null MAC for an unprovisioned device.
                    existingInfo = new DeviceFactoryInfoDTO()
                    {
                        DeviceID = FactoryInfo.CreateDeviceId(info.PlatformFamily, deviceHardwareId),
                        PartNumber = "1111111",
                        SerialNumber = "22222222"
                    };
                }

                info.FactoryInfo.PartNumber = existingInfo.PartNumber;
                info.FactoryInfo.SerialNumber = existingInfo.SerialNumber;
                info.FactoryInfo.MacAddress = existingInfo.MacAddress;
                info.FactoryInfo.DeviceId = existingInfo.DeviceID;
                factoryInfoJson = JsonUtility.Serialize(info);

            }

            var infoPath = info.TargetPathInfo.GetFactoryPath(FactoryPaths.HardwareRoot);
            progress.Report("");
            progress.Report("Creating Factory Info Folder at " + infoPath);
            // Creates the factory folder with mkdir -p, which succeeds silently if the folder
            // exists; any stderr output throws with stdout as the message.
            var createFolderCommand = sshClient.RunCommand("mkdir -p " + infoPath);
            if (createFolderCommand.Error != string.Empty)
                throw new Exception(createFolderCommand.Result);

            progress.Report($"Pushing new Factory Info File for Platform {info.FactoryInfo.PlatformFamily}...");
            

            streams.Add(info.TargetPathInfo.GetFactoryPath(FactoryPaths.HardwareInformationFile),
                new MemoryStream(Encoding.UTF8.GetBytes(factoryInfoJson)));

            var newKeys = RSAEncryption.GenerateNewKeyPair(2048);
            
            var privateKey = newKeys.Key;
            var publicKey = newKeys.Value;

            streams.Add(info.TargetPathInfo.GetFactoryPath(FactoryPaths.HardwareDeviceSigningKeyFile),
                new MemoryStream(Encoding.UTF8.GetBytes(privateKey)));
            streams.Add(info.TargetPathInfo.GetFactoryPath(FactoryPaths.HardwareDeviceSigningPublicKeyFile),
                new MemoryStream(Encoding.UTF8.GetBytes(publicKey)));

            var publicKeyBinary = Encoding.UTF8.GetBytes(Properties.Resources.UntrustedPublicKey);
            streams.Add(info.TargetPathInfo.GetFactoryPath(FactoryPaths.HardwarePackageValidationKeyFile),
                new MemoryStream(publicKeyBinary));

            var factoryManifest = new FactoryManifest();
            // On this path the manifest's DeviceId is the hardware serial, not the GUID device id
            // written into the factory info.
            factoryManifest.DeviceId = deviceHardwareId;
            factoryManifest.DevicePublicKey = publicKey;

            foreach (var item in streams)
            {
                item.Value.Seek(0, SeekOrigin.Begin);

                factoryManifest.FileInfo.Add(new FactoryManifestFileInfo()
                {
                    CheckSum = RSAEncryption.GetChecksum(item.Value),
                    Path = item.Key
                });
            }

            var manifestBinary = Encoding.UTF8.GetBytes(JsonUtility.Serialize(factoryManifest));
            streams.Add(info.TargetPathInfo.GetFactoryPath(FactoryPaths.HardwareManifestFile), new MemoryStream(manifestBinary));

            // The signature file is written only for provisioned devices; an unprovisioned device
            // receives the manifest without a signature, plus the warning banner.
            if(isFactoryProvisioned)
            {
                var manifestSignatureBinary =
                    RSAEncryption.GetSignatureWithKey(manifestBinary, Properties.Resources.UntrustedPrivateKey, 2048);
                streams.Add(info.TargetPathInfo.GetFactoryPath(FactoryPaths.HardwareManifestSignatureFile),
                    new MemoryStream(manifestSignatureBinary));
            }
            else
            {
                progress.Report("*************************************************************************************************");
                progress.Report("****** WARNING - Device has not been Factory Provisioned. Some Features May NOT Work ************");
                progress.Report("*************************************************************************************************");
            }
            

            // Rewinding is needed because the checksum loop read the first streams to their end;
            // SCP uploads from the current position.
            foreach (var item in streams)
            {
                item.Value.Seek(0, SeekOrigin.Begin);
                scpClient.Upload(item.Value, item.Key);
            }

            progress.Report("Hardware ID: " + deviceHardwareId);
            progress.Report($"Device ID: {info.FactoryInfo.DeviceId}");
        }

        /// <summary>
        /// Runs the installer with --GetHardwareSerialNumber and cuts out the text between the
        /// label and the next newline. Example: for output "HardwareSerialNumber:ABC123 \n",
        /// startIndex is 0+21=21, the newline is at 28, length is 7, and "ABC123 " trims to ABC123.
        /// If the label is missing, IndexOf gives -1 and reading starts at index 20. If no newline
        /// follows, the length is negative and Substring throws.
        /// </summary>
        public string GetHardwareId(HardwareInfo info, SshClient sshClient)
        {
            var path = info.TargetPathInfo.GetInstallerPath(InstallerPaths.CommandLineExecutablePath);

            var getSerialNum = sshClient.RunCommand(path + " --GetHardwareSerialNumber");

            if (getSerialNum.Error != string.Empty)
                throw new Exception(getSerialNum.Error);

            var result = getSerialNum.Result;

            var startIndex = result.IndexOf(HardwareIdPrefix) + HardwareIdPrefix.Length;
            var length = result.IndexOf("\n", startIndex) - startIndex;

            return result.Substring(startIndex, length).TrimEnd().Replace("\0", "");
        }

        /// <summary>
        /// Zips a local folder into a temp file and uploads it as Package.zip. It then unzips the
        /// package into the target folder, removes the zip, and marks pathToExecutable executable.
        /// The temp file is deleted in the finally block even when a step throws.
        /// </summary>
        protected void PushFactoryExecutable(HardwareInfo info, SshClient sshClient, ScpClient scpClient, string pathToZip = "", string pathOnDisplay = "",
                            string pathToExecutable = "" )
        {
            progress.Report("");
            progress.Report("Creating Installer Folder at " + pathOnDisplay);
            // mkdir -p prints nothing on stdout when it succeeds, so any stdout text is treated as
            // failure here.
            var createFolderCommand = sshClient.RunCommand("mkdir -p " + pathOnDisplay);
            if (createFolderCommand.Result != string.Empty)
                throw new Exception(createFolderCommand.Result);

            var tempFile = Path.GetTempFileName();
            try
            {
                progress.Report("Creating Executable Package for Display");

                var localProgress = new LocalProgress<InstallProgressInfo>((s) =>
                {
                    progress.Report("  " + s.Message);
                });

                PackagingUtility.CreateZipPackage(pathToZip, tempFile, info.FactoryInfo.PlatformFamily,
                    localProgress);

                using (var fs = new FileStream(tempFile, FileMode.Open))
                {
                    progress.Report("");
                    progress.Report("Uploading Package");

                    var fileOnTarget = pathOnDisplay + "/Package.zip";

                    int percentComplete = 0;
                    // Percent is Uploaded/Size×100, truncated. A line is reported only when the
                    // percent changes to a multiple of 5, and it prints the previous stored value
                    // before storing the new one. Example: 50 of 1000 bytes gives 5, which reports
                    // "0% Uploaded" and then stores 5.
                    EventHandler<ScpUploadEventArgs> ev = (s, e) =>
                    {
                        int pct = (int)(((float)e.Uploaded / (float)e.Size) * 100);

                        if (pct != percentComplete)
                        {
                            if (pct % 5 == 0)
                            {
                                progress.Report($"   {percentComplete}% Uploaded");
                                percentComplete = pct;
                            }
                        }
                    };

                    // The handler is detached after the upload because the same SCP client is
                    // reused for later uploads in this sequence.
                    scpClient.Uploading += ev;
                    scpClient.Upload(fs, fileOnTarget);
                    scpClient.Uploading -= ev;

                    progress.Report("   100% Uploaded");
                    progress.Report("");
                    progress.Report("Unzipping Package on Target");

                    // Success is judged by exit status, not stderr. unzip lists the extracted
                    // files on stdout, and that list is passed to progress.
                    var unzipStatus = sshClient.RunCommand("unzip " + fileOnTarget + " -d " + pathOnDisplay);

                    progress.Report(unzipStatus.Result);

                    if (unzipStatus.ExitStatus != 0)
                        throw new Exception("Unable to unzip " + fileOnTarget + ": " + unzipStatus.Error);

                    progress.Report("Removing Temp File");
                    var removeZipStatus = sshClient.RunCommand("rm " + fileOnTarget);

                    if (removeZipStatus.Error != string.Empty)
                        throw new Exception(removeZipStatus.Result);
                }


                progress.Report("");
                progress.Report("Granting Execute to Installer UI");
                var runChmod = sshClient.RunCommand("chmod +x " + pathToExecutable);
                if (runChmod.Error != string.Empty)
                    throw new Exception(runChmod.Result);
            }
            finally
            {
                if (File.Exists(tempFile)) File.Delete(tempFile);
            }
        }

        /// <summary>
        /// Fills three placeholders in the embedded start-script template: the UI executable's file
        /// name, the dependency root, and the UI install folder. It then uploads the result as
        /// start.sh in the factory root and makes it executable.
        /// </summary>
        private void PushStartScript(HardwareInfo info, SshClient sshClient, ScpClient scpClient)
        {
            progress.Report("");
            progress.Report("Adding Start Script");
            string pathOnDisplay = info.TargetPathInfo.GetRootPaths(RootPaths.FactoryRoot) + "/" + "start.sh";
            var startFileContent =  Properties.Resources.Tallelor_Application_Start;
            string execCommand = Path.GetFileName(info.TargetPathInfo.GetInstallerPath(InstallerPaths.InstallerUIExecutablePath));  
            string dependencyRoot = info.TargetPathInfo.GetRootPaths(RootPaths.DependencyRoot);
            string systemRoot = info.TargetPathInfo.GetInstallerPath(InstallerPaths.InstallerUIRoot);
            startFileContent = startFileContent.Replace("${ExecCommand}",execCommand);
            startFileContent = startFileContent.Replace("${DependencyRoot}",dependencyRoot);
            startFileContent = startFileContent.Replace("${ApplicationFolder}",systemRoot);

            // ASCII encoding turns any non-ASCII character in the template or the substituted
            // paths into '?'.
            using (MemoryStream stream = new MemoryStream(Encoding.ASCII.GetBytes(startFileContent)))
            {
                scpClient.Upload(stream, pathOnDisplay);
            }

            progress.Report("Granting Execute to Install Script");
            var runChmod = sshClient.RunCommand("chmod +x " + pathOnDisplay);
            if (runChmod.Result != string.Empty)
                throw new Exception(runChmod.Result);
        }

        /// <summary>
        /// Only flags cancellation; running SSH commands and uploads are not interrupted.
        /// </summary>
        public void Cancel()
        {
            tokenSource.Cancel();
        }

        /// <summary>
        /// The reboot is backgrounded after a 5-second sleep, so the command returns before the
        /// device goes down and the caller can still disconnect.
        /// </summary>
        private void Reboot(HardwareInfo info, SshClient sshClient, ScpClient scpClient)
        {
            progress.Report("Reboot Display in 5 Seconds");
            sshClient.RunCommand("(sleep 5;/sbin/reboot)&");
        }

        /// <summary>
        /// Disables both services and deletes all matching unit files. It then uploads the
        /// installer unit, sets mode 644, reloads systemd and enables the unit. The reload must
        /// come after the upload and before enable so systemd sees the new unit. Any stdout from
        /// these commands is treated as failure.
        /// </summary>
        private void TempInstallScript(HardwareInfo info, SshClient sshClient, ScpClient scpClient)
        {
            progress.Report("");
            progress.Report("Disable Tallelor Services");
            var result = sshClient.RunCommand("systemctl disable Tallelor.Application.service");
            if (result.Result != string.Empty)
                throw new Exception(result.Result);

            result = sshClient.RunCommand("systemctl disable Tallelor.Installer.service");
            if (result.Result != string.Empty)
                throw new Exception(result.Result);

            progress.Report("Remove Tallelor Services");
            result = sshClient.RunCommand("rm -f /etc/systemd/system/Tallelor.*");
            if (result.Result != string.Empty)
                throw new Exception(result.Result);

            progress.Report("Adding Tallelor Installer Service");
            string servicePath = "/etc/systemd/system/Tallelor.Installer.service";
            using (MemoryStream stream = new MemoryStream(Encoding.ASCII.GetBytes(Properties.Resources.Tallelor_Installer)))
            {
                scpClient.Upload(stream, servicePath);
            }
            
            progress.Report("Create System Service");
            result = sshClient.RunCommand("chmod 644 " + servicePath);

            if (result.Result != string.Empty)
                throw new Exception(result.Result);

            progress.Report("Refresh Services");
            result = sshClient.RunCommand("systemctl daemon-reload");

            if (result.Result != string.Empty)
                throw new Exception(result.Result);

            progress.Report("Enable System Service");
            result = sshClient.RunCommand("systemctl enable Tallelor.Installer.service");

            if (result.Result != string.Empty)
                throw new Exception(result.Result);

            progress.Report("Restore Logo");
            // /sbin is added to PATH so lcd-config can be found; its result is ignored.
            sshClient.RunCommand("export PATH=$PATH:/sbin;lcd-config");


        }
        /// <summary>
        /// Deletes the device's dependency root and re-pushes the dependency package from the local
        /// tool folder. It installs a profile script, removes two systemd generators, and disables
        /// several services. Finally it uploads a journald drop-in. The last command result is
        /// returned, but PrepDisplayInternal ignores it.
        /// </summary>
        private SshCommand TempExecuteBSPMods(HardwareInfo info, SshClient sshClient, ScpClient scpClient)
        {
            string dotNetFolder = info.TargetPathInfo.GetRootPaths(RootPaths.DependencyRoot);
            // This runtime binary is the file PushFactoryExecutable marks executable after
            // unpacking the dependency package.
            string dotNetCore = dotNetFolder + "/dotnet.7.0/dotnet";

            progress.Report("Remove Tallelor Dependencies");
            var result = sshClient.RunCommand("rm -r " + dotNetFolder);
            if (result.Result != string.Empty)
                throw new Exception(result.Result);

            var installerDependencyPath = Path.Combine(InstallerToolPaths.GetTargetRootPath(info.PlatformFamily), "Dependency");

            // The local dependency folder must exist before anything is uploaded; at this point
            // the device's dependency root has already been deleted.
            if (!Directory.Exists(installerDependencyPath))
                throw new Exception("Path to Tallelor dependencies was not found " + installerDependencyPath);

            PushFactoryExecutable(info, sshClient, scpClient, installerDependencyPath, dotNetFolder, dotNetCore);

            // Scripts in /etc/profile.d are sourced by login shells, so the profile from this
            // resource applies to later logins on the device.
            scpClient.Upload(new MemoryStream(Properties.Resources.LinuxAppProfile), "/etc/profile.d/app_profile.sh");

            progress.Report("Remove systemd generators");

            result = sshClient.RunCommand("rm -f /lib/systemd/system-generators/system-generator-alsa-*");
            if (result.Result != string.Empty)
                throw new Exception(result.Result);

            result = sshClient.RunCommand("rm -f /lib/systemd/system-generators/systemd-fstab-generator");
            if (result.Result != string.Empty)
                throw new Exception(result.Result);

            progress.Report("Disable ESP Utils");

            result = sshClient.RunCommand("systemctl disable esp-firmware");
            if (result.Result != string.Empty)
                throw new Exception(result.Result);

            result = sshClient.RunCommand("systemctl disable esp-devnode");
            if (result.Result != string.Empty)
                throw new Exception(result.Result);

            progress.Report("Disable Netdata");

            result = sshClient.RunCommand("systemctl stop netdata");
            if (result.Result != string.Empty)
                throw new Exception(result.Result);

            result = sshClient.RunCommand("systemctl disable netdata");
            if (result.Result != string.Empty)
                throw new Exception(result.Result);

            // Drop-in files in journald.conf.d override settings in the main journald
            // configuration when journald starts.
            string journalConfiguration = "/lib/systemd/journald.conf.d/02-openview.conf";
            scpClient.Upload(new MemoryStream(Properties.Resources.JournalOverride), journalConfiguration);

            return result;
        }

        /// <summary>
        /// Treats any stderr from listing the install folder, such as a missing directory, as not
        /// provisioned.
        /// </summary>
        protected bool IsProvisioned(SshClient client)
        {
            var result = client.RunCommand("ls /usr/local/Tallelor/");
            return result.Error == string.Empty;
        }
        /// <summary>
        /// Reads the current BSP version by removing the "BSP Version:" label length from the start
        /// of the output, and reads the list of all installed versions. Passes only if the version
        /// is not below the minimum and the required code name appears in that list. Versions are
        /// compared as strings under the current culture, not parsed as numbers. Output shorter
        /// than the label makes Remove throw.
        /// </summary>
        protected bool IsCompatibleFirmware(HardwareInfo info, SshClient client, IProgress<string> progress)
        {
            FirmwarePreRequisites bspInfo = FirmwarePreRequisites.GetBSPInfo(info.PlatformFamily);

            var result = client.RunCommand("bsp-info -v");
            string bspVersion = result.Result.Remove(0, "BSP Version:".Length).Trim();
            result = client.RunCommand("bsp-info -a");
            string allBspVersions = result.Result;

            if (bspVersion.CompareTo(bspInfo.MinVersion) >= 0 && allBspVersions.Contains(bspInfo.RequiredCodeName))
            {
                progress.Report($"Prep is compatible with {bspVersion} bsp version.  Continuing...");
                return true;
            }
            else
            {
                progress.Report($"Prep is incompatible with {bspVersion} bsp version.");
                progress.Report($"Please update the target to {bspInfo.MinVersion} of {bspInfo.RequiredCodeName} or newer Firmware in Add-Ins.");
                return false;
            }
        }

        #region Utility Methods

        /// <summary>
        /// Opens a new SSH connection on each call and returns the installer unit's journal text,
        /// or a fixed failure message when stdout is empty.
        /// </summary>
        public string GetInstallerJournal(ITargetConnectionInfo info)
        {
            var sshClient = CreateSshClient(info);
            var result = sshClient.RunCommand("journalctl -u Tallelor.Installer.service");

            return result.Result != string.Empty ? result.Result : "Command Was Not Successful";
        }

        public string GetApplicationJournal(IConnectionInfo info)
        {
            var sshClient = CreateSshClient(info);
            var result = sshClient.RunCommand("journalctl -u Tallelor.Application.service");

            return result.Result != string.Empty ? result.Result : "Command Was Not Successful";
        }

        /// <summary>
        /// Flushes and rotates the journal, then vacuums entries older than one second. It reports
        /// success only if both commands exit with status 0.
        /// </summary>
        public string ClearJournal(IConnectionInfo info)
        {
            var sshClient = CreateSshClient(info);
            var result = sshClient.RunCommand("journalctl --flush --rotate");
            var result2 = sshClient.RunCommand("journalctl --vacuum-time=1s");

            if (result.ExitStatus ==0 && result2.ExitStatus == 0)
                return "Journal Flush Completed";
            else
                return "Command Was Not Successful";
        }

        /// <summary>
        /// Connection errors are caught and turned into the failure message instead of being
        /// thrown.
        /// </summary>
        public string Reboot(IConnectionInfo info)
        {
            try
            {
                var sshClient = CreateSshClient(info);
                var result = sshClient.RunCommand("(sleep 5;/sbin/reboot)&");

                var final = result.Result;

                return final != string.Empty ? final : "Command Was Not Successful";
            }
            catch
            {
                return "Command Was Not Successful";
            }
        }

        /// <summary>
        /// With isInstaller, stops the installer service and starts the application; otherwise only
        /// stops the application. Returns stdout, or the failure text when stdout is empty.
        /// </summary>
        public string StopApplication(IConnectionInfo info, bool isInstaller)
        {
            try
            {
                var sshClient = CreateSshClient(info);
                string command = "systemctl stop Tallelor.Application";

                if (isInstaller)
                   command = "systemctl stop Tallelor.Installer ; systemctl start Tallelor.Application";

                var result = sshClient.RunCommand(command);

                var final = result.Result;

                return final != string.Empty ? final : "Command Was Not Successful";

            }
            catch
            {
                return "Command Was Not Successful";
            }
        }

        /// <summary>
        /// Makes sure ~/.ssh exists for root and appends the local public key to authorized_keys if
        /// it is not already there. It then confirms that key login works, and writes " -s" into
        /// the dropbear defaults file. Dropbear's -s option disables password logins, which is why
        /// key login is proven before the flag is set.
        /// </summary>
        public static string AddSshPublicKey(IConnectionInfo info, KeyFileInfo keyFiles, IProgress<string> progress = null)
        {
            var sshClient = CreateSshClient(info);
            var scpClient = CreateScpClient(info);

            if (progress == null) { }
            else
                progress.Report("Configuring SSH Client On Device");

            string HomeFolder = "/home/root/";
            var response = sshClient.RunCommand($"ls {HomeFolder}.ssh");
            if (response.Error != string.Empty)
            {
                var result = sshClient.RunCommand($"mkdir -p -m 0644 {HomeFolder}.ssh");
                if (result.Error != string.Empty)
                    throw new Exception(result.Result);
            }

            var authorizedKeysPath = HomeFolder + ".ssh/authorized_keys";
            var existingAuthorizedKeys = string.Empty;
            try
            {
                using (var stream = new MemoryStream())
                {
                    // A missing authorized_keys file surfaces as an ScpException, which is
                    // swallowed, so the file is created from scratch with only the new key.
                    scpClient.Download(authorizedKeysPath, stream);
                    existingAuthorizedKeys = Encoding.UTF8.GetString(stream.ToArray());
                }
            }
            catch (ScpException e)
            {
            }

            var publicKeyText = File.ReadAllText(keyFiles.PublicKeyPath);
            if (!existingAuthorizedKeys.Contains(publicKeyText))
            {
                var builder = new StringBuilder(existingAuthorizedKeys);
                builder.Append(publicKeyText);
                builder.Append('\n');
                using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(builder.ToString())))
                {
                    scpClient.Upload(stream, authorizedKeysPath);
                }
            }

            // requireKey makes this throw if info has no existing private key file, or if the
            // device rejects the key, before password logins are turned off.
            CreateSshClient(info, true);

            const string Flags = " -s";
            sshClient.RunCommand($"echo DROPBEAR_EXTRA_ARGS={Flags} > /etc/default/dropbear");

            return $"Device Locked to KeyFile {keyFiles.PrivateKeyPath}";
        } 

        /// <summary>
        /// Replaces the dropbear extra arguments with " -B", which permits blank-password logins.
        /// It then opens a key-required connection, which throws if info has no existing private
        /// key file.
        /// </summary>
        public static string UnlockDevice(IConnectionInfo info, IProgress<string> progress = null)
        {
            var sshClient = CreateSshClient(info);
            var scpClient = CreateScpClient(info);

            if (progress == null) { }
            else
                progress.Report("Enable Logins on Device");

  
            string Flags = " -B";
            sshClient.RunCommand($"echo DROPBEAR_EXTRA_ARGS={Flags} > /etc/default/dropbear");

            CreateSshClient(info,true);

            return $"Device UnLocked";
        }

        /// <summary>
        /// Adds up to two Host entries from the SSH config template: one named keyDescription and
        /// one named hostName, skipping any name already present as text. New entries go ahead of
        /// the existing config, and the hostName entry ends up first. The file is rewritten only
        /// when at least one entry was added.
        /// </summary>
        public static KeyFileInfo AddToSshConfiguration(KeyFileInfo keyFiles, string keyDescription, string hostName, string userName)
        {
            StringBuilder builder = new StringBuilder();

            bool addKeyDescription = true;
            bool addHostName = true;

            if (File.Exists(keyFiles.ConfigPath))
            {
                string existingConfig = File.ReadAllText(keyFiles.ConfigPath);
                addKeyDescription = !existingConfig.Contains($"Host {keyDescription}");
                addHostName = !existingConfig.Contains($"Host {hostName}");
                builder.Append(existingConfig);
            }

            // Add the Description Entry
            if(addKeyDescription)
            {
                var entry = Properties.Resources.SSHConfigFile;
                entry = entry.Replace("KEYNAME", keyDescription)
                   .Replace("HOSTNAME", hostName)
                   .Replace("KEYFILEPATH", keyFiles.PrivateKeyPath)
                   .Replace("USERNAME", userName);

                builder.Insert(0, entry);
            }

            // When hostName equals keyDescription, the entry added above already covers it, so a
            // duplicate is not added.
            if(addHostName && hostName != keyDescription)
            {
                var newEntry = Properties.Resources.SSHConfigFile;
                newEntry = newEntry.Replace("KEYNAME", hostName)
                   .Replace("HOSTNAME", hostName)
                   .Replace("KEYFILEPATH", keyFiles.PrivateKeyPath)
                   .Replace("USERNAME",userName);

                builder.Insert(0, newEntry);
            }

            if (addHostName | addKeyDescription)
            {
                File.WriteAllText(keyFiles.ConfigPath, builder.ToString());
            }

            return keyFiles;

        }

        /// <summary>
        /// A key pair is generated only when the public key file is missing, so an existing pair is
        /// reused. The private key folder is created if needed before the 2048-bit pair is written.
        /// </summary>
        public static KeyFileInfo CreateKeyFile(string keyName)
        {
            var keyFileInfo = GetKeyFileNames(keyName);
            if (!File.Exists(keyFileInfo.PublicKeyPath))
            {
                var keyGenerator = new SshKeyGenerator(2048);
                if (!Directory.Exists(Path.GetDirectoryName(keyFileInfo.PrivateKeyPath)))
                    Directory.CreateDirectory(Path.GetDirectoryName(keyFileInfo.PrivateKeyPath));
                

                File.WriteAllText(keyFileInfo.PrivateKeyPath, keyGenerator.ToPrivateKey());
                File.WriteAllText(keyFileInfo.PublicKeyPath, keyGenerator.ToRfcPublicKey());
            }

            return keyFileInfo;
        }

        public static KeyFileInfo GetKeyFileNames(string keyName)
        {
            // The keys go in a subfolder of .ssh, and the config is the shared .ssh/config file.
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".ssh", "Tallelor");
            // Private keys live in a subfolder of the user's .ssh folder. The config path is the
            // shared ~/.ssh/config, so AddToSshConfiguration edits the user's main SSH config.
            var ConfigFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".ssh");

            return new KeyFileInfo()
            {
                PrivateKeyPath = Path.Combine(folder, keyName),
                ConfigPath = Path.Combine(ConfigFolder, "config"),
                Name = keyName
            };
        }

        #endregion
    }
}
