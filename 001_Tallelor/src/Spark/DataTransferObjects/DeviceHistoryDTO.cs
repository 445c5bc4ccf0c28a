/*
 * Records one history entry for a device: the release Guid it concerns and the kind of event,
 * given as a SparkDeviceHistoryType.
 */
using global::System;
using System.Runtime.Serialization;
using Tallelor.Spark;

namespace Tallelor.Spark.DataTransferObjects
{
    [DataContract]
    public class DeviceHistoryDTO : DataTransferObjectBase
    {
        [DataMember]
		public Guid ReleaseID { get; set; }

        [DataMember]
		public SparkDeviceHistoryType DeviceHistoryType { get; set; }
    }
}
