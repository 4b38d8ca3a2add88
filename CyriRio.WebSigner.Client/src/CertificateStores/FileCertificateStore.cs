/*
 * Finds usable certificates in local folders and wraps each one in a ProviderCertificate.
 * GetCertificates walks GetSearchFolders, which yields the per-user base folder first, creating it
 * if missing, and then each existing folder listed in ClientSettings. Each folder is scanned for
 * pfx, p12, cer and crt files. Only entries that load and are inside their validity period are
 * returned. The base folder is searched with all its subfolders, and the other folders only at top
 * level.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using App.Crypto;
using CyriRio.WebSigner.Client.Certificates;
using CertificateAdapters;
using Certificates;
using CertificateSigning;
using Configuration;

namespace CertificateStores
{
    /// <summary>
    /// certificate store which uses local files as source
    /// <see cref="ProviderCertificate"/> for more info
    /// </summary>
    internal class FileCertificateStore : ICertificateStore
    {
        /// <summary>
        /// get all directories with usable RSA certificate files
        /// </summary>
        /// <returns></returns>
        public IEnumerable<DirectoryInfo> GetSearchFolders()
        {
            // This runs when enumeration starts, not when GetSearchFolders is called, so the base
            // folder is created lazily.
            var certificatesDirectory = FileCertificateStore.GetOrCreateBaseFolder();
            yield return certificatesDirectory;

            foreach (var d in FileCertificateStore.GetExtraStoreDirectories())
            {
                yield return d;
            }
        }

        public ICertificate[] GetCertificates()
        {
            // ToArray forces the lazy chain, so folder creation and all file reads happen inside
            // this call.
            return this.GetCertificatesCore().ToArray();
        }

        private IEnumerable<ICertificate> GetCertificatesCore()
        {
            foreach (var d in this.GetSearchFolders())
            {
                foreach (var c in this.GetCertificatesFromSource(d))
                {
                    yield return c;
                }
            }
        }

        private IEnumerable<ICertificate> GetCertificatesFromSource(DirectoryInfo d)
        {
            if (!d.Exists)
            {
                // A folder that does not exist contributes an empty result instead of making
                // GetFiles fail.
                return new ICertificate[0];
            }

            // Folders are matched by full path, so a configured folder that equals the base folder
            // is also searched recursively.
            var search = FileCertificateStore.IsBaseFolder(d) ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;
            // pfx and p12 files go through PrivateKeyCertificate.TryCreate, and cer and crt files
            // go through KeyStoreCertificate.Open. Union drops items that the default equality
            // comparer treats as equal. Null results are discarded, and a certificate is kept only
            // if NotBefore <= now <= NotAfter, with the current time read for each item.
            return d.GetFiles("*.pfx", search).Select<FileInfo, ICertificateKeyPair>(PrivateKeyCertificate.TryCreate)
                .Union(d.GetFiles("*.p12", search).Select<FileInfo, ICertificateKeyPair>(PrivateKeyCertificate.TryCreate))
                .Union(d.GetFiles("*.cer", search).Select<FileInfo, ICertificateKeyPair>(KeyStoreCertificate.Open))
                .Union(d.GetFiles("*.crt", search).Select<FileInfo, ICertificateKeyPair>(KeyStoreCertificate.Open))
                .Where(c => c != null && c.Certificate.NotBefore <= DateTime.Now && c.Certificate.NotAfter >= DateTime.Now)
                .Select(rsaCertificateProvider => new ProviderCertificate(rsaCertificateProvider));
        }

        /// <summary>
        /// get main certificate store directory
        /// </summary>
        /// <returns></returns>
        public static DirectoryInfo GetBaseFolder()
        {
            DirectoryInfo wspackDirectory;

            // Unix and Windows-family platform IDs use a hidden .wspack folder under the user
            // profile; any other platform ID uses wspack under local application data.
            switch (Environment.OSVersion.Platform)
            {
                case PlatformID.Unix:
                case PlatformID.Win32NT:
                case PlatformID.Win32Windows:
                case PlatformID.Win32S:
                case PlatformID.WinCE:
                    wspackDirectory = new DirectoryInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".wspack/certificates/rsa/der"));
                    break;
                default:
                    wspackDirectory = new DirectoryInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "wspack/certificates/rsa/der"));
                    break;
            }

            return wspackDirectory;
        }

        private static DirectoryInfo GetOrCreateBaseFolder()
        {
            var directory = FileCertificateStore.GetBaseFolder();

            if (!directory.Exists)
            {
                // DirectoryInfo.Create also creates any missing parent folders, such as .wspack
                // itself.
                directory.Create();
            }

            return directory;
        }

        private static IEnumerable<DirectoryInfo> GetExtraStoreDirectories()
        {
            var paths = ClientSettings.GetInstance().Folders;

            foreach (var path in paths)
            {
                DirectoryInfo dir;

                // A path that the DirectoryInfo constructor rejects, such as null or one with
                // invalid characters, is skipped rather than ending the scan.
                try
                {
                    dir = new DirectoryInfo(path);
                }
                catch(Exception)
                {
                    continue;
                }

                // Folders that do not exist are dropped here.
                if (dir.Exists)
                {
                    yield return dir;
                }
            }
        }

        /// <summary>
        /// check whether defined directory is same as the default user store directory
        /// </summary>
        /// <param name="directory"></param>
        /// <returns></returns>
        public static bool IsBaseFolder(DirectoryInfo directory)
        {
            // Full paths are compared ignoring case, even on file systems where case matters.
            return string.Equals(FileCertificateStore.GetBaseFolder().FullName, directory.FullName, StringComparison.InvariantCultureIgnoreCase);
        }
    }
}
