/*
 * Starts the services listed in a JSON runtime configuration, then blocks until the runtime shuts
 * down and reports completion.
 */
using System;
using System.IO;
using Tallelor.ServiceFramework;
using Tallelor.Services;
using Tallelor.System;
using Tallelor.Utility;

namespace Tallelor.Commands
{
    [CommandLinePlugin]
    static class ServiceCommands
    {
        [CommandLineMethod(@"     --StartServices: Start Services for the Passed in Configuration
            [ConfigurationFile] Path to a Configuration.json file")]
        static void StartServices(string configurationFile)
        {
            Console.WriteLine("Starting Services with Configuration - " + configurationFile);
            var configuration = JsonUtility.Deserialize<RuntimeConfiguration>(File.ReadAllText(configurationFile));
            // WaitForShutdown holds this command for the runtime's whole life, so the completion
            // line prints only after shutdown.
            TallelorRuntime.CreateBuilder()
                .AddServicesFromConfiguration(configuration)
                .StartLocalRuntime()
                .WaitForShutdown();
            Console.WriteLine("Service Shutdown Completed");
        }
    }
}
