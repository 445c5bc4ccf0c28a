/*
 * Sets up the Docker base tool for a shell container listed under the C++ profile; isShell true
 * makes the launch visible and preceded by the mount notice.
 */
using Tallelor.Utility;

namespace Tallelor.CustomerTools
{
    internal class OpenViewSDKContainerTool : DockerBaseTool
    {
        public OpenViewSDKContainerTool() : base("torvinix/openview_sdk", "Tallelor.Platform", true)
        {
            this.IncludedProfiles = "C++";
            this.PackageType = "Software Install";
            this.CanLaunch = true;
            this.CanInstall = false;
            this.InstallText = "This process will download the OpenView Select QT5 Container to your Operating System (Requires Docker)";
        }

        /// <summary>
        /// Fills the docker_run_shell template the same way, with /bin/bash as the container's
        /// entry point.
        /// </summary>
        protected override string GetLaunchScript(string imageName, string containerName, string workingDirectoryPath)
        {
            return Properties.Resources.docker_run_shell.Replace("$IMAGE_NAME", imageName)
               .Replace("$CONTAINER_NAME", containerName).Replace("$LOCAL_PATH", workingDirectoryPath).Replace("$ENTRY_POINT", "/bin/bash");
        }
    }
}
