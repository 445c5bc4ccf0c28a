/*
 * Routes the --Test command to one of several test routines, chosen by its first argument. The
 * match is exact and case-sensitive, and an unknown name prints a message. An empty argument list
 * does nothing, and any arguments after the first are ignored.
 */
using System;
using Tallelor.Services.Iot;
using Tallelor.System;
using Tallelor.Services.IO;
using Tallelor.Utility;
using Renci.SshNet;
using Tallelor.Services.Network.ESPWifi;
using Tallelor.Services.System.Platform;
using Tallelor.Services.Network.Platform;

namespace Tallelor.Commands
{
    [CommandLinePlugin]
    static class TestCommands
    {
        [CommandLineMethod(@"     --Test: Run Test Script
            [WiFi] Test WiFi Directly
            [WiFiService] Test WiFi Via Tallelor Services
            [SystemService] Test System Services
            [MonitorIgnitionNotification] Test Ignition Pin Notifications
            [IOService] Test IO on the Display.")]
        static void Test(string[] args)
        {
            if (args.Length >= 1)
            {
                // For example, 'WiFiService' runs the network service test, while 'wifiservice'
                // falls through to the unrecognized branch.
                if (args[0] == "WiFi")
                    ESPTest.RunTest();
                else if (args[0] == "WiFiService")
                    NetworkTests.TestNetworkService();
                else if (args[0] == "SystemService")
                    SystemTests.TestSystemService();
                else if (args[0] == "MonitorIgnitionNotification")
                    SystemTests.MonitorIgnitionNotification();
                else if (args[0] == "IOService")
                    IOTests.TestIOService();
                else
                    Console.WriteLine("Unrecognized test: " + args[0]);
            }
        }
    }
}
