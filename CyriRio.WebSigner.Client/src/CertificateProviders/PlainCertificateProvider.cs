using App.Crypto;
using App.Keys;
using ao;
using System;
using System.Security.Cryptography.X509Certificates;

namespace CertificateProviders
{
    /// <summary>
    /// Wraps a certificate whose private key is accessible without a password.
    /// </summary>
    internal class PlainCertificateProvider : ICertificateKeyPair, IRsaKeyProvider
    {
        private readonly X509Certificate2 certificate;

        /// <summary>
        /// Initializes a new instance of the <see cref="PlainCertificateProvider"/> class.
        /// </summary>
        /// <param name="certificate">The certificate instance.</param>
        /// <exception cref="ArgumentNullException"><paramref name="certificate"/> is <see langword="null"/>.</exception>
        public PlainCertificateProvider(X509Certificate2 certificate)
        {
            ResourceStrings.cif();
            if (certificate == null)
            {
                // Rejecting null at construction lets every member use the stored certificate
                // without further checks.
                throw new ArgumentNullException(ResourceStrings.cis(2108));
            }

            this.certificate = certificate;
        }

        /// <summary>
        /// Returns true if private key password is required to access private key.
        /// </summary>
        /// <value>
        /// <para>true</para> if private key password is required to access private key; otherwise <para>false</para>.
        /// </value>
        public bool PrivateKeyPasswordRequired => false;

        /// <summary>
        /// Returns a human readable description of how and where the private
        /// key of this certificate is stored.
        /// </summary>
        /// <value>
        /// A human readable description of how and where the private
        /// key of this certificate is stored.
        /// </value>
        public string PrivateKeyStoreDescription => ResourceStrings.cis(8410);

        /// <summary>
        /// Gets an RSA object that holds the
        /// private key of this certificate.
        /// </summary>
        /// <param name="password">Not used.</param>
        /// <returns>
        /// An RSA object that holds the
        /// private key of this certificate.
        /// </returns>
        public System.Security.Cryptography.RSA GetPrivateKey(string password = null) => this.certificate.GetRSAPrivateKey();

        /// <summary>
        /// Gets the <see cref="X509Certificate2"/> object that holds the X.509 public key certificate of this
        /// provider.
        /// </summary>
        /// <value>
        /// An <see cref="X509Certificate2"/> object that holds the X.509 public key certificate of this
        /// provider.
        /// </value>
        public X509Certificate2 Certificate => this.certificate;
    }
}
