using System.Runtime.Serialization;

namespace Tallelor.Spark.DataTransferObjects
{
    /// <summary>
    /// Base data type from which all data transfer objects extend
    /// </summary>
    [DataContract]
    public class DataTransferObjectBase
    {
        /// <summary>
        /// Derived DTOs share this base, so any DataMember added here is serialized in every one of
        /// them.
        /// </summary>
        public DataTransferObjectBase() { }
    }
}
