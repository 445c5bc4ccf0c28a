/*
 * Carries the credentials of an authorization request. The security group is kept as a serialized
 * string behind a typed enum property, so only the text crosses the wire.
 */
using System;
using System.Runtime.Serialization;
using Tallelor.Spark;

namespace Tallelor.Spark.DataTransferObjects
{
    [DataContract]
    public class AuthorizationRequestDTO : DataTransferObjectBase
    {
        [DataMember]
        private string SecurityGroup { get; set; }

        public SecurityGroopType SecurityGroupType
        {
            // This property is not a DataMember. Each read parses the stored text case-sensitively
            // with Enum.Parse, so an unset (null) or unknown name throws. Setting None stores
            // "None", which reads back as None.
            get { return (SecurityGroopType)Enum.Parse(typeof(SecurityGroopType), SecurityGroup); }
            set { SecurityGroup = value.ToString(); }
        }
        [DataMember]
        public string Identification { get; set; }
        [DataMember]
        public string Secret { get; set; }
        [DataMember]
        public string Audience { get; set; }
        [DataMember]
        public string Client { get; set; }
    }
}
