using App.Crypto;
using App.Keys;
using ao;
using CyriRio.WebSigner.Client;
using CertificateStores;
using Configuration;
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace CertificateSigning
{
    /// <summary>
    /// Represents an on-disk PKCS#12/PFX crypto token.
    /// </summary>
    internal class PrivateKeyCertificate : ICertificateKeyPair, IRsaKeyProvider
    {
        /// <summary>
        /// Raw PFX bytes read at construction; GetPrivateKey reopens them with a password.
        /// </summary>
        private readonly byte[] certificateData;
        private readonly string privateKeyStoreDescription;
        /// <summary>
        /// Lock state is only stored here; nothing in this class reads it when handing out the key.
        /// </summary>
        private bool isLocked;
        private readonly X509Certificate2 certificate;

        /// <summary>
        /// Creates a token for the given file, or returns null if it cannot be loaded.
        /// </summary>
        /// <param name="file">The PFX file.</param>
        /// <returns>The token, or <see langword="null"/>.</returns>
        public static ICertificateKeyPair TryCreate(FileInfo file)
        {
            // Any failure while reading or parsing the file yields null instead of an exception,
            // so callers can probe many files.
            try
            {
                return new PrivateKeyCertificate(file.FullName);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Writes the public part of the certificate to its key file.
        /// </summary>
        /// <param name="certificate">The certificate to export.</param>
        public static void ExportCertificate(X509Certificate2 certificate)
        {
            // Only the public part is exported, so the written file never carries the private key.
            File.WriteAllBytes(GetKeyFile(certificate.Thumbprint).FullName, certificate.Export(X509ContentType.Cert));
        }

        /// <summary>
        /// Returns the file that holds the public certificate for the given thumbprint.
        /// </summary>
        /// <param name="thumbprint">The certificate thumbprint.</param>
        /// <returns>The key file.</returns>
        public static FileInfo GetKeyFile(string thumbprint)
        {
            DirectoryInfo folder = new DirectoryInfo(Path.Combine(FileCertificateStore.GetBaseFolder().FullName, ResourceStrings.cis(8338)));
            // The folder is created on first use when it does not exist yet.
            if (!folder.Exists)
            {
                folder.Create();
            }

            // The key file name is derived from the thumbprint, so every certificate has a single
            // fixed location in the folder.
            return new FileInfo(Path.Combine(folder.FullName, string.Concat(thumbprint.ToLowerInvariant(), ResourceStrings.cis(7362))));
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="PrivateKeyCertificate"/> class.
        /// </summary>
        /// <param name="fileName">The file name.</param>
        /// <exception cref="CryptographicException" />
        public PrivateKeyCertificate(string fileName)
        {
            ResourceStrings.cif();
            this.certificateData = File.ReadAllBytes(fileName);
            // The PFX is first opened without a password; if that yields no usable private key,
            // the constructor falls back to a public copy cached under the thumbprint of a
            // configured entry whose path matches this file.
            this.certificate = this.TryLoadCertificateWithPrivateKey() ?? this.FindCachedCertificate(fileName);
            if (this.Certificate == null)
            {
                // Neither source produced a certificate, so the file cannot be offered as a token
                // at all.
                throw new CryptographicException(string.Concat(fileName, ResourceStrings.cis(8354)));
            }

            this.privateKeyStoreDescription = string.Concat(CyriRio.WebSigner.Client.Properties.Resources.File, ResourceStrings.cis(7486), new FileInfo(fileName).Name);
        }

        /// <summary>
        /// Returns true if private key password is required to access private key.
        /// </summary>
        /// <value>
        /// <para>true</para> if private key password is required to access private key; otherwise <para>false</para>.
        /// </value>
        public bool PrivateKeyPasswordRequired { get => !this.Certificate.HasPrivateKey; }

        /// <summary>
        /// Returns a human readable description of how and where the private
        /// key of this certificate is stored.
        /// </summary>
        /// <value>
        /// A human readable description of how and where the private
        /// key of this certificate is stored.
        /// </value>
        public string PrivateKeyStoreDescription => this.privateKeyStoreDescription;

        /// <summary>
        /// Gets an <see cref="RSA"/> object that holds the
        /// private key of this certificate.
        /// </summary>
        /// <param name="password">The password of the PFX file.</param>
        /// <returns>
        /// An <see cref="RSA"/> object that holds the
        /// private key of this certificate.
        /// </returns>
        /// <exception cref="ArgumentException" />
        /// <exception cref="UserFriendlyCryptographicException" />
        public RSA GetPrivateKey(string password = null)
        {
            X509Certificate2 certificateWithPrivateKey;
            // The password is checked only when the certificate loaded at construction cannot
            // already reach its private key.
            if (this.PrivateKeyPasswordRequired && string.IsNullOrEmpty(password))
            {
                throw new ArgumentException(ResourceStrings.cis(7886), ResourceStrings.cis(7972));
            }

            try
            {
                // A supplied password always reloads the PFX bytes, so the key is unlocked from
                // the file rather than taken from the certificate loaded at construction.
                certificateWithPrivateKey = (password != null) ? new X509Certificate2(this.certificateData, password) : this.Certificate;
            }
            catch (CryptographicException e)
            {
                // A wrong password or damaged file surfaces as a CryptographicException here and
                // is rewrapped for display to the user.
                throw new UserFriendlyCryptographicException(UserFriendlyCryptographicException.UserFriendlyMessageType.AccessToPrivateKey, e);
            }

            return certificateWithPrivateKey.GetRSAPrivateKey();
        }

        /// <summary>
        /// Gets the <see cref="X509Certificate2"/> object that holds the X.509 public key certificate of this
        /// token.
        /// </summary>
        /// <value>
        /// An <see cref="X509Certificate2"/> object that holds the X.509 public key certificate of this
        /// token.
        /// </value>
        public X509Certificate2 Certificate => this.certificate;

        public bool IsLocked() => isLocked;

        public void SetLocked(bool value) => isLocked = value;

        private X509Certificate2 FindCachedCertificate(string fileName)
        {
            // Entries are matched by path ignoring case, and the first key file that exists and
            // loads wins.
            foreach (var entry in ClientSettings.GetInstance().PfxFiles.Where(p => string.Equals(p.Path, fileName, StringComparison.InvariantCultureIgnoreCase)))
            {
                FileInfo keyFile = GetKeyFile(entry.CertificateThumbprint);
                if (keyFile.Exists)
                {
                    try
                    {
                        return new X509Certificate2(File.ReadAllBytes(keyFile.FullName));
                    }
                    catch (Exception)
                    {
                    }
                }
            }

            return null;
        }

        private X509Certificate2 TryLoadCertificateWithPrivateKey()
        {
            try
            {
                X509Certificate2 pfxCertificate = new X509Certificate2(this.certificateData);
                // A certificate without an accessible private key is discarded here so the caller
                // tries the cached copy instead.
                return pfxCertificate.HasPrivateKey ? pfxCertificate : null;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
