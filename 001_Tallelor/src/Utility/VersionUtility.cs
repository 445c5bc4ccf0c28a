using Tallelor.ServiceFramework;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace Tallelor.Utility
{
    /// <summary>
    /// Utility class for getting current app version information, and creating version strings.
    /// </summary>
    public class VersionUtility
    {
        /// <summary>
        /// Gets the App Version as a string
        /// </summary>
        /// <returns>String</returns>
        public static string GetAppVersionString()
        {
            // Throws if GetAppVersion returns null instead of a Version.
            return GetAppVersion().ToString();
        }

        /// <summary>
        /// Version Information for the current executable assembly.
        /// </summary>
        /// <returns>Version or null is not executable.</returns>
        public static Version GetAppVersion()
        {
            // GetExecutingAssembly is the assembly containing this class, so this is the library's
            // version, not necessarily the entry program's.
            return global::System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
        }
    }
}
