/*
 * Data-contract collection of GroopChannelDTO, used for GroopDTO.GroopChannels.
 */
using System.Runtime.Serialization;
using System.Collections.Generic;

namespace Tallelor.Spark.DataTransferObjects
{
    [CollectionDataContract]
    public class GroopChannelDTOCollection : List<GroopChannelDTO>
    {
    }
}
