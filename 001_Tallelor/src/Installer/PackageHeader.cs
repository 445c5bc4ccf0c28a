using Tallelor.System;
using ProtoBuf;
using System.ComponentModel;
using System.Text.Json.Serialization;

namespace Tallelor.Installer
{
    /// <summary>
    /// This class represents the Header of a package.
    /// </summary>
    [ProtoContract(IgnoreUnknownSubTypes = true)]
    public class PackageHeader
    {
        /// <summary>
        /// The type of package.  This package.decoder will typec ast to the appropriate package contents.  (Generic Package Loader handles unknown package types)
        /// </summary>
        [ProtoMember(1)][DefaultValue(PackageType.opvEncrypted)] public PackageType PackageType { get; set; } = PackageType.opvEncrypted;

        /// <summary>
        /// This is used to define the version of the package contents.  Each version prior to version 1 will have a different way of decoding the script,
        /// so if the Script Constructor changes it should still be able to load the scripts created with previous versions.
        /// </summary>
        [ProtoMember(2)][DefaultValue(1)] public int PackageStructureVersion { get; set; } = 1;

        /// <summary>
        /// Platforms the package runs on
        /// </summary>
        [ProtoMember(3)] public PlatformFamily PlatformFamily { get; set; }

        /// <summary>
        /// The platform this package runs on
        /// </summary>
        [ProtoMember(4)] public string? PlatformQualifier { get; set; }

        /// <summary>
        /// RSA encrypted data of the security pass key.
        /// </summary>
        [ProtoMember(6)][JsonIgnore] internal byte[] SecurityPassKeyData { get; set; }

        /// <summary>
        /// Security pass key for the script.  This field is encrypted automatically.
        /// </summary>
        public string SecurityPassKey { get; set; }

        /// <summary>
        /// Security Mode to encrypt the script with.  Allows you to define that you can only run a Local script on a local system and that you can't download the script.
        /// </summary>
        [ProtoMember(5)][DefaultValue(SecurityModes.None)] public SecurityModes SecurityMode { get; set; } = SecurityModes.None;

        /// <summary>
        /// The encrypted that the device must have to load the script.  This can be a MAC or other hardware specific value.  If this value does not match
        /// the scrip will be rejected.
        /// </summary>
        [ProtoMember(7)][JsonIgnore] internal byte[] SecurityModelNumberData { get; set; }

        /// <summary>
        /// Security Serial Number to encrypt the script with.  The Serial Number, or Mac is read from the site, and compared with this value if the
        /// Security Mode flags for SerialNumberDefined is set for security.
        /// </summary>
        public string SecurityModelNumber { get; set; }

        /// <summary>
        /// Serial Number that the device must have to load the script- this field is encrypted automatically.
        /// </summary>
        [ProtoMember(8)][JsonIgnore] internal byte[] SecuritySerialNumberData { get; set; }

        /// <summary>
        /// Serial Number to encrypt the script with - This field is encrypted automatically.
        /// </summary>
        public string SecuritySerialNumber { get; set; }

        /// <summary>
        /// Application ID associated with this package
        /// </summary>
        [ProtoMember(9)][JsonIgnore] public Guid ApplicationId { get; set; } = Guid.Empty;


        /// <summary>
        /// List of Script Files in this script object.  Initial version supports up to 65,535 files.
        /// </summary>
        [ProtoMember(100)] public List<PackageComponent> Components { get; set; } = new List<PackageComponent>();


    }


}
