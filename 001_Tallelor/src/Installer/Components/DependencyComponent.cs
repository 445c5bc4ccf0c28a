/*
 * Packs and installs the dependency files using the base packing unchanged. The files are placed
 * under the dependency root, which BeginInstallEngineComponent creates.
 */
using System;
using Tallelor.Services.Install;
using Tallelor.System.Hardware;
using Tallelor.System;

namespace Tallelor.Installer.Components
{
    class DependencyComponent : PackageComponentBase
    {
        public override Guid ComponentType => new("7bd2b8b0-49f7-4c86-8a38-cc40a2889379");
        public override bool IsRequiredComponent => true;

        /// <summary>
        /// Excluded from factory installs.
        /// </summary>
        public override bool IsFactoryComponent => false;

        public override string ComponentName => "Dependency";

        protected override PackageComponent OnCreatePackageStream(string buildLocation, PackageInformation info,
            IProgress<PackageProgressInfo> progress = null)
        {
            return base.OnCreatePackageStream(buildLocation, info, progress);
        }

        protected override string GetTargetPath()
        {
            return SystemInfo.HardwareInfo.TargetPathInfo.GetRootPaths(RootPaths.DependencyRoot);
        }
    }
}
