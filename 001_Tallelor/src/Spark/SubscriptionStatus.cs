#nullable enable

namespace Tallelor.Spark
{
    /// <summary>
    /// Value mapping to the Stripe API.
    /// Redefenition here simplifies serialization to and from the cloud services
    /// </summary>
    public enum SubscriptionStatus
    {
        /// <summary>
        /// Order and numbers are kept stable so values round-trip through the cloud services.
        /// </summary>
        Active = 0,
        Incomplete = 1,
        IncompleteExpired = 2,
        PastDue = 3,
        Cancelled = 4,
        Unpaid = 5
    }
}
