/*
 * Data-contract collection wrapper over a list of GroopDTO items.
 */
using System.Runtime.Serialization;
using System.Collections.Generic;

namespace Tallelor.Spark.DataTransferObjects
{
    [CollectionDataContract]
    public class GroopDTOCollection : List<GroopDTO>
    {
    }
}
