/*
 * Exercises how the client finds and uses certificates: from the OS user store, from folders, from
 * password-protected PFX files and from PEM files with several key encodings, along with
 * certificate selection, the saved client settings and the per-server config with its legacy
 * migration. Each test drives the add-certificate dialog model through Dialog, whose file, folder
 * and password prompts all answer from one queue. Signing goes through the window model in Window,
 * whose password prompts answer from a queue of their own. All tests share the ClientSettings
 * singleton; a Scope saves its lists on entry, then restores them and deletes its folders on
 * dispose. A test store registered once per process adds a certificate whose key cannot sign
 * SHA-256, and lists it only while a static flag is set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using CertificateSigning;
using Configuration;
using CyriRio.WebSigner.Client;
using CyriRio.WebSigner.Client.Certificates;
using CyriRio.WebSigner.Client.Properties;
using CyriRio.WebSigner.Client.Settings;
using CyriRio.WebSigner.Client.Signing;
using CyriRio.WebSigner.Client.UI;
using Server;
using Xunit;
using BaseStore = CertificateStores.FileCertificateStore;
using HashName = System.Security.Cryptography.HashAlgorithmName;
using B = Bootstrap2.ResourceStrings;
using S = ao.ResourceStrings;
using WebHash = CyriRio.WebSigner.HashAlgorithmName;

namespace CyriRio.WebSigner.Tests
{
    // Certificate sources, the selection and the settings, through the dialog and window view models.
    public class CertificateSourceTests
    {
        private static readonly X509Certificate2 Sha1OnlyCertificate = NewCert("sha1only");
        /// <summary>
        /// Sha1OnlyKey.GetCertificates reads this on each listing. Only the selection test sets it,
        /// and it resets it in a finally block.
        /// </summary>
        private static bool sha1OnlyListed;

        private static ClientSettings Settings => ClientSettings.GetInstance();

        /// <summary>
        /// A static constructor runs once per process, so the SHA-1-only store is added to the
        /// provider a single time, however many tests run.
        /// </summary>
        static CertificateSourceTests() => CertificateStoreProvider.Add(new Sha1OnlyKey());

        /// <summary>
        /// xUnit creates a new instance for each test, so the client's stores are registered again
        /// before every test.
        /// </summary>
        public CertificateSourceTests() => CyriRio.WebSigner.Client.Windows.BrowserClient.RegisterCertificateStores();

        [Fact]
        public async Task OsStoreCertificateIsListedAndSigns()
        {
            // The certificate is round-tripped through PFX bytes so the one added to the store
            // carries an exportable private key.
            var cert = X509CertificateLoader.LoadPkcs12(NewCert("store").Export(X509ContentType.Pfx), null, X509KeyStorageFlags.Exportable);
            using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadWrite);
            store.Add(cert);
            // The finally block runs even when an assertion fails, so the test certificate does
            // not stay in the user's personal store.
            try
            {
                var window = new Window();
                Assert.Equal(S.cis(8410), window.Item(cert).GetKeyStoreDescription());
                await window.Sign(cert);
            }
            finally
            {
                store.Remove(cert);
            }
        }

        [Fact]
        public async Task FoldersListPfxAndPemFilesBaseFolderWithSubfolders()
        {
            using var scope = new Scope();
            // inBase goes into a subfolder of the base folder, top and pem go into the added
            // folder itself, and deep goes one level below the added folder.
            X509Certificate2 inBase = NewCert("base"), top = NewCert("top"), pem = NewCert("pem"), deep = NewCert("deep");
            Pfx(inBase, Path.Combine(scope.BaseSub, "a.pfx"));
            Pfx(top, scope.In("b.p12"));
            // One file holds the certificate section followed by its PKCS#8 private key section;
            // the .crt name is still expected to be listed.
            Write(scope.In("c.crt"), CertSection(pem) + Section(7494, Key(pem).ExportPkcs8PrivateKey(), 7552));
            Pfx(deep, scope.In("sub/d.pfx"));
            // The folder prompt answers scope.Dir, and no error messages are expected.
            await Dialog(out var errors, scope.Dir).AddFolderAsync();

            var made = new[] { inBase, top, pem, deep }.Select(c => c.Thumbprint).ToArray();
            // Intersecting with the created thumbprints ignores anything that other sources list
            // at the same time.
            var listed = CertificateStoreProvider.GetCertificateItems().Select(i => i.GetIdentityKey()).Intersect(made);
            Assert.Empty(errors);
            // Only the first three are expected: a subfolder of the base folder is searched, but
            // deep, in a subfolder of the added folder, is not listed.
            Assert.Equal(made.Take(3).OrderBy(t => t), listed.OrderBy(t => t));
            // top comes from an unprotected PFX, so the window needs no password answers.
            await new Window().Sign(top);
        }

        [Fact]
        public async Task PfxFileAskedUntilRightKeptAskedAgainAtSignAndRemoved()
        {
            using var scope = new Scope();
            var cert = NewCert("pfx");
            // The file is exported under the password secret, so adding it leads to password
            // prompts.
            var path = Pfx(cert, scope.In("a.pfx"), "secret");
            // A cancelled prompt, then a wrong and the right password, then the same file again.
            var dialog = Dialog(out var errors, path, null, path, "wrong", "secret", path);
            // Three calls use up the three file answers, and the password answers are taken in
            // between as each call prompts.
            for (var i = 0; i < 3; i++)
            {
                await dialog.AddCertificateFileAsync();
            }

            // There are only two messages: the cancelled prompt adds none, the wrong password adds
            // one and the second pick of the same path adds one.
            Assert.Equal(new[] { Resources.BadPassword, Resources.FileExists }, errors);
            Assert.Equal(cert.Thumbprint, Settings.PfxFiles.Single(p => p.Path == path).CertificateThumbprint);
            // Adding the file records its path with the thumbprint and writes the certificate's
            // DER bytes to the key file that GetKeyFile names for that thumbprint.
            var exported = PrivateKeyCertificate.GetKeyFile(cert.Thumbprint).FullName;
            Assert.Equal(cert.RawData, File.ReadAllBytes(exported));
            // The password is not kept. Signing prompts again: the wrong answer gives one
            // BadPassword message, then secret unlocks the key.
            Assert.Equal(new[] { Resources.BadPassword }, await new Window("wrong", "secret").Sign(cert));

            // Tab 0 is the file list. Removing the selected file drops it from the dialog and the
            // settings and deletes the exported key file.
            dialog.SelectedTabIndex = 0;
            dialog.SelectedFile = path;
            dialog.Remove.Execute(null);
            Assert.DoesNotContain(path, dialog.Files);
            Assert.DoesNotContain(Settings.PfxFiles, p => p.Path == path);
            Assert.False(File.Exists(exported));
        }

        [Fact]
        public async Task CertificateFilesWithPkcs8TraditionalAndEncryptedKeysSign()
        {
            using var scope = new Scope();
            X509Certificate2 p8 = NewCert("pkcs8"), rsa = NewCert("rsa"), enc = NewCert("enc"), ep8 = NewCert("encpkcs8");
            // AES-128-CBC with key derivation over SHA-256 and 1000 iterations, used for the
            // encrypted PKCS#8 key.
            var pbe = new PbeParameters(PbeEncryptionAlgorithm.Aes128Cbc, HashName.SHA256, 1000);
            // Key and certificate share one file each time: PKCS#8 after the certificate,
            // traditional RSA before it, encrypted PKCS#8 after it.
            var files = new[]
            {
                Write(scope.In("p8.cer"), CertSection(p8) + Section(7494, Key(p8).ExportPkcs8PrivateKey(), 7552)),
                Write(scope.In("rsa.cert"), Section(7758, Key(rsa).ExportRSAPrivateKey(), 7824) + CertSection(rsa)),
                Write(scope.In("ep8.cer"), CertSection(ep8) + Section(7606, Key(ep8).ExportEncryptedPkcs8PrivateKey("secret", pbe), 7684)),
            };
            // The queue holds only the three paths, one for each AddCertificateFileAsync call.
            var dialog = Dialog(out var errors, files);
            foreach (var file in files)
            {
                await dialog.AddCertificateFileAsync();
            }

            Assert.Empty(errors);
            // Intersect keeps the order of PemFiles, so this also checks that all three were saved
            // in the order they were added.
            Assert.Equal(files, Settings.PemFiles.Intersect(files));

            // A key beside its certificate: the key file's extension must end with cis(92), which
            // the dialog (.cer/.cert) never passes on, so it is configured here.
            Write(scope.In("enc" + S.cis(7350)), CertSection(enc));
            // Only the key file is configured, so Sign(enc) below needs the certificate to be
            // found from it under the same base name.
            Settings.PemFiles = Settings.PemFiles.Append(Write(scope.In("enc." + S.cis(92)), EncryptedRsaKey(Key(enc), "secret"))).ToArray();

            // The window is built before the sessions start so the local function Unsupported can
            // drive it; ep8 is marked invalid after this single password answer.
            var unsupported = new Window("secret");
            // Four windows, each on its own server, sign at the same time; enc's window answers
            // its key's password with secret.
            await Task.WhenAll(new Window().Sign(p8), new Window().Sign(rsa), new Window("secret").Sign(enc), Unsupported());

            // An encrypted PKCS#8 key names its cipher by object identifier, which maps to no
            // placeholder name: it is listed, and marked invalid once its password is given.
            async Task Unsupported()
            {
                await unsupported.Vm.WaitForConnectingResult();
                unsupported.Vm.SelectedCertificate = unsupported.Item(ep8);
                // Signing fails instead of throwing, and the reason is left on the item.
                Assert.False(await unsupported.Vm.SignAsync());
                Assert.StartsWith(Resources.UnsupportedEncAlgInFile + ": " + B.cis(6974), unsupported.Item(ep8).InvalidCertificateMessage);
                // Ends the window's session after the failed attempt.
                await unsupported.Vm.CancelActiveSession();
            }
        }

        [Fact]
        public async Task FolderAddedAndRemovedBaseFolderKeptDuplicateRefused()
        {
            using var scope = new Scope();
            // The folder must exist before it is given as an answer; no files are written into it.
            Directory.CreateDirectory(scope.Dir);
            // The same folder is answered twice, once for each AddFolderAsync call.
            var dialog = Dialog(out var errors, scope.Dir, scope.Dir);
            // Tab 1 is the folder list. The base folder is listed there, and Remove stays disabled
            // for it.
            dialog.SelectedTabIndex = 1;
            dialog.SelectedFolder = BaseStore.GetBaseFolder().FullName;
            Assert.Contains(dialog.SelectedFolder, dialog.Folders);
            Assert.False(dialog.Remove.CanExecute(null));

            await dialog.AddFolderAsync();
            await dialog.AddFolderAsync();
            // The second add of the same folder reports FolderExists and leaves a single entry in
            // the settings.
            Assert.Equal(new[] { Resources.FolderExists }, errors);
            Assert.Single(Settings.Folders, f => f == scope.Dir);

            dialog.SelectedFolder = scope.Dir;
            // An added folder, unlike the base folder, can be removed from both the dialog and the
            // settings.
            Assert.True(dialog.Remove.CanExecute(null));
            dialog.Remove.Execute(null);
            Assert.DoesNotContain(scope.Dir, dialog.Folders);
            Assert.DoesNotContain(scope.Dir, Settings.Folders);
        }

        [Fact]
        public async Task SelectionRemembersAsksSaysNoneAndMarksKeysWithoutSha256()
        {
            using var scope = new Scope();
            // Before any certificate files are written, the window selects nothing and reports
            // NoCertificate.
            var none = new Window();
            Assert.Null(none.Vm.SelectedCertificate);
            Assert.Equal(Resources.NoCertificate, none.Vm.CertificateErrorText);

            X509Certificate2 first = NewCert("first"), second = NewCert("second");
            Pfx(first, Path.Combine(scope.BaseSub, "1.pfx"));
            Pfx(second, Path.Combine(scope.BaseSub, "2.pfx"));
            // With two certificates and nothing remembered for a fresh server, the placeholder is
            // selected and the user is asked to choose one.
            var several = new Window();
            Assert.Same(CertificateItem.SelectCertificatePlaceholder, several.Vm.SelectedCertificate);
            Assert.Equal(Resources.NoSelectedCertificate, several.Vm.CertificateErrorText);

            var server = NewServer();
            // Setting the property on the loaded config saves it, so a window for the same server
            // selects that certificate and shows no error.
            ServerConfig.Load(server).LastSelectedCertificateThumbprint = second.Thumbprint;
            var remembered = new Window(server);
            Assert.Equal(second.Thumbprint, remembered.Vm.SelectedCertificate.GetIdentityKey());
            Assert.Equal(string.Empty, remembered.Vm.CertificateErrorText);

            sha1OnlyListed = true;
            try
            {
                // From here the certificate is listed through Sha1OnlyKey. Its IsReadyForSha2
                // returning false marks it unusable, while the other certificates stay usable.
                var marked = new Window();
                await marked.Vm.WaitForConnectingResult();
                Assert.Equal(Resources.CertificateNotSupportSHA2, marked.Item(Sha1OnlyCertificate).InvalidCertificateMessage);
                Assert.False(marked.Item(Sha1OnlyCertificate).CanUse);
                Assert.True(marked.Item(first).CanUse);
                // Every window created in this test is awaited and its session cancelled, so no
                // session stays open afterwards.
                await Task.WhenAll(new[] { none, several, remembered, marked }.Select(async w =>
                {
                    await w.Vm.WaitForConnectingResult();
                    await w.Vm.CancelActiveSession();
                }));
            }
            finally
            {
                sha1OnlyListed = false;
            }
        }

        [Fact]
        public void SettingsAndServerConfigSurviveRestartLegacyFileMigratedOnce()
        {
            using var scope = new Scope();
            Settings.Folders = new[] { scope.Dir };
            Settings.PemFiles = new[] { scope.In("a.cer") };
            Settings.PfxFiles = new[] { new PfxFile { Path = scope.In("b.pfx"), CertificateThumbprint = "AB" } };
            Settings.Pkcs11Libraries = new[] { scope.In("token.so") };
            // PfxFile entries are flattened to path plus thumbprint so that plain string arrays
            // can be compared.
            string[][] Lists(ClientSettings c) => new[] { c.Folders, c.PemFiles, c.Pkcs11Libraries, c.PfxFiles.Select(p => p.Path + p.CertificateThumbprint).ToArray() };
            Assert.Equal(Lists(Settings), Lists(ClientSettings.CreateInstance())); // what the next start reads

            var server = NewServer();
            // Values set on one loaded config are read back by separate Load calls, which shows
            // each setter saves its value.
            var config = ServerConfig.Load(server);
            config.LastSelectedCertificateThumbprint = "CD";
            config.Logo = new byte[] { 1, 2, 3 };
            Assert.Equal("CD", ServerConfig.Load(server).LastSelectedCertificateThumbprint);
            Assert.Equal(new byte[] { 1, 2, 3 }, ServerConfig.Load(server).Logo);

            // The legacy file, named by B.cis(2268) in the settings directory, holds entries for
            // several servers in one JSON array.
            var legacy = Path.Combine(SettingsStore.EnsureSettingsDirectory().FullName, B.cis(2268));
            Uri a = NewServer(), b = NewServer();
            File.WriteAllText(legacy, "[" + LegacyEntry(a, "A1") + "," + LegacyEntry(b, "B2") + "]");
            // Loading server a moves only a's entry: it gets its own config file named from
            // Key(a), and the legacy file keeps b's entry.
            Assert.Equal("A1", ServerConfig.Load(a).LastSelectedCertificateThumbprint);
            Assert.True(File.Exists(ServerConfig.GetConfigFileName(Key(a))));
            var left = File.ReadAllText(legacy);
            Assert.True(left.Contains(b.Segments[1].Trim('/')) && !left.Contains(a.Segments[1].Trim('/')));
            // Migrating the last entry deletes the legacy file.
            Assert.Equal("B2", ServerConfig.Load(b).LastSelectedCertificateThumbprint);
            Assert.False(File.Exists(legacy));
        }

        [Fact]
        public async Task ExpiredCertificateIsRefusedWithItsMessage()
        {
            using var scope = new Scope();
            // days = -1 makes the certificate valid from ten days ago until one day ago.
            var path = Pfx(NewCert("expired", -1), scope.In("old.pfx"));
            await Dialog(out var errors, path).AddCertificateFileAsync();
            // The expired certificate is refused with CertificateExpiration and is not saved.
            Assert.Equal(new[] { Resources.CertificateExpiration }, errors);
            Assert.DoesNotContain(Settings.PfxFiles, p => p.Path == path);
        }

        [Fact]
        public void MissingConfiguredFileLeavesTheRestListed()
        {
            using var scope = new Scope();
            var kept = NewCert("kept");
            // This PFX path is never written, so it points at no file.
            Settings.PfxFiles = new[] { new PfxFile { Path = scope.In("gone.pfx"), CertificateThumbprint = "00" } };
            Settings.PemFiles = new[] { Write(scope.In("kept.cer"), CertSection(kept) + Section(7758, Key(kept).ExportRSAPrivateKey(), 7824)) };
            // Failing to read the missing PFX must not stop the PEM file from being listed.
            Assert.Contains(CertificateStoreProvider.GetCertificateItems(), i => i.GetIdentityKey() == kept.Thumbprint);
        }

        /// <summary>
        /// Makes a self-signed RSA-2048 certificate signed with SHA-256, valid from ten days ago
        /// until days from now (30 by default, negative for an expired one).
        /// </summary>
        private static X509Certificate2 NewCert(string name, int days = 30)
        {
            using var rsa = RSA.Create(2048);
            var request = new CertificateRequest("CN=" + name, rsa, HashName.SHA256, RSASignaturePadding.Pkcs1);
            return request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-10), DateTimeOffset.Now.AddDays(days));
        }

        private static RSA Key(X509Certificate2 certificate) => certificate.GetRSAPrivateKey();

        /// <summary>
        /// Takes either raw bytes or a string written as ASCII. It creates the parent folder first
        /// (for example sub for sub/d.pfx) and returns the path so calls can be nested.
        /// </summary>
        private static string Write(string path, object content)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, content as byte[] ?? Encoding.ASCII.GetBytes((string)content));
            return path;
        }

        /// <summary>
        /// With a null password the PFX is exported without protection.
        /// </summary>
        private static string Pfx(X509Certificate2 certificate, string path, string password = null) => Write(path, certificate.Export(X509ContentType.Pfx, password));

        /// <summary>
        /// Puts DER bytes between the begin and end resource strings, with the base64 broken into
        /// 76-character lines and each part ending in a newline.
        /// </summary>
        private static string Section(int begin, byte[] der, int end) =>
            S.cis(begin) + "\n" + Convert.ToBase64String(der, Base64FormattingOptions.InsertLineBreaks) + "\n" + S.cis(end) + "\n";

        // X509Certificate2 needs the standard PEM armour: it goes inside the placeholder markers.
        private static string CertSection(X509Certificate2 certificate) => S.cis(7374) + "\n" + certificate.ExportCertificatePem() + "\n" + S.cis(7432) + "\n";

        // A traditional RSA key under AES-128-CBC, named by the placeholder #5646 with "-CBC"; the
        // key is MD5(password + first 8 bytes of the IV), as EncryptedPayloadDecryptor derives it.
        private static string EncryptedRsaKey(RSA rsa, string password)
        {
            // The 16-byte IV serves as the AES-CBC IV, and its first 8 bytes salt the key; MD5's
            // 16-byte output is the AES-128 key.
            var iv = RandomNumberGenerator.GetBytes(16);
            using var aes = Aes.Create();
            aes.Key = MD5.HashData(Encoding.ASCII.GetBytes(password).Concat(iv.Take(8)).ToArray());
            var header = B.cis(5448) + ": " + B.cis(5646) + "-CBC," + Convert.ToHexString(iv) + "\n\n";
            // The header is inserted just after the begin marker and its newline (the marker's
            // length plus one), and its trailing blank line separates it from the base64 body.
            return Section(7758, aes.EncryptCbc(rsa.ExportRSAPrivateKey(), iv), 7824).Insert(S.cis(7758).Length + 1, header);
        }

        /// <summary>
        /// A new GUID path on each call gives every window and test its own server config.
        /// </summary>
        private static Uri NewServer() => new Uri("http://127.0.0.1/" + Guid.NewGuid().ToString("N") + "/");

        private static string Key(Uri server) => server.Authority + server.AbsolutePath;

        private static string LegacyEntry(Uri server, string thumbprint) =>
            "{\"LastSelectedCertificateThumbprint\":\"" + thumbprint + "\",\"ServerUrl\":\"" + Key(server) + "\"}";

        // Each dialog (file, folder, password) takes the next answer, then null.
        private static AddCertificateViewModel Dialog(out List<string> errors, params string[] answers)
        {
            var queue = new Queue<string>(answers);
            // Lambdas cannot capture out parameters, so the message callback adds to this local
            // alias of the same list.
            var messages = errors = new List<string>();
            // One queue serves all three prompts in the order they are called; once it is empty,
            // every prompt answers null.
            Func<Task<string>> next = () => Task.FromResult(queue.Count > 0 ? queue.Dequeue() : null);
            return new AddCertificateViewModel((title, filter) => next(), title => next(), title => next(), m => { messages.Add(m); return Task.CompletedTask; });
        }

        // The window over the simulated session: password answers in order, messages kept.
        private sealed class Window
        {
            /// <summary>
            /// Messages shown during signing; Sign returns this list so tests can check password
            /// errors.
            /// </summary>
            public readonly List<string> Errors = new List<string>();
            public readonly Uri Server;
            public readonly ClientViewModel Vm;

            /// <summary>
            /// Each window gets a new server unless one is passed in, as the remembered-selection
            /// test does.
            /// </summary>
            public Window(params string[] passwords) : this(NewServer(), passwords) { }
            public Window(Uri server, params string[] passwords)
            {
                var queue = new Queue<string>(passwords);
                Server = server;
                Vm = new ClientViewModel(server, "mockup");
                // The first callback runs the given action at once, and the password callback
                // takes queued answers, then null. The credential callback returns null, and every
                // message is added to Errors.
                Vm.SetUserInteractiveAction(a => { a(); return Task.CompletedTask; }, () => { },
                    t => Task.FromResult(queue.Count > 0 ? queue.Dequeue() : null), () => Task.FromResult<NetworkCredential>(null), null,
                    m => { Errors.Add(m); return Task.CompletedTask; });
            }

            /// <summary>
            /// Single throws unless exactly one listed item has the certificate's thumbprint.
            /// </summary>
            public CertificateItem Item(X509Certificate2 certificate) => Vm.Certificates.Single(i => i.GetIdentityKey() == certificate.Thumbprint);

            // The server's config remembers the certificate once the signatures were made; the
            // unlocked key must be the certificate's.
            public async Task<List<string>> Sign(X509Certificate2 certificate)
            {
                // The certificate list is read only after connecting has completed.
                await Vm.WaitForConnectingResult();
                Vm.SelectedCertificate = Item(certificate);
                Assert.True(await Vm.SignAsync());
                Assert.Equal(certificate.Thumbprint, ServerConfig.Load(Server).LastSelectedCertificateThumbprint);
                var data = new byte[] { 1, 2, 3 };
                // The signature is made through the client's own key interface with its SHA256
                // name, then checked with the .NET name and PKCS#1 padding.
                var signature = Vm.SelectedCertificate.PrivateKey.SignData(data, WebHash.SHA256);
                Assert.True(certificate.GetRSAPublicKey().VerifyData(data, signature, HashName.SHA256, RSASignaturePadding.Pkcs1));
                return Errors;
            }
        }

        // A key that cannot sign SHA-256 requests (no key source of the client yields one).
        private sealed class Sha1OnlyKey : ICertificateStore, IPrivateKeyProvider, IPrivateKey
        {
            /// <summary>
            /// Returns the certificate only while sha1OnlyListed is set; otherwise it returns an
            /// empty array.
            /// </summary>
            public ICertificate[] GetCertificates() => sha1OnlyListed ? new ICertificate[] { new GenericCertificate(Sha1OnlyCertificate, this) } : new ICertificate[0];

            public bool PrivateKeyPasswordRequired => false;
            public string PrivateKeyStoreDescription => nameof(Sha1OnlyKey);
            public IPrivateKey GetPrivateKey() => this;
            /// <summary>
            /// Returning false here is what makes the window mark the certificate with
            /// CertificateNotSupportSHA2.
            /// </summary>
            public bool IsReadyForSha2() => false;
            /// <summary>
            /// Signing and setting a password throw, so any attempt to use this key fails the test.
            /// </summary>
            public byte[] SignHash(byte[] hash, WebHash algorithm) => throw new CryptographicException();
            public byte[] SignData(byte[] data, WebHash algorithm) => throw new CryptographicException();
            public void SetPassword(string password) => throw new InvalidOperationException();
        }

        // New folders in the home and the base folder, deleted at the end; settings put back.
        private sealed class Scope : IDisposable
        {
            /// <summary>
            /// Neither folder is created here; tests create them by writing files or by calling
            /// CreateDirectory.
            /// </summary>
            public readonly string Dir = Path.Combine(TestEnvironment.Home, Guid.NewGuid().ToString("N"));
            public readonly string BaseSub = Path.Combine(BaseStore.GetBaseFolder().FullName, Guid.NewGuid().ToString("N"));
            /// <summary>
            /// Holds the four settings lists as they were at construction; Dispose writes them
            /// back.
            /// </summary>
            private readonly (PfxFile[], string[], string[], string[]) saved;

            public string In(string name) => Path.Combine(Dir, name);

            public Scope() => saved = (Settings.PfxFiles, Settings.PemFiles, Settings.Folders, Settings.Pkcs11Libraries);

            public void Dispose()
            {
                (Settings.PfxFiles, Settings.PemFiles, Settings.Folders, Settings.Pkcs11Libraries) = saved;
                // Deletes, recursively, only the folders that a test actually created.
                foreach (var dir in new[] { Dir, BaseSub }.Where(Directory.Exists))
                {
                    Directory.Delete(dir, true);
                }
            }
        }
    }
}
