/*
 * Carries a token and an audience, matching the token and audience parameters of
 * SecurityUtilities.ValidateToken.
 */
using System.Runtime.Serialization;

namespace Tallelor.Spark.DataTransferObjects
{
    [DataContract]
    public class TokenValidationDTO : DataTransferObjectBase
    {
        [DataMember]
        public string Token { get; set; }

        [DataMember]
        public string Audience { get; set; }
    }
}
