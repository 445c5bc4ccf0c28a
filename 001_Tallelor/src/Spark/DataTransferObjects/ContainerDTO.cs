/*
 * Describes one container for transfer: its identity, track and container type, name, version,
 * dates, upload state and token, release items and raw configuration bytes. The last three
 * properties have no DataMember attribute, so the data-contract serializer leaves them out and
 * they exist only locally.
 */
using System.Runtime.Serialization;
using System;
using System.Collections.Generic;
using Tallelor.Spark;

namespace Tallelor.Spark.DataTransferObjects
{
    [DataContract]
    public class ContainerDTO : DataTransferObjectBase
    {
        [DataMember]
		public Guid ContainerID { get; set; }
        [DataMember]
		public SparkTrackType TrackType { get; set; }
        [DataMember]
		public string ReleaseNotes { get; set; }
        [DataMember]
		public string ContainerName { get; set; }
        [DataMember]
		public string ContainerVersion { get; set; }
        [DataMember]
		public DateTime? ExpirationDate { get; set; }
        [DataMember]
		public DateTime? CreationDate { get; set; }
        [DataMember]
		public bool Protected { get; set; }
        [DataMember]
		public bool ContainerUploaded { get; set; }
        [DataMember]
        public string ContainerUploadToken { get; set; }
        /// <summary>
        /// There is no initializer, so ReleaseItems stays null until it is assigned.
        /// </summary>
        [DataMember]
        public ReleaseDTOCollection ReleaseItems { get; set; }
        [DataMember]
        public SparkContainerType ContainerType { get; set; }

        [DataMember]
        public byte[] ConfigurationBytes { get; set; }

        public string LocalPath { get; set; }
        public bool ContainsSparkLogConfiguration { get; set; }
        /// <summary>
        /// Initialized on construction only. Deserialization skips initializers and this member is
        /// not serialized, so a deserialized instance has FileList set to null.
        /// </summary>
        public Dictionary<string, List<int>> FileList { get; set; } = new Dictionary<string, List<int>>();
    }
}
