using Tallelor.Utility;
using System.Runtime.Serialization;

namespace Tallelor.Spark.DataTransferObjects
{
    /// <summary>
    /// DTO for ContainerUploadToken.
    /// Used for getting container upload token from the Spark API.
    /// </summary>
    [DataContract]
    public class ContainerUploadTokenDTO : DataTransferObjectBase
    {
        /// <summary>
        /// Both tokens arrive together with the file name and path they were issued for, so they
        /// should be used as one set.
        /// </summary>
        [DataMember]
        public string ContainerUploadToken { get; set; }

        [DataMember]
        public string QueuePostToken { get; set; }

        [DataMember]
        public string FileName { get; set; }

        [DataMember]
        public string FilePath { get; set; }

        /// <summary>
        /// A public parameterless constructor lets serializers create the instance before filling
        /// its members.
        /// </summary>
        public ContainerUploadTokenDTO() { }
    }
}
