/*
 * Data-contract collection of ContainerDTO, the list type inside ContainerSearchResultsDTO.
 */
using System.Runtime.Serialization;
using System.Collections.Generic;

namespace Tallelor.Spark.DataTransferObjects
{
    [CollectionDataContract]
    public class ContainerDTOCollection : List<ContainerDTO>
    {
    }
}
