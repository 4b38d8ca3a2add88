using System.Security.Cryptography.X509Certificates;

namespace CyriRio.WebSigner.Client.UI.Commands
{
    internal static class CertificateExtensions
    {
        /// <summary>
        /// A certificate this client can sign with: it has a private key and an RSA public key.
        /// </summary>
        public static bool IsSupported(this X509Certificate2 certificate)
        {
            if (!certificate.HasPrivateKey)
            {
                return false;
            }

            using (var rsa = certificate.GetRSAPublicKey())
            {
                return rsa != null;
            }
        }
    }
}
