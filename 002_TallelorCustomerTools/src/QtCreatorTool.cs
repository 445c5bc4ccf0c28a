/*
 * Runs shell scripts from LocalPath to install and launch the tool natively; on systems where the
 * platform check fails, both actions only show an error dialog. Installing opens xterm so that the
 * sudo prompt of InstallQtCreator.sh is visible to the user. Launching makes LaunchQtCreator.sh
 * executable and runs it directly, without sudo.
 */
using Tallelor.Spark;
using Tallelor.Utility;
using System.Security.Cryptography;

namespace Tallelor.CustomerTools
{
    internal class QtCreatorTool : TorviNixToolBase
    {
        public QtCreatorTool()
        {
            this.IncludedProfiles = "WSL";
            this.PackageType = "Software Install";
            this.CanLaunch = true;
            this.CanInstall = true;
            this.InstallText = "This process will install QT Creator on your local OS to enable QT Development.";
        }        

        public override async Task InstallTool(IToolViewModel toolVM)
        {
            string pathToScript = Path.Combine(LocalPath, "InstallQtCreator.sh");
            string executable;
            string args;
            if (OperatingSystem.IsLinux())
            {                    
                executable = "/bin/bash";
                // xterm, with font size 14 and the named font, runs chmod and then the script
                // under sudo in a visible terminal.
                args = $"-c \"xterm -fs 14 -fa DejaVuSansMono -e 'chmod 711 {pathToScript} && sudo {pathToScript}'\"";
            }
            else
            {
                toolVM.MainViewModel.Dialog.ShowDialog("Platform Error", "QT Native not supported on Windows", "Ok");
                return;
            }
            ProcessUtility.RunProcessInWindow(executable, args);
        }

        /// <summary>
        /// The launch check uses PlatformID.Unix, whereas InstallTool uses OperatingSystem.IsLinux.
        /// </summary>
        public override async Task LaunchTool(IToolViewModel toolVM)
        {
            string pathToScript = Path.Combine(LocalPath, "LaunchQtCreator.sh");
            string executable;
            string args;
            if (Environment.OSVersion.Platform == PlatformID.Unix)
            {                   
                executable = "/bin/bash";
                // chmod 711 runs on every launch, so the script is executable even if it wasn't
                // marked so on disk.
                args = $"-c \"chmod 711 {pathToScript} && {pathToScript}\"";
            }
            else
            {
                toolVM.MainViewModel.Dialog.ShowDialog("Platform Error", "QT Native not supported on Windows", "Ok");
                return;
            }
            ProcessUtility.RunProcessInWindow(executable, args,false);
        }
    }
}
