using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CyriRio.WebSigner.Client.Certificates;
using CertificateAdapters;
using CertificateSigning;
using Certificates;
using Configuration;

namespace FileStores
{
    internal class FileCertificateStore : ICertificateStore
    {
        /// <summary>
        /// Gets the list of certificates in this store
        /// </summary>
        public ICertificate[] GetCertificates()
        {
            // Both setting lists are read on every call, so changes to configured files apply
            // without restart.
            IEnumerable<ICertificate> items = ClientSettings.GetInstance().PfxFiles.Select(f => new ProviderCertificate(PrivateKeyCertificate.TryCreate(new FileInfo(f.Path))));
            IEnumerable<ICertificate> files = ClientSettings.GetInstance().PemFiles.Select(fi => new ProviderCertificate(KeyStoreCertificate.Open(new FileInfo(fi))));

            // The null check runs on the wrapper, not on TryCreate's result, so a failed load
            // still reaches the date check.
            return items.Union(files).Where(c => c != null && c.Certificate.NotBefore <= DateTime.Now && c.Certificate.NotAfter >= DateTime.Now).ToArray();
        }
    }
}
