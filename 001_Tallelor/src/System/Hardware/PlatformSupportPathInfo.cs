/*
 * Finds a PlatformSupport folder once, when the type is first used, by walking up from the running
 * executable. It then builds the per-platform support and resource paths beneath that folder.
 */
namespace Tallelor.System.Hardware;
public static class PlatformSupportPathInfo
{
    public const string PlatformSupportRootFolderName = "PlatformSupport";

    
    private static string platformSupportFolder;

    static PlatformSupportPathInfo()
    {
        var path = Environment.ProcessPath;
        //the process path should be something like /usr/local/Tallelor/current/{XX} - {VERSION}/{main executable name}.
        //this will walk up from there looking for the path to the platform folders.  
        while (!string.IsNullOrEmpty(path))
        {
            // Each pass moves up one directory, starting with the executable's own folder. Parent
            // is null at the filesystem root, which ends the loop with the folder left unset. A
            // directory whose name ends in PlatformSupport is taken as it is; otherwise, a
            // PlatformSupport child of it is checked.
            path = new DirectoryInfo(path).Parent?.FullName;
            if (path != null)
            {
                if (path.EndsWith(PlatformSupportRootFolderName))
                {
                    platformSupportFolder = path;
                    break;
                }

                var testPath = Path.Combine(path, PlatformSupportRootFolderName);
                if (Directory.Exists(testPath))
                {
                    platformSupportFolder = testPath;
                    break;
                }
            }
        }
    }

    public static string GetPlatformFolderName(PlatformFamily platform)
    {
        // e.g. OpenViewLinux gives "OpenViewLinux_TargetSupport".
        return $"{platform}_TargetSupport";
    }

    public static string GetPlatformSupportPath(PlatformFamily platform)
    {
        // Directory.Exists is false for a null path, so a failed search surfaces here as an
        // exception and not at type initialization.
        if(!Directory.Exists(platformSupportFolder))
        {
            throw new ApplicationException("The path to the PlatformSupport folder could not be found relative to " + Environment.ProcessPath + ".   Platform Support Not Supported");
        }



        return Path.Combine(platformSupportFolder, GetPlatformFolderName(platform));
    }

    public static string GetPlatformResourcePath(PlatformFamily platform)
    {
        return Path.Combine(GetPlatformSupportPath(platform), "Resources");
    }
}
