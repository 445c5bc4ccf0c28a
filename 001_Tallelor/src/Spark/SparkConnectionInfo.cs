/*
 * Logs the shared Spark team and provisioning clients in to Url on demand. Both methods share
 * CurrentAuthorization, so whichever signs in first with Login and Password supplies the
 * authorization that the other then reuses through a refresh-token login.
 */
using Tallelor.Spark.Client;
using Tallelor.Spark.DataTransferObjects;
using Tallelor.Spark.Security;

namespace Tallelor.Spark
{
  public class SparkConnectionInfo
  {
    public string Url { get; set; }
    public AuthorizationDTO CurrentAuthorization { get; set; }
    public string Login { get; set; }
    public string Password { get; set; }

    /// <summary>
    /// Does nothing when the shared team client already holds an authorization; the result of the
    /// refresh-token login is not stored back into CurrentAuthorization.
    /// </summary>
    internal void LoginToTeamClient()
    {
      if (SparkTeamClient.SharedSparkClient.CurrentAuthorization == null)
      {
        if (CurrentAuthorization != null) SparkTeamClient.SharedSparkClient.LoginWithRefreshToken(Url, CurrentAuthorization);
        else CurrentAuthorization = SparkTeamClient.SharedSparkClient.LoginToSpark(Url, SparkEndPointType.Teams, SecurityGroopType.Account, Login, SecureLocalStrings.ToSecureString(Password));
      }
    }

    internal void LoginToProvisioningClient()
    {
      if (SparkProvisioningClient.SharedSparkClient.CurrentAuthorization == null)
      {
        if (CurrentAuthorization != null) SparkProvisioningClient.SharedSparkClient.LoginWithRefreshToken(Url, CurrentAuthorization);
        else CurrentAuthorization = SparkProvisioningClient.SharedSparkClient.LoginToSpark(Url, SparkEndPointType.Provisioning, SecurityGroopType.Provisioning, Login, SecureLocalStrings.ToSecureString(Password));
      }
    }
  }
}
