/*
 * Marks the end of an install. It packs only its own GUID as UTF-8 text, has nothing to clean up,
 * and its install step does no work and reports success.
 */
using System;
using System.IO;
using Tallelor.Installer.InstallEngine;
using Tallelor.Services.Install;
using Tallelor.Utility;

namespace Tallelor.Installer.Components
{
    class EndInstallEngineComponent : InstallEngineComponent
    {
        public override bool IsRequiredComponent => true;

        public override Guid ComponentType => new Guid("9E91F444-5A25-4AD2-9235-12437B5E736C");

        public override string ComponentName => "End Install";

        protected override PackageComponent OnCreatePackageStream(string buildLocation, PackageInformation info,
            IProgress<PackageProgressInfo> progress = null)
        {
            return new PackageComponent()
            {
                ComponentType = ComponentType,
                Data = new MemoryStream(global::System.Text.Encoding.UTF8.GetBytes(ComponentType.ToString())),
                Version = VersionUtility.GetAppVersionString()
            };
        }

        protected override void OnCleanup(string buildLocation, PackageComponent componentData, PackageInformation info,
            IProgress<PackageProgressInfo> progress = null)
        {
        }

        /// <summary>
        /// Returns Success without touching the device. InstallComponent still emits its 0% and
        /// 100% progress and the completion log for this step.
        /// </summary>
        protected override InstallResult OnInstallComponent(InstallContext context, PackageComponent item)
        {
            return InstallResult.Success;
        }
    }
}
