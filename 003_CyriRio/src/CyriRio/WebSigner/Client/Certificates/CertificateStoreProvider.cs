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
            // Two OrderBy calls are not stable together: the final OrderBy by Name replaces the
            // usability ranking, so the rank only breaks ties between equal names.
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
                }).Distinct().OrderBy(c => c.Name);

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
