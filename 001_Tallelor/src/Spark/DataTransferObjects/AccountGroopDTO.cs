/*
 * Pairs a groop's name with its Guid, the form AccountDTO uses to list an account's groops.
 */
using global::System;
using System.Runtime.Serialization;

namespace Tallelor.Spark.DataTransferObjects
{
    [DataContract]
    public class AccountGroopDTO : DataTransferObjectBase
    {
        [DataMember]
		public string GroopName { get; set; }

        [DataMember]
		public Guid GroopID { get; set; }
    }
}
