using System.Text.Json.Nodes;

namespace Tallelor.Utility
{
    /// <summary>
    /// Registry of every UpgradeMethod subclass, grouped by lower-cased extension. It is built
    /// once, in the static constructor, before the first upgrade runs.
    /// </summary>
    internal static class UpgradeEngine
    {
        private static Dictionary<string, List<UpgradeMethod>> upgradeDictionary;
        /// <summary>
        /// Dictionary handed to every upgrade in a run, so an earlier upgrade can leave data for
        /// later ones. CompleteUpgrade releases it.
        /// </summary>
        private static Dictionary<string, object> context;
        /// <summary>
        /// Initializes static members of the <see cref="UpgradeEngine"/> class.
        /// </summary>
        static UpgradeEngine()
        {
            upgradeDictionary = new Dictionary<string, List<UpgradeMethod>>();
            // Creates all instances of the upgrades
            Type[] classes = ClassLoader.GetSubclasses(typeof(UpgradeMethod));
            foreach(Type cls in classes)
            {
                UpgradeMethod instance = ClassLoader.CreateType(cls) as UpgradeMethod;
                // Ensure extensions are stored in lower case
                string extension = instance.Extension.ToLower();
                // Several upgrades may share one extension. Each one is appended to that
                // extension's list, and ExecuteUpgrade orders them by version.
                if(!upgradeDictionary.ContainsKey(extension)) {
                    upgradeDictionary.Add(extension, new List<UpgradeMethod>());
                }
                upgradeDictionary[extension].Add(instance);
            }
        }

        internal static string ExecuteUpgrade(string path)
        {
            string outData = string.Empty;
            List<UpgradeMethod> upgradeMethods = new List<UpgradeMethod>();
            // Check if the file matches a supported extension
            // PackageInfo is a special case, it doesn't have a unique extension and therefore needs a special case
            if(path.ToLowerInvariant().EndsWith(UpgradeMethod.PackageUpgradeExtension))
                upgradeDictionary.TryGetValue(UpgradeMethod.PackageUpgradeExtension, out upgradeMethods);
            
            // Only paths ending in packageinfo.json are matched, in any letter case. For any other
            // file the result is an empty string.
            if(upgradeMethods.Count > 0)
            {
                string inData = File.ReadAllText(path);
                JsonNode jsonDoc = JsonNode.Parse(inData);
                string version = "0.0.0";
                // Break down the version
                if(jsonDoc["version"] != null)
                   version = jsonDoc["version"].GetValue<string>();
                // A file without a "version" field counts as 0.0.0, so every registered upgrade is
                // newer and runs.
                Version v = new Version(version);
                // Upgrades run in ascending version order, so each one sees the output of the
                // previous one. Only upgrades strictly newer than the file's version run; an equal
                // version is skipped.
                foreach(UpgradeMethod upgrade in upgradeMethods.OrderBy(item => item.Version))
                {
                    if(upgrade.Version > v)
                    {
                        // Perform upgrade
                        upgrade.UpgradeData(jsonDoc, context ??= new Dictionary<string, object>());
                    }
                }
                // Output is the compact JSON of the whole document after all applicable upgrades.
                outData = jsonDoc.ToJsonString();
            }
            return outData;
        }

        /// <summary>
        /// Ends an upgrade run by releasing the shared context that was passed to each
        /// UpgradeMethod.
        /// </summary>
        internal static void CompleteUpgrade()
        {
            context = null;
        }
    }
}
