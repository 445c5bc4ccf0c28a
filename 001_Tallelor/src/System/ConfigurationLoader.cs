/*
 * Keeps one process-wide runtime configuration and hands out per-service entries from it. The
 * configuration is either chosen from an embedded JSON resource by transport type or supplied
 * directly. GetServiceConfig falls back to the TCP configuration when none was chosen first.
 */
using Tallelor.Utility;

namespace Tallelor.System
{
    public class ConfigurationLoader
    {
        static RuntimeConfiguration configuration;
        static object syncRoot = new();

        public static void SelectRuntimeConfig(TransportType transportType)
        {
            var configurationJson = transportType == TransportType.InProcess ? Properties.Resources.InProcConfiguration : Properties.Resources.TCPConfiguration;

            configuration = JsonUtility.Deserialize<RuntimeConfiguration>(configurationJson);
        }

        public static void SetRuntimeConfiguration(RuntimeConfiguration config)
        {
            configuration = config;
        }

        public static ServiceConfiguration GetServiceConfig(string serviceName)
        {
            lock (syncRoot)
            {
                if (configuration == null)
                    SelectRuntimeConfig(TransportType.TCP);
            }

            // Names are compared exactly and the first matching entry wins. A name absent from the
            // configuration throws ArgumentException.
            return configuration.Services.FirstOrDefault(x => x.ServiceName == serviceName)
                ?? throw new ArgumentException("The Service Name requested is not in the selected Runtime Configuration");
        }
    }
}
