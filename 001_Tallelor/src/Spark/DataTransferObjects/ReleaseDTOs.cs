using Tallelor.Utility;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace Tallelor.Spark.DataTransferObjects
{
    /// <summary>
    /// Contains a collection of ChannelDTOs.
    /// </summary>
    /// <seealso cref="System.Collections.Generic.List&lt;Tallelor.Spark.Common.DataTransferObjects.ChannelDTO&gt;" />
    [CollectionDataContract]
    public class ChannelDTOCollection : List<ChannelDTO> { }

    /// <summary>
    /// Contains information about an Spark Release Channel.
    /// </summary>
    /// <seealso cref="System.Runtime.Serialization.IExtensibleDataObject" />
    [DataContract]
    public class ChannelDTO : DataTransferObjectBase
    {
        /// <summary>
        /// Gets or sets the channel identifier.
        /// </summary>
        /// <value>
        /// The channel identifier.
        /// </value>
        [DataMember]
        public Guid ChannelID { get; set; }

        /// <summary>
        /// Gets or sets the name.
        /// </summary>
        /// <value>
        /// The name.
        /// </value>
        [DataMember]
        public string Name { get; set; }
    }

    /// <summary>
    /// Collection of releases.
    /// </summary>
    /// <seealso cref="System.Collections.Generic.List&lt;Tallelor.Spark.Common.DataTransferObjects.ReleaseDTO&gt;" />
    [CollectionDataContract]
    public class ReleaseDTOCollection : List<ReleaseDTO> { }

    /// <summary>
    /// Data Transfer Object that defines properties of a Release.
    /// </summary>
    [DataContract]
    public class ReleaseDTO : DataTransferObjectBase
    {
        /// <summary>
        /// Gets or sets the release identifier.
        /// </summary>
        /// <value>
        /// The release identifier.
        /// </value>
        [DataMember]
        public Guid ReleaseID { get; set; }

        /// <summary>
        /// Gets or sets the name of the channel.
        /// </summary>
        /// <value>
        /// The name of the channel.
        /// </value>
        [DataMember]
        public string ChannelName { get; set; }

        /// <summary>
        /// Gets or sets the available to version.
        /// </summary>
        /// <value>
        /// The available to version.
        /// </value>
        [DataMember]
        public string AvailableToVersion { get; set; }

        /// <summary>
        /// Gets or sets the type of the container.
        /// </summary>
        /// <value>
        /// The type of the container.
        /// </value>
        [DataMember]
        public SparkContainerType ContainerType { get; set; }

        /// <summary>
        /// Gets or sets the type of the track.
        /// </summary>
        /// <value>
        /// The track type.
        /// </value>
        [DataMember]
        public SparkTrackType TrackType { get; set; }

        /// <summary>
        /// Gets or sets the name of the release.
        /// </summary>
        /// <value>
        /// The name.
        /// </value>
        [DataMember]
        public string ReleaseName { get; set; }

        /// <summary>
        /// Gets or sets the name of the container.
        /// </summary>
        /// <value>
        /// The name of the container.
        /// </value>
        [DataMember]
        public string ContainerName { get; set; }

        /// <summary>
        /// Gets or sets the container version.
        /// </summary>
        /// <value>
        /// The container version.
        /// </value>
        [DataMember]
        public string ContainerVersion { get; set; }

        /// <summary>
        /// Gets or sets the release notes.
        /// </summary>
        /// <value>
        /// The release notes.
        /// </value>
        [DataMember]
        public string ReleaseNotes { get; set; }

        /// <summary>
        /// Gets or sets the install path.
        /// </summary>
        /// <value>
        /// The install path.
        /// </value>
        [DataMember]
        public string LaunchPath { get; set; }

        /// <summary>
        /// Gets or sets the install command.
        /// </summary>
        /// <value>
        /// The install command.
        /// </value>
        [DataMember]
        public string InstallCommand { get; set; }

        /// <summary>
        /// Gets or sets the un install command.
        /// </summary>
        /// <value>
        /// The un install command.
        /// </value>
        [DataMember]
        public string UnInstallCommand { get; set; }

        /// <summary>
        /// Gets or sets the size.
        /// </summary>
        /// <value>
        /// The size.
        /// </value>
        [DataMember]
        public long SizeInBytes { get; set; }

        /// <summary>
        /// Gets or sets the size of the original file in bytes.
        /// </summary>
        /// <value>
        /// The size of the original file in bytes.
        /// </value>
        [DataMember]
        public long OriginalFileSizeInBytes { get; set; }

        /// <summary>
        /// Gets the size in readable bytes.
        /// </summary>
        /// <value>
        /// The size in readable bytes.
        /// </value>
        public string SizeInReadableBytes
        {
            // Not a DataMember: the display text is rebuilt from SizeInBytes on every read and is
            // never sent.
            get { return StringUtilities.GetByteFormattedSize(SizeInBytes); }
        }

        /// <summary>
        /// Gets the original size in readable bytes.
        /// </summary>
        public string OriginalFileSizeInReadableBytes
        {
            // Also derived and not serialized; it follows OriginalFileSizeInBytes, which can
            // differ from SizeInBytes.
            get { return StringUtilities.GetByteFormattedSize(OriginalFileSizeInBytes); }
        }


        /// <summary>
        /// Gets all contents of the file.
        /// </summary>
        /// <value>
        /// All contents.
        /// </value>
        [DataMember]
        public ReleaseFileCollection Contents { get; set; }

        /// <summary>
        /// Gets or sets the dependencies.
        /// </summary>
        /// <value>
        /// The dependencies.
        /// </value>
        [DataMember]
        public ReleaseDTOCollection Dependencies { get; set; }

        /// <summary>
        /// Gets or sets the metadata.
        /// </summary>
        /// <value>
        /// The metadata.
        /// </value>
        [DataMember]
        public MetadataCollection Metadata { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether this <see cref="ReleaseDTO"/> is protected. 
        /// Protected containers live on secondary containers have the same name as their counterparts, except
        /// have a .lck extension added on to the name.
        /// </summary>
        [DataMember]
        public bool? Protected { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether this <see cref="ReleaseDTO"/> is a zip file. 
        /// Zip files passed with this flag should not be unzipped before launching.
        /// </summary>
        [DataMember]
        public bool? ZipFile { get; set; }

        /// <summary>
        /// Not a DataMember, so it is computed on each read and never serialized. It returns only
        /// the first Contents entry whose path ends in ".pv1", or null when none does. The ordinal,
        /// case-sensitive match means a path ending in ".PV1" is not found.
        /// </summary>
        public ReleaseFileDTO PV1FileItem
        {
            // This throws NullReferenceException when Contents was absent from the payload and
            // stayed null, or when any entry checked has a null Path.
            get { return Contents.FirstOrDefault(x => x.Path.EndsWith(".pv1")); }
        }
    }

    /// <summary>
    /// Contains a collection of meta data.
    /// </summary>
    /// <seealso cref="System.Collections.Generic.List&lt;Tallelor.Spark.Common.DataTransferObjects.MetadataDTO&gt;" />
    [CollectionDataContract]
    public class MetadataCollection : List<MetadataDTO> { }

    /// <summary>
    /// Describes metadata.
    /// </summary>
    [DataContract]
    public class MetadataDTO : DataTransferObjectBase
    {
        /// <summary>
        /// Gets or sets the key.
        /// </summary>
        /// <value>
        /// The key.
        /// </value>
        [DataMember]
        public string Key { get; set; }

        /// <summary>
        /// Gets or sets the value.
        /// </summary>
        /// <value>
        /// The value.
        /// </value>
        [DataMember]
        public string Value { get; set; }
    }

    /// <summary>
    /// Contains a collection of release file items.
    /// </summary>
    /// <seealso cref="System.Collections.Generic.List&lt;Tallelor.Spark.Common.DataTransferObjects.ReleaseFileDTO&gt;" />
    [CollectionDataContract]
    public class ReleaseFileCollection : List<ReleaseFileDTO> { }

    /// <summary>
    /// DTO for release files.
    /// </summary>
    [DataContract]
    public class ReleaseFileDTO : DataTransferObjectBase
    {
        /// <summary>
        /// Gets or sets the path.
        /// </summary>
        /// <value>
        /// The path.
        /// </value>
        [DataMember]
        public string Path { get; set; }

        /// <summary>
        /// Gets or sets the download token.
        /// </summary>
        /// <value>
        /// The download token.
        /// </value>
        [DataMember]
        public string DownloadToken { get; set; }

        /// <summary>
        /// Gets or sets the size in bytes.
        /// </summary>
        /// <value>
        /// The size in bytes.
        /// </value>
        [DataMember]
        public long SizeInBytes { get; set; }

        /// <summary>
        /// Gets or sets the hash.
        /// </summary>
        /// <value>
        /// The hash.
        /// </value>
        [DataMember]
        public string Hash { get; set; }
    }

    #region Classes

    /// <summary>
    /// Contains a collection of release names.
    /// </summary>
    /// <seealso cref="System.Collections.Generic.List&lt;Tallelor.Spark.Common.DataTransferObjects.ReleaseNameDTO&gt;" />
    [CollectionDataContract]
    public class ReleaseNameDTOCollection : List<ReleaseNameDTO> { }

    /// <summary>
    /// Wrapper for release name.
    /// </summary>
    /// <seealso cref="Tallelor.Spark.DataTransferObjects.DataTransferObjectBase" />
    [DataContract]
    public class ReleaseNameDTO : DataTransferObjectBase
    {
        /// <summary>
        /// Gets or sets the name of the release.
        /// </summary>
        /// <value>
        /// The name of the release.
        /// </value>
        [DataMember]
        public string ReleaseName { get; set; }
    }
    #endregion
}
