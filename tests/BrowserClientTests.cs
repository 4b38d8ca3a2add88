/*
 * Checks that a certificate placed in each of three sources (the current user's personal OS store,
 * a PFX file in FileCertificateStore's base folder, and a PFX file added to
 * ClientSettings.PfxFiles) shows up in a ClientViewModel's certificate list once
 * BrowserClient.RegisterCertificateStores has run. The test seeds all three sources first. Its
 * finally block then ends the view model's session, restores the PfxFiles setting, deletes the
 * base-folder file and removes the OS-store certificate.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using CertificateStores;
using Configuration;
using CyriRio.WebSigner.Client;
using CyriRio.WebSigner.Client.Windows;
using Xunit;

namespace CyriRio.WebSigner.Tests
{
    public class BrowserClientTests
    {
        [Fact]
        public async Task RegisteredStoresReachTheCertificateList()
        {
            // one certificate with its key in each store BrowserClient registers: the OS store,
            // the base certificate folder, and a configured PFX file
            var osStore = CreateCertificate("window os store");
            var folder = CreateCertificate("window folder");
            var configured = CreateCertificate("window configured file");
            using (var store = new X509Store(StoreName.My, StoreLocation.CurrentUser))
            {
                store.Open(OpenFlags.ReadWrite);
                store.Add(osStore);
            }
            var folderFile = Path.Combine(FileCertificateStore.GetBaseFolder().FullName, "window-folder.pfx");
            // CreateDirectory does nothing when the folder already exists, so this only guards a
            // fresh base folder.
            Directory.CreateDirectory(Path.GetDirectoryName(folderFile));
            File.WriteAllBytes(folderFile, folder.Export(X509ContentType.Pfx));
            var configuredFile = Path.Combine(TestEnvironment.Home, "window-configured.pfx");
            File.WriteAllBytes(configuredFile, configured.Export(X509ContentType.Pfx));
            var settings = ClientSettings.GetInstance();
            // The original array is kept for the finally block; Concat plus ToArray builds a new
            // array, so this saved one stays unchanged.
            var pfxFiles = settings.PfxFiles;
            settings.PfxFiles = pfxFiles.Concat(new[] { new PfxFile { Path = configuredFile, CertificateThumbprint = configured.Thumbprint } }).ToArray();
            ClientViewModel viewModel = null;
            try
            {
                BrowserClient.RegisterCertificateStores();
                viewModel = new ClientViewModel(new Uri("http://127.0.0.1/"), "mockup");
                // Entries without a Certificate are dropped before reading thumbprints, so only
                // real certificates are compared.
                var listed = viewModel.Certificates.Where(c => c.Certificate != null).Select(c => c.Certificate.Thumbprint).ToArray();
                Assert.Contains(osStore.Thumbprint, listed);
                Assert.Contains(folder.Thumbprint, listed);
                Assert.Contains(configured.Thumbprint, listed);
            }
            finally
            {
                // viewModel is still null if registration or construction threw, and then there is
                // no session to wait for or cancel.
                if (viewModel != null)
                {
                    // end the simulated session so its alive loop stops
                    await viewModel.WaitForConnectingResult();
                    await viewModel.CancelActiveSession();
                }
                settings.PfxFiles = pfxFiles;
                File.Delete(folderFile);
                using (var store = new X509Store(StoreName.My, StoreLocation.CurrentUser))
                {
                    store.Open(OpenFlags.ReadWrite);
                    store.Remove(osStore);
                }
            }
        }

        /// <summary>
        /// The certificate is exported and reloaded with the Exportable flag, which lets the later
        /// PFX exports carry the private key; the PFX has no password.
        /// </summary>
        private static X509Certificate2 CreateCertificate(string name)
        {
            // reloaded from a PFX so the key can be stored with the certificate
            return X509CertificateLoader.LoadPkcs12(ContractTests.MakeCertificate(name).Export(X509ContentType.Pfx), null, X509KeyStorageFlags.Exportable);
        }
    }
}
