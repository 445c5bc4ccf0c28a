/*
 * Declares admin access areas plus token outcomes and token kinds. TokenResult uses 0 for success,
 * and TokenType puts Invalid at 0, so an unset TokenType is Invalid.
 */
namespace Tallelor.Spark
{
    public enum AdminLevelAccess
    {
        Logs = 0,
        Groups = 1,
        Devices = 2,
        Accounts = 3,
        Containers = 4
    }
}

namespace Tallelor.Spark.Security
{
    public enum TokenResult
    {
        ValidationSuccessful = 0,
        TokenInvalidTimeout = 1,
        TokenInvalidRole = 2,
        TokenValidationFailed = 3,
        TokenInvalidFormat = 4,
        SignatureValidationFailed = 5
    }

    public enum TokenType
    {
        Invalid = 0,
        AccessToken = 1,
        RefreshToken = 2
    }
}
