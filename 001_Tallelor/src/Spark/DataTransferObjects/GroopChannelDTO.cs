/*
 * Links a groop to one channel through the channel's Guid, and carries that channel's name and its
 * track type as a SparkTrackType.
 */
using global::System;
using System.Runtime.Serialization;
using Tallelor.Spark;

namespace Tallelor.Spark.DataTransferObjects
{
    [DataContract]
    public class GroopChannelDTO : DataTransferObjectBase
    {
        [DataMember]
		public Guid ChannelID { get; set; }

        [DataMember]
		public SparkTrackType TrackType { get; set; }

        [DataMember]
		public string ChannelName { get; set; }
    }
}
