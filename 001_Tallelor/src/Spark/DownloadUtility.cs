/*
 * Downloads one URL to a local file and raises ProgressChanged after each chunk it writes.
 * StartDownload creates the HttpClient, waits only for the response headers and fails on a
 * non-success status before any folder or file is touched. It then copies the body to the file
 * chunk by chunk. Dispose releases the client made by the most recent StartDownload.
 */
namespace Tallelor.Spark
{
    /// <summary>
    /// Downloads one URL to a file with a streamed GET, reporting progress as it goes.
    /// </summary>
    public class DownloadUtility : IDisposable
    {
        /// <summary>
        /// totalFileSize and progressPercentage are null when the response has no Content-Length;
        /// progressPercentage is also null when the length is 0.
        /// </summary>
        public delegate void ProgressChangedHandler(long? totalFileSize, long totalBytesDownloaded, double? progressPercentage);

        public event ProgressChangedHandler ProgressChanged;

        private readonly string downloadUrl;
        private readonly string destinationFilePath;
        private HttpClient httpClient;

        public DownloadUtility(string downloadUrl, string destinationFilePath)
        {
            this.downloadUrl = downloadUrl;
            this.destinationFilePath = destinationFilePath;
        }

        public async Task StartDownload(CancellationToken token, TimeSpan? timeout = null)
        {
            // With no timeout given, the request may run for up to one day.
            httpClient = new HttpClient { Timeout = timeout ?? TimeSpan.FromDays(1) };
            // ResponseHeadersRead returns as soon as the headers arrive, so the body is streamed
            // to disk instead of being buffered in memory.
            using var response = await httpClient.GetAsync(downloadUrl, HttpCompletionOption.ResponseHeadersRead, token);
            response.EnsureSuccessStatusCode();

            // GetFullPath makes a bare file name resolve to the current directory, so the
            // directory name passed to CreateDirectory is never empty.
            var folder = Path.GetDirectoryName(Path.GetFullPath(destinationFilePath));
            Directory.CreateDirectory(folder);

            var totalFileSize = response.Content.Headers.ContentLength;
            using var contentStream = await response.Content.ReadAsStreamAsync(token);
            // FileMode.Create truncates any file already at the path.
            using var fileStream = new FileStream(destinationFilePath, FileMode.Create, FileAccess.Write, FileShare.None);

            var buffer = new byte[81920];
            long totalBytesDownloaded = 0;
            int bytesRead;
            while ((bytesRead = await contentStream.ReadAsync(buffer, token)) > 0)
            {
                await fileStream.WriteAsync(buffer.AsMemory(0, bytesRead), token);
                totalBytesDownloaded += bytesRead;
                // Rounded to two decimals: 40960 of 163840 bytes gives 25, and 1 of 3 bytes gives
                // 33.33.
                double? percent = totalFileSize.HasValue && totalFileSize.Value > 0 ? Math.Round((double)totalBytesDownloaded / totalFileSize.Value * 100, 2) : null;
                // Raised on whatever thread is running the loop, once per chunk read, so handlers
                // that touch a UI must marshal the call themselves.
                ProgressChanged?.Invoke(totalFileSize, totalBytesDownloaded, percent);
            }
        }

        public void Dispose()
        {
            // httpClient is null if StartDownload was never called, hence the null check.
            httpClient?.Dispose();
        }
    }
}
