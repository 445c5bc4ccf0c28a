/*
 * Data-contract collection of AccountDeviceDTO, used as the type of AccountDTO.AccountDevices.
 */
using System.Runtime.Serialization;
using System.Collections.Generic;

namespace Tallelor.Spark.DataTransferObjects
{
    [CollectionDataContract]
    public class AccountDeviceDTOCollection : List<AccountDeviceDTO>
    {
    }
}
