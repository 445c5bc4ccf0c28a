/*
 * Builds signed and optionally AES-encrypted package files from an application folder, and checks,
 * extracts and installs the parts of such packages. On the packaging side, GetPackagingEngine
 * picks an engine type by reflection, and CreateInstallPackage runs each component's Pack, writes
 * the package through WriteOutputPackage and then runs Cleanup for every component that was
 * packed. On the install side, GetInstallEngine reads a PackageContents from a stream, and
 * RunInstall clears old temp data, calls ValidatePackages and hands each stored part to the
 * matching component's InstallComponent. The component list is filled in the constructor and
 * shared by both sides, as is the cancellation source used by Cancel. The single packageInfo field
 * decides which side an instance can serve, since the property for the other side is null.
 */
using Tallelor.Properties;
using Tallelor.Utility;
using System.ComponentModel;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Tallelor.ServiceFramework;
using Tallelor.Installer.Components;
using Tallelor.System;
using Tallelor.Services.Install;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices.JavaScript;
using System.Xml.Linq;
using Tallelor.Installer;
using System.Collections.Concurrent;
using System.Security;

namespace Tallelor.Installer.InstallEngine
{

    /// <summary>
    /// Marking this class for PlatformFamily.Any makes it a candidate in SelectInstallEngine for
    /// every family; it is removed there whenever an engine for the specific family is also found.
    /// </summary>
    [PlatformFamily(PlatformFamily.Any)]
    public class InstallEngineBase
    {
        /// <summary>
        /// GetInstallEngine uses this key to open a package's signature block when the caller gives
        /// no private key.
        /// </summary>
        private static string PrivateSigningkey { get { return Resources.UntrustedPrivateKey; } }
        /// <summary>
        /// CreateInstallPackage encrypts the signature block with this key when the caller gives no
        /// public key.
        /// </summary>
        private static string PublicSigningkey { get { return Resources.UntrustedPublicKey; } }

        /// <summary>
        /// Filled by LoadComponents in the constructor; its order is the order in which
        /// CreateInstallPackage packs components and runs their cleanup.
        /// </summary>
        private readonly List<InstallEngineComponent> components = new List<InstallEngineComponent>();
        /// <summary>
        /// Holds either a PackageInformation (packaging) or a PackageContents (install); the two
        /// properties below cast it with as, so the one that does not match is null.
        /// </summary>
        private readonly PackageHeader packageInfo;
        /// <summary>
        /// Cancel signals this source and nothing resets it, so once an instance is cancelled,
        /// every later packaging run on it stops at its first check.
        /// </summary>
        private readonly CancellationTokenSource cancelToken = new CancellationTokenSource();

        public PackageContents PackageContents => packageInfo as PackageContents;
        public PackageInformation PackageInformation => packageInfo as PackageInformation;

        internal List<InstallEngineComponent> Components => components;
        
        /// <summary>
        /// The chosen type must have a constructor that takes the package information, because
        /// Activator passes it as the only argument; when no type is found, CreateInstance is given
        /// null and throws.
        /// </summary>
        public static InstallEngineBase GetPackagingEngine(PackageInformation packageInfo)
        {
            Type installEngineType = SelectInstallEngine(packageInfo.PlatformFamily, packageInfo.PlatformQualifier);
            return Activator.CreateInstance(installEngineType, packageInfo) as InstallEngineBase;
        }
        /// <summary>
        /// Reads the header and signature from the stream, then chooses the engine from the
        /// platform family and qualifier stored in the package rather than from the caller.
        /// </summary>
        public static InstallEngineBase GetInstallEngine(Stream fileStream, string privateKey = null)
        {
            privateKey = privateKey ?? PrivateSigningkey;

            var cont = PackageContents.ReadPackageContents(fileStream, privateKey);

            Type installEngineType = SelectInstallEngine(cont.PlatformFamily, cont.PlatformQualifier);
            return Activator.CreateInstance(installEngineType, cont) as InstallEngineBase;
        }

        /// <summary>
        /// Opens the file read-only, loads it through GetInstallEngine with the default key and
        /// reports the whole manifest as a single progress message once the text is built.
        /// </summary>
        public static void PrintPackageManifest(string packageFile, IProgress<string> progress)
        {
            using (var inputStream = new FileStream(packageFile, FileMode.Open, FileAccess.Read))
            {
                var installEngine = InstallEngineBase.GetInstallEngine(inputStream);
                var info = installEngine.PackageContents;

                StringBuilder sb = new StringBuilder();
                sb.AppendLine("");
                sb.AppendLine($"Contents of {Path.GetFileName(packageFile)}");
                sb.AppendLine("");
                sb.AppendLine($"  ApplicationID:         {info.ApplicationId}");
                sb.AppendLine($"  Package Type:          {info.PackageType}");
                sb.AppendLine($"  Platform Family:       {info.PlatformFamily}");
                sb.AppendLine($"  Platform Qualifier:    {info.PlatformQualifier}");
                sb.AppendLine($"  Header CRC:            {info.HeaderCRC}");
                sb.AppendLine($"  Signature Is Valid:    {info.IsSignatureValid}");
                sb.AppendLine($"  Contents Count:        {info.Components.Count}");
                sb.AppendLine("");
                // Column widths: name left-aligned in 20, size left-aligned in 10, CRC
                // right-aligned in 10 and version right-aligned in 20.
                sb.AppendLine(string.Format("{0,-20} {1,-10} {2, 10} {3,20}", "Package", "Size", "CRC", "Version"));
                foreach (var item in info.Components)
                {
                    // Each stored part is named by looking up the loaded component with the same
                    // ComponentType.
                    var prettyString = string.Format("{0,-20} {1,-10} {2, 10} {3,20}",
                        installEngine.Components.FirstOrDefault(x => x.ComponentType == item.ComponentType).ComponentName,
                        StringUtilities.GetByteFormattedSize(item.DataSize),
                        item.DataCrc,
                        item.Version);
                    sb.AppendLine(prettyString);
                }
                sb.AppendLine("");
                sb.AppendLine("End of PackageOutput");
                sb.AppendLine("");

                progress.Report(sb.ToString());
            }
        }
        /// <summary>
        /// LoadComponents is virtual and called here, so a subclass override runs before the
        /// subclass constructor body has set any of its own fields.
        /// </summary>
        public InstallEngineBase(PackageHeader packageInfo)
        {
            this.packageInfo = packageInfo;
            LoadComponents(packageInfo, components);
        }


        /// <summary>
        /// Needs an engine built from PackageInformation. It returns the output file path on
        /// success and a short message string in every other case, so callers must compare the
        /// result to tell the two apart.
        /// </summary>
        public string CreateInstallPackage(string xmlPublicKey = null, IProgress<PackageProgressInfo> progress = null)
        {
            if (PackageInformation.DotNetInfo != null)
                RunDotNetPreRequisites(PackageInformation, progress, cancelToken.Token);

            if (PackageInformation.StoryboardInfo != null)
                RunStoryboardPreRequisites(PackageInformation, progress,cancelToken.Token);

            // folderPath is the folder whose contents are packed, and outputFile is where the
            // package is written; the output folder is created when it is missing.
            string folderPath = this.PackageInformation.GetApplicationFullPath();
            string outputFile = this.PackageInformation.GetOutputFullPath();
            
            if (!Directory.Exists(Path.GetDirectoryName(outputFile)))
                Directory.CreateDirectory(Path.GetDirectoryName(outputFile));
            
            var outputFilePath = this.PackageInformation.GetOutputRelativePath();

            progress?.Report(new PackageProgressInfo(){Message = "Begin Package Creation at " + outputFilePath});

            var installPath = Path.Combine(folderPath, this.PackageInformation.ExecCommand);

            // Only top-level files are counted, so a folder that holds nothing but subfolders is
            // treated as empty.
            if (!Directory.Exists(folderPath) || !Directory.EnumerateFiles(folderPath).Any())
            {
                progress?.Report(new PackageProgressInfo(){Message = $"An Application Folder was not found at {folderPath}."});
                return "Application Folder Missing or Empty";
            }

            // An ExecCommand containing a space is taken as a command with arguments, and its file
            // check is skipped. Example: "run.sh --x" is not checked, but "app.exe" must exist as
            // folderPath/app.exe.
            if (!this.PackageInformation.ExecCommand.Contains(" ")
                && !File.Exists(installPath))
            {
                progress?.Report(new PackageProgressInfo(){Message = $"An Application Executable was not found at {installPath}."});
                return "Application Executable Missing";
            }

            if (xmlPublicKey == null)
                xmlPublicKey = PublicSigningkey;

            // Keyed by component type, so Add throws if two components report the same type. Only
            // components whose Pack returned a result are stored here, and only those get Cleanup
            // in the finally block.
            Dictionary<Guid, PackageComponent> packageComponents = new Dictionary<Guid, PackageComponent>();
            try
            {
                try
                {
                    foreach (var component in this.Components)
                    {
                        // Returning here still runs the finally block, so components packed before
                        // the cancellation are cleaned up.
                        if (cancelToken.IsCancellationRequested)
                            return "Process Cancelled";

                        // Factory components are left out of a package unless it is a factory
                        // install.
                        if(!this.PackageInformation.IsFactoryInstall && component.IsFactoryComponent)
                        {
                            TallelorLogging.LogMessage(TallelorVerbosity.Low, $"Factory Component {component.ComponentName} Excluded from Output on Non-Factory Install");
                            continue;
                        }

                        var result = component.Pack(folderPath, PackageInformation, progress);
                        if (result != null)
                            packageComponents.Add(component.ComponentType, result);
                    }

                    // FileMode.Create replaces any file already at the output path.
                    using (FileStream packageStream = new FileStream(outputFile, FileMode.Create))
                    {
                        WriteOutputPackage(PackageInformation, packageStream, packageComponents.Values.ToList(), xmlPublicKey);
                    }

                    // WriteOutputPackage returns early on cancellation and leaves a partial file,
                    // so the file is deleted here.
                    if (cancelToken.IsCancellationRequested)
                    {
                        File.Delete(outputFile);
                        return "Process Cancelled";
                    }
                }
                catch
                {
                    throw;
                }
            }
            finally
            {
                // Runs after success, cancellation and exceptions alike, pairing each Cleanup with
                // the result its own Pack produced.
                foreach (var cpt in this.Components)
                {
                    PackageComponent pk;
                    if (packageComponents.TryGetValue(cpt.ComponentType, out pk))
                        cpt.Cleanup(folderPath, pk, PackageInformation, progress);
                }
            }



            progress?.Report(new PackageProgressInfo(){Message = "Finished Package Creation at " + outputFilePath});
            return outputFile;
        }

        /// <summary>
        /// The checks run in a fixed order: pass key, then signature, then the CRC of each part.
        /// The first failure decides the result.
        /// </summary>
        public InstallResult ValidatePackages(string passKey = null, IProgress<InstallProgressInfo> progress = null)
        {
            if (PackageContents == null)
                throw new InvalidOperationException("The install engine must be opened with PackageContents or Stream to validate packages  ");

            if(PackageContents.SecurityMode.HasFlag(SecurityModes.PassKeyOnInstall)
                || PackageContents.SecurityMode.HasFlag(SecurityModes.PassKeyOnOverwrite))
            {
                // The pass key is only compared when either pass-key flag is set; the comparison
                // is an ordinal string match, so a null passKey matches only a null stored key.
                if (PackageContents.SecurityPassKey != passKey)
                    return InstallResult.PassKeyIncorrect;
            }

            if (!PackageContents.IsSignatureValid)
                return InstallResult.InvalidFile;

            // The CRC is taken over the stored bytes, so checking works without the decryption
            // key; each check moves the stream position, and later readers seek before reading.
            foreach (var item in PackageContents.Components)
                if (!ValidateComponent(PackageContents.ContentsStream, item))
                    return InstallResult.InvalidComponentFile;

            return InstallResult.Success;
        }

        /// <summary>
        /// Writes one stored part, decrypted unless the package is clear, into outputStream. An id
        /// that is not in the package writes nothing and still returns Success. For encrypted
        /// packages, outputStream must allow Position, ReadByte and SetLength for the trim step.
        /// </summary>
        public InstallResult ExtractPackage(Guid packageId, Stream outputStream, IProgress<InstallProgressInfo> progress = null)
        {
            if (PackageContents == null)
                throw new InvalidOperationException("The install engine must be opened with PackageContents or Stream to validate packages  ");

            // A clear package's parts are written unencrypted, and its signature holds no key.
            var clear = PackageContents.PackageType == PackageType.opvClear;
            // The AES key and IV are taken from the signature block, which is decrypted with the
            // private key the package was opened with.
            var decryptKey = clear ? null : CreateDecryptKey(PackageContents, PackageContents.PrivateKey);

            var packedItem = PackageContents.Components.Where(x => x.ComponentType == packageId).FirstOrDefault();
            if (packedItem != null)
            {
                if (!ValidateComponent(PackageContents.ContentsStream, packedItem))
                    return InstallResult.InvalidComponentFile;

                // The seek has to happen before the CryptoStream is created, because that stream
                // starts reading at the current position; leaveOpen keeps the contents stream
                // usable for other parts.
                PackageContents.ContentsStream.Seek(packedItem.DataFileOffset, SeekOrigin.Begin);
                // length counts the bytes still to be delivered to outputStream, capped by the
                // stored size that WriteOutputPackage recorded.
                long length = packedItem.DataSize;
                using (var cryptoStream = clear ? null : new CryptoStream(PackageContents.ContentsStream, decryptKey.CreateDecryptor(), CryptoStreamMode.Read, leaveOpen: true))
                {
                    var dataStream = cryptoStream ?? PackageContents.ContentsStream;
                    // A 64 KiB buffer is used, and each pass asks for at most the remaining count.
                    // Example: 100,000 bytes are read as 65,536 and then 34,464.
                    byte[] buffer = new byte[1024 * 64];
                    while (length > 0)
                    {
                        int read = (int)Math.Min(length, buffer.Length);
                        int readsize = dataStream.Read(buffer, 0, read);
                        if (readsize > 0)
                        {
                            outputStream.Write(buffer, 0, readsize);
                            length -= readsize;
                        }
                        else
                        {
                            //This is to work around strange behavior: reaching the end of structured streams without throwing any exceptions.
                            //The effect is very weird behavior where one is setting the length of the stream where 0 always returned from reads
                            if (PackageContents.ContentsStream.Position < PackageContents.ContentsStream.Length)
                                throw new ApplicationException("Error Reading Encrypted Package Data");

                            // A zero-byte read with the contents stream at its end ends the copy,
                            // even if length has not reached zero.
                            length = 0;
                        }
                    }
                }

                //The last byte written holds the count of padding bytes to drop from the output
                if (!clear && PackageContents.ContentsStream.Position < PackageContents.ContentsStream.Length)
                {
                    // Example: if the last byte written is 3, the output is cut by 3 bytes. This
                    // runs only while the contents stream is not at its end, so a part that
                    // reaches the end of the file is not trimmed.
                    outputStream.Position -= 1;
                    int topByte = outputStream.ReadByte();
                    outputStream.SetLength(outputStream.Length - topByte);
                }

            }

            return InstallResult.Success;
        }

        /// <summary>
        /// Looks up the stored part by type and returns the attributes that were recorded for it
        /// when the package was written.
        /// </summary>
        internal Dictionary<string, string> GetComponentAttributes(Guid componentId)
        {
            var component = PackageContents.Components.Where(x => x.ComponentType == componentId).FirstOrDefault();
            return component.Attributes;
        }

        /// <summary>
        /// Drives a full install: it opens the install log, clears old temp data and logs,
        /// validates the package and installs each part in stored order. Any failure or exception
        /// becomes the result, and the log is closed in every case.
        /// </summary>
        internal InstallCompleteInfo RunInstall(InstallService service, string passKey = null)
        {
            InstallResult installResult = InstallResult.Success;
            InstallCompleteInfo finalResult;
            InstallContext context = new InstallContext(this, service, passKey);

            context.OpenLog();

            service.SendLog(new InstallLogInfo()
            {
                LogMessage = "Cleaning Previous Install Data",
                LogMessageType = LogMessageType.Information
            });

            // This runs before the try block, so an exception thrown here does not go through the
            // catch below.
            CleanupPreviousInstalls(service);

            try
            {
                service.SendLog(new InstallLogInfo()
                {
                    LogMessage = "Validating Package",
                    LogMessageType = LogMessageType.Information
                });

                installResult = ValidatePackages(passKey);
                if (installResult == InstallResult.Success)
                {
                    // The context is advanced once after validation and once after each part that
                    // installs successfully.
                    context.MoveNext();

                    foreach (var item in PackageContents.Components)
                    {
                        // The command-line part is packed like any other but is skipped here,
                        // without advancing the context.
                        if (item.ComponentType == CommandLineComponent.CommandLineComponentType)
                            continue;

                        var component = Components.Where(x => x.ComponentType == item.ComponentType).FirstOrDefault();
                        var result = component.InstallComponent(context, item);
                        // The first part that does not succeed stops the loop, and its result
                        // becomes the install result.
                        if (result != InstallResult.Success)
                        {
                            installResult = result;
                            break;
                        }

                        context.MoveNext();
                    }

                    service.SendInstallProgress(new InstallProgressInfo()
                    {
                        Message = "Install Completed",
                        PercentComplete = 100,
                    });

                    // Reached only when validation succeeded; on a failed validation or an
                    // exception the stream is not disposed here.
                    using (PackageContents.ContentsStream)//closing the stream file no more items left to install, IO exceptions come if file lock
                    {
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception becomes ExceptionThrownDuringInstall, and its message is sent as
                // an error log entry.
                installResult = InstallResult.ExceptionThrownDuringInstall;
                service.SendLog(new InstallLogInfo()
                {
                    LogMessage = ex.Message,
                    LogMessageType = LogMessageType.Error
                });
            }
            finally
            {
                // Built in the finally block, so a result message is produced whether the install
                // succeeded, failed or threw.
                finalResult = CreateFinalResultMessage(installResult);
                context.CloseLog();
            }

            return finalResult;
        }

        public void Cancel()
        {
            cancelToken.Cancel();
        }

        /// <summary>
        /// The order added here fixes the order of packing and cleanup. Clearing first means
        /// calling this again does not add duplicate components. Subclasses override it to load a
        /// different set.
        /// </summary>
        internal virtual void LoadComponents(PackageHeader packedComponentData, List<InstallEngineComponent> components)
        {
            components.Clear();

            components.Add(new BeginInstallEngineComponent());
            components.Add(new CommandLineComponent());
            components.Add(new ApplicationOutputComponent());
            components.Add(new StartLogoComponent());
            components.Add(new InstallerUIComponent());
            components.Add(new NetworkFirmwareComponent());
            components.Add(new CanInstallerComponent());
            components.Add(new EndInstallEngineComponent());
        }



        /// <summary>
        /// Seeks to the part's offset and compares a CRC32 over its stored length with the CRC
        /// saved in the header.
        /// </summary>
        private bool ValidateComponent(Stream packageStream, PackageComponent contentItem)
        {
            packageStream.Seek(contentItem.DataFileOffset, SeekOrigin.Begin);
            var crc = Crc32.CalculateCrc32(packageStream, false, (int)contentItem.DataSize);
            return crc == contentItem.DataCrc;
        }

        /// <summary>
        /// File layout: a 4-byte header length, the serialized header, the RSA-encrypted signature
        /// block and then each part's stored bytes back to back. The plain signature block is the
        /// 4-byte header CRC, followed by the 16-byte IV and 32-byte key when the package is
        /// encrypted, so it is 52 bytes for encrypted packages and 4 for the rest.
        /// </summary>
        private void WriteOutputPackage(PackageInformation installInfo, Stream outputStream, List<PackageComponent> installs, string signingKey)
        {
            var output = installInfo.CopyAsPackageHeader(signingKey);

            // Maps each packed part to the stream that will be written; for encrypted packages the
            // values are replaced with encrypted memory streams.
            Dictionary<PackageComponent, Stream> localStreams = new Dictionary<PackageComponent, Stream>();
            foreach (var item in installs)
            {
                localStreams.Add(item, item.Data);
            }

            byte[] iv = null;
            byte[] key = null;
            if (installInfo.PackageType == PackageType.opvEncrypted)
            {
                using Aes aesAlg = Aes.Create();
                aesAlg.KeySize = 256;
                aesAlg.GenerateKey();
                aesAlg.GenerateIV();
                // ANSIX923 padding has to match the padding CreateDecryptKey sets, or decryption
                // fails on the last block.
                aesAlg.Padding = PaddingMode.ANSIX923;

                iv = aesAlg.IV;
                key = aesAlg.Key;

                // Walks a snapshot, because the loop replaces dictionary values while it runs.
                foreach (var item in localStreams.ToArray())
                {
                    // Returning here leaves the output without a header; CreateInstallPackage then
                    // sees the cancellation and deletes the file.
                    if (cancelToken.IsCancellationRequested)
                        return;

                    var localStream = new MemoryStream();
                    using (CryptoStream csEncrypt = new CryptoStream(localStream, aesAlg.CreateEncryptor(), CryptoStreamMode.Write, true))
                    {
                        item.Value.CopyTo(csEncrypt);
                        csEncrypt.FlushFinalBlock();
                        // Every part uses the same key and IV, each with a new encryptor.
                        localStreams[item.Key] = localStream;
                    }
                }
            }

            foreach (var item in localStreams)
            {
                var component = new PackageComponent();

                component.ComponentTypeId = item.Key.ComponentTypeId;
                // Size and CRC describe the stored bytes, which are ciphertext when encrypted.
                // Example: with 16-byte AES blocks, a 1,000-byte file gets 8 padding bytes and is
                // stored as 1,008 bytes.
                component.DataSize = item.Value.Length;
                component.DataCrc = Crc32.CalculateCrc32(item.Value, true);
                component.Version = item.Key.Version;
                component.Attributes = item.Key.Attributes;
                output.Components.Add(component);
            }

            using (MemoryStream headerStream = new MemoryStream())
            {
                ProtoBuf.Serializer.Serialize(headerStream, output);
                var headerArray = headerStream.ToArray();

                List<byte> signatureData = new List<byte>();
                // The header CRC goes into the encrypted block, which ties the signature to these
                // exact header bytes.
                signatureData.AddRange(BitConverter.GetBytes(Crc32.CalculateCrc32(headerStream, true)));
                signatureData.AddRange(iv ?? []);
                signatureData.AddRange(key ?? []);

                var headerSignature = RSAEncryption.EncryptWithXmlKey(signatureData.ToArray(), signingKey);
                // BitConverter writes the length in the machine's byte order, as 4 bytes.
                outputStream.Write(BitConverter.GetBytes(headerArray.Length));
                outputStream.Write(headerArray);
                outputStream.Write(headerSignature);

                //Write out Files into one continuous stream
                foreach (var item in localStreams)
                {
                    // Each stream is disposed once it is written, including the parts' own Data
                    // streams when the package is not encrypted.
                    using (item.Value)
                    {
                        item.Value.Seek(0, SeekOrigin.Begin);
                        item.Value.CopyTo(outputStream);
                    }
                }
            }
        }

        /// <summary>
        /// Reverses the signature block built in WriteOutputPackage. The CRC is read only to step
        /// past its 4 bytes, and the IV and key are read at the 16 and 32 bytes that were written.
        /// </summary>
        private Aes CreateDecryptKey(PackageContents contents, string xmlPrivatekey)
        {
            var signatureStream = new MemoryStream(RSAEncryption.DecryptWithXmlKey(contents.SignatureData, xmlPrivatekey));
            var br = new BinaryReader(signatureStream, Encoding.UTF8, true);
            var headerCrc = br.ReadInt32();

            var iv = br.ReadBytes(16);
            var key = br.ReadBytes(32);

            Aes aesAlg = Aes.Create();
            aesAlg.IV = iv;
            aesAlg.Key = key;
            aesAlg.Padding = PaddingMode.ANSIX923;

            return aesAlg;
        }



        /// <summary>
        /// Scans every type in the system assemblies for PlatformFamilyAttribute and keeps those
        /// whose flags include the requested family or that are marked Any. Example: this Any class
        /// plus one engine for the family gives two types; the Any class is removed and the other
        /// one is returned. Two engines for the family throw, and no match returns null.
        /// </summary>
        private static Type SelectInstallEngine(PlatformFamily family, string platformQualifier)
        {
            List<Type> installerTypes = new List<Type>();
            foreach (var asm in ClassLoader.GetSystemAssemblies())
            {
                foreach (var type in asm.GetTypes())
                {
                    var platform = type.GetCustomAttribute<PlatformFamilyAttribute>();
                    if(platform != null)
                    {
                        if(platform.PlatformFamily.HasFlag(family)
                            || platform.PlatformFamily == PlatformFamily.Any)
                            installerTypes.Add(type);
                    }

                }
            }

            // An engine made for the family is chosen over the general one.
            if (installerTypes.Count > 1)
                installerTypes.RemoveAll(x => x.GetCustomAttribute<PlatformFamilyAttribute>().PlatformFamily == PlatformFamily.Any);

            if (installerTypes.Count == 1)
                return installerTypes[0];
            else if (installerTypes.Count > 1)
                throw new NotImplementedException("Multiple Installers Found");
            else
                return null;
        }
        /// <summary>
        /// Only Success and PreviousInstallInProgress have their own text; every other result gets
        /// "Unknown Result" but keeps its real value in Result.
        /// </summary>
        private static InstallCompleteInfo CreateFinalResultMessage(InstallResult finalResult)
        {
            string message = string.Empty;
            switch (finalResult)
            {
                case InstallResult.Success:
                    message = "Install Completed Successfully";
                    break;
                case InstallResult.PreviousInstallInProgress:
                    message = "Previous Install is in Progress";
                    break;

                default:
                    message = "Unknown Result";
                    break;
            }

            return new InstallCompleteInfo()
            {
                Message = message,
                Result = finalResult,
            };
        }

        /// <summary>
        /// Both paths are resolved against the folder of the package info file; without both
        /// settings, or with either file missing, nothing is built.
        /// </summary>
        private void RunDotNetPreRequisites(PackageInformation packageInformation, IProgress<PackageProgressInfo>? progress, CancellationToken token)
        {
            if (packageInformation.DotNetInfo.PublishProfile == null || packageInformation.DotNetInfo.ProjectPath == null)
            {
                progress?.Report(new PackageProgressInfo() { Message = "DotNet Application Not Found" });
                return;
            }

            string projectPath = Path.Combine(Path.GetDirectoryName(packageInformation.GetPackageInfoPath()), packageInformation.DotNetInfo.ProjectPath);
            string publishProfile = Path.Combine(Path.GetDirectoryName(packageInformation.GetPackageInfoPath()), packageInformation.DotNetInfo.PublishProfile);

            if (File.Exists(projectPath) && File.Exists(publishProfile))
            {
                progress?.Report(new PackageProgressInfo() { Message = "DotNet Application Found: " + Path.GetFileNameWithoutExtension(projectPath) });
                progress?.Report(new PackageProgressInfo() { Message = "Executing Build / Publish" });

                // Each line of publish output is forwarded as its own progress message.
                var publishProgress = new Progress<CommandOutput>(info => {
                    progress?.Report(new PackageProgressInfo() { Message = info?.Data?.ToString() });
                });

                // Example arguments: publish "/src/app.csproj"
                // /p:PublishProfile="/src/pub.pubxml", with each path quoted so that spaces
                // survive.
                ProcessUtility.RunProcessAsync("dotnet", "publish \"" + projectPath + "\" /p:PublishProfile=\"" + publishProfile + "\"", null, publishProgress, token);

                progress?.Report(new PackageProgressInfo() { Message = "Build / Publish Completed" });
            }
        }
        /// <summary>
        /// Reads four settings from Storyboard.Build.targets next to the project and only reports
        /// warnings when expected folders or the app file are missing, so it never stops packaging.
        /// </summary>
        private void RunStoryboardPreRequisites(PackageInformation packageInformation, IProgress<PackageProgressInfo>? progress, CancellationToken token)
        {
            // This check uses ProjectPath as it is given, while the targets file below is resolved
            // against the package info folder.
            if (packageInformation.DotNetInfo?.ProjectPath == null || !File.Exists(packageInformation.DotNetInfo.ProjectPath))
            {
                progress?.Report(new PackageProgressInfo() { Message = $"DotNet Project Path Not Found at  {packageInformation.DotNetInfo?.ProjectPath} - Skipping Storyboard Validation" });
                return;
            }


            string projectPath = Path.Combine(Path.GetDirectoryName(packageInformation.GetPackageInfoPath()), Path.GetDirectoryName(packageInformation.DotNetInfo.ProjectPath), "Storyboard.Build.targets");
            if(projectPath == null || !File.Exists(projectPath))
            {
                progress?.Report(new PackageProgressInfo() { Message = $"Storyboard Project Path (.gde) Not Found at  {packageInformation.DotNetInfo.ProjectPath} - Skipping Storyboard Validation" });
                return;
            }

            string configuration=File.ReadAllText(projectPath);
            XDocument xDoc = XDocument.Parse(configuration);
            var storyboardProgramFolder = xDoc.Descendants("StoryboardProgramFolder")?.FirstOrDefault()?.Value;
            var storyboardAppName = xDoc.Descendants("StoryboardAppName")?.FirstOrDefault()?.Value;
            var storyboardExportFolder = xDoc.Descendants("StoryboardExportFolder")?.FirstOrDefault()?.Value;
            var storyboardVersion = xDoc.Descendants("StoryboardVersion")?.FirstOrDefault()?.Value;

            // A targets file without StoryboardProgramFolder or StoryboardVersion leaves a null
            // here, and Path.Combine then throws, which ends CreateInstallPackage.
            var storyboardEngineFolder = Path.Combine(storyboardProgramFolder, "Storyboard_Engine", storyboardVersion);
            if (!Directory.Exists(storyboardEngineFolder))
                progress?.Report(new PackageProgressInfo() { Message = $"Warning - StoryboardEngine Folder was not found at {storyboardEngineFolder}" });

            string appPath = packageInformation.GetApplicationFullPath();
            // Example: the family's name gives appPath/Storyboard/<family>/sbengine.
            string storyboardOutputFolder = Path.Combine(appPath, "Storyboard", packageInformation.PlatformFamily.ToString(), "sbengine");
            if (!Directory.Exists(storyboardOutputFolder))
                progress?.Report(new PackageProgressInfo() { Message = $"Warning - StoryboardEngine Output Folder was not found at {storyboardOutputFolder}. UI may not start." });

            // The app file is expected at appPath/<export folder>/<app name>.gapp.
            string storyboardAppFile = Path.Combine(appPath, storyboardExportFolder, storyboardAppName+".gapp");
            if (!File.Exists(storyboardAppFile))
            {
                progress?.Report(new PackageProgressInfo() { Message = $"Warning - Storyboard Application (.gapp)  was not found at {storyboardAppFile}. UI may not start." });
                return;
            }
        }

        /// <summary>
        /// Deletes the files and folders under the temp root, except the folder the running process
        /// lives in. Failed deletes are ignored. Installer logs are then trimmed to five.
        /// </summary>
        private void CleanupPreviousInstalls(InstallService service)
        {
            // The skip below needs an exact string match with the folder of the running
            // executable.
            string runningInPath = Path.GetDirectoryName(Environment.ProcessPath);
            var tempPaths = SystemInfo.HardwareInfo.TargetPathInfo.GetRootPaths(Tallelor.System.Hardware.RootPaths.TempRoot);
            foreach (var path in Directory.GetFiles(tempPaths))
            {
                // Skips entries that are no longer there by the time the loop reaches them.
                if (!File.Exists(path))
                    continue;

                service.SendLog(new InstallLogInfo()
                {
                    LogMessageType = LogMessageType.Information,
                    LogMessage = "Deleted Temp File " + path
                });

                try
                {
                    File.Delete(path);
                }
                catch (Exception)
                {
                }
            }

            foreach (var path in Directory.GetDirectories(tempPaths))
            {
                if (path == runningInPath)
                {
                    service.SendLog(new InstallLogInfo()
                    {
                        LogMessageType = LogMessageType.Information,
                        LogMessage = "Skip Delete for Current Temp Files"
                    });

                    continue;
                }

                service.SendLog(new InstallLogInfo()
                {
                    LogMessageType = LogMessageType.Information,
                    LogMessage = "Deleted Temp Directory " + path
                });

                try
                {
                    Directory.Delete(path, true);
                }
                catch (Exception)
                {
                }
            }


            var logPath = Path.Combine(SystemInfo.HardwareInfo.TargetPathInfo.GetRootPaths(Tallelor.System.Hardware.RootPaths.LogRoot), "installer");
            // Sorted by full path in ascending order; the entries that sort first are deleted
            // until five remain. Example: with seven logs, the first two in sort order are
            // deleted.
            var installLogs = Directory.GetFiles(logPath).Order().ToList();
            while (installLogs.Count > 5)
            {
                var toBeDeleted = installLogs.First();
                File.Delete(toBeDeleted);
                installLogs.Remove(toBeDeleted);

                service.SendLog(new InstallLogInfo()
                {
                    LogMessageType = LogMessageType.Information,
                    LogMessage = "Deleted Log File " + Path.GetFileName(toBeDeleted)
                });
            }
        }
    }
}
