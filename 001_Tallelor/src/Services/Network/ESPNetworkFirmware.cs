/*
 * Installs the ESP network firmware package, either on this machine or on a remote target over
 * SSH, then powers the module on and recreates its device node. InstallLocal and InstallRemote
 * both unpack a zip, run ESPFirmware/esp32_init.sh with the unpack folder as its argument, and
 * then delete that folder. GetData supplies the package bytes for the remote install. Init only
 * recreates the device node, Boot powers the module and polls its runtime power status, and
 * Shutdown leaves the power on.
 */
using Tallelor.ServiceFramework;
using Tallelor.System;
using Tallelor.System.Hardware;
using Tallelor.Utility;
using Renci.SshNet;
using System;
using System.IO;
using System.IO.Compression;
using System.Reflection.Emit;
using System.Threading;

namespace Tallelor.Services.Network
{
    internal class ESPNetworkFirmware : NetworkFirmwareBase
    {
        public void Init()
        {
            using (var t = new TallelorStopwatch("ESP Init"))
            {
                CreateESPDeviceFile();
            }
        }

        /// <summary>
        /// pathToFirmware must already contain firmware.zip, which is extracted into the same
        /// folder; ExtractToDirectory throws if an entry already exists there. The script runs with
        /// that folder as its working directory, which is why the relative ./ESPFirmware path
        /// resolves. Any stderr text throws before the cleanup step, so the folder stays in place;
        /// on success the whole folder, zip included, is deleted.
        /// </summary>
        public void InstallLocal(string pathToFirmware)
        {
            var pathToPackage = Path.Combine(pathToFirmware, "firmware.zip");
            ZipFile.ExtractToDirectory(pathToPackage, pathToFirmware);
            string stdout, stderr;
            ProcessUtility.RunProcess("/bin/sh", "-c \"chmod +x ./ESPFirmware/esp32_init.sh ; ./ESPFirmware/esp32_init.sh " + QuoteForShell(pathToFirmware) + "\"", pathToFirmware, out stdout, out stderr);
            if (stderr != "")
                throw new Exception(stderr);
            Directory.Delete(pathToFirmware, true);
        }

        /// <summary>
        /// Wraps the value in single quotes so the shell reads it as one literal word, and turns
        /// each embedded quote into '\'' (close, escaped quote, reopen). Example: ab'c becomes
        /// 'ab'\''c'.
        /// </summary>
        static string QuoteForShell(string value)
        {
            return "'" + value.Replace("'", "'\\''") + "'";
        }

        /// <summary>
        /// Stages the package in a new /tmp/&lt;guid&gt; folder on the target so each install uses
        /// its own folder, then unpacks it, runs the init script with that folder as its argument,
        /// and removes the folder. Progress lines reach the caller in step order. mkdir and the
        /// final rm -r count any stdout text as failure, while the zip removal and the script count
        /// any stderr text.
        /// </summary>
        public void InstallRemote(HardwareInfo info, SshClient sshClient, ScpClient scpClient, IProgress<string> progress)
        {
            progress.Report("");
            progress.Report("Adding network Firmware");
            // GetData returns null when the package file is absent, so this throws before anything
            // is created on the target.
            var data = GetData(info.PlatformFamily);
            if (data == null)
                throw new Exception("ESP Firmware Package (firmware.zip) is missing from the resources directory");
            if (data != null)
            {
                var rootPath = $"/tmp/{Guid.NewGuid()}";
                var zipFilePath = rootPath + "/firmware.zip";
                var s = sshClient.RunCommand("mkdir -p " + rootPath);
                if (s.Result != "")
                    throw new Exception(s.Result);

                using (var stream = new MemoryStream(data))
                {
                    scpClient.Upload(stream, zipFilePath);
                    progress.Report("   100% Uploaded");
                    progress.Report("");
                    progress.Report("Unziping Firmware on Target");
                    s = sshClient.RunCommand("unzip " + zipFilePath + " -d " + rootPath);
                    progress.Report(s.Result);
                
                    progress.Report("Removing Temp File");
                    // The zip is removed before the script runs, which leaves only the extracted
                    // tree under rootPath.
                    s = sshClient.RunCommand("rm " + zipFilePath);
                    if (s.Error != "")
                        throw new Exception(s.Error);

                    progress.Report("Granting Execute to Install Script");
                    s = sshClient.RunCommand("chmod +x " + rootPath + "/ESPFirmware/esp32_init.sh");
                    progress.Report("Installing Network Firmware");
                    s = sshClient.RunCommand(rootPath + "/ESPFirmware/esp32_init.sh" + " " + rootPath);
                    if (s.Error != "")
                        throw new Exception(s.Error);

                    s = sshClient.RunCommand("rm -r " + rootPath);
                    if (s.Result != "")
                        throw new Exception(s.Result);

                }
            }
        }

        /// <summary>
        /// Looks for ESPFirmware.zip in the platform's resource folder and returns its whole
        /// contents, or null when the file is not there; InstallRemote uploads these bytes from a
        /// MemoryStream.
        /// </summary>
        public byte[] GetData(PlatformFamily platformFamily)
        {
            var platformResourcePath = PlatformSupportPathInfo.GetPlatformResourcePath(platformFamily);
            string filePath = Path.Combine(platformResourcePath, "ESPFirmware.zip");
            if (File.Exists(filePath))
                return File.ReadAllBytes(filePath);
            else
                return null;
        }

        /// <summary>
        /// Runs the power-on script and logs any output, then reads the mmc device's runtime_status
        /// file up to 20 times, 100 ms apart (about 2 seconds), until it contains "active". If it
        /// never does, the method just returns without error. ReadAllText throws if the file is
        /// missing.
        /// </summary>
        public void Boot()
        {
            string stdout, stderr;
            ProcessUtility.RunProcess("/bin/sh", "-c \"/lib/esp32/esp32_power.sh on\"", null, out stdout, out stderr);
            if(stdout != "")
                TallelorLogging.LogMessage(TallelorVerbosity.High, "Network log: " + stdout);
            if (stderr != "")
                TallelorLogging.LogMessage(TallelorVerbosity.High, "Network error: " + stderr);
            for (int i=0; i < 20; i++)
            {
                var path = "/sys/devices/platform/soc/48004000.mmc/power/runtime_status";
                var content = File.ReadAllText(path);
                if (content.Contains("active"))
                {
                    return;
                }
                TallelorLogging.LogMessage(TallelorVerbosity.Medium, "Waiting for Device Detect " + content.Trim());
                Thread.Sleep(100);
            }
        }

        /// <summary>
        /// No power command is run here, so the module stays on and the call only writes to the
        /// console and the log.
        /// </summary>
        public void Shutdown()
        {
            Console.WriteLine("Shutdown Called But Not Shutting Down");
            TallelorLogging.LogMessage(TallelorVerbosity.High, "Network log: Shutdown Requested But Leaving Power On");
        }

        /// <summary>
        /// Deletes any existing /dev/esps0 and creates a fresh character device node with mode
        /// 0666, so the node has these numbers and permissions after every Init. rm -f keeps the
        /// first step quiet when no node exists. Output and errors are logged, not thrown.
        /// </summary>
        public void CreateESPDeviceFile()
        {
            string stdout, stderr;
            ProcessUtility.RunProcess("/bin/sh", "-c \"rm -f /dev/esps0 ; /bin/mknod -m 0666 /dev/esps0 c 221 0\"", null, out stdout, out stderr);
            if (stdout != "")
                TallelorLogging.LogMessage(TallelorVerbosity.High, "Network log: " + stdout);
            if (stderr != "")
                TallelorLogging.LogMessage(TallelorVerbosity.High, "Network error: " + stderr);
        }
    }
}
