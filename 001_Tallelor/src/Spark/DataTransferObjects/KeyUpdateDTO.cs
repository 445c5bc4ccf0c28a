/*
 * Wraps a single Key string as a data contract.
 */
using System.Runtime.Serialization;

namespace Tallelor.Spark.DataTransferObjects
{
    [DataContract]
    public class KeyUpdateDTO : DataTransferObjectBase
    {
        [DataMember]
        public string Key { get; set; }
    }
}
