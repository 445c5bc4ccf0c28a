using System.Text.Json.Nodes;

namespace Tallelor.Utility
{
    /// <summary>
    /// Upgrader class that is called by the package manager on file extract.
    /// Facilitates the need to ensure that all files are accounted for.
    /// </summary>
    internal abstract class UpgradeMethod
    {
        /// <summary>
        /// ExecuteUpgrade matches this against the end of the lower-cased path, not just the
        /// extension. Any file named like this qualifies, wherever it sits.
        /// </summary>
        public const string PackageUpgradeExtension = "packageinfo.json";

        /// <summary>
        /// Gets the specific version number of the upraded package.
        /// </summary>
        public Version Version { get; private set; }

        /// <summary>
        /// Gets the file extension that this upgrade method applies to.
        /// </summary>
        public string Extension { get; private set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="UpgradeMethod" /> class.
        /// </summary>
        /// <param name="path">File extension for the file to check for upgrade.</param>
        /// <param name="version">The version this upgrade matches to.</param>
        protected UpgradeMethod(string path, long version)
        {
            // Stored as given; UpgradeEngine lower-cases it when registering.
            Extension = path;
            // The number needs at least seven digits: one for major, one for minor, then five for
            // build. For example, 1200042 becomes "1.2.00042", which is Version 1.2.42. Any digits
            // after the seventh are ignored, and fewer than seven throw.
            Version = new Version($"{version.ToString()[0]}.{version.ToString()[1]}.{version.ToString().Substring(2,5)}");
        }

        protected UpgradeMethod(string path, string version)
        {
            Extension = path;
            // The string must parse as a Version, e.g. "1.2.3", or construction throws.
            Version = new Version($"{version}");
        }

        /// <summary>
        /// Method that performs operations on the file prior to write.
        /// </summary>
        /// <param name="document">JsonNode. Contains the json data for the current upgrade.</param>
        /// <param name="context">context that allows the upgrade to add data that can be used in additional upgrades</param>
        public abstract void UpgradeData(JsonNode document, Dictionary<string, object> context);
    }
}
