using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security;
using Tallelor.Spark.DataTransferObjects;
using Tallelor.Spark.Security;

namespace Tallelor.Spark.Client
{
    /// <summary>
    /// Holds one session per instance: the token pair, the server it came from, features and
    /// licence expiry parsed from the refresh token.
    /// </summary>
    public abstract class SparkClientBase
    {
        private const string ServiceVersion = "1";

        /// <summary>
        /// Event handler that a user can register to demonstrate a logout has completed.
        /// </summary>
        public delegate void LogoutCompleteEvent(WebException ex);

        private LogoutCompleteEvent logoutCompleteEvent;

        private List<string> authorizedFeatures;

        private DateTime accountLicenseExpiresDate;

        /// <summary>
        /// Gets or sets the authorization DTO that is currently in use by HTTP requests.
        /// </summary>
        public AuthorizationDTO CurrentAuthorization { get; set; }

        /// <summary>
        /// Empty until LoginToSpark, LoginWithRefreshToken or SetToken succeeds.
        /// </summary>
        protected string currentServer = string.Empty;
        protected SparkEndPointType endPoint = SparkEndPointType.Spark;

        /// <summary>
        /// Basic Constructor.
        /// </summary>
        protected SparkClientBase()
        {

        }

        /// <summary>
        /// Basic Constructor.
        /// </summary>
        protected SparkClientBase(SparkEndPointType sparkEndPoint)
        {
            endPoint = sparkEndPoint;
        }

        protected UriBuilder GetUrl(string path)
        {
            var url = new UriBuilder(GetEndpointAddress(endPoint) + path);
            // Any host but "localhost" loses its explicit port so the https default applies; local
            // test servers keep theirs.
            if (!url.Host.Equals("localhost")) // allow non localhost to have default port
                url.Port = -1;

            return url;
        }

        protected UriBuilder GetUrl(string serverUrl, string path)
        {
            var url = new UriBuilder(GetEndpointAddress(serverUrl, endPoint, ServiceVersion) + path);
            if (!url.Host.Equals("localhost")) // allow non localhost to have default port
                url.Port = -1;

            return url;
        }

        public static string GetRootAddress(string host, string version = ServiceVersion)
        {
            return "https://" + host + "/V" + version;
        }

        public static string GetEndpointAddress(string host, SparkEndPointType endPoint, string version = ServiceVersion)
        {
            switch (endPoint)
            {
                case SparkEndPointType.Security:
                    return GetRootAddress(host, version) + "/Security/Service.svc";

                case SparkEndPointType.Management:
                    return GetRootAddress(host, version) + "/Management/Service.svc";

                case SparkEndPointType.ConnectedDisplay:
                    return GetRootAddress(host, version) + "/SparkDevice/Service.svc";

                case SparkEndPointType.Spark:
                    return GetRootAddress(host, version) + "/SparkAccount/Service.svc";

                case SparkEndPointType.Provisioning:
                    return GetRootAddress(host, version) + "/Provisioning/Service.svc";

                case SparkEndPointType.Teams:
                    return GetRootAddress(host, version) + "/Teams/Service.svc";
            }
            // An unknown endpoint type yields an empty address, which the UriBuilder in GetUrl
            // then receives.
            return string.Empty;
        }

        public string GetEndpointAddress(SparkEndPointType endPoint)
        {
            return GetEndpointAddress(currentServer, endPoint, ServiceVersion);
        }

        /// <summary>
        /// Authenticate and authorize this session either as a device, a user, or role of either device or user.
        /// </summary>
        /// <param name="baseAddress">Base address of the domain IDP "my.domain.com"</param>
        /// <param name="requestedEndPoint">Full validating endpoint of the SAKS service.</param>
        /// <param name="identification">Username (email address) or Device serial number.</param>
        /// <param name="secret">User password or device mac address.</param>
        /// <returns>Status of login operation.</returns>
        public virtual AuthorizationDTO LoginToSpark(string baseAddress, SparkEndPointType requestedEndPoint,
            SecurityGroopType groop, string identification, SecureString secret, LogoutCompleteEvent logoutEvent = null,
            string client = null)
        {
            var authReq = new AuthorizationRequestDTO
            {
                SecurityGroupType = groop,
                Identification = identification,
                Secret = SecureLocalStrings.ToInsecureString(secret),
                Audience = GetEndpointAddress(baseAddress, requestedEndPoint, ServiceVersion),
                Client = client
            };
            string url = GetEndpointAddress(baseAddress, SparkEndPointType.Security, ServiceVersion) + "/TokenService";
            // A failed login throws here before currentServer and the logout handler are changed,
            // so the earlier session settings stay.
            CurrentAuthorization = RestClient.Execute<AuthorizationDTO>(HttpMethod.Post, url, null, authReq);

            // Features and licence expiry come only from the refresh token; if it does not parse
            // they keep their previous values.
            if (SecurityUtilities.ParseToken(CurrentAuthorization.Refresh, out TokenValidationInfo info))
            {
                SetAuthorizedFeatures(info.Features);
                LicenseExpiresDate = info.LicenseExpires;
            }

            currentServer = baseAddress;
            logoutCompleteEvent = logoutEvent;
            return CurrentAuthorization;
        }

        /// <summary>
        /// Set authorization to new token if it is fully valid, and establish baseAddress.
        /// </summary>
        public TokenResult SetToken(string token, string issuer, string audience, string secret, SecurityGroopType role, TokenType type)
        {
            // Only a fully valid token replaces the session; on any other result state is left
            // untouched.
            var result = SecurityUtilities.ValidateToken(token, issuer, audience, secret, role, type);
            if (result.TokenResult == TokenResult.ValidationSuccessful)
            {
                currentServer = issuer;
                // The new authorization has no refresh token, so a later 401 refresh attempt has
                // nothing to renew with.
                CurrentAuthorization = new AuthorizationDTO { Token = token };
            }
            return result.TokenResult;
        }

        /// <summary>
        /// Logout of the current spark session.
        /// </summary>
        public void RequestLogout()
        {
            CurrentAuthorization = null;
            authorizedFeatures?.Clear();
            // The handler gets null for a user-requested logout and the refresh exception for a
            // forced one.
            LogoutComplete(null);
        }

        private void LogoutComplete(WebException ex)
        {
            logoutCompleteEvent?.Invoke(ex);
        }

        /// <summary>
        /// Generic method for getting any type of object over HTTP from the provided URL.
        /// </summary>
        public T Get<T>(string url)
            where T : class
        {
            try
            {
                return RestClient.Execute<T>(HttpMethod.Get, url, CurrentAuthorization, null);
            }
            catch (HttpRequestException ex) when (CheckRefresh(ex.StatusCode))
            {
                return RestClient.Execute<T>(HttpMethod.Get, url, CurrentAuthorization, null);
            }
        }

        public string Delete(string url)
        {
            try
            {
                return RestClient.Execute<string>(HttpMethod.Delete, url, CurrentAuthorization, null);
            }
            catch (HttpRequestException ex) when (CheckRefresh(ex.StatusCode))
            {
                return RestClient.Execute<string>(HttpMethod.Delete, url, CurrentAuthorization, null);
            }
        }

        public string Post(string url, object transmitObject = null)
        {
            return Post<string>(url, transmitObject);
        }

        public T Post<T>(string url, object transmitObject = null)
            where T : class
        {
            try
            {
                return RestClient.Execute<T>(HttpMethod.Post, url, CurrentAuthorization, transmitObject);
            }
            catch (HttpRequestException ex) when (CheckRefresh(ex.StatusCode))
            {
                return RestClient.Execute<T>(HttpMethod.Post, url, CurrentAuthorization, transmitObject);
            }
        }

        public string Put(string url, object transmitObject)
        {
            try
            {
                return RestClient.Execute<string>(HttpMethod.Put, url, CurrentAuthorization, transmitObject);
            }
            catch (HttpRequestException ex) when (CheckRefresh(ex.StatusCode))
            {
                return RestClient.Execute<string>(HttpMethod.Put, url, CurrentAuthorization, transmitObject);
            }
        }

        /// <summary>
        /// Returns true only for a 401 whose refresh did not itself fail with a 401; any other HTTP
        /// error status logs out, and a missing response leaves state alone.
        /// </summary>
        private bool CheckRefresh(HttpStatusCode? statusCode)
        {
            if (statusCode != null)
            {
                if (statusCode == HttpStatusCode.Unauthorized)
                {
                    try
                    {
                        var url = GetEndpointAddress(currentServer, SparkEndPointType.Security, ServiceVersion) + "/RefreshToken";
                        // A refresh failure that is not a 401 leaves the old authorization and
                        // still returns true, so the retry uses the old token.
                        CurrentAuthorization = RestClient.Execute<AuthorizationDTO>(HttpMethod.Post, url, null, CurrentAuthorization);
                    }
                    catch (HttpRequestException rex)
                    {
                        if (rex.StatusCode == HttpStatusCode.Unauthorized)
                        {
                            // Refresh no longer valid, need to completely relogin, token is null
                            CurrentAuthorization = null;
                            LogoutComplete(new WebException(rex.Message, rex));
                            return false;
                        }
                    }
                    return true; // replay request with new token, avoiding the catch clause this time.
                }
                else
                {
                    // all other web exceptions
                    RequestLogout();
                    return false;
                }
            }

            return false;

        }

        public AuthorizationDTO LoginWithRefreshToken(string baseAddress, AuthorizationDTO authDTO, LogoutCompleteEvent logoutEvent = null)
        {
            // Throws when authDTO has no refresh token; a null authDTO itself throws before this
            // check.
            if (string.IsNullOrEmpty(authDTO.Refresh))
            {
                throw new ArgumentNullException(nameof(authDTO));
            }

            var url = GetEndpointAddress(baseAddress, SparkEndPointType.Security, ServiceVersion) + "/RefreshToken";

            try
            {
                // Call RefreshToken API at the token service. The client has a valid refresh token.
                // The server will first validate that the refresh token is no longer expired, we don't use sign in date, except to look
                // up the current metadata for the account interested in this device's token. Then the server checks to make sure the
                // account is still valid, and all settings that were stored with the refresh token are valid. It then re-creates a new limited
                // session token, and a new refresh token and passes it back to the device.

                // The parameter is the authorization structure which holds both the token and refresh token. When a
                // device or application stores and retrieves the refresh token it can use this api function and pass the returned AuthorizationDTO
                // from a previous login. The refresh token is the only important part.
                CurrentAuthorization = authDTO;
                CurrentAuthorization = RestClient.Execute<AuthorizationDTO>(HttpMethod.Post, url, null, authDTO);
            }
            finally
            {
                // Runs even when the request threw; an unparsable refresh token then raises
                // InvalidOperationException in place of the original error.
                if (SecurityUtilities.ParseToken(CurrentAuthorization.Refresh, out TokenValidationInfo info))
                {
                    SetAuthorizedFeatures(info.Features);
                    LicenseExpiresDate = info.LicenseExpires;
                }
                else
                    throw new InvalidOperationException();
            }

            // Only reached on success, so a failed refresh does not move the session to
            // baseAddress.
            currentServer = baseAddress;
            logoutCompleteEvent = logoutEvent;
            return CurrentAuthorization;
        }

        public bool IsRefreshTokenStillValid(AuthorizationDTO authDTO)
        {
            if (string.IsNullOrEmpty(authDTO.Refresh))
            {
                return false;
            }

            return SecurityUtilities.IsRefreshTokenStillValid(authDTO.Refresh);
        }

        /// <summary>
        /// Set list of features from features string that was retrieved from token validation information.
        /// </summary>
        /// <param name="featuresCsv"></param>
        private void SetAuthorizedFeatures(string featuresCsv)
        {
            // A null list leaves the previous features; entries are trimmed, so "a, b" gives "a"
            // and "b".
            if (featuresCsv != null)
                authorizedFeatures = featuresCsv.Split(',').Select(sValue => sValue.Trim()).ToList();
        }

        public bool IsAuthorizedForFeature(string feature)
        {
            if (authorizedFeatures != null)
                return authorizedFeatures.Contains(feature);
            return false;
        }

        public bool IsWriteAuthorized(AdminLevelAccess accessPage, bool useIdProvider)
        {
            int role = 0;
            if (useIdProvider)
            {
                // Requires CurrentAuthorization with AuthorizedRole set; the value throws if it is
                // null.
                role = CurrentAuthorization.AuthorizedRole.Value;
            }
            else
            {
                if (SecurityUtilities.ParseToken(CurrentAuthorization.Refresh, out TokenValidationInfo info))
                    role = info.AuthorizedRole;
            }
            // Each AdminLevelAccess value is a bit index into the role. Example: role 5 (binary
            // 101) allows bits 0 and 2.
            return ((role >> Convert.ToInt16(accessPage)) & 1) == 1;
        }

        
        public DateTime LicenseExpiresDate
        {
            get { return accountLicenseExpiresDate; }
            set { accountLicenseExpiresDate = value; }
        }
    }
}
