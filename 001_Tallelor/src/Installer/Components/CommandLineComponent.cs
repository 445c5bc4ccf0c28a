/*
 * Defines two required package components that build on folder packaging. CommandLineComponent
 * adds package attributes naming an installer executable and the argument that starts the install
 * service. Its target path is empty, so at install time the base class logs that there is nothing
 * to install and reports success. InstallerUIComponent installs its folder into the installer UI
 * root on the device.
 */
using Tallelor.Installer.InstallEngine;
using Tallelor.Services.Install;
using Tallelor.System.Hardware;
using System;

namespace Tallelor.Installer.Components
{
    internal class CommandLineComponent : PackageComponentBase
    {
        public const string InstallerFileNameAttribute = "installerFileName";
        public const string InstallerArgsAttribute = "installerArgs";
        public const string PackageName = "CommandLine";

        public override Guid ComponentType
        {
            get
            {
                return CommandLineComponentType;
            }
        }

        /// <summary>
        /// This fixed identifier links packaged data back to this component when the package is
        /// installed.
        /// </summary>
        public static readonly Guid CommandLineComponentType = new Guid("46AED61D-9818-4769-AFBD-61C3782DEF35");

        public override bool IsRequiredComponent => true;

        public override string ComponentName => PackageName;

        protected override PackageComponent OnCreatePackageStream(string buildLocation, PackageInformation info, IProgress<PackageProgressInfo> progress = null)
        {
            var result = base.OnCreatePackageStream(buildLocation, info, progress);
            // A null result means the base class found no packaging folder, so no attributes are
            // added.
            if(result != null)
            {
                result.Attributes.Add(InstallerFileNameAttribute, "Tallelor.CommandLine");
                // This argument matches the command-line method that starts the install service,
                // which is how the packaged executable is launched.
                result.Attributes.Add(InstallerArgsAttribute, "--StartInstallService");
            }
            return result;
        }

        protected override string GetTargetPath()
        {
            return string.Empty;
        }
    }

    internal class InstallerUIComponent : PackageComponentBase
    {
        public const string PackageName = "InstallerUI";

        /// <summary>
        /// A new Guid is parsed on each read, but the value never changes.
        /// </summary>
        public override Guid ComponentType => new Guid("4194A78B-953F-414E-BBBB-C2D33B5F6C75");

        public override bool IsRequiredComponent => true;
        public override bool IsFactoryComponent => true;

        public override string ComponentName => PackageName;

        protected override string GetTargetPath()
        {
            // The target is resolved from the running device's hardware information, not from the
            // packaging machine.
            return Tallelor.System.SystemInfo.HardwareInfo.TargetPathInfo.GetInstallerPath(InstallerPaths.InstallerUIRoot);
        }
    }
}
