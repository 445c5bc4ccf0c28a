/*
 * Resolves the roots under which systemd network files are read and written, choosing once in the
 * static constructor. On Windows these are etc/systemd and run/systemd below the network profile
 * data folder; elsewhere they are /etc/systemd and /run/systemd.
 */
using Tallelor.System;
using Tallelor.System.Hardware;
using System;
using System.IO;
using System.Xml.Serialization;

namespace Tallelor.Services.Network.Platform
{
    static class LinuxPathInfo
    {
        static string systemPath;
        static string runtimePath;
        static LinuxPathInfo()
        {
            if (OperatingSystem.IsWindows())
            {
                systemPath = Path.Combine(SystemInfo.HardwareInfo.TargetPathInfo.GetServiceDataPath(ServiceDataPaths.NetworkProfileFolder), "etc/systemd");
                runtimePath = Path.Combine(SystemInfo.HardwareInfo.TargetPathInfo.GetServiceDataPath(ServiceDataPaths.NetworkProfileFolder), "run/systemd");
            }
            else
            {
                systemPath = "/etc/systemd";
                runtimePath = "/run/systemd";
            }
        }

        public static String SystemManagerPath
        {
            get { return systemPath; }
        }

        public static String SystemManagerRuntimePath { get { return runtimePath; } }


        /// <summary>
        /// Path.Combine returns relativePath unchanged if it is rooted, so pass a relative path.
        /// Example on Linux: network/a.network gives /etc/systemd/network/a.network, and the
        /// runtime variant gives /run/systemd/network/a.network.
        /// </summary>
        public static string CreateSystemManagerPath(string relativePath)
        {
            return Path.Combine(SystemManagerPath, relativePath);
        }

        public static string CreateSystemManagerRuntimePath(string relativePath)
        {
            return Path.Combine(SystemManagerRuntimePath, relativePath);
        }
    }
}
