/*
 * Defines two container search-criteria objects. The first filters by related channel Guid,
 * release, name, version and a track type given as text rather than as SparkTrackType. The second
 * uses only strings.
 */
using global::System;
using System.Runtime.Serialization;
using Tallelor.Spark;

namespace Tallelor.Spark.DataTransferObjects
{
    [DataContract]
    public class ContainerSearchDTO : DataTransferObjectBase
    {
        [DataMember]
		public Guid RelatedChannelID { get; set; }

        [DataMember]
		public string RelatedRelease { get; set; }

        [DataMember]
		public string ContainerName { get; set; }

        [DataMember]
        public string ContainerVersion { get; set; }

        [DataMember]
        public string TrackType { get; set; }
    }

    /// <summary>
    /// String-only variant that is keyed by channel name instead of a channel Guid.
    /// </summary>
    [DataContract]
    public class ClientContainerSearchDTO : DataTransferObjectBase
    {
        [DataMember]
        public string ChannelName { get; set; }

        [DataMember]
        public string ContainerNameFilter { get; set; }

        [DataMember]
        public string ContainerVersionFilter { get; set; }
    }
}
