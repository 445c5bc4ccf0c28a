/*
 * Builds zip packages from folder trees or in-memory files, and extracts them while reporting
 * progress and log lines. The folder selectors pick a subfolder named after the application type
 * or platform family and fall back when it is missing. When packing, any path that contains
 * "runtimes" is kept only if it holds the target family's runtime id. Extraction rejects entries
 * that would resolve outside the output folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using Tallelor.Services.Install;
using Tallelor.System;

namespace Tallelor.Installer
{
  public class PackagingUtility
  {
    /// <summary>
    /// Falls back to the package root when there is no subfolder named after the type.
    /// </summary>
    internal static string SelectApplicationTypeFolder( string pathToPackage, ApplicationType projectType )
    {
      string folder = Path.Combine( pathToPackage, projectType.ToString() );
      if ( Directory.Exists( folder ) ) return folder;

      return pathToPackage;
    }


    /// <summary>
    /// Tries the family folder, then the "Any" folder, and otherwise returns null, which callers
    /// must handle.
    /// </summary>
    public static string SelectPlatformFolder( string pathToPackage, PlatformFamily family  )
    {
      string folder = Path.Combine( pathToPackage, family.ToString() );
      if ( Directory.Exists( folder ) ) return folder;

      folder = Path.Combine( pathToPackage, PlatformFamily.Any.ToString() );
      if ( Directory.Exists( folder ) ) return folder;

      return null;
    }


    public static void CreateZipPackage( string pathToPackage, string outputFile, PlatformFamily family, IProgress<InstallProgressInfo> progress = null, Dictionary<string, byte[]> additions = null  )
    {
      CreateZipPackage( new [] { pathToPackage }, outputFile, family, progress, additions );
    }

    public static void CreateZipPackage( string[] packageLocations, string outputFile, PlatformFamily family, IProgress<InstallProgressInfo> progress = null, Dictionary<string, byte[]> additions = null  )
    {
      // The delete is needed because ZipFile.Open in Create mode throws on an existing file.
      if ( File.Exists( outputFile ) )
        File.Delete( outputFile );

      using var zip = ZipFile.Open( outputFile, ZipArchiveMode.Create );
      foreach ( var location in packageLocations )
      {
        var files = Directory.GetFiles( location, "*", SearchOption.AllDirectories );
        foreach ( var file in files )
        {
          // For Windows64, a path under runtimes/win-x64 is kept and runtimes/linux-arm is
          // skipped. The check uses the host's separator character.
          if ( file.Contains("runtimes") && !file.Contains( $"runtimes{Path.DirectorySeparatorChar}{family.GetRuntimeId()}" ) )
            continue;
          
          // Entry names use forward slashes whatever the host OS.
          string relativePath = Path.GetRelativePath( location, file ).Replace( "\\", "/" );
          zip.CreateEntryFromFile( file, relativePath );
          progress?.Report( new InstallProgressInfo { Message = " Adding " + relativePath } );
        }
      }

      if ( additions is null ) return;

      // Additions are written after all folder files. Their keys become entry names as given, with
      // no runtime filtering.
      foreach ( var section in additions )
      {
        var entry = zip.CreateEntry( section.Key );
        using var stream = entry.Open();
        stream.Write( section.Value );
      }
    }


    public static void CreateFromDictionary( Dictionary<string, byte[]> files, string outputFile, PlatformFamily family )
    {
      if ( File.Exists( outputFile ) )
        File.Delete( outputFile );

      using var zip = ZipFile.Open( outputFile, ZipArchiveMode.Create );
      foreach ( var (key, value) in files )
      {
        // The filter checks the full key, before its first two characters are removed.
        if ( key.Contains("runtimes") && !key.Contains( $"runtimes{Path.DirectorySeparatorChar}{family.GetRuntimeId()}" ) )
          continue;
        
        // Drops the first two characters, e.g. "./app.dll" becomes "app.dll"; a key shorter than
        // two characters throws.
        var file = zip.CreateEntry( key.Substring( 2 ) );
        using var writer = new BinaryWriter( file.Open() );
        writer.Write( value );
      }
    }

    public static void ExtractPackage( string path, string outputPath, IProgress<InstallProgressInfo> progress, IProgress<InstallLogInfo> log )
    {
      var fi = new FileInfo( path );
      long originalLength = fi.Length;
      
      long bytesProcessed = 0;
      long progressPercent = 0;

      // An empty path means the current folder. The trailing separator keeps the prefix check
      // below from accepting a sibling such as "/out2" for "/out".
      string outputRoot = Path.GetFullPath( string.IsNullOrEmpty( outputPath ) ? "." : outputPath );
      if ( !Path.EndsInDirectorySeparator( outputRoot ) )
        outputRoot += Path.DirectorySeparatorChar;

      using var package = ZipFile.Open( path, ZipArchiveMode.Read );
      foreach ( var entry in package.Entries )
      {
        // An entry with an empty Name is a folder, which needs no extraction.
        if ( string.IsNullOrEmpty( entry.Name ) )
          continue;

        // This is a file, we need to extract it.
        bytesProcessed += entry.CompressedLength;
        string fileWithPath      = Path.GetFullPath( Path.Combine( outputRoot, entry.FullName ) );
        // Ordinal prefix match after full-path resolution catches ".." segments and rooted entry
        // names.
        if ( !fileWithPath.StartsWith( outputRoot, StringComparison.Ordinal ) )
          throw new InvalidDataException( "Package entry " + entry.FullName + " resolves outside of the output directory." );

        string outputDirectory   = Path.GetDirectoryName( fileWithPath );
        if ( !Directory.Exists( outputDirectory ) ) Directory.CreateDirectory( outputDirectory );
        // Existing files are overwritten.
        entry.ExtractToFile( fileWithPath, true );

        // Progress compares summed compressed sizes with the archive's file size. With 500 KB
        // compressed out of a 1000 KB file it reports 50. Zip headers add to the file size, so it
        // stays below 100.
        progressPercent = (int)( (float)bytesProcessed / (float)originalLength * 100.0f );
        log.Report( new InstallLogInfo{ LogMessage = "   Extracted " + entry.FullName, LogMessageType = LogMessageType.Information } );
        progress.Report( new InstallProgressInfo{ UpdatePercentOnly = true, PercentComplete = (int)progressPercent } );
      }
    }
  }
}
