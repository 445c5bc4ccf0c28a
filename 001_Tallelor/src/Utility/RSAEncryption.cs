/*
 * Wraps RSA operations around keys held as XML strings. GenerateNewKeyPair returns the private key
 * (which includes the public part) as Key and the public key as Value. Every other method builds a
 * fresh provider, loads the given key and then encrypts or decrypts with OAEP-SHA512, or signs or
 * verifies with SHA-512 and PKCS#1 v1.5. GetChecksum is a separate Base64 SHA-256 of a stream.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;

namespace Tallelor.Utility
{
    internal class RSAEncryption
    {
        public const int defaultKeyLength = 2048;

        public static KeyValuePair<string, string> GenerateNewKeyPair(int keyLength = defaultKeyLength)
        {
            RSA rsaProvider = GetRSAProvider(keyLength);

            //Must be xmlstring as newest version of DotNetCore does not support 
            return new KeyValuePair<string, string>(rsaProvider.ToXmlString(true), rsaProvider.ToXmlString(false));
        }

        public static string GetPublicKey(string xmlFormattedKey, int keyLength = defaultKeyLength)
        {
            RSA rsaProvider = GetRSAProvider(keyLength);

            rsaProvider.FromXmlString(xmlFormattedKey);
            return rsaProvider.ToXmlString(false);
        }

        /// <summary>
        /// keyLength is used only off Windows, where it sizes the new key; loading an XML key
        /// replaces that key, so the length only matters for GenerateNewKeyPair.
        /// </summary>
        static RSA GetRSAProvider(int keyLength)
        {
            RSA rsa = null;
            if (OperatingSystem.IsWindows())
                rsa = new RSACng();
            else
            {
                rsa = new RSAOpenSsl(keyLength);
            }
            return rsa;
        }

        public static byte[] EncryptWithXmlKey(byte[] bytes, string xmlFormattedKey, int keyLength = defaultKeyLength)
        {
            RSA rsaProvider = GetRSAProvider(keyLength);

            //----------OAEP requires some sort of hashing function to generate random numbers
            rsaProvider.FromXmlString(xmlFormattedKey);
            // With a 2048-bit key, OAEP-SHA512 allows at most 256 - 2*64 - 2 = 126 plaintext
            // bytes.
            return rsaProvider.Encrypt(bytes, RSAEncryptionPadding.OaepSHA512);
        }      

        public static byte[] DecryptWithXmlKey(byte[] bytes, string xmlFormattedKey, int keyLength = defaultKeyLength)
        {
            RSA rsaProvider = GetRSAProvider(keyLength);

            rsaProvider.FromXmlString(xmlFormattedKey);
            // Needs the private XML key, the first value of the generated pair.
            return rsaProvider.Decrypt(bytes, RSAEncryptionPadding.OaepSHA512);
        }

        public static byte[] GetSignatureWithKey(byte[] fingerprintBytes, string key, int keyLength = defaultKeyLength)
        {
            RSA rsaProvider = GetRSAProvider(keyLength);

            rsaProvider.FromXmlString(key);
            // Signing likewise needs the private key; VerifyDataSignature works with the public
            // one.
            return rsaProvider.SignData(fingerprintBytes, HashAlgorithmName.SHA512, RSASignaturePadding.Pkcs1);
        }

        public static bool VerifyDataSignature(byte[] signatureBytes, byte[] dataBytes, string key, int keyLength = defaultKeyLength)
        {
            RSA rsaProvider = GetRSAProvider(keyLength);

            rsaProvider.FromXmlString(key);
            return rsaProvider.VerifyData(dataBytes, signatureBytes, HashAlgorithmName.SHA512, RSASignaturePadding.Pkcs1);
        }

        public static string GetChecksum(Stream data)
        {
            using (var sha = SHA256.Create())
            {
                // Hashes from the stream's current position to its end; the 32-byte digest becomes
                // 44 Base64 chars.
                var checksum = sha.ComputeHash(data);
                return Convert.ToBase64String(checksum); 
            }
        }
    }
}
