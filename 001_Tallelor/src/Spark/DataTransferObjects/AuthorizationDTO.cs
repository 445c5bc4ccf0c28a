/*
 * Carries the result of an authorization: a token string, a refresh string and an optional integer
 * role that is null when unset.
 */
using System.Runtime.Serialization;

namespace Tallelor.Spark.DataTransferObjects
{
    [DataContract]
    public class AuthorizationDTO : DataTransferObjectBase
    {
        [DataMember]
        public string Token { get; set; }

        [DataMember]
        public string Refresh { get; set; }

        [DataMember]
        public int? AuthorizedRole { get; set; }
    }
}
