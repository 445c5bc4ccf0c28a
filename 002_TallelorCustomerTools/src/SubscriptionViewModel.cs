using System.Diagnostics;
using Tallelor.Spark;
using Tallelor.Spark.Client;
using Tallelor.Spark.DataTransferObjects;
using Tallelor.Utility;

namespace Tallelor.CustomerTools
{
    /// <summary>
    /// A project's subscription: its status and tier from Spark, the tiers to choose from, and the
    /// change, checkout, billing and cancel calls. Payment itself happens on the web pages Spark
    /// hands out, which are opened in the browser.
    /// </summary>
    class SubscriptionViewModel : ChildViewModelBase<SparkTeamViewModel>
    {
        SubscriptionDTO subscription;

        public SubscriptionViewModel(SparkTeamViewModel parentViewModel) : base(parentViewModel)
        {
            // Loaded synchronously: HasSubscription is read right after the team's Load.
            Refresh();
        }

        internal SubscriptionStatus SubscriptionStatus => subscription?.Status ?? SubscriptionStatus.Unpaid;

        /// <summary>
        /// Never null: a project without a subscription reads as the free tier.
        /// </summary>
        internal SubscriptionTierDTO SubscriptionTier => subscription?.SubscriptionTier ?? Tiers.FirstOrDefault(x => x.FreeTier) ?? new SubscriptionTierDTO() { TierName = "Free", FreeTier = true };

        internal DateTime? ExpirationDate => subscription?.ExpirationDate;

        internal SubscriptionTierDTO[] Tiers => ParentViewModel.ParentViewModel.SubscriptionTiers;

        /// <summary>
        /// Only users with the team subscription feature may change a subscription.
        /// </summary>
        internal bool HasAdminSubscriptions => ParentViewModel.ParentViewModel.HasAdminSubscriptions;

        internal SubscriptionTierDTO SelectedTier { get; set; }

        internal bool Yearly { get; set; }

        internal void Refresh()
        {
            subscription = SparkTeamClient.SharedSparkClient.GetTeamSubscriptions(ParentViewModel.TeamID, true).FirstOrDefault();
            OnPropertyChanged(nameof(SubscriptionStatus));
            OnPropertyChanged(nameof(SubscriptionTier));
            OnPropertyChanged(nameof(ExpirationDate));
        }

        /// <summary>
        /// A paid subscription changes its price in place; any other goes to the checkout page.
        /// </summary>
        internal void ChangeSubscription()
        {
            if (!HasAdminSubscriptions || SelectedTier == null || SelectedTier.FreeTier)
            {
                ParentViewModel.ParentViewModel.ParentViewModel.Dialog.ShowDialog("Subscription", HasAdminSubscriptions ? "Select a paid subscription tier." : "Your account can not change project subscriptions.", "Ok");
                return;
            }

            var priceID = Yearly ? SelectedTier.YearlyPriceId : SelectedTier.MonthlyPriceId;
            Run(() =>
            {
                if (ParentViewModel.HasSubscription)
                    subscription = SparkTeamClient.SharedSparkClient.ChangeTeamSubscription(ParentViewModel.TeamID, priceID);
                else
                    OpenUrl(SparkTeamClient.SharedSparkClient.CreateCheckoutPortal(ParentViewModel.TeamID, priceID));
                ParentViewModel.UpdateSubscriptionProperties();
            });
        }

        internal void ManageBilling()
        {
            Run(() => OpenUrl(SparkTeamClient.SharedSparkClient.CreateBillingPortal(ParentViewModel.TeamID)));
        }

        internal void CancelCheckout()
        {
            Run(() =>
            {
                SparkTeamClient.SharedSparkClient.InvalidateCheckout(ParentViewModel.TeamID);
                Refresh();
            });
        }

        void Run(Action action)
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                ParentViewModel.ParentViewModel.ParentViewModel.Dialog.ShowDialog("Subscription Error", ex.Message, "Ok");
            }
        }

        static void OpenUrl(string url)
        {
            // The reply is text that may come in JSON quotes.
            Process.Start(new ProcessStartInfo(url.Trim('"')) { UseShellExecute = true });
        }
    }
}
