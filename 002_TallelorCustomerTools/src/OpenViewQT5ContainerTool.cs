
/*
 * Sets up the Docker base tool for a UI container with a fixed image and container name; it
 * launches hidden (isShell false) and is listed only under the WSL profile.
 */
namespace Tallelor.CustomerTools
{
    internal class OpenViewQT5ContainerTool : DockerBaseTool
    {
        public OpenViewQT5ContainerTool() : base("torvinix/openview_qt_creator", "Tallelor.QTCreator", false)
        {
            this.IncludedProfiles = "WSL";
            this.PackageType = "Software Install";
            this.CanLaunch = true;
            this.CanInstall = false;
            this.InstallText = "This process will download the OpenView Select QT5 Container to your Operating System (Requires Docker)";
        }



        /// <summary>
        /// Fills the docker_run_ui resource template, replacing every occurrence of each $
        /// placeholder, with ./entrypoint.sh as the entry point.
        /// </summary>
        protected override string GetLaunchScript(string imageName, string containerName, string workingDirectoryPath)
        {
            return Properties.Resources.docker_run_ui.Replace("$IMAGE_NAME", imageName)
               .Replace("$CONTAINER_NAME", containerName).Replace("$LOCAL_PATH", workingDirectoryPath)
               .Replace("$ENTRY_POINT", "./entrypoint.sh");
        }
    }
}
