/*
 * Holds container search output: a Count set independently of the Containers list, which starts
 * empty on construction.
 */
using System.Runtime.Serialization;
using Tallelor.Spark;

namespace Tallelor.Spark.DataTransferObjects
{
    
    public class ContainerSearchResultsDTO : DataTransferObjectBase
    {
        [DataMember]
        public int Count { get; set; }

        [DataMember]
        public ContainerDTOCollection Containers { get; set; } = new ContainerDTOCollection();
    }
}
