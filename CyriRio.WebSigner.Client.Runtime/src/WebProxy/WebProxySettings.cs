/*
 * Data contract for one stored proxy entry holding an address, a user name and an encrypted
 * password. WebProxy.Settings.json in the settings folder holds a JSON array of these.
 * LoadFromFile returns the first entry whose Address equals the given proxy address ignoring case,
 * or null when the file is missing, unreadable or has no match.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using CyriRio.WebSigner.Client.Runtime;
using CyriRio.WebSigner.Client.Settings;

namespace CyriRio.WebSigner.Client.WebProxy
{
    [DataContract]
    internal class WebProxySettings
    {
        public WebProxySettings(string address, string userName, string encryptedPassword)
        {
            Address = address;
            UserName = userName;
            EncryptedPassword = encryptedPassword;
        }

        public static WebProxySettings LoadFromFile(string proxyAddress)
        {
            // A fresh flag for each call, so the reentrancy guard covers only this one read.
            bool deserializeInProgress = false;
            WebProxySettings[] allSettings = SettingsStore
                .ReadSettingsFile<WebProxySettings[]>(GetFilePath(), ref deserializeInProgress);
            if (allSettings == null)
            {
                return null;
            }
            return allSettings
                .FirstOrDefault(p => p.Address?.Equals(proxyAddress, StringComparison.OrdinalIgnoreCase) ?? false);
        }

        /// <summary>
        /// The DataMember names fix the JSON keys, and the private setters let the serializer fill
        /// the properties.
        /// </summary>
        [DataMember(Name = "Address")]
        public string Address { get; private set; }

        [DataMember(Name = "UserName")]
        public string UserName { get; private set; }

        [DataMember(Name = "EncryptedPassword")]
        public string EncryptedPassword { get; private set; }

        private static string GetFilePath()
        {
            return Path.Combine(SettingsStore.EnsureSettingsDirectory().FullName, "WebProxy.Settings.json");
        }
    }
}
