/*
 * Holds the client's persisted lists of PKCS#11 libraries, folders, PFX files and PEM files, plus
 * the time of the last library auto-scan, in one process-wide instance that the static constructor
 * builds through Load. Load reads the settings file through SettingsStore under syncRoot. When the
 * store returns null, Load falls back to a default instance with empty arrays. Each setter takes
 * the same lock, stores a value that differs, then writes the whole object back with Save unless
 * saveDisabled is set.
 */
namespace Configuration
{
    using System;
    using System.IO;
    using System.Runtime.Serialization;
    
    /// <summary>
    /// Settings singleton persisted through SettingsStore; every property setter writes the
    /// whole object back when its value changes.
    /// </summary>
    [DataContract]
    internal class ClientSettings
    {
        
        private static readonly object syncRoot;
        
        /// <summary>
        /// Passed by ref to ReadSettingsFile, which can set it; while it is true, setters still
        /// update the fields but skip the write to disk.
        /// </summary>
        private static bool saveDisabled;
        
        private System.Nullable<System.DateTime> lastPkcs11LibrariesAutoScan;
        
        private string[] pkcs11Libraries;
        
        private string[] folders;
        
        private PfxFile[] pfxFiles;
        
        private string[] pemFiles;
        
        /// <summary>
        /// Built once in the static constructor; GetInstance returns this same object, so all
        /// callers share and persist one state.
        /// </summary>
        private static readonly ClientSettings instance;
        
        public static ClientSettings GetInstance()
        {
            return instance;
        }
        
        [DataMember(Name="LastPkcs11LibrariesAutoScan")]
        public System.Nullable<System.DateTime> LastPkcs11LibrariesAutoScan
        {
            get
            {
                return this.lastPkcs11LibrariesAutoScan;
            }
            set
            {
                lock (syncRoot)
                {
                    // The Nullable comparison is by value: assigning the same DateTime, or null
                    // when it is already null, changes nothing and does not save.
                    if (this.lastPkcs11LibrariesAutoScan != value)
                    {
                        this.lastPkcs11LibrariesAutoScan = value;
                        if (saveDisabled == false)
                        {
                            this.Save();
                        }
                    }
                }
            }
        }
        
        [DataMember(Name="Pkcs11Libraries")]
        public string[] Pkcs11Libraries
        {
            get
            {
                return this.pkcs11Libraries;
            }
            set
            {
                lock (syncRoot)
                {
                    // Arrays are compared by reference, so a new array with the same contents
                    // still saves, while editing elements of the array returned by the getter does
                    // not save.
                    if (this.pkcs11Libraries != value)
                    {
                        this.pkcs11Libraries = value;
                        if (saveDisabled == false)
                        {
                            this.Save();
                        }
                    }
                }
            }
        }
        
        [DataMember(Name="Folders")]
        public string[] Folders
        {
            get
            {
                return this.folders;
            }
            set
            {
                lock (syncRoot)
                {
                    if (this.folders != value)
                    {
                        this.folders = value;
                        if (saveDisabled == false)
                        {
                            this.Save();
                        }
                    }
                }
            }
        }
        
        [DataMember(Name="PfxFiles")]
        public PfxFile[] PfxFiles
        {
            get
            {
                return this.pfxFiles;
            }
            set
            {
                lock (syncRoot)
                {
                    if (this.pfxFiles != value)
                    {
                        this.pfxFiles = value;
                        if (saveDisabled == false)
                        {
                            this.Save();
                        }
                    }
                }
            }
        }
        
        [DataMember(Name="PemFiles")]
        public string[] PemFiles
        {
            get
            {
                return this.pemFiles;
            }
            set
            {
                lock (syncRoot)
                {
                    if (this.pemFiles != value)
                    {
                        this.pemFiles = value;
                        if (saveDisabled == false)
                        {
                            this.Save();
                        }
                    }
                }
            }
        }
        
        private void Save()
        {
            CyriRio.WebSigner.Client.Settings.SettingsStore.SaveSettingsFile<ClientSettings>(ClientSettings.GetSettingsPath(), this);
        }
        
        private static ClientSettings Load()
        {
            ClientSettings result;
            lock (ClientSettings.syncRoot)
            {
                // The store may set saveDisabled through the ref argument during this read, and
                // that value then governs every later setter.
                ClientSettings settings = CyriRio.WebSigner.Client.Settings.SettingsStore.ReadSettingsFile<ClientSettings>(ClientSettings.GetSettingsPath(), ref ClientSettings.saveDisabled);
                if (settings == null)
                {
                    // A default instance is not written here; the file is written only after a
                    // setter changes a value.
                    settings = new ClientSettings();
                }
                result = settings;
            }
            return result;
        }
        
        private static string GetSettingsPath()
        {
            // The file sits in the folder from SettingsStore.EnsureSettingsDirectory, under the
            // name returned by Bootstrap2.ResourceStrings.cis(2206).
            return Path.Combine(ClientSettings.GetAppDataFolder().FullName, Bootstrap2.ResourceStrings.cis(2206));
        }
        
        public ClientSettings()
        {
            // Empty arrays let callers enumerate a default instance directly; these assignments
            // bypass the setters, so constructing does not save.
            this.pkcs11Libraries = new string[0];
            this.folders = new string[0];
            this.pfxFiles = new PfxFile[0];
            this.pemFiles = new string[0];
        }
        
        static ClientSettings()
        {
            // syncRoot must be set before CreateInstance, because Load locks on it and locking on
            // null throws, which would fail the type initializer.
            ClientSettings.syncRoot = new object();
            ClientSettings.saveDisabled = false;
            ClientSettings.instance = ClientSettings.CreateInstance();
        }
        
        internal static DirectoryInfo GetAppDataFolder()
        {
            return CyriRio.WebSigner.Client.Settings.SettingsStore.EnsureSettingsDirectory();
        }
        
        internal static ClientSettings CreateInstance()
        {
            return ClientSettings.Load();
        }
    }
}
