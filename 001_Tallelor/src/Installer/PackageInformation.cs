/*
 * Holds package metadata read from a JSON file and path helpers that resolve against that file's
 * folder. It also provides extensions that map package types to file extensions and platform
 * families to runtime ids. LoadPackageInformation runs the upgrade step on the file to get JSON,
 * deserializes it, sets the running app's version and records the file's full path, which the path
 * helpers need. CopyAsPackageHeader makes a separate header copy in which every non-empty security
 * string is RSA-encrypted with a given XML key.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Tallelor.Services.Install;
using Tallelor.System;
using Tallelor.Utility;

namespace Tallelor.Installer
{
  public static class PlatformExtensions
  {
    /// <summary>
    /// The two known types give ".opv" or ".opvClear" (no dot when includeSeparator is false). Any
    /// other type returns an empty string, even when a separator was asked for.
    /// </summary>
    public static string GetFileExtension(this PackageType packageType, bool includeSeparator = true)
    {
      var sb = new StringBuilder();
      if ( includeSeparator ) sb.Append( '.' );

      if      ( packageType == PackageType.opvEncrypted ) sb.Append( "opv" );
      else if ( packageType == PackageType.opvClear )     sb.Append( "opvClear" );
      else                                                return string.Empty;

      return sb.ToString();
    }

    /// <summary>
    /// The result is used by PackagingUtility to keep only the matching "runtimes" subfolders;
    /// unlisted families map to "any".
    /// </summary>
    public static string GetRuntimeId( this PlatformFamily family )
    {
      switch ( family )
      {
        case PlatformFamily.Windows64:
          return "win";

        case PlatformFamily.OpenViewLinux:
        case PlatformFamily.RaspberryPiOS32:
        case PlatformFamily.Ubuntu64:
          return "linux";

        default:
          return "any";
      }
    }
  }

  /// <summary>
  /// The package information is a serialization of the information we wish to store in the
  /// content package. It is used on the target to store the data required at installation and
  /// stored to generate the package on the development system.
  /// </summary>
  public class PackageInformation : PackageHeader
  {
    #region Members and Properties

    public ApplicationType ApplicationType { get; set; } = ApplicationType.Dotnet;
    public UserInterfaceType UserInterfaceType { get; set; } = UserInterfaceType.Storyboard;

    public string Version { get; set; }
    public string ExecCommand { get; set; }
    public string PackageName { get; set; }
    public string PackageDescription { get; set; }
    public string ApplicationVersion { get; set; }
    public string PackageApplicationFolder { get; set; }
    public string PackageOutputDirectory { get; set; }
    public string StartupLogoPath { get; set; }

    public StoryboardInformation StoryboardInfo { get; set; }

    public QtInformation QtInfo { get; set; }

    public DotNetInformation DotNetInfo { get; set; }

    public CppInformation CppInfo { get; set; }

    public bool IsFactoryInstall { get; set; } = false;

    public Dictionary<uint, string> CanCalibrationFiles { get; set; } = new();


    private string originalFilePath;
    #endregion Members and Properties

    /// <summary>
    /// originalFilePath is set only here, so the path helpers work only on instances loaded this
    /// way. Version is replaced with the running app's version, whatever the file held.
    /// </summary>
    public static PackageInformation LoadPackageInformation(string path)
    {
      string json = UpgradeEngine.ExecuteUpgrade(path);
      
      PackageInformation result = JsonUtility.Deserialize<PackageInformation>(json);
      result.Version = VersionUtility.GetAppVersionString();
      result.originalFilePath = Path.GetFullPath(path);
        
      return result;
    }
    
    /// <summary>
    /// Resolves PackageApplicationFolder against the info file's folder, e.g. /p/app.json with
    /// "bin" gives /p/bin.
    /// </summary>
    public string GetApplicationFullPath()
    {
      string fullName = Path.Combine( Path.GetDirectoryName( originalFilePath ), PackageApplicationFolder );
      fullName = Path.GetFullPath( fullName );

      return fullName;
    }

    public string GetOutputFullPath()
    {
      // Empty means no output directory is configured; GetOutputRelativePath checks for this.
      if ( PackageOutputDirectory is null ) return string.Empty;
      
      string fullName = Path.Combine( Path.GetDirectoryName( originalFilePath ), PackageOutputDirectory);
      // E.g. output folder "out", PackageName "demo", type opvEncrypted gives <info
      // folder>/out/demo.opv.
      return Path.Combine( fullName, PackageName + PackageType.GetFileExtension() );
    }

    public string GetOutputRelativePath()
    {
      string fullName = GetOutputFullPath();
      // Relative to the info file's folder, e.g. "out/demo.opv".
      return fullName.Length == 0 ? string.Empty : Path.GetRelativePath( Path.GetDirectoryName( originalFilePath ), fullName );
    }

    internal PackageHeader CopyAsPackageHeader( string signingKey )
    {
      // A JSON round trip gives a separate PackageHeader object, so setting the encrypted fields
      // leaves this instance unchanged.
      var independent = JsonUtility.Deserialize<PackageHeader>( JsonUtility.Serialize( this ) );
      // Each secret is encrypted as UTF-8 bytes with key size 2048. Null or empty values are
      // skipped and their data field is left as copied.
      if ( independent.SecurityModelNumber?.Length > 0 )
        independent.SecurityModelNumberData = RSAEncryption.EncryptWithXmlKey( Encoding.UTF8.GetBytes( independent.SecurityModelNumber ), signingKey, 2048 );

      if ( independent.SecurityPassKey?.Length > 0 )
        independent.SecurityPassKeyData = RSAEncryption.EncryptWithXmlKey( Encoding.UTF8.GetBytes( independent.SecurityPassKey ), signingKey, 2048 );

      if ( independent.SecuritySerialNumber?.Length > 0 )
        independent.SecuritySerialNumberData = RSAEncryption.EncryptWithXmlKey( Encoding.UTF8.GetBytes( independent.SecuritySerialNumber ), signingKey, 2048 );

      return independent;
    }

    public string GetSparkChannelName()
    {
        return Spark.SparkCustomerTools.CreateChannelName( PackageName, ApplicationId.ToString() );
    }

    public string GetPackageInfoPath()
    {
        return originalFilePath;
    }
  }

  public class StoryboardInformation
  {
  }

  public class DotNetInformation
  {
    public string ProjectPath { get; set; }
    public string PublishProfile { get; set; }
  }

  public class CppInformation
  {
    public string ProjectPath { get; set; }
  }

  public class QtInformation
  {
  }
}
