/*
 * Holds account search output: a Count set independently of the Accounts list, which starts empty
 * on construction.
 */
using System.Runtime.Serialization;
using Tallelor.Spark;

namespace Tallelor.Spark.DataTransferObjects
{
    [DataContract]
    public class AccountSearchResultsDTO : DataTransferObjectBase
    {
        [DataMember]
        public int Count { get; set; }
        [DataMember]
        public AccountDTOCollection Accounts { get; set; } = new AccountDTOCollection();
    }
}
