/*
 * Pairs an X509Certificate2 with a separately supplied IPrivateKeyProvider. Its
 * IPrivateKeyProvider members are implemented explicitly and forward to that provider, so the
 * wrapper can also be passed wherever a key provider is expected.
 */
using System.Security.Cryptography.X509Certificates;
using CyriRio.WebSigner.Client.Signing;

namespace CyriRio.WebSigner.Client.Certificates
{
    /// <summary>
    /// wrapper class around X509Certificate2 class which adds support for private key providers
    /// </summary>
    public sealed class GenericCertificate : ICertificate, IPrivateKeyProvider
    {
        private readonly X509Certificate2 certificate;
        /// <summary>
        /// Held as given; the explicit members below read it through the PrivateKeyProvider
        /// property.
        /// </summary>
        private readonly IPrivateKeyProvider privateKeyProvider;

        public GenericCertificate(X509Certificate2 certificate, IPrivateKeyProvider privateKeyProvider)
        {
            this.certificate = certificate;
            this.privateKeyProvider = privateKeyProvider;
        }

        public X509Certificate2 Certificate
        {
            get
            {
                return this.certificate;
            }
        }

        public IPrivateKeyProvider PrivateKeyProvider
        {
            get
            {
                return this.privateKeyProvider;
            }
        }

        bool IPrivateKeyProvider.PrivateKeyPasswordRequired
        {
            get
            {
                return this.PrivateKeyProvider.PrivateKeyPasswordRequired;
            }
        }

        string IPrivateKeyProvider.PrivateKeyStoreDescription
        {
            get
            {
                return this.PrivateKeyProvider.PrivateKeyStoreDescription;
            }
        }

        /// <summary>
        /// Returns whatever the supplied provider returns, with no caching, so each call reaches
        /// the underlying provider.
        /// </summary>
        IPrivateKey IPrivateKeyProvider.GetPrivateKey()
        {
            return this.PrivateKeyProvider.GetPrivateKey();
        }
    }
}
