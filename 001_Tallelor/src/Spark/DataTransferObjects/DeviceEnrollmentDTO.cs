/*
 * Carries a device's identification, secret and log-configuration text for enrollment, all as
 * plain strings.
 */
using System.Runtime.Serialization;

namespace Tallelor.Spark.DataTransferObjects
{
    [DataContract]
    public class DeviceEnrollmentDTO : DataTransferObjectBase
    {
        [DataMember]
        public string Identification { get; set; }

        [DataMember]
        public string Secret { get; set; }

        [DataMember]
        public string LogConfiguration { get; set; }
    }
}
