/*
 * Allows an address only when its text begins, case-insensitively, with an entry from the
 * license's allowed-signer list, with each entry given the address's own scheme.
 */
using CyriRio.WebSigner.Client.Common;
using Licensing;

namespace UrlRestriction
{
    /// <summary>
    /// Checks addresses against the URLs allowed by the license.
    /// </summary>
    internal class UrlLicenseReader : LicenseReader
    {
        /// <summary>
        /// Entries come from one semicolon-separated value, which also holds repeated license
        /// elements joined by TryLoad; empty pieces are dropped.
        /// </summary>
        public string[] GetAllowedUrls() => ReadValue(LicenseKeys.AllowedSigners).Split(new[] { ";" }, System.StringSplitOptions.RemoveEmptyEntries);

        public bool IsUrlAllowed(System.Uri uri)
        {
            var allowedUrls = GetAllowedUrls();
            for (var i = 0; i < allowedUrls.Length; i++)
            {
                // Entries are written without a scheme, so the request's scheme is prepended
                // before comparing; an empty list allows nothing.
                var uri1 = new System.Uri($"{uri.Scheme}://{allowedUrls[i]}");
                if (uri.OriginalString.ToLower().StartsWith(uri1.OriginalString.ToLower()))
                {
                    return true;
                }
            }
            return false;
        }
    }
}
