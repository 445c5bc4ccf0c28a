using System;
using System.Globalization;
using System.Web;
using Tallelor.Spark.DataTransferObjects;
using Tallelor.Spark.Security;

namespace Tallelor.Spark.Client
{
    /// <summary>
    /// Every request goes to the endpoint chosen at construction under the server set by the last
    /// login or SetToken; before that, the server part of the URL is empty.
    /// </summary>
    public class SparkAccountClient : SparkClientBase
    {
        /// <summary>
        /// The default endpoint is the account service, which the shared instance uses.
        /// </summary>
        protected SparkAccountClient()
            : base(SparkEndPointType.Spark)
        {
        }

        protected SparkAccountClient(SparkEndPointType endPointType)
            : base(endPointType)
        {
        }

        /// <summary>
        /// Static property to access convenience methods for a shared client instance that is available for all processes.
        /// </summary>
        public static SparkAccountClient SharedSparkClient { get; } = new SparkAccountClient();

        /// <summary>
        /// Get a list of available release information summaries.
        /// </summary>
        public SparkReleaseInfoDTOCollection GetAvailableReleases()
        {
            var url = GetUrl("/AvailableReleases");
            return Get<SparkReleaseInfoDTOCollection>(url.ToString());
        }

        /// <summary>
        /// Returns all or a subset of containers for a channel and a client.
        /// </summary>
        public SparkContainerDTOCollection GetContainers(Guid channelID, string releaseName)
        {
            // GET and POST on the same "/Containers" path: this GET lists by channel and release,
            // while SearchContainers posts a search body.
            var url = GetUrl("/Containers");
            // ParseQueryString keeps any query already on the built URL and URL-encodes the added
            // values when converted back to a string.
            var queryString = HttpUtility.ParseQueryString(url.Query);
            queryString.Add("channelID", channelID.ToString());
            // A null releaseName is still added as a key; the encoder then writes it without a
            // value.
            queryString.Add("releaseName", releaseName);
            url.Query = queryString.ToString();
            return Get<SparkContainerDTOCollection>(url.ToString());
        }

        public SparkContainerDTOCollection SearchContainers(ClientContainerSearchDTO container, int maxResults)
        {
            var url = GetUrl("/Containers");
            var queryString = HttpUtility.ParseQueryString(url.Query);
            queryString.Add("maxResults", maxResults.ToString());
            url.Query = queryString.ToString();
            return Post<SparkContainerDTOCollection>(url.ToString(), container);
        }

        /// <summary>
        /// Gets an URL download token for the requested release with a custom expiry of at certain seconds. Token must
        /// be renewed after expiration.
        /// </summary>
        public ReleaseDTO GetDownloadToken(Guid releaseID, int duration)
        {
            // Duration is sent as a plain integer count of seconds, while the DateTime overload
            // sends an absolute expiry on a different path.
            var url = GetUrl($"/DownloadTokenDuration/{releaseID}");
            var queryString = HttpUtility.ParseQueryString(url.Query);
            queryString.Add("duration", duration.ToString());
            url.Query = queryString.ToString();
            return Get<ReleaseDTO>(url.ToString());
        }

        /// <summary>
        /// Gets an URL download token for the requested release until expiration datetime. Token must be renewed after
        /// expiration.
        /// </summary>
        /// <returns>Entire release manifest.</returns>
        public ReleaseDTO GetDownloadToken(Guid releaseID, DateTime expiration, bool zip = false)
        {
            var url = GetUrl($"/DownloadToken/{releaseID}");
            var queryString = HttpUtility.ParseQueryString(url.Query);
            // The expiry is converted to UTC before formatting, so callers may pass local or UTC
            // times.
            var expires = expiration.ToUniversalTime();
            // Long date and time strings of the invariant culture, so the text the server must
            // parse is the same whatever the process culture.
            queryString.Add("expires", expires.ToString("D", CultureInfo.InvariantCulture) + " " + expires.ToString("T", CultureInfo.InvariantCulture));
            // Both branches add "zip"; when false it is added with a null value rather than left
            // out.
            if (zip)
                queryString.Add("zip", "true");
            else
                queryString.Add("zip", null);
            url.Query = queryString.ToString();
            return Get<ReleaseDTO>(url.ToString());
        }

        /// <summary>
        /// Gets an URL download token with appliend filters for the requested release until expiration datetime. Token
        /// must be renewed after expiration.
        /// </summary>
        /// <returns>Entire release manifest.</returns>
        public ReleaseDTO GetDownloadToken2(ReleaseDTO releaseDto, DateTime expiration)
        {
            // Unlike GetDownloadToken, the release and its filters travel in the POST body and
            // only the expiry is on the query string.
            var url = GetUrl($"/DownloadToken2");
            var queryString = HttpUtility.ParseQueryString(url.Query);
            var expires = expiration.ToUniversalTime();
            queryString.Add("expires", expires.ToString("D", CultureInfo.InvariantCulture) + " " + expires.ToString("T", CultureInfo.InvariantCulture));
            url.Query = queryString.ToString();
            return Post<ReleaseDTO>(url.ToString(), releaseDto);
        }

        /// <summary>
        /// Get current SparkAccountDTO.
        /// </summary>
        public SparkAccountDTO GetAccount()
        {
            var url = GetUrl("/Account");
            return Get<SparkAccountDTO>(url.ToString());
        }

        /// <summary>
        /// Update account attributes
        /// </summary>
        public void UpdateAccount(SparkAccountDTO editAccount)
        {
            var url = GetUrl("/Account");
            Post(url.ToString(), editAccount);
        }

        /// <summary>
        /// Get a list of the Subscribed Releases the calling account has.
        /// </summary>
        public SparkSubscribedReleaseDTOCollection GetSubscribedReleases()
        {
            var url = GetUrl("/SubscribedReleases");
            return Get<SparkSubscribedReleaseDTOCollection>(url.ToString());
        }

        /// <summary>
        /// Get a list of Releases authorized for this spark client along with their status.
        /// </summary>
        public SparkSubscribedReleaseDTOCollection GetSparkClientReleases()
        {
            var url = GetUrl("/SparkClientReleases");
            return Get<SparkSubscribedReleaseDTOCollection>(url.ToString());
        }

        /// <summary>
        /// Request a password reset token for the given email address through SAKS after validating against user email
        /// addresses.
        /// </summary>
        public string RequestPasswordReset(string serverUrl, string emailAddress)
        {
            // serverUrl overrides the logged-in server, so resets and new-account requests work
            // before any login.
            var url = GetUrl(serverUrl, "/Account");
            var queryString = HttpUtility.ParseQueryString(url.Query);
            queryString.Add("action", "reset");
            // A null email becomes an empty value so the key is always sent.
            queryString.Add("email", emailAddress ?? "");
            url.Query = queryString.ToString();
            return Post(url.ToString(), null);
        }

        /// <summary>
        /// Attempt to bind the device using the given identification. Each device type can be bound to a certain
        /// number of spark accounts accont and device types. If the device identification matches rules for the
        /// remote account, it is then bound. If it is bound already for the remote account, then nothing changes.
        /// </summary>
        /// <returns>Status report about binding exists (already bound), or successful.</returns>
        public string BindDevice(string deviceIdentification)
        {
            var url = GetUrl("/Account");
            var queryString = HttpUtility.ParseQueryString(url.Query);
            queryString.Add("action", "binddevice");
            // A null id is sent as an empty value; the server's reply string reports whether the
            // device was bound now or already.
            queryString.Add("id", deviceIdentification ?? "");
            url.Query = queryString.ToString();
            return Post(url.ToString(), null);
        }

        /// <summary>
        /// If this server supports new account registration by anonymous accounts, then send this structure along
        /// with a new account request.
        /// </summary>
        public string RequestNewAccount(string server, SparkAccountDTO newAccount)
        {
            // Posted with whatever CurrentAuthorization holds, which may be null for an anonymous
            // request.
            var url = GetUrl(server, "/Account");
            var queryString = HttpUtility.ParseQueryString(url.Query);
            queryString.Add("action", "requestnew");
            url.Query = queryString.ToString();
            return Post(url.ToString(), newAccount);
        }

        /// <summary>
        /// Get devices associated with this account, the status of their bind permission, and their deactivation
        /// status.
        /// </summary>
        public DeviceDTOCollection GetDevices()
        {
            var url = GetUrl("/Devices");
            return Get<DeviceDTOCollection>(url.ToString());
        }


        /// <summary>
        /// Sent as PUT to the given host rather than the logged-in server.
        /// </summary>
        public string ReportError(string hostname, ErrorReportDTO error)
        {
            var url = GetUrl(hostname, "/ReportError");
            return Put(url.ToString(), error);
        }

        /// <summary>
        /// Posts to the identity provider host passed in, not the current server.
        /// </summary>
        public TokenValidationResults ValidateToken(string idProvider, TokenValidationDTO dto)
        {
            var url = GetUrl(idProvider, "/ValidateToken");
            return Post<TokenValidationResults>(url.ToString(), dto);
        }

    }

}
