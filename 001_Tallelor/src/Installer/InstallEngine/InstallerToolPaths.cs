using Tallelor.System;
using Tallelor.System.Hardware;
using System.IO;

namespace Tallelor.Installer.InstallEngine
{
    public class InstallerToolPaths
    {
        private const string toolRootFolderName = "PlatformSupport";


        /// <summary>
        /// Both package paths sit under the platform support root for the family, e.g.
        /// &lt;root&gt;/InstallerUI and &lt;root&gt;/CommandLine.
        /// </summary>
        public static string GetInstallerUIPackagePath(PlatformFamily family)
        {
            return Path.Combine(GetTargetRootPath(family), "InstallerUI");
        }


        /// <summary>
        /// Gets the Full Path to the Tallelor Installer package path
        /// </summary>
        /// <returns>The fully qualified location of the Tallelor Installer Package</returns>
        public static string GetInstallerPackagePath(PlatformFamily family)
        {
            return Path.Combine(GetTargetRootPath(family), "CommandLine");
        }


        public static string GetTargetRootPath(PlatformFamily family)
        {
            return PlatformSupportPathInfo.GetPlatformSupportPath(family);
        }
    }
}
