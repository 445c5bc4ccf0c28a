using Tallelor.System;
using Tallelor.Utility;
using Microsoft.IdentityModel.Tokens;
using System;
using System.Collections.Generic;
using System.Diagnostics;


namespace Tallelor.CustomerTools
{
    /// <summary>
    /// The view model for the About view of OpenPV.
    /// </summary>
    internal class AboutViewModel : ViewModelBase
    {
        private readonly MainViewModel parentViewModel;

        /// <summary>
        /// Version of OpenPV.
        /// </summary>
        public string Version { get; init; }

        /// <summary>
        /// Full product version of OpenPV.
        /// </summary>
        public string FullVersion { get; private set; }

        /// <summary>
        /// Copyright string.
        /// </summary>
        public string Copyright { get; init; }

        /// <summary>
        /// The list of licenses.
        /// </summary>
        public List<LicenseInfo> Licenses { get; init; }

        /// <summary>
        /// The Selected license.
        /// </summary>
        public LicenseInfo SelectedLicense { get; set; }
        /// <summary>
        /// About view model constructor.
        /// </summary>
        /// <param name="parentViewModel">The main view model.</param>
        public AboutViewModel(MainViewModel parentViewModel)
        {
            var versionInfo = FileVersionInfo.GetVersionInfo(global::System.Reflection.Assembly.GetEntryAssembly().Location);

            this.parentViewModel = parentViewModel;

            // Licenses are shared from SystemInfo rather than copied, so changes there show in
            // this list.
            Licenses = SystemInfo.LicenseInfos;
            Copyright = versionInfo.LegalCopyright;
            Version = versionInfo.FileVersion;
            FullVersion = versionInfo.ProductVersion;
        }

        /// <summary>
        /// Opens the selected license link; a missing selection or an empty link shows a dialog
        /// instead.
        /// </summary>
        internal void ShowLicense()
        {
            try
            {
                if (SelectedLicense == null)
                {
                    // The dialog task is not awaited, so the method returns before the user closes
                    // it.
                    parentViewModel.Dialog.ShowDialog("Selection Error", "No License Selected", "Ok");
                    return;
                }
                if (string.IsNullOrEmpty(SelectedLicense.LicenseUrl))
                {
                    parentViewModel.Dialog.ShowDialog("Selection Error", "No Link for Selected License", "Ok");
                    return;
                }
                // The URL is handed to the OS to open in its default handler.
                ProcessUtility.RunProcessInWindow(SelectedLicense.LicenseUrl);
            }
            catch (Exception e)
            {
                // Failures are only written to the console and never shown to the user.
                Console.WriteLine(e.Message);
            }
        }
    }
}
