// Placeholder until issue 16 (Spark projects): SubscriptionViewModel with only the members the
// compiled shell reads. Billing is not wired yet, so every team reads as unpaid. Issue 16
// deletes this file.
using Tallelor.Spark;
using Tallelor.Spark.DataTransferObjects;

namespace Tallelor.CustomerTools
{
    class SubscriptionViewModel
    {
        public SubscriptionViewModel(SparkTeamViewModel parentViewModel)
        {
        }

        internal SubscriptionStatus SubscriptionStatus { get; } = SubscriptionStatus.Unpaid;
        internal SubscriptionTierDTO SubscriptionTier { get; } = new SubscriptionTierDTO() { FreeTier = true };
    }
}
