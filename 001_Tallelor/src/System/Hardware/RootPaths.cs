namespace Tallelor.System.Hardware
{
    /// <summary>
    /// Represented an enum of all paths that are supported. 
    /// The values from this enum will be fed into this RootPath to retrieve them from the Platform.PathProvider().Root(RootPaths)
    /// </summary>
    public enum RootPaths
    {
        ApplicationRoot, //application_root_path 
        BackupRoot,  //backup_root_path
        DependencyRoot, //dependency_root_path
        TempRoot, //temp_dir_root_path 
        FactoryRoot, //factory_root_path
        LogRoot, //log_root_path
        CloudRoot, //cloud_root_path 
        ServiceDataRoot, // service_data_root_path
    }
}
