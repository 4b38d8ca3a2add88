using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Xml;
using CyriRio.WebSigner.Client.Common;
using SignatureChecking;

namespace Licensing
{
    /// <summary>
    /// Contains the license data of WebSigner library.
    /// </summary>
    internal class LicenseReader
    {
        /// <summary>
        /// Gets the entity to which this license is registered.
        /// </summary>
        public string LicensedTo => ReadValue(LicenseKeys.LicensedTo);

        /// <summary>
        /// Gets the name of the component for which this license is valid.
        /// </summary>
        public string LicensedAssembly => ReadValue(LicenseKeys.LicensedAssembly);

        /// <summary>
        /// Kept in a sorted dictionary so the serialized bytes follow key order, not file order;
        /// the signature is checked over that ordering.
        /// </summary>
        private readonly IDictionary<string, string> Values;

        /// <summary>
        /// Gets the expiry date of the subscription for this license.
        /// </summary>
        /// <remarks>This value MUST be a valid universal time.</remarks>
        public DateTime? SubscriptionExpiry => ParseExpiry(ReadValue(LicenseKeys.SubscriptionExpiry));

        /// <summary>
        /// Gets the expiry date of the trial for this license.
        /// </summary>
        /// <remarks>This value MUST be a valid universal time.</remarks>
        public DateTime? TrialExpiry => ParseExpiry(ReadValue(LicenseKeys.TrialExpiry));

        private string _originalData;

        protected internal LicenseReader()
        {
            Values = new SortedDictionary<string, string>();
        }

        public string GetSource() => _originalData;

        /// <summary>
        /// A missing key reads as an empty string, never null, so callers can test for emptiness or
        /// split without a null check.
        /// </summary>
        protected string ReadValue(string key)
        {
            Values.TryGetValue(key, out var value);
            return value ?? string.Empty;
        }

        /// <summary>
        /// Produces the exact bytes the signature covers: each entry as key="value"; in sorted key
        /// order. Changing this format invalidates every issued license.
        /// </summary>
        internal byte[] SerializeToBytes()
        {
            StringBuilder sb = new StringBuilder();

            foreach (var kvp in Values)
            {
                sb.Append($"{kvp.Key}=\"{kvp.Value}\";");
            }
            return Encoding.UTF8.GetBytes(sb.ToString());
        }

        internal bool TryLoad(string data, Assembly asm, out string message)
        {
            // The raw text is kept even when parsing or verification fails, so GetSource returns
            // what was read.
            _originalData = data;

            var doc = ParseDocument(data, out message);

            if (doc == null)
            {
                return false;
            }

            string signature = null;

            // The signature element is taken out of the signed values; if it appears more than
            // once, the last one wins.
            foreach (XmlElement element in doc.DocumentElement)
            {
                if (element.Name == LicenseKeys.Signature)
                {
                    signature = element.InnerText;
                    continue;
                }

                // Repeated elements are joined with ";" into one value, which is how list entries
                // such as allowed signers are read back.
                if (Values.ContainsKey(element.Name))
                {
                    Values[element.Name] += ";" + element.InnerText;
                    continue;
                }

                Values.Add(element.Name, element.InnerText);
            }

            SignatureVerifier checker = new SignatureVerifier();
            bool checkLicenseResult = checker.Verify(asm, this, signature, out message);
            return checkLicenseResult;
        }

        private static XmlDocument ParseDocument(string value, out string message)
        {
            try
            {
                var doc = new XmlDocument();
                doc.XmlResolver = null;
                doc.LoadXml(value);
                message = null;
                return doc;
            }
            catch (Exception exc)
            {
                message = "Invalid license file" + Environment.NewLine + exc.Message;
                return null;
            }
        }

        /// <summary>
        /// An empty value or the marker NONEV2 means no expiry. A malformed date also yields null
        /// and so also counts as no expiry.
        /// </summary>
        internal static DateTime? ParseExpiry(string data)
        {
            if (string.IsNullOrEmpty(data) || data == "NONEV2")
                return null;

            // The date is read as UTC midnight, e.g. "20240131" becomes 31 Jan 00:00 UTC, so the
            // result is the same on any machine.
            if (DateTime.TryParseExact(data, "yyyyMMdd", null,
                System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal, out var date))
                return date;

            return null;
        }
    }
}
