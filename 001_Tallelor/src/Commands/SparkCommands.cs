/*
 * Command-line handlers for Spark releases: they write a release manifest for a folder, provision
 * a display's subscription, and upload or download release files. Each handler only gathers its
 * inputs, from plain command-line strings or from deserialized JSON files, and passes them to
 * SparkTools or SparkCustomerTools, which do the work. Only CreateSparkSubscription checks a
 * result, exiting with code 1 on failure; the other handlers have no failure path of their own.
 */
using System;
using System.IO;
using Tallelor.Spark;
using Tallelor.System;
using Tallelor.System.Hardware;
using Tallelor.Utility;
using FileStream = System.IO.FileStream;

namespace Tallelor.Commands
{
    [CommandLinePlugin]
    static class SparkCommands
    {
        [CommandLineMethod(@"     --CreateSparkManifest: 
            [WorkingDirectory] Folder To Process - Will Create a ReleaseName.release.json file
            [ReleaseName] Name of Release
            [Version] Optional Version of Release")]
        static void CreateSparkManifest(string workingDirectory, string releaseName, string version)
        {
            var tools = new SparkTools();
            tools.CreateManifest(workingDirectory, releaseName, version);
        }

        [CommandLineMethod(@"     --CreateSparkSubscription:Subscribe the Display to the Spark Application
            [TargetConnectionInfoFile] - Connection Info File (JSON)
            [SparkConnectionInfoFile] - Spark Connection Info File (JSON)
            [SparkSubscriptionRequest] - Spark Subscription Info File (JSON).")]
        static void CreateSparkSubscription(string targetConnectionInfoFile, string sparkConnectionInfoFile, string sparkSubscriptionInfoFile)
        {
            IProgress<string> progress = new LocalProgress<string>(info => { Console.WriteLine(info); });
            var targetInfo = JsonUtility.Deserialize<TargetConnectionInfo>(File.ReadAllText(targetConnectionInfoFile));
            var connectionInfo = JsonUtility.Deserialize<SparkConnectionInfo>(File.ReadAllText(sparkConnectionInfoFile));
            var subscriptionInfo = JsonUtility.Deserialize<SparkSubscriptionRequest>(File.ReadAllText(sparkSubscriptionInfoFile));
            // A false result from provisioning prints a failure line and exits with code 1; on
            // success only the progress lines appear.
            if (!SparkCustomerTools.ProvisionDisplayInSpark(targetInfo, connectionInfo, subscriptionInfo, progress, null))
            {
                Console.WriteLine("CreateSparkSubscription failed.");
                Environment.Exit(1);
            }
        }
        [CommandLineMethod(@"     --UploadToSpark: 
            [WorkingDirectory] Uploads Application Package to Spark - Should include 1 or more *.release.json files
            [Url] Spark URL to Upload To.
            [Login] Spark Login.
            [Password] Spark Password.
            [Version] Override the Version in Release Files with this version.")]
        static void UploadToSpark(string workingDirectory, string url, string login, string password, string version = null)
        {
            // UploadToSpark builds the connection details from plain arguments, while
            // UploadToSparkWithInfo reads the same SparkConnectionInfo shape from a JSON file;
            // both then make the same Upload call.
            var connectionInfo = new SparkConnectionInfo
            {
                Url = url, 
                Login = login, 
                Password = password,
            };
            var tools = new SparkTools();
            tools.Upload(connectionInfo, workingDirectory, version);
        }

        [CommandLineMethod(@"     --UploadToSparkWithInfo: 
            [SparkConnectionInfoFile] - Spark Connection Info File (JSON).
            [WorkingDirectory] Uploads Application Package to Spark - Should include 1 or more *.release.json files.
            [Version] Override the Version in Release Files with this version.")]
        static void UploadToSparkWithInfo(string sparkConnectionInfoFile, string workingDirectory, string version = null)
        {
            // This is the same SparkConnectionInfo file format that the subscription and download
            // commands read, so one file can serve all of them.
            var connectionInfo = JsonUtility.Deserialize<SparkConnectionInfo>(File.ReadAllText(sparkConnectionInfoFile));
            var tools = new SparkTools();
            tools.Upload(connectionInfo, workingDirectory, version);
        }

        [CommandLineMethod(@"     --DownloadFromSpark: 
            [SparkConnectionInfoFile] - Spark Connection Info File (JSON).
            [DownloadFolder] Folder to place downloads. All Files in the Manifest will be downloaded to the folder.
            [ChannelName] Release Name to Download.
            [ChannelVersion] Version to Download.
            [FileName] File to Download (leave empty to download all items).")]
        static void DownloadFromSpark(string sparkConnectionInfoFile, string downloadFolder, string channelName,
            string channelVersion, string fileName = null)
        {
            var connectionInfo = JsonUtility.Deserialize<SparkConnectionInfo>(File.ReadAllText(sparkConnectionInfoFile));
            var tools = new SparkTools();
            // This handler only forwards fileName, which defaults to null. SparkTools.Download
            // decides between fetching a single file and fetching the whole release.
            tools.Download(connectionInfo, downloadFolder, channelName, channelVersion, fileName);
        }
    }
}
