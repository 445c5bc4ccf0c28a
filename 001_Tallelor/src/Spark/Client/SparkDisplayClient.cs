using System;
using System.Globalization;
using System.Web;
using Tallelor.Spark.DataTransferObjects;

namespace Tallelor.Spark.Client
{
    /// <summary>
    /// Device-side client bound to the connected display endpoint; its constructor is private, so
    /// the shared instance is the only one.
    /// </summary>
    public class SparkDisplayClient : SparkClientBase
    {
        private SparkDisplayClient()
            : base(SparkEndPointType.ConnectedDisplay)
        {
        }

        /// <summary>
        /// Static property to access convenience methods for a shared client instance that is available for all processes.
        /// </summary>
        public static SparkDisplayClient SharedSparkClient { get; } = new SparkDisplayClient();


        /// <summary>
        /// Return the entire downloadable containers manifests.
        /// </summary>
        public DeviceReleaseDTOCollection GetContainers()
        {
            var url = GetUrl("/Releases");
            return Get<DeviceReleaseDTOCollection>(url.ToString());
        }

        public ReleaseDTO GetReleaseManifest(string releaseId)
        {
            // releaseId is appended without escaping, so it must already be safe in a URL path.
            var url = GetUrl("/Releases/" + releaseId);
            return Get<ReleaseDTO>(url.ToString());
        }

        public ReleaseDTOCollection GetContainerManifest(string container)
        {
            var url = GetUrl("/Containers/" + container);
            return Get<ReleaseDTOCollection>(url.ToString());
        }

        public ReleaseDTO GetDownloadToken2(ReleaseDTO releaseDto, DateTime expiration)
        {
            var url = GetUrl($"/DownloadToken2");
            var queryString = HttpUtility.ParseQueryString(url.Query);
            var expires = expiration.ToUniversalTime();
            // The expiry is sent as invariant-culture UTC text, like the account client's version.
            queryString.Add("expires", expires.ToString("D", CultureInfo.InvariantCulture) + " " + expires.ToString("T", CultureInfo.InvariantCulture));
            url.Query = queryString.ToString();
            return Post<ReleaseDTO>(url.ToString(), releaseDto);
        }
    }
}
