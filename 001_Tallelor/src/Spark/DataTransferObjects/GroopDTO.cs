/*
 * Describes a groop: its name, Guid, an item count, its channels and a security groop type. On
 * construction the channel list is empty and the type is SecurityGroopType.None, but
 * deserialization skips those initializers.
 */
using global::System;
using System.Runtime.Serialization;
using Tallelor.Spark;

namespace Tallelor.Spark.DataTransferObjects
{
    [DataContract]
    public class GroopDTO : DataTransferObjectBase
    {
        [DataMember]
		public string GroopName { get; set; }

        [DataMember]
		public Guid GroopID { get; set; }

        [DataMember]
		public int ItemCount { get; set; }

        [DataMember]
		public GroopChannelDTOCollection GroopChannels { get; set; } = new GroopChannelDTOCollection();

        [DataMember]
		public SecurityGroopType SecurityGroopType { get; set; } = SecurityGroopType.None;
    }
}
