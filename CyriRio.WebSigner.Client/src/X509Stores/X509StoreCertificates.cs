/*
 * Reads the current user's personal X509 store read-only and returns its time-valid, supported
 * certificates, each wrapped in a ProviderCertificate over a PlainCertificateProvider.
 */
using System;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using CyriRio.WebSigner.Client.Certificates;
using CyriRio.WebSigner.Client.UI.Commands;
using CertificateAdapters;
using CertificateProviders;

namespace X509Stores
{
    internal class X509StoreCertificates : ICertificateStore
    {
        public ICertificate[] GetCertificates()
        {
            ICertificate[] certificates = null;
            using (var store = new X509Store(StoreName.My, StoreLocation.CurrentUser))
            {
                store.Open(OpenFlags.ReadOnly);
                
                // FindByTimeValid with validOnly false filters by the current time only, with no
                // chain check; an empty store yields an empty array, not null.
                certificates = store.Certificates.Find(X509FindType.FindByTimeValid, DateTime.Now, false).Cast<X509Certificate2>()
                    .Where(c => c.IsSupported()).Select(c => new ProviderCertificate(new PlainCertificateProvider(c))).ToArray<ICertificate>();
            }

            return certificates;
        }
    }
}
