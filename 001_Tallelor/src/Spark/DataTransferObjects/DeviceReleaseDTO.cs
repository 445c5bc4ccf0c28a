/*
 * Describes a release offered to a device. It holds the release Guid, track type, channel, release
 * and container names, and two version strings, AvailableToVersion and ContainerVersion, which are
 * carried as text without parsing.
 */
using global::System;
using System.Runtime.Serialization;
using Tallelor.Spark;

namespace Tallelor.Spark.DataTransferObjects
{
    [DataContract]
    public class DeviceReleaseDTO : DataTransferObjectBase
    {
        [DataMember]
		public Guid ReleaseID { get; set; }

        [DataMember]
		public SparkTrackType TrackType { get; set; }

        [DataMember]
		public string ChannelName { get; set; }

        [DataMember]
		public string ReleaseName { get; set; }

        [DataMember]
		public string ContainerName { get; set; }

        [DataMember]
		public string AvailableToVersion { get; set; }

        [DataMember]

        public string ContainerVersion { get; set; }
    }
}
