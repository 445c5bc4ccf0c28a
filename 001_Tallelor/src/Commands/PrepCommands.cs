/*
 * Command-line handlers that prepare a target and read hardware identity. FactoryPrep and Prep
 * load the target and Spark connection JSON files, plus a manufacturing file for FactoryPrep. They
 * hand these to RemoteLinuxTools.Prep and exit with code 1 when it returns false. GetHardwareModel
 * and GetHardwareSerialNumber ask SystemService's interop object for one value each and print it
 * after a fixed label with no space.
 */
using System;
using System.IO;
using Tallelor.Services.System;
using Tallelor.Spark;
using Tallelor.System;
using Tallelor.Utility;
using Tallelor.System.Hardware;
using FileStream = System.IO.FileStream;

namespace Tallelor.Commands
{
    [CommandLinePlugin]
    static class PrepCommands
    {
        /// <summary>
        /// All three files are read and deserialized before any remote work starts, so a missing or
        /// unreadable file throws before the target is contacted.
        /// </summary>
        [CommandLineMethod(@"     --FactoryPrep: Stores Factory Information in the Cloud (PN/SN/MAC)
            [TargetConnectionInfoFile] - Connection Info File (JSON)
            [SparkConnectionInfoFile] - Spark Connection Info File (JSON)
            [ManufacturingInfoFile] - Manufacturing Info File (JSON) ")]
        static void FactoryPrep(string connectionInfoFile, string sparkConnectionInfoFile, string manufacturingInfoFile)
        {
            IProgress<string> progress = new LocalProgress<string>(info => { Console.WriteLine(info); });
            var targetInfo = JsonUtility.Deserialize<TargetConnectionInfo>(File.ReadAllText(connectionInfoFile));
            var connectionInfo = JsonUtility.Deserialize<SparkConnectionInfo>(File.ReadAllText(sparkConnectionInfoFile));
            var manufacturingInfo = JsonUtility.Deserialize<ManufacturingInfo>(File.ReadAllText(manufacturingInfoFile));
            var tools = new RemoteLinuxTools();
            if (!tools.Prep( targetInfo, connectionInfo, progress, manufacturingInfo))
            {
                Console.WriteLine("FactoryPrep failed.");
                Environment.Exit(1);
            }
        }

        [CommandLineMethod(@"     --Prep: Stores Factory Information in the Cloud (PN/SN/MAC)
            [TargetConnectionInfoFile] - Connection Info File (JSON)
            [SparkConnectionInfoFile] - Spark Connection Info File (JSON)")]
        static void Prep(string connectionInfoFile, string sparkConnectionInfoFile)
        {
            IProgress<string> progress = new LocalProgress<string>(info => { Console.WriteLine(info); });
            var targetInfo = JsonUtility.Deserialize<TargetConnectionInfo>(File.ReadAllText(connectionInfoFile));
            var connectionInfo = JsonUtility.Deserialize<SparkConnectionInfo>(File.ReadAllText(sparkConnectionInfoFile));
            var tools = new RemoteLinuxTools();
            // Passing null for the manufacturing information is the only difference from
            // FactoryPrep; a false result prints a message and exits the process with code 1.
            if (!tools.Prep(targetInfo, connectionInfo, progress, null))
            {
                Console.WriteLine("Prep failed.");
                Environment.Exit(1);
            }
        }
        [CommandLineMethod(@"     --GetHardwareModel: Get Model information to identify the hardware")]
        static void GetHardwareModel()
        {
            var serviceImplementation = SystemService.GetInterop();
            Console.WriteLine("HardwareModel:" + serviceImplementation.GetHardwareModel());
        }
        [CommandLineMethod(@"     --GetHardwareSerialNumber: Get UniqueId used to identify the hardware")]
        static void GetHardwareSerialNumber()
        {
            var serviceImplementation = SystemService.GetInterop();
            Console.WriteLine("HardwareSerialNumber:" + serviceImplementation.GetHardwareSerialNumber());
        }        
    }
}
