using System.Security.Cryptography;

namespace Tallelor.System
{
    /// <summary>
    /// Makes an RSA key pair for SSH: the private key in PEM form and the public key as an
    /// OpenSSH "ssh-rsa" line.
    /// </summary>
    public class SshKeyGenerator
    {
        private readonly RSA rsa;

        public SshKeyGenerator(int keySize)
        {
            rsa = RSA.Create(keySize);
        }

        public string ToPrivateKey()
        {
            return rsa.ExportRSAPrivateKeyPem() + "\n";
        }

        public string ToRfcPublicKey(string comment = "Tallelor")
        {
            var parameters = rsa.ExportParameters(false);
            using var stream = new MemoryStream();
            WriteBlock(stream, global::System.Text.Encoding.ASCII.GetBytes("ssh-rsa"));
            WriteBlock(stream, parameters.Exponent, true);
            WriteBlock(stream, parameters.Modulus, true);
            return $"ssh-rsa {Convert.ToBase64String(stream.ToArray())} {comment}";
        }

        private static void WriteBlock(Stream stream, byte[] data, bool asInteger = false)
        {
            // An mpint gets a leading zero byte when its top bit is set, so it stays positive.
            var pad = asInteger && (data[0] & 0x80) != 0 ? 1 : 0;
            var length = data.Length + pad;
            stream.Write([(byte)(length >> 24), (byte)(length >> 16), (byte)(length >> 8), (byte)length]);
            if (pad == 1) stream.WriteByte(0);
            stream.Write(data);
        }
    }
}
