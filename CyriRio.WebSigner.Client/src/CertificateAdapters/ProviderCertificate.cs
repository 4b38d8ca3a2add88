/*
 * Adapts an ICertificateKeyPair to ICertificate and acts as its own private key provider. The
 * certificate, password flag and store description are read from the wrapped pair on each access.
 */
using App.Crypto;
using App.Keys;
using CyriRio.WebSigner.Client.Certificates;
using CyriRio.WebSigner.Client.Signing;
using Keys;

namespace CertificateAdapters
{
    internal sealed class ProviderCertificate : ICertificate, IPrivateKeyProvider
    {
        private readonly ICertificateKeyPair rsaCertificateProvider;

        public ProviderCertificate(ICertificateKeyPair rsaCertificateProvider)
        {
            this.rsaCertificateProvider = rsaCertificateProvider;
        }

        public System.Security.Cryptography.X509Certificates.X509Certificate2 Certificate { get { return this.rsaCertificateProvider.Certificate; } }

        /// <summary>
        /// Returns itself, so callers that ask for the key provider reach GetPrivateKey below.
        /// </summary>
        public IPrivateKeyProvider PrivateKeyProvider { get { return this; } }

        public bool PrivateKeyPasswordRequired
        {
            get
            {
                return this.rsaCertificateProvider.PrivateKeyPasswordRequired;
            }
        }

        public string PrivateKeyStoreDescription
        {
            get
            {
                return this.rsaCertificateProvider.PrivateKeyStoreDescription;
            }
        }

        public IPrivateKey GetPrivateKey()
        {
            // Each call builds a new ProtectedPrivateKey over the same pair, and none is cached.
            return new ProtectedPrivateKey(this.rsaCertificateProvider);
        }
    }
}
