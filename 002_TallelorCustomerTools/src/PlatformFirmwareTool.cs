/*
 * Downloads a release's firmware archive and flashes it to a USB-connected target through an
 * external programmer executable. InstallTool first calls ConnectToTarget and continues only if
 * the reply contains "Connected with SN:". It then extracts the archive next to the download,
 * picks the first .tsv file, flashes it, deletes the extraction folder and asks the user to
 * restart the display. The probe and the flash run only for releases whose ContainerName is
 * OpenViewLinux; any other container gets an empty probe reply and stops at the Device not Found
 * dialog. On Linux the executable runs under sudo through bash; elsewhere it is started directly.
 */
using Tallelor.Spark;
using Tallelor.Spark.DataTransferObjects;
using Tallelor.CustomerTools.ViewModel;
using Tallelor.Utility;
using System.IO.Compression;
using System.Diagnostics;
using System.Security.Cryptography;

namespace Tallelor.CustomerTools
{
    internal class PlatformFirmwareTool : SparkToolBase
    {
        ReleaseDTO release;

        public PlatformFirmwareTool(ReleaseDTO release, ReleaseFileDTO item) : base(release, false)
        {
            PackageType = "Target Firmware";
            Description = "Distribution for " + release.ContainerName;
            CanInstall = true;
            this.release = release;
            this.Version = release.ContainerVersion;
            this.Name = release.ReleaseName + " (Firmware)";
            CanLaunch = false;            
            InstallText = "To install firmware, first put the target into DFU mode using a magnet, then hit continue to begin the update.  Note that this process requires that you have downloaded the appropriate flash tools.";            
            LocalPath = Path.Combine(CustomerToolPaths.GetToolPath("Firmware"), item.Path);
        }

        protected override async Task ExecuteDownload(IToolViewModel toolModel, CancellationToken cancellationToken)
        {            
            await ExecuteDownloadInternal(toolModel, LocalPath, cancellationToken);
        }

        public override async Task InstallTool(IToolViewModel toolModel)
        {
            string connection = ConnectToTarget(toolModel);
            // The probe reply doubles as the dialog message, so on failure the user sees its error
            // text, "No device connected", or an empty message if no line matched.
            if (!connection.Contains("Connected with SN:"))
            {
                toolModel.MainViewModel.Dialog.ShowDialog("Device not Found", connection, "Ok");
                return;
            }

            toolModel.MainViewModel.Console.ClearConsole();
            toolModel.MainViewModel.StartProcess(null);
            string? downloadFileName = LocalPath;
            string? downloadDirectory = Path.GetDirectoryName(downloadFileName);

            await Task.Run(async () =>
            {
                try
                {
                    toolModel.MainViewModel.Console.AddConsoleLine(string.Format("Beginning Installation of {0}", release.Contents.First().Path));
                    toolModel.MainViewModel.Console.AddConsoleLine("Extracting files from zipped folder");
                    // Extracts into TempExtract beside the downloaded archive; the true argument
                    // overwrites files left there by an earlier run.
                    string zipPath = Path.Combine(downloadDirectory, "TempExtract");
                    ZipFile.ExtractToDirectory(downloadFileName, zipPath, true);
                    toolModel.MainViewModel.Console.AddConsoleLine("Extraction Complete");

                    // Only the first .tsv found anywhere under the extraction is flashed. If none
                    // exists, First throws and the exception message becomes the failure text.
                    List<string> file = Directory.GetFiles(zipPath, "*.tsv", SearchOption.AllDirectories).ToList();
                    string installFile = file.First();

                    string result = "";

                    if (release.ContainerName == "OpenViewLinux")
                    { result = InstallOnTargetLinux(installFile, toolModel); }
                    
                    // Removed before the flash result is checked, so the folder is cleaned up
                    // after a failed flash as well.
                    Directory.Delete(zipPath, true);

                    if (result != "")
                        return result;

                    // Waits for the user to confirm the restart; the returned value isn't used.
                    var ready = await toolModel.MainViewModel.Dialog.ShowDialog("Continue", "Please restart display then press continue", "Continue");

                    return "";
                }
                catch (Exception ex)
                {
                    return ex.Message;
                }
            }).ContinueWith(result =>
            {
                // Only an empty string counts as success. FinishProcess runs in either case,
                // pairing with StartProcess above.
                if (result.Result == "")
                    toolModel.MainViewModel.Console.AddConsoleLine("Image Installed and device ready for Prep");
                else
                {
                    toolModel.MainViewModel.Console.AddConsoleLine(string.Format("Installation failed with error: {0}", result.Result));
                }
                toolModel.MainViewModel.FinishProcess("");
            });
        }

        // return Unique ID if the device is connected
        internal string ConnectToTarget(IToolViewModel toolVM)
        {
            string deviceInfo = "";

            // Only this container has a probe; any other gets an empty string, which InstallTool
            // treats as no device.
            if (release.ContainerName == "OpenViewLinux")
            { deviceInfo = ConnectToTargetLinux(toolVM); }

            return deviceInfo;
        }

        // returns the Unique ID if the device is connected else return the error which is shown in the dialog box
        internal string ConnectToTargetLinux(IToolViewModel toolVM)
        { 
            // Falls back to the default flash tool path when the configured one is missing; the
            // check below covers the case where neither exists.
            string exePath = GetExecutablePath(toolVM);

            if (!File.Exists(exePath))
                return "Firmware Installer Path not found...you may need to reinstall the ST Firmware Installer.";

            string deviceInfo = "";
            toolVM.MainViewModel.Console.ClearConsole();

            using (Process process = new Process())
            {
                // On Linux the probe runs through bash under sudo with the path in single quotes;
                // otherwise the executable is started directly with the same -l usb arguments.
                if (OperatingSystem.IsLinux())
                {
                    process.StartInfo.FileName = "/bin/bash";
                    process.StartInfo.Arguments = $"-c \"sudo '{exePath}' -l usb\"";
                }
                else
                {
                    process.StartInfo.FileName = exePath;
                    process.StartInfo.Arguments = "-l usb";
                }

                process.StartInfo.UseShellExecute = false;
                process.StartInfo.RedirectStandardOutput = true;
                process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                process.StartInfo.CreateNoWindow = true;
                process.Start();
                // Reads the output line by line to its end and echoes each line. The last matching
                // line wins, so a later serial-number line overrides an earlier no-device line.
                while (!process.StandardOutput.EndOfStream)
                {
                    string line = process.StandardOutput.ReadLine();
                    toolVM.MainViewModel.Console.AddConsoleLine(line);

                    if (line.ToLower().Contains("No STM32 device".ToLower()))
                        deviceInfo = "No device connected";
                    if (line.ToLower().Contains("Serial Number".ToLower()))
                        deviceInfo = "Connected with SN: " + line.Substring(25);
                }
                process.WaitForExit();                
            }

            return deviceInfo;
        }

        /// <summary>
        /// Returns the configured executable when that file exists; otherwise returns the flash
        /// tool's default path without checking it.
        /// </summary>
        private static string GetExecutablePath(IToolViewModel toolVM)
        {
            string exePath = toolVM.MainViewModel.Settings.STMExecutable;
            if (!File.Exists(exePath))
                return STMFlashTool.GetDefaultPath();
            return exePath;
        }

        /// <summary>
        /// Flashes installFile through port USB1 and streams the programmer's output to the console
        /// one character at a time, dropping terminal escape sequences. Returns an empty string on
        /// success, or a message when the executable is missing or exits with a nonzero code.
        /// </summary>
        internal string InstallOnTargetLinux(string installFile, IToolViewModel toolVM)
        {
            string exePath = GetExecutablePath(toolVM);

            if (!File.Exists(exePath))
                return "Firmware Installer not found...you may need to reinstall the ST Firmware Installer.";

            using (Process process = new Process())
            {
                if (OperatingSystem.IsLinux())
                {
                    process.StartInfo.FileName = "/bin/bash";
                    process.StartInfo.Arguments = $"-c \"sudo '{exePath}' -c port=USB1 -w '{installFile}'\"";
                }
                else
                {
                    process.StartInfo.FileName = exePath;
                    process.StartInfo.Arguments = "-c port=USB1 -w \"" + installFile + "\"";
                }
                process.StartInfo.UseShellExecute = false;
                process.StartInfo.RedirectStandardOutput = true;
                process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                process.StartInfo.CreateNoWindow = true;
                process.Start();
                // readMode false means "inside an escape sequence": ESC turns it off, and
                // characters are dropped until the first 'm', which is also dropped and turns it
                // back on. For example, ESC [ 3 2 m drops all five characters. Because it starts
                // false, everything before the first 'm' in the output is dropped too.
                bool readMode = false;
                while (!process.StandardOutput.EndOfStream)
                {
                    // Reads one UTF-16 code unit at a time so escape sequences and special
                    // characters can be handled individually.
                    ushort c = (ushort)process.StandardOutput.Read();
                    if (c == (char)(27)) // ESC
                    {
                        readMode = false;
                    }
                    else if (!readMode)
                    {
                        if (c == (char)109) // 'm')
                            readMode = true;
                        continue;
                    }
                    else             
                    if (c == 219)
                    {
                        toolVM.MainViewModel.Console.TrimLastLine();
                    }
                    else if (c > 128)  // skip unicode characters
                    {
                        continue;
                    }
                    else
                    if (c >= 32 || c == 10 || c == 13)
                        toolVM.MainViewModel.Console.AddConsoleCharacter((char)c);
                }
                process.WaitForExit();
                // A nonzero exit code becomes the failure text after all output has been shown.
                if (process.ExitCode != 0)
                    return $"Firmware Installer exited with code {process.ExitCode}";
            }

            return "";
        }
    }
}
