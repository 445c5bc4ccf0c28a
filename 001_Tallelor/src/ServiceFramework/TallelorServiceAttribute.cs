using System;

namespace Tallelor.ServiceFramework
{
    /// <summary>
    /// Use this attribute to identify a service to listen on.
    /// </summary>
    public class TallelorServiceAttribute : Attribute
    {
        /// <summary>
        /// This is the upper case name of the listener to create.
        /// </summary>
        public string ServiceName { get; init; }

        /// <summary>
        /// Create an instance of the service attribute with the given service name
        /// </summary>
        /// <param name="serviceName">The name of the service</param>
        public TallelorServiceAttribute(string serviceName)
        {
            // This name must equal ServiceConfiguration.ServiceName exactly for
            // CreateServicesFromConfiguration to match it. No case change is applied.
            ServiceName = serviceName;
        }
    }
}
