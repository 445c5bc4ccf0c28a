/*
 * Stores saved wireless network profiles as one JSON file per adapter, with each passkey kept on
 * disk as AES-encrypted Base64 text. AddNetworkProfile reads the current list through
 * GetNetworkProfiles, inserts a new SSID at the front and saves through SetNetworkProfiles, which
 * encrypts any passkey not yet marked encrypted before writing. GetProfileFilePath builds the
 * adapter's folder under the service data path, creates it on demand and rejects adapter ids that
 * would leave that folder. DecryptNetwork reverses EncryptNetworkPasskey with the same
 * device-derived key and the IV stored at the front of the encoded value.
 */
using Tallelor.System;
using Tallelor.System.Hardware;
using static Tallelor.System.SystemInfo;
using Tallelor.Utility;
using Newtonsoft.Json;
using Renci.SshNet.Security;
using System;
using System.Linq;
using System.Reflection.Metadata;
using System.Security.Cryptography;
using System.IO;

namespace Tallelor.Services.Network.Platform
{
    internal class NetworkProfileHelper
    {
        internal static void AddNetworkProfile(WirelessConnectionRequest connectionRequest)
        {
            var networkProfileList = GetNetworkProfiles(connectionRequest.AdapterId);

            // SSIDs are compared with ordinal, case-sensitive ==; when the SSID is already stored
            // nothing is written, so the existing entry and its passkey stay as they were.
            if (!networkProfileList.NetworkProfiles.Any(x => x.Ssid == connectionRequest.Ssid))
            {
                // Index 0 keeps the most recently added network first in the saved list.
                networkProfileList.NetworkProfiles.Insert(0, connectionRequest);
                SetNetworkProfiles(networkProfileList);
            }
        }

        internal static NetworkProfilesList GetNetworkProfiles(string adapterID)
        {
            NetworkProfilesList NetworkProfileList = new NetworkProfilesList() {  AdapterId = adapterID };

            var profileFilePath = GetProfileFilePath(adapterID);

            // Without a file the caller gets a new list carrying only the adapter id; with one,
            // the deserialized object replaces it whole, so AdapterId then comes from the file.
            if (File.Exists(profileFilePath))
            {
                string json = File.ReadAllText(profileFilePath);
                NetworkProfileList = JsonUtility.Deserialize<NetworkProfilesList>(json);
            }
            return NetworkProfileList;
        }

        internal static void SetNetworkProfiles(NetworkProfilesList profileList)
        {
            var profileFilePath = GetProfileFilePath(profileList.AdapterId);

            foreach (var profile in profileList.NetworkProfiles)
            {
                // The Encrypted flag stops a list that was read from disk and saved again from
                // being encrypted a second time; the profiles are changed in place before the list
                // is serialized.
                if (!profile.Encrypted)
                {
                    // !!! Lame encryption just to make a human unreadable !!!
                    profile.PassKey = EncryptNetworkPasskey(profile.PassKey);
                    profile.Encrypted = true;
                }
            }
            File.WriteAllText(profileFilePath, JsonUtility.Serialize(profileList));
        }

        private static  string GetProfileFilePath(string adapterID)
        {
            var filePath = SystemInfo.HardwareInfo.TargetPathInfo.GetServiceDataPath(ServiceDataPaths.NetworkProfileFolder);
            // Example: base "/data/net" and id "wlan0" give "/data/net/wlan0", whose parent
            // matches; "../etc" gives "/data/etc" and "a/b" gives "/data/net/a/b", whose parents
            // differ, and an empty id gives "/data/net" itself, so those three throw.
            var baseFolder = Path.TrimEndingDirectorySeparator(Path.GetFullPath(filePath));
            filePath = Path.Combine(filePath, adapterID + Path.DirectorySeparatorChar );
            var adapterFolder = Path.TrimEndingDirectorySeparator(Path.GetFullPath(filePath));
            if (!string.Equals(Path.GetDirectoryName(adapterFolder), baseFolder, StringComparison.Ordinal))
                throw new ArgumentException("Invalid adapter id: " + adapterID, nameof(adapterID));
            if (!Directory.Exists(filePath)) Directory.CreateDirectory(filePath);
            filePath = Path.Combine(filePath,"NetworkProfiles.json");
            return filePath;
        }

        internal static string EncryptNetworkPasskey(string passKey)
        {
            // Aes.Create uses CBC mode and a fresh random IV per instance, so the same passkey
            // encodes differently on each save; the key is taken from the device id, so a value
            // written under one id doesn't decrypt under another.
            using (Aes aesAlg = Aes.Create())
            {
                aesAlg.KeySize = 256;
                aesAlg.Key = SystemInfo.HardwareInfo.FactoryInfo.DeviceId.ToByteArray();
                // ANSIX923 fills the last block with zeros and a final count byte; DecryptNetwork
                // sets the same padding so it can strip it.
                aesAlg.Padding = PaddingMode.ANSIX923;
                
                using (var ms = new MemoryStream())
                {

                    using (CryptoStream cs = new CryptoStream(ms, aesAlg.CreateEncryptor(), CryptoStreamMode.Write))
                    {
                        using (StreamWriter sw = new StreamWriter(cs))
                        {
                            sw.Write(passKey);
                        }

                        // Disposing the writer closes the crypto stream, which writes the final
                        // padded block, so the bytes are read only after that using ends; ToArray
                        // still works on the closed MemoryStream. Example: an 8-byte passkey
                        // becomes 16 cipher bytes, plus the 16-byte IV gives 32 bytes, or 44
                        // Base64 characters.
                        var encryptedBytes = ms.ToArray();

                        // Append initialization vector (needed for decryption) to beginning of encrypted array
                        var combinedArray = new byte[aesAlg.IV.Length + encryptedBytes.Length];
                        Array.Copy(aesAlg.IV, 0, combinedArray,0, aesAlg.IV.Length);
                        Array.Copy(encryptedBytes, 0, combinedArray, aesAlg.IV.Length, encryptedBytes.Length);

                        return(Convert.ToBase64String(combinedArray));
                    }
                }
            }

        }

        internal static WirelessConnectionRequest DecryptNetwork(WirelessConnectionRequest connectionRequest)
        {
            // A request not marked Encrypted is returned unchanged.
            if (connectionRequest.Encrypted)
            {
                using (Aes aesAlg = Aes.Create())
                {
                    aesAlg.KeySize = 256;
                    aesAlg.Key = SystemInfo.HardwareInfo.FactoryInfo.DeviceId.ToByteArray();
                    aesAlg.Padding = PaddingMode.ANSIX923;

                    // Decrypt the encrypted bytes by first grabbing the IV from the encrypted string
                    byte[] combinedBytes = Convert.FromBase64String(connectionRequest.PassKey);
                    // 16 bytes is the AES block and IV size, matching the IV that
                    // EncryptNetworkPasskey puts first; a decoded value shorter than 16 bytes
                    // makes the next length negative, and the allocation throws.
                    byte[] iv = new byte[16];
                    byte[] encryptedBytes = new byte[combinedBytes.Length - iv.Length];

                    Array.Copy(combinedBytes, 0, iv, 0, iv.Length);
                    Array.Copy(combinedBytes, 16, encryptedBytes, 0, combinedBytes.Length - iv.Length);
                    aesAlg.IV = iv;

                    using (var ms = new MemoryStream(encryptedBytes))
                    {

                        using (CryptoStream cs = new CryptoStream(ms, aesAlg.CreateDecryptor(), CryptoStreamMode.Read))
                        {
                            using (StreamReader sr = new StreamReader(cs))
                            {
                                connectionRequest.PassKey = sr.ReadToEnd();
                                // Clearing the flag lets SetNetworkProfiles encrypt this passkey
                                // again if the request is saved later.
                                connectionRequest.Encrypted = false;
                            }
                        }
                    }
                }
            }
            return connectionRequest;
        }
    }
}
