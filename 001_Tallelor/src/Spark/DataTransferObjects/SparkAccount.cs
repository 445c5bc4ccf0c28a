using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Tallelor.Spark.DataTransferObjects
{
    /// <summary>
    /// DTO used to transmit account information.
    /// </summary>
    [DataContract]
    public class SparkAccountDTO : DataTransferObjectBase
    {
        /// <summary>
        /// Gets or sets the client identifier.
        /// </summary>
        /// <value>
        /// The client identifier.
        /// </value>
        [DataMember]
        public string ClientID { get; set; }

        /// <summary>
        /// Gets or sets the account identifier.
        /// </summary>
        /// <value>
        /// The account identifier.
        /// </value>
        [DataMember]
        public Guid AccountID { get; set; }

        /// <summary>
        /// Gets or sets the login.
        /// </summary>
        /// <value>
        /// The login.
        /// </value>
        [DataMember]
        public string Login { get; set; }

        /// <summary>
        /// Gets or sets the email.
        /// </summary>
        /// <value>
        /// The email.
        /// </value>
        [DataMember]
        public string Email { get; set; }

        /// <summary>
        /// Gets or sets the first name.
        /// </summary>
        /// <value>
        /// The first name.
        /// </value>
        [DataMember]
        public string FirstName { get; set; }

        /// <summary>
        /// Gets or sets the last name.
        /// </summary>
        /// <value>
        /// The last name.
        /// </value>
        [DataMember]
        public string LastName { get; set; }

        /// <summary>
        /// Gets or sets the license renewed.
        /// </summary>
        /// <value>
        /// The license renewed.
        /// </value>
        [DataMember]
        public DateTime? LicenseRenewed { get; set; }

        /// <summary>
        /// Gets or sets the license expires.
        /// </summary>
        /// <value>
        /// The license expires.
        /// </value>
        [DataMember]
        public DateTime? LicenseExpires { get; set; }

        /// <summary>
        /// Gets or sets the name of the sales manager first.
        /// </summary>
        /// <value>
        /// The name of the sales manager first.
        /// </value>
        [DataMember]
        public string SalesManagerFirstName { get; set; }

        /// <summary>
        /// Gets or sets the name of the sales manager last.
        /// </summary>
        /// <value>
        /// The name of the sales manager last.
        /// </value>
        [DataMember]
        public string SalesManagerLastName { get; set; }

        /// <summary>
        /// Gets or sets the name of the company.
        /// </summary>
        /// <value>
        /// The name of the company.
        /// </value>
        [DataMember]
        public string CompanyName { get; set; }

        /// <summary>
        /// Gets or sets the distributor.
        /// </summary>
        /// <value>
        /// The distributor.
        /// </value>
        [DataMember]
        public string Distributor { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether [update password].
        /// </summary>
        /// <value>
        /// <c>true</c> if [update password]; otherwise, <c>false</c>.
        /// </value>
        [DataMember]
        public bool UpdatePassword { get; set; }

        /// <summary>
        /// Gets or sets the password.
        /// </summary>
        /// <value>
        /// The password.
        /// </value>
        [DataMember]
        public string NewPassword { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether [verify account].
        /// </summary>
        /// <value>
        /// <c>true</c> if [verify account]; otherwise, <c>false</c>.
        /// </value>
        [DataMember]
        public bool VerifyAccount { get; set; }

        /// <summary>
        /// Gets or sets the notes.
        /// </summary>
        /// <value>
        /// The notes.
        /// </value>
        [DataMember]
        public string Notes { get; set; }

        /// <summary>
        /// Gets or sets the subscriptions.
        /// </summary>
        /// <value>
        /// The subscribedSKUs.
        /// </value>
        [DataMember]
        public SparkSubscriptionDTOCollection Subscriptions { get; set; } = new SparkSubscriptionDTOCollection();

        /// <summary>
        /// Gets or sets the account devices.
        /// </summary>
        /// <value>
        /// The account devices.
        /// </value>
        [DataMember]
        public AccountDeviceDTOCollection AccountDevices { get; set; } = new AccountDeviceDTOCollection();
    }

    /// <summary>
    /// Container for SparkReleaseInfoDTOs.
    /// </summary>
    /// <seealso cref="System.Collections.Generic.List&lt;Tallelor.Spark.Common.DataTransferObjects.SparkReleaseInfoDTO&gt;" />
    [CollectionDataContract]
    public class SparkReleaseInfoDTOCollection : List<SparkReleaseInfoDTO> { }

    /// <summary>
    /// Data transfer object that contains basic information about a release.
    /// </summary>
    [DataContract]
    public class SparkReleaseInfoDTO : DataTransferObjectBase
    {
        /// <summary>
        /// Gets or sets the channel identifier.
        /// </summary>
        /// <value>
        /// The channel identifier.
        /// </value>
        [DataMember]
        public Guid ChannelID { get; set; }

        /// <summary>
        /// Gets or sets the name of the channel.
        /// </summary>
        /// <value>
        /// The name of the channel.
        /// </value>
        [DataMember]
        public string ChannelName { get; set; }

        /// <summary>
        /// Gets or sets the name of the release.
        /// </summary>
        /// <value>
        /// The name of the release.
        /// </value>
        [DataMember]
        public string ReleaseName { get; set; }

        /// <summary>
        /// Gets or sets the latest version.
        /// </summary>
        /// <value>
        /// The latest version.
        /// </value>
        [DataMember]
        public string LatestVersion { get; set; }
    }

    /// <summary>
    /// Contains a list of SparkContainerDTO.
    /// </summary>
    /// <seealso cref="System.Collections.Generic.List&lt;Tallelor.Spark.Common.DataTransferObjects.SparkContainerDTO&gt;" />
    [CollectionDataContract]
    public class SparkContainerDTOCollection : List<SparkContainerDTO> { }

    /// <summary>
    /// Wrapper for spark container.
    /// </summary>
    /// <seealso cref="Tallelor.Spark.DataTransferObjects.DataTransferObjectBase" />
    [DataContract]
    public class SparkContainerDTO : DataTransferObjectBase
    {
        /// <summary>
        /// Gets or sets the release identifier.
        /// </summary>
        /// <value>
        /// The release identifier.
        /// </value>
        [DataMember]
        public Guid ReleaseID { get; set; }

        /// <summary>
        /// Gets or sets the container identifier.
        /// </summary>
        /// <value>
        /// The container identifier.
        /// </value>
        [DataMember]
        public Guid ContainerID { get; set; }

        /// <summary>
        /// Gets or sets the type of the track.
        /// </summary>
        /// <value>
        /// The track type.
        /// </value>
        [DataMember]
        public SparkTrackType TrackType { get; set; }

        /// <summary>
        /// Gets or sets the name of the release.
        /// </summary>
        /// <value>
        /// The name of the release.
        /// </value>
        [DataMember]
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the container version.
        /// </summary>
        /// <value>
        /// The container version.
        /// </value>
        [DataMember]
        public string Version { get; set; }

        /// <summary>
        /// Gets or sets the expiration date.
        /// </summary>
        /// <value>
        /// The expiration date.
        /// </value>
        [DataMember]
        public DateTime? ExpirationDate { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether this <see cref="Tallelor.Spark.DataTransferObjects.SparkContainerDTO"/> is protected.
        /// </summary>
        /// <value>
        ///   <c>true</c> if protected; otherwise, <c>false</c>.
        /// </value>
        [DataMember]
        public bool? Protected { get; set; }
    }

    /// <summary>
    /// DTO for accessing a device's subscriptions. 
    /// </summary>
    [DataContract]
    public class SparkSubscriptionDTO
    {
        /// <summary>
        /// Gets or sets the channel identifier.
        /// </summary>
        /// <value>
        /// The channel identifier.
        /// </value>
        [DataMember]
        public Guid ChannelID { get; set; }

        /// <summary>
        /// Gets or sets the name of the release.
        /// </summary>
        /// <value>
        /// The name of the release.
        /// </value>
        [DataMember]
        public string ReleaseName { get; set; }
    }

    /// <summary>
    /// Collection of SparkSubscriptionDTOs.
    /// </summary>
    /// <seealso cref="System.Collections.Generic.List&lt;Tallelor.Spark.Common.DataTransferObjects.SparkSubscriptionDTO&gt;" />
    [CollectionDataContract]
    public class SparkSubscriptionDTOCollection : List<SparkSubscriptionDTO> { }

    /// <summary>
    /// Subscribed release with its list of releases.
    /// </summary>
    [DataContract]
    public class SparkSubscribedReleaseDTO
    {
        /// <summary>
        /// Gets or sets the name of the channel.
        /// </summary>
        /// <value>
        /// The name of the channel.
        /// </value>
        [DataMember]
        public string ChannelName { get; set; }

        /// <summary>
        /// Gets or sets the name of the release.
        /// </summary>
        /// <value>
        /// The name of the release.
        /// </value>
        [DataMember]
        public string ReleaseName { get; set; }

        /// <summary>
        /// Gets or sets the releases.
        /// </summary>
        /// <value>
        /// The releases.
        /// </value>
        [DataMember]
        public SparkReleaseDTOCollection Releases { get; set; } = new SparkReleaseDTOCollection();
    }

    /// <summary>
    /// Collection of SparkSubscribedReleaseDTOs.
    /// </summary>
    /// <seealso cref="System.Collections.Generic.List&lt;Tallelor.Spark.Common.DataTransferObjects.SparkSubscribedReleaseDTO&gt;" />
    [CollectionDataContract]
    public class SparkSubscribedReleaseDTOCollection : List<SparkSubscribedReleaseDTO> { }

    /// <summary>
    /// Defines data for a specific release.
    /// </summary>
    [DataContract]
    public class SparkReleaseDTO
    {
        /// <summary>
        /// Gets or sets the release identifier.
        /// </summary>
        /// <value>
        /// The release identifier.
        /// </value>
        [DataMember]
        public Guid ReleaseID { get; set; }

        /// <summary>
        /// Gets or sets the type of the track.
        /// </summary>
        /// <value>
        /// The track type.
        /// </value>
        [DataMember]
        public SparkTrackType TrackType { get; set; }

        /// <summary>
        /// Gets or sets the container version.
        /// </summary>
        /// <value>
        /// The container version.
        /// </value>
        [DataMember]
        public string ContainerVersion { get; set; }

        /// <summary>
        /// Gets or sets the release notes.
        /// </summary>
        /// <value>
        /// The release notes.
        /// </value>
        [DataMember]
        public string ReleaseNotes { get; set; }

        /// <summary>
        /// Gets or sets the creation date.
        /// </summary>
        /// <value>
        /// The creation date.
        /// </value>
        [DataMember]
        public DateTime CreationDate { get; set; }

    }

    /// <summary>
    /// Collection of SparkReleaseDTOs.
    /// </summary>
    /// <seealso cref="System.Collections.Generic.List&lt;Tallelor.Spark.Common.DataTransferObjects.SparkReleaseDTO&gt;" />
    [CollectionDataContract]
    public class SparkReleaseDTOCollection : List<SparkReleaseDTO> { }

    /// <summary>
    /// Collection of subscription DTOs.
    /// </summary>
    /// <seealso cref="System.Collections.Generic.List&lt;Tallelor.Spark.Common.DataTransferObjects.SubscriptionDTO&gt;" />
    [CollectionDataContract]
    public class SubscriptionDTOCollection : List<SubscriptionDTO> { }

    /// <summary>
    /// DTO for Subscription.
    /// </summary>
    [DataContract]
    public class SubscriptionDTO : DataTransferObjectBase
    {
        /// <summary>
        /// Gets or sets the subscription identifier.
        /// </summary>
        /// <value>
        /// The subscription identifier.
        /// </value>
        [DataMember]
        public string SubscriptionID { get; set; }

        /// <summary>
        /// Gets or sets the team identifier.
        /// </summary>
        /// <value>
        /// The team identifier.
        /// </value>
        [DataMember]
        public Guid TeamID { get; set; }

        /// <summary>
        /// Gets or sets the subscription tier.
        /// </summary>
        /// <value>
        /// The subscription tier.
        /// </value>
        [DataMember]
        public SubscriptionTierDTO SubscriptionTier { get; set; }

        /// <summary>
        /// Gets or sets the subscription price identifier. Stripe price ID value
        /// </summary>
        /// <value>
        /// The subscription price identifier.
        /// </value>
        [DataMember]
        public string SubscriptionPriceID { get; set; }

        /// <summary>
        /// Gets or sets the expiration date.
        /// </summary>
        /// <value>
        /// The expiration date.
        /// </value>
        [DataMember]
        public DateTime ExpirationDate { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether [automatic renew].
        /// </summary>
        /// <value>
        /// <c>true</c> if [automatic renew]; otherwise, <c>false</c>.
        /// </value>
        [DataMember]
        public bool AutoRenew { get; set; }

        /// <summary>
        /// Gets or sets the status.
        /// </summary>
        /// <value>
        /// The status.
        /// </value>
        [DataMember]
        public SubscriptionStatus Status { get; set; }
    }

    /// <summary>
    /// Collection of subscription tier DTOs.
    /// </summary>
    /// <seealso cref="System.Collections.Generic.List&lt;Tallelor.Spark.Common.DataTransferObjects.SubscriptionTierDTO&gt;" />
    [CollectionDataContract]
    public class SubscriptionTierDTOCollection : List<SubscriptionTierDTO> { }

    /// <summary>
    /// DTO for SubscriptionTier.
    /// </summary>
    [DataContract]
    public class SubscriptionTierDTO : DataTransferObjectBase
    {
        /// <summary>
        /// Gets or sets the subscription tier identifier.
        /// </summary>
        /// <value>
        /// The subscription tier identifier.
        /// </value>
        [DataMember]
        public string TierID { get; set; }

        /// <summary>
        /// Gets or sets the name of the subscription tier.
        /// </summary>
        /// <value>
        /// The name of the subscription tier.
        /// </value>
        [DataMember]
        public string TierName { get; set; }

        /// <summary>
        /// Gets or sets the maximum members.
        /// </summary>
        /// <value>
        /// The maximum members.
        /// </value>
        [DataMember]
        public int MaxMembers { get; set; }

        /// <summary>
        /// Gets or sets the maximum devices.
        /// </summary>
        /// <value>
        /// The maximum devices.
        /// </value>
        [DataMember]
        public int MaxDevices { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether this subscription is free.
        /// </summary>
        [DataMember]
        public bool FreeTier { get; set; }

        /// <summary>
        /// Gets or sets the yearly price identifier. Stripe price ID value.
        /// </summary>
        /// <value>
        /// The yearly price identifier.
        /// </value>
        [DataMember]
        public string YearlyPriceId { get; set; }

        /// <summary>
        /// Gets or sets the yearly payment.
        /// </summary>
        /// <value>
        /// The yearly payment.
        /// </value>
        [DataMember]
        public string YearlyPayment { get; set; }

        /// <summary>
        /// Gets or sets the monthly price identifier. Stripe price ID value.
        /// </summary>
        /// <value>
        /// The monthly price identifier.
        /// </value>
        [DataMember]
        public string MonthlyPriceId { get; set; }

        /// <summary>
        /// Gets or sets the monthly payment.
        /// </summary>
        /// <value>
        /// The monthly payment.
        /// </value>
        [DataMember]
        public string MonthlyPayment { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether this <see cref="SubscriptionTierDTO"/> is active.
        /// </summary>
        /// <value>
        ///   <c>true</c> if active; otherwise, <c>false</c>.
        /// </value>
        [DataMember]
        public bool Active { get; set; }
    }

    /// <summary>
    /// Collection of team DTOs.
    /// </summary>
    /// <seealso cref="System.Collections.Generic.List&lt;Tallelor.Spark.Common.DataTransferObjects.TeamDTO&gt;" />
    [CollectionDataContract]
    public class TeamDTOCollection : List<TeamDTO> { }

    /// <summary>
    /// DTO for Team.
    /// </summary>
    [DataContract]
    public class TeamDTO : DataTransferObjectBase
    {
        /// <summary>
        /// Gets or sets the team identifier.
        /// </summary>
        /// <value>
        /// The team identifier.
        /// </value>
        [DataMember]
        public Guid TeamID { get; set; }

        /// <summary>
        /// Gets or sets the name of the team.
        /// </summary>
        /// <value>
        /// The name of the team.
        /// </value>
        [DataMember]
        public string TeamName { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the authenticated member is the owner of the team.
        /// </summary>
        [DataMember]
        public bool IsOwner { get; set; }

        /// <summary>
        /// Gets or sets the stripe customer identifier.
        /// </summary>
        /// <value>
        /// The stripe customer identifier.
        /// </value>
        [DataMember]
        public string StripeCustomerID { get; set; }

        /// <summary>
        /// Gets or sets the member email address. Used when posting a new team member.
        /// </summary>
        /// <value>
        /// The member email address.
        /// </value>
        [DataMember]
        public string MemberEmailAddress { get; set; }

        /// <summary>
        /// Gets or sets the development device group.
        /// </summary>
        /// <value>
        /// The development device group.
        /// </value>
        [DataMember]
        public Guid DevelopmentDeviceGroup { get; set; }

        /// <summary>
        /// Gets or sets the beta device group.
        /// </summary>
        /// <value>
        /// The beta device group.
        /// </value>
        [DataMember]
        public Guid BetaDeviceGroup { get; set; }

        /// <summary>
        /// Gets or sets the release device group.
        /// </summary>
        /// <value>
        /// The release device group.
        /// </value>
        [DataMember]
        public Guid ReleaseDeviceGroup { get; set; }

    }

    /// <summary>
    /// Collection of artifact DTOs.
    /// </summary>
    /// <seealso cref="System.Collections.Generic.List&lt;Tallelor.Spark.Common.DataTransferObjects.ArtifactDTO&gt;" />
    [CollectionDataContract]
    public class ArtifactDTOCollection : List<ArtifactDTO> { }

    /// <summary>
    /// DTO for ArtifactDTOCollection.
    /// </summary>
    [DataContract]
    public class ArtifactDTO : DataTransferObjectBase
    {
        /// <summary>
        /// Gets or sets the team identifier.
        /// </summary>
        /// <value>
        /// The team identifier.
        /// </value>
        [DataMember]
        public Guid TeamID { get; set; }

        /// <summary>
        /// Gets or sets the name of the artifact.
        /// </summary>
        /// <value>
        /// The name of the artifact.
        /// </value>
        [DataMember]
        public string ArtifactName { get; set; }

        /// <summary>
        /// Gets or sets the artifact group.
        /// </summary>
        /// <value>
        /// The artifact group.
        /// </value>
        [DataMember]
        public string ArtifactGroup { get; set; }

        /// <summary>
        /// Gets or sets the artifact creator.
        /// </summary>
        /// <value>
        /// The artifact creator.
        /// </value>
        [DataMember]
        public string ArtifactCreator { get; set; }

        /// <summary>
        /// Gets or sets the artifact token.
        /// </summary>
        /// <value>
        /// The artifact token.
        /// </value>
        [DataMember]
        public string ArtifactToken { get; set; }
    }
}
