/*
 * Backs a dialog that edits the three sources the client reads certificates from: certificate
 * files, search folders and PKCS #11 libraries. Each list starts from the persisted
 * ClientSettings, except folders, which come from FileCertificateStore. Each successful add or
 * remove writes the settings array first, then updates the observable collection the view binds
 * to, then sets HasChanges. Dialogs and message boxes are passed in as delegates, so the view
 * model awaits them without knowing the UI. Selection setters refresh the Remove command's enabled
 * state.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using CyriRio.WebSigner.Client.Pkcs11;
using CyriRio.WebSigner.Client.Properties;
using CyriRio.WebSigner.Client.UI;
using Certificates;
using CertificateSigning;
using CertificateStores;
using Configuration;
using Pkcs11Loading;

namespace CyriRio.WebSigner.Client
{
    public class AddCertificateViewModel : ViewModelBase
    {
        /// <summary>
        /// Injected UI callbacks. The file dialog takes a title and a filter; the folder and
        /// password dialogs take a prompt. Each returns a string, and this class treats null as the
        /// user cancelling. Message boxes are awaited before a method returns, so errors appear in
        /// the order they are raised.
        /// </summary>
        private readonly Func<string, string, Task<string>> openFileDialogFunc;
        private readonly Func<string, Task<string>> openFolderDialogFunc;
        private readonly Func<string, Task<string>> showPasswordDialogFunc;
        private readonly Func<string, Task> showErrorMessageBoxFunc;
        private int selectedTabIndex;
        private string selectedFile;
        private string selectedFolder;
        /// <summary>
        /// Set after any list change. Its setter raises no property notification, so a binding to
        /// HasChanges will not refresh.
        /// </summary>
        private bool hasChanges;
        private readonly ObservableCollection<string> files;
        private readonly ObservableCollection<string> folders;
        private readonly AddItemInAddCerticateDialogCommand addItemInDialogCommand;
        private readonly RemoveItemInAddCerticateDialogCommand removeItemInDialogCommand;
        private string selectedPkcs11Library;
        private readonly ObservableCollection<string> pkcs11Libraries;
        private readonly Pkcs11LibrariesScanCommand pkcs11LibrariesScan;

        public AddCertificateViewModel(Func<string, string, Task<string>> openFileDialogFunc,
            Func<string, Task<string>> openFolderDialogFunc,
            Func<string, Task<string>> showPasswordDialogFunc,
            Func<string, Task> showErrorMessageBoxFunc)
        {
            var persistedSettings = ClientSettings.GetInstance();
            var fileLocations = new FileCertificateStore();

            // Files merges both stored kinds: the path of each PFX entry, followed by the plain
            // PEM paths. PFX entries therefore come first.
            this.files = new ObservableCollection<string>(
                persistedSettings.PfxFiles.Select(pfl => pfl.Path)
                .Concat(persistedSettings.PemFiles)
            );

            this.folders = new ObservableCollection<string>(
                fileLocations.GetSearchFolders()
                .Select(di => di.FullName)
            );

            this.pkcs11Libraries = new ObservableCollection<string>(
                persistedSettings.Pkcs11Libraries
            );


            this.openFileDialogFunc = openFileDialogFunc;
            this.openFolderDialogFunc = openFolderDialogFunc;
            this.showPasswordDialogFunc = showPasswordDialogFunc;
            this.showErrorMessageBoxFunc = showErrorMessageBoxFunc;

            this.addItemInDialogCommand = new AddItemInAddCerticateDialogCommand(this);
            this.removeItemInDialogCommand = new RemoveItemInAddCerticateDialogCommand(this);
            this.pkcs11LibrariesScan = new Pkcs11LibrariesScanCommand(this);
        }

        public int SelectedTabIndex
        {
            get
            {
                return this.selectedTabIndex;
            }

            set
            {
                // Changing tab re-evaluates Remove, as the selection setters do. It also notifies
                // Pkcs11LibrariesScanVisible, because that value is derived from the tab index
                // rather than stored.
                this.selectedTabIndex = value;
                this.Remove.RaiseCanExecuteChanged();
                this.OnPropertyChanged(nameof(SelectedTabIndex));
                this.OnPropertyChanged(nameof(Pkcs11LibrariesScanVisible));
            }
        }

        public string SelectedFile
        {
            get
            {
                return this.selectedFile;
            }

            set
            {
                this.selectedFile = value;
                this.Remove.RaiseCanExecuteChanged();
            }
        }

        public string SelectedFolder
        {
            get
            {
                return this.selectedFolder;
            }

            set
            {
                this.selectedFolder = value;
                this.Remove.RaiseCanExecuteChanged();
            }
        }

        public bool HasChanges
        {
            get
            {
                return this.hasChanges;
            }

            private set
            {
                if (this.hasChanges == value)
                {
                    return;
                }

                this.hasChanges = value;
            }
        }

        /// <summary>
        /// The thumbprint of the certificate of the file added last, so the main window can select
        /// it; null until a file was added.
        /// </summary>
        public string LastAddedCertificateThumbprint { get; private set; }

        public ObservableCollection<string> Files
        {
            get
            {
                return this.files;
            }
        }

        public ObservableCollection<string> Folders
        {
            get
            {
                return this.folders;
            }
        }

        public AddItemInAddCerticateDialogCommand Add
        {
            get
            {
                return this.addItemInDialogCommand;
            }
        }

        public RemoveItemInAddCerticateDialogCommand Remove
        {
            get
            {
                return this.removeItemInDialogCommand;
            }
        }

        public bool Pkcs11LibrariesScanVisible
        {
            get
            {
                // Index 2 is the third tab, and scanning is offered only there.
                return this.SelectedTabIndex == 2;
            }
        }

        internal async Task AddCertificateFileAsync()
        {
            // The filter pairs a label with patterns in the "label|patterns" form. CER and CERT
            // files are accepted next to PFX and P12.
            var path = await this.openFileDialogFunc(Resources.SelectCertificate, string.Concat(Resources.CertificateFiles, " (*.cer; *.cert; *.pfx; *.p12)|*.cer;*.cert;*.pfx;*.p12"));
            if (path != null)
            {
                // Paths are compared ignoring case, so C:\a.pfx and c:\A.PFX count as one file.
                // The check runs before registering, so this dialog does not store the same path
                // twice.
                if (this.Files.Any(f => string.Equals(f, path, StringComparison.InvariantCultureIgnoreCase)))
                {
                    await this.showErrorMessageBoxFunc(Resources.FileExists);
                    return;
                }

                var file = new FileInfo(path);
                if (await this.TryRegisterFile(file))
                {
                    this.Files.Add(path);
                    this.HasChanges = true;
                }
            }
        }

        private async Task<bool> TryRegisterFile(FileInfo fileInfo)
        {
            // Dispatches on the lower-cased extension. Any other ending returns false without a
            // message, so nothing is added.
            switch (fileInfo.Extension.ToLower())
            {
                case @".cer":
                case @".cert":
                    return await this.TryRegisterCertificateFile(fileInfo);

                case @".pfx":
                case @".p12":
                    return await this.TryRegisterPfxFile(fileInfo);

                default:
                    return false;
            }
        }

        private async Task<bool> TryRegisterCertificateFile(FileInfo fileInfo)
        {
            var keyStoreCertificate = KeyStoreCertificate.Open(fileInfo);
            if (keyStoreCertificate == null)
            {
                await this.showErrorMessageBoxFunc(Resources.InvalidFileFormat);
                return false;
            }

            // VerifyCertificateValidity has already reported an out-of-date certificate. Returning
            // false keeps it out of settings.
            if (await this.VerifyCertificateValidity(keyStoreCertificate.Certificate) == null)
            {
                return false;
            }

            var settings = ClientSettings.GetInstance();
            // Records the file in PemFiles, so it must only run once a duplicate has been ruled
            // out.
            settings.PemFiles = settings.PemFiles.Concat(new[] { fileInfo.FullName }).ToArray();
            this.LastAddedCertificateThumbprint = keyStoreCertificate.Certificate.Thumbprint;
            return true;
        }

        private async Task<bool> TryRegisterPfxFile(FileInfo fileInfo)
        {
            X509Certificate2 certificate = null;
            var passwordRequired = false;
            // The first attempt loads the file without a password. A CryptographicException is
            // taken to mean the file needs one; other exceptions propagate. If this load succeeds
            // but the date check fails, the error is shown, certificate stays null and the loop is
            // skipped.
            try
            {
                certificate = await this.VerifyCertificateValidity(new X509Certificate2(fileInfo.FullName));
            }
            catch (CryptographicException)
            {
                passwordRequired = true;
            }

            // Prompts until a password loads the file or the user cancels. Cancel (null) breaks
            // out with certificate still null. A wrong password shows BadPassword and asks again.
            // A password that loads the file ends the loop even if the date check then fails.
            while (passwordRequired)
            {
                var passwordText = await this.showPasswordDialogFunc(Resources.File + " \"" + fileInfo.FullName);
                if (passwordText == null)
                {
                    break;
                }

                try
                {
                    certificate = await this.VerifyCertificateValidity(new X509Certificate2(fileInfo.FullName, passwordText));
                    if (certificate != null)
                    {
                        // ExportCertificate runs only on this password path, and only after the
                        // date check passed.
                        PrivateKeyCertificate.ExportCertificate(certificate);
                    }

                    passwordRequired = false;
                }
                catch (CryptographicException)
                {
                    await this.showErrorMessageBoxFunc(Resources.BadPassword);
                }
            }

            if (certificate != null)
            {
                var settings = ClientSettings.GetInstance();
                // Stores the thumbprint next to the path, because RemoveCertificateFile uses it to
                // find the key file to delete.
                settings.PfxFiles = settings.PfxFiles.Concat(new[]
                {
                    new PfxFile
                    {
                        Path = fileInfo.FullName,
                        CertificateThumbprint = certificate.Thumbprint
                    }
                }).ToArray();
                this.LastAddedCertificateThumbprint = certificate.Thumbprint;
            }

            return certificate != null;
        }

        private async Task<X509Certificate2> VerifyCertificateValidity(X509Certificate2 certificate)
        {
            // Both bounds are inclusive and compared with local time. For example, a certificate
            // valid from day 1 to day 30 passes on day 30 before its end time. On day 31 it shows
            // CertificateExpiration and returns null.
            if (certificate.NotBefore <= DateTime.Now && certificate.NotAfter >= DateTime.Now)
            {
                return certificate;
            }

            await this.showErrorMessageBoxFunc(Resources.CertificateExpiration);
            return null;
        }

        internal async Task AddFolderAsync()
        {
            var folder = await this.openFolderDialogFunc(Resources.SelectFolder);
            // A duplicate is rejected ignoring case. A cancelled dialog (null) skips both branches
            // and changes nothing.
            if (folder != null && this.Folders.Any(f => string.Equals(f, folder, StringComparison.InvariantCultureIgnoreCase)))
            {
                await this.showErrorMessageBoxFunc(Resources.FolderExists);
                return;
            }

            if (folder != null)
            {
                var settings = ClientSettings.GetInstance();
                settings.Folders = settings.Folders.Concat(new[] { folder }).ToArray();
                this.Folders.Add(folder);
                this.HasChanges = true;
            }
        }

        internal void RemoveCertificateFile()
        {
            // Needs a selected file, since the FileInfo constructor throws on null. The extension
            // decides which settings array holds the path.
            var file = new FileInfo(this.SelectedFile);
            var settings = ClientSettings.GetInstance();
            switch (file.Extension.ToLower())
            {
                case @".pfx":
                case @".p12":
                    // The match ignores case. When no entry matches, nothing is deleted, but the
                    // path still leaves Files below.
                    var pfxFile = settings.PfxFiles.FirstOrDefault(p => string.Equals(p.Path, file.FullName, StringComparison.InvariantCultureIgnoreCase));
                    if (pfxFile != null)
                    {
                        settings.PfxFiles = settings.PfxFiles.Except(new[] { pfxFile }).ToArray();
                        // Besides dropping the entry, deletes the key file found by the stored
                        // thumbprint.
                        PrivateKeyCertificate.GetKeyFile(pfxFile.CertificateThumbprint).Delete();
                    }

                    break;

                case @".cer":
                case @".cert":
                    settings.PemFiles = settings.PemFiles.Where(p => !string.Equals(p, file.FullName, StringComparison.InvariantCultureIgnoreCase)).ToArray();
                    break;

                default:
                    // Unknown extensions leave settings, Files and HasChanges untouched.
                    return;
            }

            this.Files.Remove(file.FullName);
            this.HasChanges = true;
        }

        internal void RemoveFolder()
        {
            var settings = ClientSettings.GetInstance();
            // Settings are filtered ignoring case, while the collection removes only the exact
            // selected string.
            settings.Folders = settings.Folders.Where(f => !string.Equals(f, this.SelectedFolder, StringComparison.InvariantCultureIgnoreCase)).ToArray();
            this.Folders.Remove(this.SelectedFolder);
            this.HasChanges = true;
        }

        public string SelectedPkcs11Library
        {
            get
            {
                return this.selectedPkcs11Library;
            }

            set
            {
                this.selectedPkcs11Library = value;
                this.Remove.RaiseCanExecuteChanged();
            }
        }

        public ObservableCollection<string> Pkcs11Libraries
        {
            get
            {
                return this.pkcs11Libraries;
            }
        }

        public Pkcs11LibrariesScanCommand Pkcs11LibrariesScan
        {
            get
            {
                return this.pkcs11LibrariesScan;
            }
        }

        internal async Task SelectPkcs11LibraryAsync()
        {
            // Each platform library ending becomes a wildcard pattern, joined by ';' for the file
            // dialog filter. For example, endings ".dylib" and ".so" become "*.dylib;*.so".
            var patterns = string.Join(';', Pkcs11LibraryName.GetPlatformLibraryExtensions().Select(f => '*' + f));
            var fileName = await this.openFileDialogFunc(Resources.SelectPkcs11, string.Concat(new[] { Resources.Pkcs11Files, " (", patterns, ")|", patterns }));
            if (fileName != null)
            {
                // TryCreate checks the chosen file. On failure its error text is shown as is and
                // nothing is stored.
                if (!Pkcs11LibraryLocator.TryCreate(new Pkcs11LibraryName(new FileInfo(fileName)), out var pkcs11Library, out var error))
                {
                    await this.showErrorMessageBoxFunc(error.Message);
                    return;
                }

                // Duplicates are compared by GetLibName, ignoring case, and that same name is what
                // gets stored.
                if (this.Pkcs11Libraries.Any(l => string.Equals(l, pkcs11Library.GetLibName(), StringComparison.InvariantCultureIgnoreCase)))
                {
                    await this.showErrorMessageBoxFunc(Resources.Pkcs11Exists);
                    return;
                }

                var settings = ClientSettings.GetInstance();
                settings.Pkcs11Libraries = settings.Pkcs11Libraries.Concat(new[] { pkcs11Library.GetLibName() }).ToArray();
                this.Pkcs11Libraries.Add(pkcs11Library.GetLibName());
                this.HasChanges = true;
            }
        }

        internal void RemovePkcs11Library()
        {
            var settings = ClientSettings.GetInstance();
            // Except compares exactly and returns distinct items, so repeated names in the array
            // collapse to one while this entry is removed.
            settings.Pkcs11Libraries = settings.Pkcs11Libraries.Except(new[] { this.SelectedPkcs11Library }).ToArray();
            this.Pkcs11Libraries.Remove(this.SelectedPkcs11Library);
            this.HasChanges = true;
        }

        internal async Task ScanPkcs11LibrariesAsync()
        {
            // Both enumeration and ToArray run inside Task.Run, so the scan happens off the
            // calling thread.
            var libraries = await Task.Run(() => Pkcs11LibraryLocator.Enumerate().ToArray());
            if (libraries.Length > 0)
            {
                var persistedSettings = ClientSettings.GetInstance();
                // Names already stored are skipped using an exact, case-sensitive Contains. For
                // example, stored {a} and found {a, b} adds only b.
                var paths = libraries
                    .Select(l => l.GetLibName())
                    .Where(l => !persistedSettings.Pkcs11Libraries.Contains(l))
                    .ToArray();
                if (paths.Length > 0)
                {
                    persistedSettings.Pkcs11Libraries = persistedSettings.Pkcs11Libraries.Concat(paths).ToArray();
                    foreach (var path in paths)
                    {
                        this.Pkcs11Libraries.Add(path);
                    }

                    // HasChanges is set only when at least one new name was added.
                    this.HasChanges = true;
                }
            }
        }
    }
}
