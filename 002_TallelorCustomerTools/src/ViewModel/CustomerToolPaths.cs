/*
 * Works out the local settings folder and a per-version tool folder once per process, and joins
 * file or folder names onto them.
 */
using System;
using System.IO;
using Tallelor.Utility;

namespace Tallelor.CustomerTools.ViewModel
{
    internal static class CustomerToolPaths
    {
        private static string settingsFolder;
        private static string toolPath;

        public static string LocalDataPath { get; private set; }

        static CustomerToolPaths()
        {
            // Create Tallelor Data Settings Path
            if (Environment.OSVersion.Platform == PlatformID.Unix)
                settingsFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), ".TallelorData");
            else
                settingsFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TallelorData");

            // Tool data is grouped by major version only. For example, app version 3.4.1 gives a
            // folder named 3.0 under the settings folder.
            Version version = Tallelor.Utility.VersionUtility.GetAppVersion();
            toolPath = Path.Combine(settingsFolder, $"{version.Major}.0");


            // Only the settings folder is created; folders under toolPath are left to the callers
            // of GetToolPath.
            if (!Directory.Exists(settingsFolder))
            {
                Directory.CreateDirectory(settingsFolder);
            }
        }

        public static string GetToolPath(string toolDirectory)
        {
            return Path.Combine(toolPath, toolDirectory);
        }

        public static string GetSettingsPath(string settingFileName)
        {
            return Path.Combine(settingsFolder, settingFileName);
        }
    }
}
