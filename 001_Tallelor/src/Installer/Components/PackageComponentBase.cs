/*
 * Packages the subfolder named after the component, such as CommandLine, under the platform's
 * target root, and ignores buildLocation.
 */
using Tallelor.Installer.InstallEngine;
using Tallelor.Services.Install;
using Tallelor.System.Hardware;
using System.IO;

namespace Tallelor.Installer.Components
{
    internal abstract class PackageComponentBase : FileSystemComponentBase
    {
        protected override string GetPackagingPath(string buildLocation, PackageInformation info)
        {
            string buildPath = InstallerToolPaths.GetTargetRootPath(info.PlatformFamily);
            return Path.Combine(buildPath, ComponentName);
        }
    }
}
