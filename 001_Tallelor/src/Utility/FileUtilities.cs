using System.IO;
using System;


namespace Tallelor.Utility
{
    public class FileUtilities
    {
        /// <summary>
        /// root is only used for progress messages; subdirectories are listed before copying so new
        /// folders created under the source are skipped.
        /// </summary>
        public static void CopyDirectory(string sourceDir, string destinationDir, bool recursive, IProgress<string> progressInfo, string root = "")
        {
            // Get information about the source directory
            var dir = new DirectoryInfo(sourceDir);

            // Check if the source directory exists
            if (!dir.Exists)
                throw new DirectoryNotFoundException("Source directory not found: " + dir.FullName);

            // Cache directories before we start copying
            DirectoryInfo[] dirs = dir.GetDirectories();

            //Report new directory
            progressInfo?.Report("Creating Directory " + root);

            // Create the destination directory
            Directory.CreateDirectory(destinationDir);

            // Get the files in the source directory and copy to the destination directory
            foreach (FileInfo file in dir.GetFiles())
            {
                string targetFilePath = Path.Combine(destinationDir, file.Name);
                progressInfo?.Report("  Copying " + file.Name);
                // Existing files at the destination are overwritten.
                file.CopyTo(targetFilePath, true);
            }

            // If recursive and copying subdirectories, recursively call this method
            if (recursive)
            {
                foreach (DirectoryInfo subDir in dirs)
                {
                    // Produces report paths such as "\a\b" relative to the first call.
                    string subRoot = root + Path.DirectorySeparatorChar + subDir.Name;
                    string newDestinationDir = Path.Combine(destinationDir, subDir.Name);
                    CopyDirectory(subDir.FullName, newDestinationDir, true, progressInfo, subRoot);
                }
            }
        }

    }
}
