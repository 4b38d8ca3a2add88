using System.Collections.Generic;
using System.Linq;
using CyriRio.WebSigner.Client.UI;

namespace CyriRio.WebSigner.Client.Certificates
{
    /// <summary>
    /// Provides access to certificate stores
    /// </summary>
    public abstract class CertificateStoreProvider
    {
        /// <summary>
        /// Shared by all callers with no locking; adding the same store twice lists its
        /// certificates twice before Distinct.
        /// </summary>
        private static readonly List<ICertificateStore> certificateStores = new List<ICertificateStore>();

        internal static CertificateStoreProvider instance = null;

        /// <summary>
        /// Adds a <see cref="ICertificateStore"/> implementation to the provider
        /// </summary>
        public static void Add(ICertificateStore certificateStore)
        {
            certificateStores.Add(certificateStore);
        }

        /// <summary>
        /// Gets the list of certificates in this provider
        /// </summary>
        internal static CertificateItem[] GetCertificateItems()
        {
            // Usable certificates come first by their rank, names order each rank, and Distinct keeps
            // the best ranked item of a certificate listed twice.
            var result = AllCertificates().Select(c => new CertificateItem(c)).OrderBy(c =>
                {
                    if (c.CanUse && !c.PrivateKey.PrivateKeyPasswordRequired)
                    {
                        return 0;
                    }

                    if (c.CanUse)
                    {
                        return 1;
                    }

                    return 2;
                }).ThenBy(c => c.Name).Distinct();

            return result.ToArray();
        }

        private static IEnumerable<ICertificate> AllCertificates()
        {
            // Stores are read in the order they were added; each call to GetCertificateItems
            // queries every store again.
            foreach (var certificateStore in certificateStores)
            {
                var certificates = certificateStore.GetCertificates();
                for (var i = 0; i < certificates.Length; i++)
                {
                    yield return certificates[i];
                }
            }
        }
    }
}
