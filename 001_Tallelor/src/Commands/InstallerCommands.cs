/*
 * Starts the install service in a local runtime from the command line and blocks until that
 * runtime shuts down.
 */
using Tallelor.ServiceFramework;
using Tallelor.Services.Install;
using Tallelor.System;
using Tallelor.System.Hardware;
using System;

namespace Tallelor.Commands
{
    [CommandLinePlugin]
    static class InstallerCommands
    {
        [CommandLineMethod("     --StartInstallService: Start the Installer and System Services")]
        static void StartInstallService()
        {
            // The TCP runtime configuration is selected before the "InstallService" service
            // configuration is read.
            ConfigurationLoader.SelectRuntimeConfig(TransportType.TCP);

            ServiceConfiguration serviceConfig = ConfigurationLoader.GetServiceConfig("InstallService");
            Console.WriteLine("Starting Installer Service");
            var runtime = TallelorRuntime.CreateBuilder().AddServices(new InstallService(serviceConfig)).StartLocalRuntime();
            // This blocks the calling thread, so the completion message is printed only after the
            // runtime has shut down.
            runtime.WaitForShutdown();
            Console.WriteLine("Service Shutdown Completed");
        }
    }
}
