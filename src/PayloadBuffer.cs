using System.Security.Cryptography;

namespace Licensing
{
    /// <summary>
    /// Holds the RSA key that signed settings are verified against; a new one holds none.
    /// </summary>
    internal sealed class PayloadBuffer
    {
        private RSACryptoServiceProvider key;

        public void CGuMJY5QKl(string xml)
        {
            var provider = new RSACryptoServiceProvider();
            provider.FromXmlString(xml);
            key = provider;
        }

        public RSACryptoServiceProvider JByMtU6p33()
        {
            return key;
        }

        public static bool NaqMiO7p7t(RSACryptoServiceProvider key, byte[] data, byte[] signature)
        {
            return key.VerifyData(data, "SHA1", signature);
        }

        public byte[] A7vMFnjwj1()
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
