namespace Tallelor.System.Hardware
{
    /// <summary>
    /// Represented an enum of all paths that are supported for meta data and factory install files. 
    /// The values from this enum will be fed into this RootPath to retrieve them from the Platform.PathProvider().File(Value)
    /// </summary>
    public enum FactoryPaths
    {
        HardwareRoot,
        HardwareInformationFile,
        HardwareDeviceSigningKeyFile,
        HardwarePackageValidationKeyFile,
        HardwareManifestFile,
        HardwareManifestSignatureFile,
        ApplicationScriptFile,
        HardwareDeviceSigningPublicKeyFile,
    }
}
