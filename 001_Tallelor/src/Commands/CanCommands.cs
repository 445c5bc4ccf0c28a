/*
 * Provides two command-line operations that pass their string arguments unchanged to
 * CanMetadataTools. One converts a Vector CAN database (.dbc) into a CAN calibration JSON file.
 * The other generates message class definitions from such a calibration file for a chosen
 * namespace, base class and target language.
 */
using Tallelor.Installer;
using Tallelor.Services.Can;
using Tallelor.System;
using System;
using System.IO;

namespace Tallelor.Commands
{
    [CommandLinePlugin]
    static class CanCommands
    {
        /// <summary>
        /// The bracketed arguments in the attribute text appear in the same order as the method's
        /// parameters.
        /// </summary>
        [CommandLineMethod("     --GenerateCalibrationFromDBC: Generate Configuration File from DBC\r\n            [PathToDBC] Path to Vector CAN Database File (.dbc)\r\n            [PathToDestinationFile] Path to Output OpenPV CAN Calibration File (.cancalibration.json)")]
        static void GenerateCalibrationFromDBC(string pathToDBC, string pathToDestinationFile)
        {
            CanMetadataTools.GenerateCalibrationFromDBC(pathToDBC, pathToDestinationFile);
        }

        [CommandLineMethod("     --GenerateCANClasses: Generate Model Classes from Configuration File\r\n            [PathToCalibrationFile] Path to Output OpenPV CAN Calibration File (.cancalibration.json\r\n            [PathToOutputFolder] Folder where Class Definitions will be created\r\n            [NameSpace] NameSpace for Output Classes\r\n            [BaseClass] Base Class (or View Model) for Output Classes\r\n            [Language] Dotnet or Cpp Supported")]
        static void GenerateCANClasses(
            string pathToCalibrationFile,
            string pathToOutputFolder,
            string nameSpace,
            string baseClass,
            string language)
        {
            // The language text must exactly match an ApplicationType member name, including case,
            // or be its numeric value. Otherwise Enum.Parse throws ArgumentException before any
            // classes are generated.
            CanMetadataTools.GenerateMessageClasses(pathToCalibrationFile, pathToOutputFolder, nameSpace, baseClass, Enum.Parse<ApplicationType>(language));
        }
    }
}
