/*
 * Base for tools whose files come from a release on the Spark service. ExecuteDownloadInternal
 * fetches one file of the release with a short-lived download token and reports progress to the
 * tool view model. It optionally unzips that file beside LocalPath, then writes the tool's Version
 * into a version file. GetIsDownloaded later treats the tool as present only when the expected
 * file or folder exists and the version file's text matches Version exactly.
 */
using Tallelor.Spark;
using Tallelor.Spark.Client;
using Tallelor.Spark.DataTransferObjects;
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Tallelor.CustomerTools
{
    internal abstract class SparkToolBase : TorviNixToolBase
    {
        private ReleaseDTO release;
        /// <summary>
        /// When true, the download is an archive unpacked into LocalPath's folder, and presence is
        /// judged by that folder instead of by the file.
        /// </summary>
        private bool extractInPlace;

        public SparkToolBase(ReleaseDTO release, bool extractInPlace) : base()
        {
            this.release = release;
            this.extractInPlace = extractInPlace;
        }

        protected override bool GetIsDownloaded()
        {
            var setupExists = extractInPlace ? Directory.Exists(Path.GetDirectoryName(LocalPath)) : File.Exists(LocalPath);
            if (setupExists)
            {
                if (File.Exists(GetVersionFilePath()) )
                {
                    string currentVersion = File.ReadAllText(GetVersionFilePath());
                    // The comparison is exact text, so a version file holding "1.2" against a
                    // Version of "1.2.0" counts as not downloaded.
                    return currentVersion == Version;
                }
            }
            return false;
        }

        protected async Task ExecuteDownloadInternal(IToolViewModel toolVM, string path, CancellationToken cancellationToken)
        {
            await Task.Run(async () =>
            {
                try
                {

                    if (File.Exists(path)) File.Delete(path);
                    // The token expires 15 minutes from now. The entry used is the first whose
                    // Path is a suffix of the target path; if none matches, the resulting
                    // exception is reported like any other failure.
                    var token = SparkTeamClient.SharedSparkClient.GetDownloadToken(release.ReleaseID, DateTime.Now.AddMinutes(15), false);
                    var installer = token.Contents.FirstOrDefault(x => path.EndsWith(x.Path));
                    var downloadToken = installer.DownloadToken;

                    var downloadUtility = new DownloadUtility(downloadToken, path);
                    downloadUtility.ProgressChanged += (totalFileSize, totalBytesDownloaded, progressPercentage) =>
                    {
                        // The cast truncates, so 42.9 percent is shown as 42.
                        toolVM.DownloadPercent = (int)(progressPercentage.Value);
                    };
                    await downloadUtility.StartDownload(cancellationToken);
                    if (extractInPlace)
                    {
                        var pathToExtract = Path.GetDirectoryName(LocalPath);
                        ZipFile.ExtractToDirectory(path, pathToExtract);
                        File.Delete(LocalPath);
                    }
                    // The version file is written last, so it appears only after a complete
                    // download and any extraction.
                    File.WriteAllText(GetVersionFilePath(), Version);
                    return "";
                }
                catch (Exception ex)
                {
                    return ex.Message;
                }
            }).ContinueWith((result) =>
            {
                // An empty string marks success; any other value is the caught exception's
                // message.
                if (result.Result != "")
                {
                    // Any failure removes the partial download so GetIsDownloaded reports false,
                    // and says why.
                    if (File.Exists(path)) File.Delete(path);
                    toolVM.MainViewModel.Dialog.ShowDialog("Download Error", $"{Name} was not downloaded: {result.Result}", "Ok");
                }
            }
            );

        }
    }
}
