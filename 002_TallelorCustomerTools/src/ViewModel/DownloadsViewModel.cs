/*
 * Runs a file download for the main view model and exposes its state as bound properties.
 * ExecuteDownload blocks its calling thread until the download ends and updates DownloadPercent
 * from the utility's progress events. Cancel signals the token source kept from the latest call.
 */
using Tallelor.Utility;
using Tallelor.Spark;
using System.Threading;

namespace Tallelor.CustomerTools.ViewModel
{
    internal class DownloadsViewModel : ChildViewModelBase<MainViewModel>
    {
        private bool downloadInProgress = false;
        internal bool DownloadInProgress
        {
            get { return downloadInProgress; }
            set { 
                downloadInProgress = value;
                OnPropertyChanged("DownloadInProgress"); 
            }
        }

        private int downloadPercent = 0;
        internal int DownloadPercent
        {
            get { return downloadPercent; }
            set { 
                downloadPercent = value; 
                OnPropertyChanged("DownloadPercent"); }
        }

        private string downloadStatus = string.Empty;
        internal string PercentStatus
        {
            get { return downloadStatus; }
            set { 
                downloadStatus = value;
                OnPropertyChanged("PercentStatus"); 
            }
        }

        public void ExecuteDownload(string description, string localPath, string downloadUrl)
        {
            // A fresh token source is made for each download and stored in the field, so Cancel
            // acts on the download most recently started.
            source = new CancellationTokenSource();
            DownloadInProgress= true;
            PercentStatus = description;
            try
            {
                DownloadUtility fileDownloadUtility = new DownloadUtility(downloadUrl, localPath);

                fileDownloadUtility.ProgressChanged += new DownloadUtility.ProgressChangedHandler((totalFileSize, totalBytesDownloaded, progressPercentage)
                    => { 
                        // The cast truncates, so a progress of 42.9 shows as 42.
                        DownloadPercent = (int)progressPercentage;
                    });
                // Wait blocks until the download finishes, is cancelled or fails. A failure
                // surfaces here wrapped in an AggregateException, and DownloadInProgress is still
                // reset by the finally block.
                fileDownloadUtility.StartDownload(source.Token).Wait();
            }
            finally
            {
                DownloadInProgress = false;
            }
        }

        private CancellationTokenSource source;
        public void Cancel()
        {
            source?.Cancel();
        }

        public DownloadsViewModel(MainViewModel parentViewModel) : base(parentViewModel)
        {
        }
    }
}
