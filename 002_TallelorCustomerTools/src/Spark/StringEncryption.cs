/*
 * Turns a SecureString into a Base64 string with ASP.NET Core Data Protection and back again, and
 * compares two SecureStrings byte by byte. EncryptString and DecryptString each build the same
 * key-ring folder under the roaming application data folder and the same purpose string. Both must
 * stay identical for Unprotect to accept what Protect produced. On both paths the secret exists
 * for a time as an ordinary managed string.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using Microsoft.AspNetCore.DataProtection;

namespace Tallelor.CustomerTools.Spark
{
    public static class StringEncryption
    {
        /// <summary>
        /// Fixed bytes folded into the protector purpose. Changing them makes every value stored
        /// earlier fail to decrypt.
        /// </summary>
        private static readonly byte[] entropy = Encoding.Unicode.GetBytes("Salt Is Not A Password");

        public static string EncryptString(SecureString input)
        {
            string folder = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
			string productFolder = Path.Combine(folder, "CustomerTools");
			var directory = new DirectoryInfo(productFolder);

            byte[] encryptedData;
            
            // The key ring lives in this folder. If it is deleted or moved, earlier ciphertexts
            // can no longer be unprotected.
            var dataProtectionProvider = DataProtectionProvider.Create(directory);
            // Protector Must Have A Public Purpose
            string purposeString = Uri.EscapeDataString("CustomerTools_" + Convert.ToBase64String(entropy));
            
            var protector = dataProtectionProvider.CreateProtector(purposeString);
            // The SecureString is copied to a managed string, encoded as UTF-16 and then
            // protected. The result is returned as Base64 so it can be stored as text.
            encryptedData = protector.Protect(Encoding.Unicode.GetBytes(StringEncryption.ToInsecureString(input)));

            return Convert.ToBase64String(encryptedData);
        }

        public static SecureString DecryptString(string encryptedData)
        {
            // Any failure ends in the catch and yields an empty SecureString instead of an
            // exception. Failures include bad Base64, a changed purpose and a missing key. Callers
            // cannot tell a failure from an empty secret.
            try
            {
				string folder = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
				string productFolder = Path.Combine(folder, "CustomerTools");
				var directory = new DirectoryInfo(productFolder);

                byte[] decryptedData;

                var dataProtectionProvider = DataProtectionProvider.Create(directory);
                // Protector Must Have A Public Purpose
                string purposeString = Uri.EscapeDataString("CustomerTools_" + Convert.ToBase64String(entropy));
                
                var protector = dataProtectionProvider.CreateProtector(purposeString);
                decryptedData = protector.Unprotect(Convert.FromBase64String(encryptedData));

				// Decodes with the same UTF-16 encoding that EncryptString used.
				return StringEncryption.ToSecureString(Encoding.Unicode.GetString(decryptedData));
            }
            catch
            {
                return new SecureString();
            }
        }

        public static SecureString ToSecureString(string input)
        {
            SecureString secure = new SecureString();
            foreach (char c in input)
            {
                secure.AppendChar(c);
            }
            // Made read-only so callers cannot append to the returned value.
            secure.MakeReadOnly();
            return secure;
        }

        public static string ToInsecureString(SecureString input)
        {
            string returnValue = string.Empty;
            // Copies the secret into an unmanaged BSTR. The finally zeroes and frees it even if
            // the copy to a managed string throws.
            IntPtr ptr = Marshal.SecureStringToBSTR(input);
            try
            {
                returnValue = Marshal.PtrToStringBSTR(ptr);
            }
            finally
            {
                Marshal.ZeroFreeBSTR(ptr);
            }
            return returnValue;
        }
        
        /// <summary>
        /// Extension comparison that returns false when either side is null. Two empty values
        /// compare equal. Both values are copied to BSTRs and their lengths compared, then each
        /// byte. For example, "ab" and "ac" both have length 4 and differ at byte 2.
        /// </summary>
        public static bool IsEqualTo(this SecureString ss1, SecureString ss2)
        {
            if (ss1 == null || ss2 == null)
                return false;

            IntPtr bstr1 = IntPtr.Zero;
            IntPtr bstr2 = IntPtr.Zero;
            try
            {
                bstr1 = Marshal.SecureStringToBSTR(ss1);
                bstr2 = Marshal.SecureStringToBSTR(ss2);
                // The four bytes before a BSTR pointer hold its length in bytes, not characters,
                // so the loop below walks bytes.
                int length1 = Marshal.ReadInt32(bstr1, -4);
                int length2 = Marshal.ReadInt32(bstr2, -4);
                if (length1 == length2)
                {
                    for (int x = 0; x < length1; ++x)
                    {
                        byte b1 = Marshal.ReadByte(bstr1, x);
                        byte b2 = Marshal.ReadByte(bstr2, x);
                        if (b1 != b2) return false;
                    }
                }
                else return false;
                return true;
            }
            finally
            {
                // Each BSTR is zeroed and freed only if it was allocated, so an exception during
                // the second copy still frees the first.
                if (bstr2 != IntPtr.Zero) Marshal.ZeroFreeBSTR(bstr2);
                if (bstr1 != IntPtr.Zero) Marshal.ZeroFreeBSTR(bstr1);
            }
        }
    }
}
