using Newtonsoft.Json;
using Tallelor.System;

namespace Tallelor.CustomerTools
{
    /// <summary>
    /// One target platform of the Plugins popup, read from its embedded JSON: the tools listed by
    /// class name and the Spark channels its demos, firmware and platform support come from.
    /// </summary>
    internal class PlatformSupportPackage
    {
        public string Name { get; set; }
        public PlatformFamily TargetPlatform { get; set; }

        public string DemoSparkChannelName { get; set; }
        public string DemoSparkVersionFilter { get; set; }
        public string FirmwareSparkChannelName { get; set; }
        public string FirmwareSparkVersionFilter { get; set; }
        public string PlatformSupportSparkChannelName { get; set; }
        public string PlatformSupportSparkVersionFilter { get; set; }

        public List<TorviNixToolBase> Tools { get; set; } = new List<TorviNixToolBase>();

        /// <summary>
        /// The tools made from Tools and found on Spark, filled by PluginsViewModel.LoadItems.
        /// </summary>
        [JsonIgnore]
        public List<TorviNixToolBase> Downloads { get; } = new List<TorviNixToolBase>();

        internal void CheckDownload()
        {
            foreach (var tool in Downloads)
                tool.CheckDownload();
        }
    }
}
