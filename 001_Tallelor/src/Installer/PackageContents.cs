using Tallelor.System;
using Tallelor.Utility;
using Newtonsoft.Json;
using ProtoBuf;
using System;

namespace Tallelor.Installer
{
    /// <summary>
    /// This class represents the contents of a package.  This class inherits from the PackageHeader class which contains the standard information about
    /// a package including the list of files to be added to the Package.  Additionally it provides the ability to read back in a package and provides
    /// access to the Content's stream.
    /// </summary>
    public class PackageContents : PackageHeader
    {
        /// <summary>
        /// Retrieve the Signature Data for the packages.  This data contains a CRC of the header, signed with a Private RSA key.
        /// </summary>
        public byte[] SignatureData { get; internal set; }

        /// <summary>
        /// Set to true if the signature data has been validated.
        /// </summary>
        public bool IsSignatureValid { get; internal set; }

        /// <summary>
        /// Contains the crc of the package header
        /// </summary>
        public uint HeaderCRC { get; internal set; }

        /// <summary>
        /// This is the deserialized stream for accessing the script data for the package
        /// </summary>
        internal Stream ContentsStream { get; set; }

        internal string PrivateKey { get; set; }

        /// <summary>
        /// Default Constructor for Package Contents.  Currently this object only stores software in the constructed package.
        /// </summary>
        [JsonConstructor]
        public PackageContents()
        {
        }


        /// <summary>
        /// Read the contents of a package
        /// </summary>
        /// <param name="packageStream">Package Contents stream</param>
        /// <param name="privateKey">Private key to use for signature processing or null to bypass signature checking (No Data Decryption)</param>
        /// <returns>Package Contents with list of files in the package</returns>
        public static PackageContents ReadPackageContents(Stream packageStream, string? privateKey)
        {
            // leaveOpen is true because the same stream is kept as ContentsStream, so disposing
            // the reader must not close it.
            using var rdr = new BinaryReader(packageStream, global::System.Text.Encoding.UTF8, true);
            // Package layout: a 4-byte little-endian header length, the protobuf header, a
            // 256-byte signature, then each component's data back to back in Components order.
            int headerSize = rdr.ReadInt32();
            // ReadBytes returns fewer bytes instead of throwing if the stream ends early.
            var protobuf = new MemoryStream(rdr.ReadBytes(headerSize));

            var partialPackage = Serializer.Deserialize<PackageHeader>(protobuf);
            // The JSON round trip copies the header fields into a PackageContents. The encrypted
            // byte fields are JsonIgnore and do not carry over, so they are decrypted from
            // partialPackage instead.
            var packageContents = Utility.JsonUtility.Deserialize<PackageContents>(Utility.JsonUtility.Serialize(partialPackage));
            packageContents.PrivateKey = privateKey;

            // With a null key, the three security strings are left as the JSON copy set them.
            if (packageContents.PrivateKey is not null)
            {
                if (partialPackage.SecurityModelNumberData?.Length > 0)
                {
                    // Null or empty encrypted fields are skipped. Each present one is decrypted
                    // with a 2048-bit key and read as UTF-8.
                    packageContents.SecurityModelNumber = global::System.Text.Encoding.UTF8.GetString(RSAEncryption.DecryptWithXmlKey(partialPackage.SecurityModelNumberData, privateKey, 2048));
                }
                if (partialPackage.SecurityPassKeyData?.Length > 0)
                {
                    packageContents.SecurityPassKey = global::System.Text.Encoding.UTF8.GetString(RSAEncryption.DecryptWithXmlKey(partialPackage.SecurityPassKeyData, privateKey, 2048));
                }
                if (partialPackage.SecuritySerialNumberData?.Length > 0)
                {
                    packageContents.SecuritySerialNumber = global::System.Text.Encoding.UTF8.GetString(RSAEncryption.DecryptWithXmlKey(partialPackage.SecuritySerialNumberData, privateKey, 2048));
                }
            }

            packageContents.ContentsStream = packageStream;
            // This must be read before Position is taken, because component data starts right
            // after the signature.
            packageContents.SignatureData = rdr.ReadBytes(256);

            // Save the offsets to the data for each file
            long totalBytes = packageStream.Position;
            // Example: Position 300 after the signature and sizes 100 and 50 give offsets 300 and
            // 400.
            foreach (var file in packageContents.Components)
            {
                file.DataFileOffset = totalBytes;
                totalBytes += file.DataSize;
            }

            // Validate the signature
            if (privateKey is not null)
            {
                // The first four bytes of the decrypted signature hold the header CRC.
                var signature = RSAEncryption.DecryptWithXmlKey(packageContents.SignatureData, privateKey, 2048);
                packageContents.HeaderCRC = BitConverter.ToUInt32(signature, 0);
                packageContents.IsSignatureValid = (packageContents.HeaderCRC == Crc32.CalculateCrc32(protobuf,true, -1));
            }
            return packageContents;
        }


        /// <summary>
        /// This function is used to create a package contents from the original header.  This would normally be done to a container to extract contents from it.
        /// </summary>
        /// <param name="header">The header to create the package contents from</param>
        /// <param name="privateKey">Private key used to decrypt the security fields, or null to leave them undecrypted</param>
        /// <returns>Package Contents built from the header</returns>
        internal static PackageContents CreateFromHeader(PackageHeader header, string? privateKey)
        {
            // This decrypts the same way as ReadPackageContents but reads no stream, so
            // SignatureData, ContentsStream and the component offsets stay unset.
            var partialPackage = header;
            var packageContents = Utility.JsonUtility.Deserialize<PackageContents>(Utility.JsonUtility.Serialize(partialPackage));
            packageContents.PrivateKey = privateKey;

            if (packageContents.PrivateKey is not null)
            {
                if (partialPackage.SecurityModelNumberData?.Length > 0)
                {
                    packageContents.SecurityModelNumber = global::System.Text.Encoding.UTF8.GetString(RSAEncryption.DecryptWithXmlKey(partialPackage.SecurityModelNumberData, privateKey, 2048));
                }
                if (partialPackage.SecurityPassKeyData?.Length > 0)
                {
                    packageContents.SecurityPassKey = global::System.Text.Encoding.UTF8.GetString(RSAEncryption.DecryptWithXmlKey(partialPackage.SecurityPassKeyData, privateKey, 2048));
                }
                if (partialPackage.SecuritySerialNumberData?.Length > 0)
                {
                    packageContents.SecuritySerialNumber = global::System.Text.Encoding.UTF8.GetString(RSAEncryption.DecryptWithXmlKey(partialPackage.SecuritySerialNumberData, privateKey, 2048));
                }
            }
            return packageContents;
        }
    }
}
