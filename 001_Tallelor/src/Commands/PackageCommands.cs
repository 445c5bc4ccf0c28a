/*
 * Command-line handlers for application packages: LoadApplication streams a package file to a
 * target's system service over TCP, Package builds packages from PackageInfo JSON files,
 * PrintManifest lists a package's contents and Verify checks the factory folder. LoadApplication
 * polls the target through WaitForConnection before sending, and it shuts its local runtime down
 * on both the connected and the unconnected path. Package may change the process's current
 * directory first. ProcessPackage then resolves each relative PackageInfo path against that
 * directory, and it calls PrintManifest for each package file that exists once building ends.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Tallelor.Installer;
using Tallelor.Installer.InstallEngine;
using Tallelor.Services.Install;
using Tallelor.ServiceFramework;
using Tallelor.System;
using Tallelor.Utility;

using Tallelor.Services.System;
using Tallelor.System.Hardware;

namespace Tallelor.Commands
{
    [CommandLinePlugin]
    static class PackageCommands
    {
        /// <summary>
        /// Exits with code 1 when no connection is made within WaitForConnection's tries, or when
        /// the target replies with anything but Success; otherwise the method simply returns.
        /// </summary>
        [CommandLineMethod(@"     --LoadApplication: Loads and Installs an .opv File
            [TargetConnectionInfoFile] - Connection Info File(JSON)
            [ApplicationFile] Path to an opv file")]
        static void LoadApplication(string connectionInfoFile, string applicationFile)
        {
            // HostName is the only field used from the connection file; when it is null a built-in
            // default host is used instead, and the port is a constant.
            var targetInfo = JsonUtility.Deserialize<TargetConnectionInfo>(File.ReadAllText(connectionInfoFile));
            var configuration = new ServiceConfiguration
            {
                ServiceName       = "SystemService",
                ConnectionAddress = "tcp://" + (targetInfo.HostName ?? "192.168.7.1") + ":" + 5001,
            };
            var systemClient = new SystemServiceClient(configuration);
            var runtime = TallelorRuntime.CreateBuilder().AddClients(systemClient).StartLocalRuntime();
            Console.WriteLine("Connecting to " + configuration.ConnectionAddress + "...");
            int exitCode = 0;
            if (!WaitForConnection(systemClient))
            {
                Console.WriteLine("Not connected.");
                exitCode = 1;
            }
            else
            {
                var progress = new LocalProgress<FileTransmitProgressInfo>(info => { Console.WriteLine(info.Message); });
                MessageReplyStatus status;
                using (var appStream = new FileStream(applicationFile, FileMode.Open, FileAccess.Read))
                {
                    // .Result blocks inside the using block, so the file stream stays open until
                    // the whole transfer has finished and is closed right after it.
                    status = systemClient.LoadApplicationAsync(appStream, true, progress).Result;
                }
                if (status != MessageReplyStatus.Success)
                {
                    Console.WriteLine($"LoadApplication failed: {status}");
                    exitCode = 1;
                }
            }
            // request shut down
            runtime.RequestShutdown();
            // wait for shut down
            runtime.WaitForShutdown();
            // The exit comes only after the runtime has finished shutting down.
            if (exitCode != 0) Environment.Exit(exitCode);
        }

        /// <summary>
        /// Returns true on the first non-null hardware reply. x rises by 2000 per try and stops
        /// before 60000, so there are at most 30 tries (x = 0, 2000, …, 58000), each passing 2000
        /// to the request.
        /// </summary>
        static bool WaitForConnection(SystemServiceClient client)
        {
            GetHardwareInformationReply hardwareInfo = null;
            for (int x = 0; x < 60 * 1000; x += 2000)
            {
                hardwareInfo = client.GetHardwareInformation(2000);
                if (hardwareInfo != null) return true;
                // After a failed try, the client's own configuration is applied to it again before
                // the next request.
                client.UpdateConfiguration(client.ServiceConfig);
            }
            return false;
        }

        [CommandLineMethod(@"     --Package: Package as an opv file.  Will use info from 'PackageInfo.json
            [WorkingDirectory] Optional - Base Path to use when Executing Packaging
            [PathToInstallFile] Optional - Specify an alternative 'PackageInfo.json")]
        static void Package(string workingDirectory, string packageInfoPath)
        {
            // Changing the process's current directory makes every relative path below resolve
            // against the working folder, including the bare file names the search returns.
            if (workingDirectory != null)
                Environment.CurrentDirectory = workingDirectory;
            var rootShellFolder = Environment.CurrentDirectory;
            Console.WriteLine("Packaging Outputs relative to " + rootShellFolder);
            Console.WriteLine();
            if (packageInfoPath == null)
            {
                
                // With no path given, each file ending in .PackageInfo.json in the folder is built
                // in turn, passed by name only; a folder with no such file prints nothing more.
                var directoryInfo = new DirectoryInfo(Environment.CurrentDirectory);
                foreach (var packageInfoFile in directoryInfo.GetFiles("*.PackageInfo.json"))
                {
                    ProcessPackage(packageInfoFile.Name);
                }
                return;
            }
            else
            {
                ProcessPackage(packageInfoPath);
            }
                       
        }

        /// <summary>
        /// A missing PackageInfo file is reported and skipped. Otherwise one outcome message is
        /// printed after the build: the failure text, the success text, or the packager's exception
        /// message.
        /// </summary>
        private static void ProcessPackage(string packageInfoPath)
        {
            if (!File.Exists(packageInfoPath))
            {
                Console.WriteLine("Path to PackageInfo was not found " + packageInfoPath + " in " + Environment.CurrentDirectory);
                return;
            }
            var package = PackageInformation.LoadPackageInformation(packageInfoPath);
           
            var progress = new LocalProgress<PackageProgressInfo>(info => { Console.WriteLine(info.Message); });
            var task = Task<PackageCompleteInfo>.Run(() =>
            {
                // Success is judged by whether the returned file name exists on disk afterwards,
                // not by CreateInstallPackage returning.
                var packager = InstallEngineBase.GetPackagingEngine(package);
                var fileName = packager.CreateInstallPackage(null, progress);
                // did the package get created?
                if (!File.Exists(fileName))
                {
                    var dotNetInfo = package.DotNetInfo != null
                        ? "\r\nFor DotNet Applications, check that the project and publish files are specified in the DotNetSetup Tab."
                        : string.Empty;
                    return new PackageCompleteInfo { Message =
                        "\r\nPackage Creation Failed - " + fileName + ".\r\nPlease verify that the 'Application Output' matches the output of your application compile in your PackageInfoFile.  " + dotNetInfo
                    };
                }
                else
                {
                    PrintManifest(fileName);
                    return new PackageCompleteInfo { Message = "Package Creation at " + fileName + " completed." };
                }
            });

            try
            {
                // Wait rethrows a packager exception inside an AggregateException. It is swallowed
                // here so that the IsFaulted branch can print it instead of the command ending.
                task.Wait();
            }
            catch (Exception) { }

            Console.WriteLine();
            if (task.IsFaulted)
                Console.WriteLine(task.Exception.Message.ToString());
            else
                Console.WriteLine(task.Result.Message.ToString());
        }
        
        [CommandLineMethod(@"     --PrintManifest: Print Contents of opv package file
            [PathToPackageFile] Optional = File to print manifest for")]
        static void PrintManifest(string packageFile)
        {
            var progress = new LocalProgress<string>(info => { Console.WriteLine(info); });
            InstallEngineBase.PrintPackageManifest(packageFile, progress);
        }

        /// <summary>
        /// Both branches print the same factory root path; only the wording follows
        /// ValidatePlatform's result.
        /// </summary>
        [CommandLineMethod(@"     --Verify: Verify that Factory Folder is Complete and Valid")]
        static void Verify()
        {
            var isValid = SystemInfo.ValidatePlatform();
            if (isValid)
                Console.WriteLine("Platform Folder " + SystemInfo.HardwareInfo.TargetPathInfo.GetRootPaths(RootPaths.FactoryRoot) + " is Valid");
            else
                Console.WriteLine("Platform Folder " + SystemInfo.HardwareInfo.TargetPathInfo.GetRootPaths(RootPaths.FactoryRoot) + " is Not Valid");
        }
    }
}
