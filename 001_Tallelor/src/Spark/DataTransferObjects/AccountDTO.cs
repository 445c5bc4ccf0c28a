/*
 * Carries one account across a data-contract boundary. It holds identity and name fields,
 * password-change fields, access and license data, sales-manager and company text, and nested
 * lists of the account's groops and devices. Only members marked DataMember are serialized.
 */
using global::System;
using System.Runtime.Serialization;

namespace Tallelor.Spark.DataTransferObjects
{
    [DataContract]
    public class AccountDTO : DataTransferObjectBase
    {
        [DataMember]
        public Guid AccountID { get; set; }

        [DataMember]
        public string Login { get; set; }

        [DataMember]
        public string Email { get; set; }

        [DataMember]
        public string FirstName { get; set; }

        [DataMember]
        public string LastName { get; set; }

        [DataMember]
        public bool UpdatePassword { get; set; }

        [DataMember]
        public string NewPassword { get; set; }

        [DataMember]
        public DateTime AccessTime { get; set; }

        [DataMember]
        public bool IsVerified { get; set; }

        [DataMember]
        public string Features { get; set; }

        [DataMember]
        public string Distributor { get; set; }

        [DataMember]
        public int AccessLevel { get; set; }

        [DataMember]
        public string SalesManagerFirstName { get; set; }

        [DataMember]
        public string SalesManagerLastName { get; set; }

        [DataMember]
        public string CompanyName { get; set; }

        /// <summary>
        /// Nullable, so an account can have no renewal or expiry date at all, which is distinct
        /// from DateTime.MinValue.
        /// </summary>
        [DataMember]
        public DateTime? LicenseRenewed { get; set; }

        [DataMember]
        public DateTime? LicenseExpires { get; set; }

        [DataMember]
        public string Notes { get; set; }

        /// <summary>
        /// The initializer gives a newly constructed account an empty list. A
        /// DataContractSerializer does not run initializers when it deserializes, so a payload that
        /// lacks this member leaves it null.
        /// </summary>
        [DataMember]
        public AccountGroopDTOCollection AccountGroops { get; set; } = new AccountGroopDTOCollection();

        [DataMember]
        public AccountDeviceDTOCollection AccountDevices{ get; set; } = new AccountDeviceDTOCollection();
    }
}
