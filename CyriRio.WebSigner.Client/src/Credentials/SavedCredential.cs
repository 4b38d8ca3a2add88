/*
 * Stores per-server login credentials (address, user name, encrypted password) as one JSON array
 * in a settings file, matched by address without regard to case. SaveCredential reads the whole
 * array, removes any entry for the same address, appends this instance and writes the array back.
 * FindByAddress reads the same file and returns the first entry whose address matches.
 */
namespace Credentials
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Runtime.Serialization;
    using CyriRio.WebSigner.Client.Settings;

    [DataContract]
    internal class SavedCredential
    {
        public SavedCredential(string address, string userName, string encryptedPassword)
        {
            this.Address = address;
            this.UserName = userName;
            this.EncryptedPassword = encryptedPassword;
        }

        /// <summary>
        /// Save credential data to the store, replacing any entry for the same address
        /// </summary>
        public void SaveCredential()
        {
            Console.WriteLine(string.Concat(Bootstrap2.ResourceStrings.cis(1676), this.UserName, Bootstrap2.ResourceStrings.cis(1746), this.Address));

            bool found = false;
            // When the read yields null, an empty array takes its place so the filter below still
            // runs.
            var data = SettingsStore.ReadSettingsFile<SavedCredential[]>(GetStorageKey(), ref found) ?? new SavedCredential[0];
            // Entries with a null address are dropped as well. Example: stored "Srv" and "other"
            // plus saving "srv" gives ["other", this], with the new entry last.
            data = data.Where(c => c.Address != null && !c.Address.Equals(this.Address, StringComparison.OrdinalIgnoreCase)).Concat(new[] { this }).ToArray();
            SettingsStore.SaveSettingsFile<SavedCredential[]>(GetStorageKey(), data);
        }

        /// <summary>
        /// Address with server that configuration is saved for
        /// </summary>
        [DataMember(Name = "Address")]
        public string Address { get; private set; }

        /// <summary>
        /// User name to be used to log in on this server
        /// </summary>
        [DataMember(Name = "UserName")]
        public string UserName { get; private set; }

        /// <summary>
        /// Encrypted password
        /// </summary>
        [DataMember(Name = "EncryptedPassword")]
        public string EncryptedPassword { get; private set; }

        public static SavedCredential FindByAddress(string address)
        {
            bool found = false;
            var data = SettingsStore.ReadSettingsFile<SavedCredential[]>(GetStorageKey(), ref found);
            // Returns null when the read yields null or no entry matches.
            return data?.FirstOrDefault(c => c.Address != null && c.Address.Equals(address, StringComparison.OrdinalIgnoreCase));
        }

        private static string GetStorageKey()
        {
            // Save and lookup both build this same path, so they share one file.
            return Path.Combine(SettingsStore.EnsureSettingsDirectory().FullName, "WebSignerConfig.json");
        }
    }
}
