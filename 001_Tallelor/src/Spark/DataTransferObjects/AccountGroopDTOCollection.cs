/*
 * Data-contract collection of AccountGroopDTO, the element type of AccountDTO.AccountGroops.
 */
using System.Runtime.Serialization;
using System.Collections.Generic;

namespace Tallelor.Spark.DataTransferObjects
{
    [CollectionDataContract]
    public class AccountGroopDTOCollection : List<AccountGroopDTO>
    {
    }
}
