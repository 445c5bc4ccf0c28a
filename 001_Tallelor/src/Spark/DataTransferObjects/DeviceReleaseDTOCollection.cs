/*
 * Data-contract collection wrapper over a list of DeviceReleaseDTO items.
 */
using System.Runtime.Serialization;
using System.Collections.Generic;

namespace Tallelor.Spark.DataTransferObjects
{
    [CollectionDataContract]
    public class DeviceReleaseDTOCollection : List<DeviceReleaseDTO>
    {
    }
}
