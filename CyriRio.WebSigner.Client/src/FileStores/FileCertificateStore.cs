using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using App.Crypto;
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
            IEnumerable<ICertificateKeyPair> items = ClientSettings.GetInstance().PfxFiles.Select(f => PrivateKeyCertificate.TryCreate(new FileInfo(f.Path)));
            IEnumerable<ICertificateKeyPair> files = ClientSettings.GetInstance().PemFiles.Select(fi => KeyStoreCertificate.Open(new FileInfo(fi)));

            // The null check runs on TryCreate's and Open's results before wrapping, so a file
            // that is missing or fails to load is left out and the rest still loads.
            return items.Union(files).Where(c => c != null && c.Certificate.NotBefore <= DateTime.Now && c.Certificate.NotAfter >= DateTime.Now).Select(c => new ProviderCertificate(c)).ToArray<ICertificate>();
        }
    }
}
