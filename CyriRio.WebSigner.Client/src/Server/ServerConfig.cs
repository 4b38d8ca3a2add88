/*
 * Keeps per-server settings in one settings file per server: the last selected certificate
 * thumbprint, a logo and a XAML payload, the last two stored as Base64. The file is keyed by the
 * lowercased authority plus path of the server URI. Load builds that key and, under syncRoot,
 * calls LoadOrCreate. LoadOrCreate reads the server's own file, or moves the matching entry out of
 * a shared legacy array file into it. The public setters write a changed value back through Save
 * unless a read set saveDisabled.
 */
namespace Server
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Runtime.Serialization;
    
    [DataContract]
    internal partial class ServerConfig
    {
        
        private static readonly object syncRoot;
        
        /// <summary>
        /// Shared by every ServerConfig and passed by ref to each ReadSettingsFile call, including
        /// the legacy read, so any read may change whether every config saves.
        /// </summary>
        private static bool saveDisabled;
        
        private string lastSelectedCertificateThumbprint;
        
        private string serverUrl;
        
        private string logoBase64;
        
        private string xamlBase64;

        /// <summary>
        /// Returns an unsaved config with an empty ServerUrl when there is no root URI; Save skips
        /// writing for it.
        /// </summary>
        public static ServerConfig Load(Uri serverAppRootUri)
        {
            if (serverAppRootUri == null)
            {
                return new ServerConfig(string.Empty);
            }
            // Scheme, query and fragment are dropped and case is folded: authority Host:8443 with
            // path /App/ gives host:8443/app/, so http and https for one host and path share a
            // file.
            string url = string.Concat(serverAppRootUri.Authority, serverAppRootUri.AbsolutePath).ToLowerInvariant();
            ServerConfig result;
            // Holding the lock across LoadOrCreate keeps two threads from migrating the same
            // legacy entry at once.
            lock (ServerConfig.syncRoot)
            {
                result = ServerConfig.LoadOrCreate(url);
            }
            return result;
        }
        
        private ServerConfig(string serverUrl)
        {
            // Goes through the private setter, which only stores the value and never saves.
            this.ServerUrl = serverUrl;
        }
        
        [DataMember(Name="ServerUrl")]
        public string ServerUrl
        {
            get
            {
                return this.serverUrl;
            }
            private set
            {
                this.serverUrl = value;
            }
        }
        
        [DataMember(Name="LastSelectedCertificateThumbprint")]
        public string LastSelectedCertificateThumbprint
        {
            get
            {
                return this.lastSelectedCertificateThumbprint;
            }
            set
            {
                lock (ServerConfig.syncRoot)
                {
                    // Saves only when the value changes, so repeating the same value does not save
                    // again.
                    if (this.lastSelectedCertificateThumbprint != value)
                    {
                        this.lastSelectedCertificateThumbprint = value;
                        if (ServerConfig.saveDisabled == false)
                        {
                            this.Save();
                        }
                    }
                }
            }
        }
        
        public byte[] Logo
        {
            get
            {
                if (this.LogoBase64 != null)
                {
                    // Decodes on each call, so every read returns a new array and editing it does
                    // not change the stored logo.
                    return Convert.FromBase64String(this.LogoBase64);
                }
                return null;
            }
            set
            {
                lock (ServerConfig.syncRoot)
                {
                    // Comparing encoded strings means that bytes equal to the current logo do not
                    // save, even from another array; null clears the logo.
                    string encoded = value == null ? null : Convert.ToBase64String(value);
                    if (encoded != this.LogoBase64)
                    {
                        this.LogoBase64 = encoded;
                        if (ServerConfig.saveDisabled == false)
                        {
                            this.Save();
                        }
                    }
                }
            }
        }
        
        [DataMember(Name="LogoBase64")]
        private string LogoBase64
        {
            get
            {
                return this.logoBase64;
            }
            set
            {
                this.logoBase64 = value;
            }
        }
        
        /// <summary>
        /// Serialized as raw Base64 text; like LogoBase64, its setter takes no lock and does not
        /// save.
        /// </summary>
        [DataMember(Name="XamlBase64")]
        private string XamlBase64
        {
            get
            {
                return this.xamlBase64;
            }
            set
            {
                this.xamlBase64 = value;
            }
        }
        
        private void Save()
        {
            // Skips the write when ServerUrl is empty or white space, as it is for the empty-URL
            // config from Load.
            if (string.IsNullOrWhiteSpace(this.ServerUrl) == false)
            {
                CyriRio.WebSigner.Client.Settings.SettingsStore.SaveSettingsFile<ServerConfig>(ServerConfig.GetConfigFileName(this.ServerUrl), this);
            }
        }
        
        private static ServerConfig LoadOrCreate(string url)
        {
            string path = ServerConfig.GetConfigFileName(url);
            ServerConfig config = CyriRio.WebSigner.Client.Settings.SettingsStore.ReadSettingsFile<ServerConfig>(path, ref ServerConfig.saveDisabled);
            if (config != null)
            {
                return config;
            }
            // The legacy file holds an array of configs and sits in the same directory as the
            // per-server file, named by GetResourceString(2268).
            string legacyPath = Path.Combine(new FileInfo(path).Directory.FullName, ServerConfig.GetResourceString(2268));
            ServerConfig[] legacyConfigs = CyriRio.WebSigner.Client.Settings.SettingsStore.ReadSettingsFile<ServerConfig[]>(legacyPath, ref ServerConfig.saveDisabled);
            if (legacyConfigs == null)
            {
                config = null;
            }
            else
            {
                // Only the first entry whose ServerUrl equals the key is migrated; any other
                // matches stay in the shared file.
                config = legacyConfigs.FirstOrDefault(candidate => candidate.ServerUrl == url);
            }
            // With no legacy file or no match, a new config for this key is returned and nothing
            // is written until a setter saves.
            if (config == null)
            {
                return new ServerConfig(url);
            }
            // The per-server file is written before the legacy file changes, so a failure here
            // leaves the entry in the legacy file instead of losing it.
            CyriRio.WebSigner.Client.Settings.SettingsStore.SaveSettingsFile<ServerConfig>(path, config);
            List<ServerConfig> remaining = legacyConfigs.ToList();
            if (remaining.Remove(config))
            {
                if (remaining.Count == 0)
                {
                    // Once the last entry has moved out, the legacy file is deleted instead of
                    // being rewritten empty.
                    File.Delete(legacyPath);
                }
                else
                {
                    CyriRio.WebSigner.Client.Settings.SettingsStore.SaveSettingsFile<ServerConfig[]>(legacyPath, remaining.ToArray());
                }
            }
            return config;
        }
        
        private static string GetConfigFilePath(string serverUrl)
        {
            // The path joins the settings directory with ToFileName of the key and the suffix from
            // GetResourceString(2298).
            return Path.Combine(CyriRio.WebSigner.Client.Settings.SettingsStore.EnsureSettingsDirectory().FullName, string.Concat(ServerConfig.ToFileName(serverUrl), ServerConfig.GetResourceString(2298)));
        }
        
        static ServerConfig()
        {
            // Runs before any member is used, so Load and the setters always have a lock object.
            ServerConfig.syncRoot = new object();
            ServerConfig.saveDisabled = false;
        }

        internal static string GetConfigFileName(string serverUrl)
        {
            // Returns the full path from GetConfigFilePath, not just a file name.
            return ServerConfig.GetConfigFilePath(serverUrl);
        }

        internal static string GetResourceString(int id)
        {
            return Bootstrap2.ResourceStrings.cis(id);
        }
    }
}
