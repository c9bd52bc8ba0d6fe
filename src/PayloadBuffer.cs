using System.Security.Cryptography;

namespace Licensing
{
    /// <summary>
    /// Holds the RSA key that signed settings are verified against; a new one holds none.
    /// </summary>
    internal sealed class PayloadBuffer
    {
        private RSACryptoServiceProvider key;

        public void FromXmlString(string xml)
        {
            var provider = new RSACryptoServiceProvider();
            provider.FromXmlString(xml);
            key = provider;
        }

        public RSACryptoServiceProvider GetKey()
        {
            return key;
        }

        public static bool VerifyData(RSACryptoServiceProvider key, byte[] data, byte[] signature)
        {
            return key.VerifyData(data, "SHA1", signature);
        }

        public byte[] CreateRandomBytes()
        {
            var bytes = new byte[16];
            using (var random = new RNGCryptoServiceProvider())
            {
                random.GetBytes(bytes);
            }
            return bytes;
        }
    }
}
