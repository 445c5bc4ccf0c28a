/*
 * Checks whether the support packages for two platform families are present and match the running
 * tool's version, and holds the plain data and small view models around that check.
 * DependenciesCheckViewModel asks its parent MainViewModel for each platform's folder, reads a
 * version file from it, and records one message per problem in an observable list. It then sets
 * HasDependencies and InvalidPlatform, each of which raises a change notification. Settings and
 * RecentItem carry stored preferences and recent files, with RecentItem deriving a display name
 * and a shortened folder. NewItemViewModel hands accept and cancel to callbacks set by its
 * creator.
 */
using Tallelor.System;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;

namespace Tallelor.CustomerTools
{
    using Tallelor.Utility;

    class DependenciesCheckViewModel : ChildViewModelBase<MainViewModel>
    {
        bool hasDependencies = false;
        bool invalidPlatform = false;

        public bool HasDependencies
        {
            get
            {
                return this.hasDependencies;
            }
            set
            {
                this.hasDependencies = value;
                this.OnPropertyChanged( nameof( this.HasDependencies ) );
            }
        }
        public bool InvalidPlatform
        {
            get
            {
                return this.invalidPlatform;
            }
            set
            {
                this.invalidPlatform = value;
                this.OnPropertyChanged( nameof( this.InvalidPlatform ) );
            }
        }

        ObservableCollection<string> dependencyText = new ObservableCollection<string>();
        public ObservableCollection<string> MissingDependenciesText
        {
            get
            {
                return this.dependencyText;
            }
            set
            {
                this.dependencyText = value;
                this.OnPropertyChanged( nameof( this.MissingDependenciesText ) );
            }
        }

        public DependenciesCheckViewModel( MainViewModel customerToolsViewModel )
            : base( customerToolsViewModel )
        {
        }

        /// <summary>
        /// The message list is cleared first so that messages from an earlier call do not build up.
        /// Invalid platforms stop the check before any file is read. Otherwise both packages are
        /// checked, and HasDependencies ends true only when neither produced a message.
        /// </summary>
        public void CheckDependencies( PlatformFamily currentPlatform, PlatformFamily platformFamily)
        {
            var vInfo = global::System.Diagnostics.FileVersionInfo.GetVersionInfo( global::System.Reflection.Assembly.GetExecutingAssembly().Location );
            this.MissingDependenciesText.Clear();
            // A platform equal to its type's default value counts as not chosen, and the message
            // prints that default value.
            if (currentPlatform == default)
                this.MissingDependenciesText.Add( $"- {currentPlatform} Is Not valid. Please check the Platform Family Drop Down." );

            if (platformFamily == default)
                this.MissingDependenciesText.Add( $"- {platformFamily} Is Not a valid Platform. Please check the Platform Family Drop Down." );

            // At this point any message can only come from the platform checks above.
            if (this.MissingDependenciesText.Count > 0)
            {
                this.HasDependencies = false;
                this.InvalidPlatform = true;
            }
            else
            {
                this.InvalidPlatform = false;
                string commandPath = this.ParentViewModel.GetCommandLinePath();
                var currentPlatformPath = this.ParentViewModel.GetPlatformPath( currentPlatform );
                // For a platform folder C:\P\Foo, the version file looked for is
                // C:\P\Foo\Foo.zip.customertools.version.
                var currentVersionFilePath = $"{Path.Combine( currentPlatformPath, Path.GetFileNameWithoutExtension(currentPlatformPath))}.zip.customertools.version";
                if (File.Exists( currentVersionFilePath ))
                {
                    var data = File.ReadAllText( currentVersionFilePath );
                    var vals = data.Split( "." );
                    // Only the first two dot-separated parts are compared, with the file's major
                    // and minor version. For example, a file holding "3.2.9" matches an executable
                    // whose version is 3.2.x. int.Parse throws if either part is not an integer,
                    // and a file holding fewer than two parts throws on the index.
                    if(vInfo.FileMajorPart != int.Parse( vals[0] ) || vInfo.FileMinorPart != int.Parse(vals[1]))
                        MissingDependenciesText.Add( $"- {currentPlatform} Platform Support Package (Wrong Version)." );
                }
                else
                    MissingDependenciesText.Add( $"- {currentPlatform} Platform Support Package." );

                var newPlatformPath = this.ParentViewModel.GetPlatformPath( platformFamily );
                var newVersionFilePath = $"{Path.Combine( newPlatformPath, Path.GetFileNameWithoutExtension( newPlatformPath ) )}.zip.customertools.version";
                if (File.Exists( newVersionFilePath ))
                {
                    var data = File.ReadAllText( newVersionFilePath );
                    var vals = data.Split( "." );
                    if (vInfo.FileMajorPart != int.Parse( vals[0] ) || vInfo.FileMinorPart != int.Parse( vals[1] ))
                        MissingDependenciesText.Add( $"- {platformFamily} Platform Support Package (Wrong Version)." );
                }
                else
                    MissingDependenciesText.Add( $"- {platformFamily} Platform Support Package." );

                if (this.MissingDependenciesText.Count > 0)
                {
                    this.HasDependencies = false;
                }
                else
                    this.HasDependencies = true;
            }
            
        }

        /// <summary>
        /// Sets HasDependencies to true without rechecking and leaves the messages in place.
        /// </summary>
        internal void IgnorePluginManager()
        {
            this.HasDependencies = true;
        }

        internal void GoToAddIns()
        {
            this.ParentViewModel.Plugins.OpenPopup();
        }
    }

    /// <summary>
    /// Settings data. RecentItems starts as an empty list, so it is not null unless it is assigned.
    /// </summary>
    public class Settings
    {
        public string STMExecutable { get; set; }
        public string SparkFilterString { get; set; }
        public Tallelor.Spark.SparkTrackType SparkFilterTrack { get; set; }
        public bool SparkFiltersVisible { get; set; }
        public string LastUpgradePath { get; set; }
        public string CurrentVersion { get; set; }
        public List<RecentItem> RecentItems { get; set; } = new List<RecentItem>();

        public Settings()
        {

        }
    }

    public class RecentItem
    {
        public string Name { get; set; }
        public string FilePath { get; set; }
        public string FileName
        {
            get
            {
                return Path.GetFileName( this.FilePath );
            }
        }
        public string Description { get; set; }
        public string LocationShort
        {
            get
            {
                // The file's folder is cut to fewer than 75 characters for display.
                return ShortenPath( Path.GetDirectoryName( this.FilePath ), 75 );
            }
        }

        /// <summary>
        /// Replaces folder segments with "..." from the middle outward until the joined path is
        /// shorter than maxLength. If that is still not enough, the result is truncated.
        /// </summary>
        private string ShortenPath( string path, int maxLength )
        {
            int pathLength = path.Length;
            string[] pathSegments = path.Split( '\\' );
            // This is the middle index, not counting the last segment. For example, 5 segments
            // give index 2.
            int splitter = (pathSegments.Length - 1) / 2;
            int acceleration = splitter;
            string shortenedPath = "";

            shortenedPath = String.Join( '\\', pathSegments, startIndex: 0, count: pathSegments.Length );
            decimal slope = 0;
            int sign = 1;
            // The replaced indices run splitter, splitter again, +1, -1, +2, -2, and so on.
            // Because (int) truncates, the first step keeps the same index. With 5 segments that
            // is 2, 2, 3, 1, 4, and then 0 stops the loop. Segment 0 is therefore never replaced,
            // and with one or two segments the loop does not run.
            while (shortenedPath.Length >= maxLength && acceleration != 0 && acceleration != -1)
            {
                pathSegments[acceleration] = "...";
                shortenedPath = String.Join( '\\', pathSegments, startIndex: 0, count: pathSegments.Length );

                slope += 0.5m;
                sign *= -1;
                acceleration= splitter + (int)(slope * sign); //20 21 19 22

            }

            // This cut applies when replacing every allowed segment still left the path too long.
            return shortenedPath.Substring( 0, Math.Min( maxLength, shortenedPath.Length ) );


        }


    }

    public class CommandLineProgressInfo
    {
        public string Message { get; set; }
        public bool IsWriteLine { get; set; }
    }

    /// <summary>
    /// Holds the text for a dialog that asks for a new item. Its properties raise no change
    /// notifications. Accept and Cancel do nothing if no callback is set.
    /// </summary>
    public class NewItemViewModel : ViewModelBase
    {

        public string Title { get; set; }

        public string Label { get; set; }

        public string ItemText { get; set; }

        public string Hint { get; set; }

        public Action ItemAccepted { get; set; }

        public Action ItemCancelled { get; set; }

        internal void Accept()
        {
            this.ItemAccepted?.Invoke();
        }

        internal void Cancel()
        {
            this.ItemCancelled?.Invoke();
        }
    }





}
