/*
 * Named list type that lets AccountDTO items serialize as a data-contract collection.
 */
using System.Runtime.Serialization;
using System.Collections.Generic;

namespace Tallelor.Spark.DataTransferObjects
{
    [CollectionDataContract]
    public class AccountDTOCollection : List<AccountDTO>
    {
    }
}
