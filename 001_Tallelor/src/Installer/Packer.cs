using System.Security.Cryptography;
using Tallelor.Services.Install;
using Tallelor.System;
using Tallelor.System.Hardware;
using Tallelor.Utility;
using Mono.Unix;
using RSAParameters = System.Security.Cryptography.RSAParameters;

namespace Tallelor.Installer
{
    /// <summary>
    /// Zero (Unknown) defers to the manifest; the others decide how file permissions are set on
    /// install.
    /// </summary>
    public enum ApplicationType
    {
        /// <summary>
        /// Default settings for this package, only used if not specified in the Manifest.
        /// </summary>
        Unknown = 0,
        /// <summary>
        /// The package is a script or application that runs from the shell
        /// Any other file extensions will be copied preserving file permissions.
        /// </summary>
        Script,
        /// <summary>
        /// The package is a .NET 6 or above application
        /// dll and other file extensions will have their permissions set to 666 and copied to the application folder
        /// </summary>
        Dotnet,
        /// <summary>
        /// Node Application - copies all files and gives execute permissions to all files.
        /// </summary>
        Node,
        /// <summary>
        /// The package is a native application.
        /// Any other file extensions will be copied preserving file permissions.
        /// </summary>
        Cpp,
    }

    /// <summary>
    /// Member names are lowercase as written; they may appear in serialized data, so renaming them
    /// can break reading.
    /// </summary>
    public enum PackageType
    {
        unknown = 0,
        opvEncrypted = 1,
        opvClear = 2,
    }

    public enum UserInterfaceType
    {
        None = 0,
        Storyboard = 1,
        Qt = 2
    }

    /// <summary>
    /// Bit flags meant to be combined, for example 0x01 | 0x04 = 0x05 asks for a pass key and a
    /// matching model number.
    /// </summary>
    public enum SecurityModes
    {
        None = 0x00, // No Security
        PassKeyOnInstall = 0x01, // Package Requires a Pass Key to install
        PassKeyOnOverwrite = 0x02, // Package Requires a Pass Key to overwrite
        ModelNumberLocked = 0x04, // Package Requires matching the model number - Typically Factory Only
        SerialNumberLocked = 0x08, // Package Requires matching the serial number to Install - Typically Development only
        UnencryptedFile = 0x10,
    }

}
