/*
 * Runs HTTP calls so that a 407 Proxy Authentication Required answer can be retried with
 * credentials stored for that proxy. DoHttpRequest repeats the call while TryDoHttpRequest asks
 * for a retry. ProcessExceptionAsync asks for one only when stored credentials exist and differ
 * from those on WebRequest.DefaultWebProxy, and then installs them on a new default proxy. The
 * credentials come from the matching WebProxy settings entry, with the password Base64-decoded,
 * RSA-decrypted by a self-issued certificate in the current user's store, and cached for the
 * process. Because the proxy then holds that cached object, a second 407 finds them equal, clears
 * the credentials and rethrows, so the retries stop.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using CyriRio.WebSigner.Client.Runtime;
using CyriRio.WebSigner.Client.Settings;

namespace CyriRio.WebSigner.Client.WebProxy
{
    public static class WebProxyHelper
    {
        /// <summary>
        /// Cached once found; a null result is not cached, so the lookup repeats until credentials
        /// are found.
        /// </summary>
        private static NetworkCredential _storedCredentials;

        public static T DoHttpRequest<T>(Func<T> action, Uri requestUrl)
            where T : class
        {
            // T is a class so that default(T), null, can stand for the result of an attempt that
            // will be repeated.
            T result;
            bool retry;
            do
            {
                result = TryDoHttpRequest(action, requestUrl, out retry);
            }
            while (retry);
            return result;
        }

        internal static NetworkCredential GetStoredCredentials(Uri requestUrl)
        {
            if (_storedCredentials == null)
            {
                try
                {
                    var proxyAddress = GetProxyAddress(requestUrl);
                    // Null when no proxy is used for this URL, and no settings are read then.
                    if (proxyAddress != null)
                    {
                        var settings = WebProxySettings.LoadFromFile(proxyAddress);
                        // Both the user name and the encrypted password are required; an entry
                        // missing either yields no credentials.
                        if (!string.IsNullOrWhiteSpace(settings?.UserName)
                            && !string.IsNullOrWhiteSpace(settings?.EncryptedPassword))
                        {
                            // Invalid Base64 throws FormatException, which the handler below
                            // catches. A decryption failure gives null from Unprotect and leaves
                            // the cache empty.
                            var cipher = Convert.FromBase64String(settings.EncryptedPassword);
                            var password = Protector.Unprotect(cipher);
                            if (password != null)
                                _storedCredentials = new NetworkCredential(
                                    settings.UserName,
                                    Encoding.UTF8.GetString(password)
                                );
                        }
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("WebProxy credentials read error:");
                    Console.WriteLine(ex.ToString());
                }
            }
            return _storedCredentials;
        }

        private static T TryDoHttpRequest<T>(Func<T> action, Uri requestUrl, out bool retry)
            where T : class
        {
            retry = false;
            try
            {
                return action.Invoke();
            }
            catch (WebException ex)
            {
                // Result does not block here, because with the default getter built from
                // Task.FromResult, ProcessExceptionAsync finishes synchronously.
                if (ProcessExceptionAsync(ex, requestUrl, null).Result)
                {
                    retry = true;
                    return default(T);
                }
                else
                {
                    // throw; keeps the original stack for the caller.
                    throw;
                }
            }
        }

        private static async Task<bool> ProcessExceptionAsync(
            WebException ex,
            Uri requestUrl,
            Func<Task<NetworkCredential>> getProxyCredential
        )
        {
            // Only a 407 from the proxy is handled; every other WebException returns false and is
            // rethrown.
            if (ex.Status == WebExceptionStatus.ProtocolError && (ex.Response as HttpWebResponse)?.StatusCode == HttpStatusCode.ProxyAuthenticationRequired)
            {
                if (getProxyCredential == null)
                {
                    getProxyCredential = () => Task.FromResult(GetStoredCredentials(requestUrl));
                }

                var proxyCredentials = await getProxyCredential.Invoke();
                if (proxyCredentials != null && !proxyCredentials.Equals(WebRequest.DefaultWebProxy.Credentials))
                {
                    // a new proxy object: HttpWebRequest keeps the client it made for the old one with the credentials it had then
                    WebRequest.DefaultWebProxy = new System.Net.WebProxy(WebRequest.DefaultWebProxy.GetProxy(requestUrl)) { Credentials = proxyCredentials };
                    return true;
                }
                else
                {
                    // Either there are no credentials or the same ones were already rejected. They
                    // are cleared from the default proxy, and the error is rethrown.
                    WebRequest.DefaultWebProxy.Credentials = null;
                }
            }
            return false;
        }

        private static string GetProxyAddress(Uri requestUrl)
        {
            try
            {
                // GetProxy returns the request URL itself when the proxy is bypassed, so a host
                // equal to the request's means no proxy. The returned string is compared with the
                // stored Address ignoring case, so that entry must use this same form.
                var proxyInfo = HttpClient.DefaultProxy?.GetProxy(requestUrl);
                if (proxyInfo != null && requestUrl.Host != proxyInfo.Host)
                {
                    return proxyInfo.OriginalString;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("GetProxyAddress error:" + WebRequest.DefaultWebProxy?.GetType().FullName);
                Console.WriteLine(ex.ToString());
            }
            return null;
        }

        private static class Protector
        {
            /// <summary>
            /// Subject name used to search the certificate store.
            /// </summary>
            private static readonly string _certificateName = "SOLRADEXWebSigner";

            public static byte[] Unprotect(byte[] encryptedData)
            {
                try
                {
                    // Cryptographic failures become null; other exceptions reach the handler in
                    // GetStoredCredentials.
                    return UnprotectUnsafe(encryptedData);
                }
                catch (System.Security.Cryptography.CryptographicException ex)
                {
                    Console.WriteLine("WebProxy credentials password decrypt error:");
                    Console.WriteLine(ex.ToString());
                    return null;
                }
            }

            private static byte[] UnprotectUnsafe(byte[] encryptedData)
            {
                var cert = FindCert();
                byte[] password;
                if (cert != null)
                {
                    using (var key = cert.GetRSAPrivateKey())
                    {
                        // OAEP with SHA-256: the stored password must have been encrypted with
                        // this certificate's public key using the same padding.
                        password = key.Decrypt(encryptedData, System.Security.Cryptography.RSAEncryptionPadding.OaepSHA256);
                    }
                }
                else
                {
                    return null;
                }
                return password;
            }

            private static X509Certificate2 FindCert()
            {
                using (X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser))
                {
                    store.Open(OpenFlags.ReadOnly);
                    // Returns the first certificate, valid or not, whose subject matches, that has
                    // a private key and whose subject and issuer simple names are equal, that is,
                    // a self-issued one; null if none qualifies.
                    return store.Certificates
                        .Find(X509FindType.FindBySubjectName, _certificateName, false)
                        .OfType<X509Certificate2>()
                        .FirstOrDefault(c =>
                            c.HasPrivateKey
                            && c.GetNameInfo(X509NameType.SimpleName, forIssuer: false)
                               == c.GetNameInfo(X509NameType.SimpleName, forIssuer: true)
                        );
                }
            }
        }
    }
}
