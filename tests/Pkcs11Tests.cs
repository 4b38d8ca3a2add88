/*
 * Tests the client's PKCS#11 support against real SoftHSM2 tokens. It covers adding, scanning for
 * and removing module libraries in the add-certificate dialog model, listing token certificates
 * through Pkcs11CertificateStore, signing with the PIN, and failing on a wrong PIN or a missing
 * key. SoftHsmTokens is a class fixture, built before these tests and disposed after them, that
 * points SoftHSM2 at a temporary configuration and runs a shell script to create two tokens. Each
 * Pkcs11Tests instance empties the configured library list in its constructor and restores the
 * saved list in Dispose, and ListedItem sets the list it needs before reading the store.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using CyriRio.WebSigner.Client;
using CyriRio.WebSigner.Client.Properties;
using CyriRio.WebSigner.Client.UI;
using CyriRio.WebSigner.Content;
using Configuration;
using Pkcs11Keys;
using Xunit;

namespace CyriRio.WebSigner.Tests
{
    /// <summary>
    /// Two SoftHSM2 tokens made by stubs/softhsm-token.sh under a temporary SOFTHSM2_CONF: one with
    /// a key pair and its certificate, one with a certificate whose key is missing. The library is
    /// also linked where the client's scan looks (removed again when this made it).
    /// </summary>
    public sealed class SoftHsmTokens : IDisposable
    {
        /// <summary>
        /// The module that serves the tokens; ScanLink is where the scan test expects the client to
        /// find it.
        /// </summary>
        public const string Library = "/usr/lib/softhsm/libsofthsm2.so";
        public const string ScanLink = "/usr/local/lib/keyos.dll";
        public const string Label = "WebSigner Test Token";
        public const string KeylessLabel = "WebSigner Keyless Token";
        public const string Pin = "1234";

        /// <summary>
        /// Unique per fixture and holds the SoftHSM2 configuration; Dispose deletes it with its
        /// contents.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "websigner-softhsm-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Set only when the fixture asked the script to create ScanLink, so Dispose never deletes
        /// a link it did not make.
        /// </summary>
        private readonly bool madeLink;

        [DllImport("libc", EntryPoint = "setenv")]
        private static extern int SetNativeEnvironmentVariable(string name, string value, int overwrite);

        public SoftHsmTokens()
        {
            var conf = Path.Combine(this.folder, "softhsm2.conf");
            // The script gets the managed environment; libsofthsm2 reads the native one.
            Environment.SetEnvironmentVariable("SOFTHSM2_CONF", conf);
            SetNativeEnvironmentVariable("SOFTHSM2_CONF", conf, 1);

            // A link is made only when nothing is at ScanLink, not even a broken link, which
            // File.Exists alone would not detect.
            this.madeLink = !File.Exists(ScanLink) && new FileInfo(ScanLink).LinkTarget == null;
            // The first token gets a key pair with its certificate; the --no-key run below leaves
            // the second token's certificate without a key.
            var arguments = new List<string> { "--label", Label, "--pin", Pin, "--cert-label", "Token Certificate" };
            if (this.madeLink)
            {
                arguments.AddRange(new[] { "--link", ScanLink });
            }

            Run(arguments.ToArray());
            Run("--label", KeylessLabel, "--pin", Pin, "--cert-label", "Keyless Certificate", "--no-key");
        }

        private static void Run(params string[] arguments)
        {
            // The script runs under bash with its arguments added one by one, so labels containing
            // spaces stay whole.
            var start = new ProcessStartInfo("bash") { RedirectStandardOutput = true, RedirectStandardError = true };
            start.ArgumentList.Add(Path.Combine(TestEnvironment.Stubs, "softhsm-token.sh"));
            foreach (var argument in arguments)
            {
                start.ArgumentList.Add(argument);
            }

            using (var process = Process.Start(start))
            {
                // Standard output is read asynchronously while standard error is read to the end,
                // so neither pipe can fill up and stall the script; both go into the failure
                // message.
                var output = process.StandardOutput.ReadToEndAsync();
                var error = process.StandardError.ReadToEnd();
                process.WaitForExit();
                Assert.True(process.ExitCode == 0, "softhsm-token.sh failed (the tests need the Debian packages softhsm2, opensc, openssl): " + error + output.Result);
            }
        }

        public void Dispose()
        {
            if (this.madeLink)
            {
                File.Delete(ScanLink);
            }

            Directory.Delete(this.folder, true);
        }
    }

    /// <summary>
    /// One SoftHsmTokens is shared by every test here, while xUnit creates a new instance of this
    /// class for each test.
    /// </summary>
    public sealed class Pkcs11Tests : IClassFixture<SoftHsmTokens>, IDisposable
    {
        /// <summary>
        /// Taken before the constructor clears the list, and written back in Dispose.
        /// </summary>
        private readonly string[] savedLibraries = ClientSettings.GetInstance().Pkcs11Libraries;
        private readonly List<string> shownErrors = new List<string>();
        private string dialogFilter;

        public Pkcs11Tests()
        {
            ClientSettings.GetInstance().Pkcs11Libraries = new string[0];
        }

        public void Dispose()
        {
            ClientSettings.GetInstance().Pkcs11Libraries = this.savedLibraries;
        }

        /// <summary>
        /// Only the file prompt is live: it records the filter it was given and returns
        /// pickedFile's answer. The folder and password prompts return null, and shown messages are
        /// collected.
        /// </summary>
        private AddCertificateViewModel Dialog(Func<string> pickedFile = null)
        {
            return new AddCertificateViewModel(
                (title, filter) => { this.dialogFilter = filter; return Task.FromResult(pickedFile()); },
                title => Task.FromResult<string>(null),
                title => Task.FromResult<string>(null),
                message => { this.shownErrors.Add(message); return Task.CompletedTask; });
        }

        /// <summary>
        /// Points the settings at the given libraries, or at the SoftHSM2 module when none are
        /// given. It then reads the store directly and returns the one item whose key store
        /// description ends with ": " and the token label.
        /// </summary>
        private static CertificateItem ListedItem(string tokenLabel, params string[] libraries)
        {
            ClientSettings.GetInstance().Pkcs11Libraries = libraries.Length > 0 ? libraries : new[] { SoftHsmTokens.Library };
            var items = new Pkcs11CertificateStore().GetCertificates().Select(c => new CertificateItem(c));
            return Assert.Single(items, i => i.GetKeyStoreDescription().EndsWith(": " + tokenLabel));
        }

        [Fact]
        public async Task AddLibrary_ValidatesByLoading()
        {
            // A text file with a .so name cannot be loaded, so it is refused with an error other
            // than Pkcs11Exists.
            var notLibrary = Path.Combine(TestEnvironment.Home, "not-pkcs11.so");
            File.WriteAllText(notLibrary, "no library");
            var picked = notLibrary;
            var dialog = this.Dialog(() => picked);

            await dialog.SelectPkcs11LibraryAsync();
            Assert.EndsWith("|*.so", this.dialogFilter);
            Assert.NotEqual(Resources.Pkcs11Exists, Assert.Single(this.shownErrors));
            Assert.Empty(dialog.Pkcs11Libraries);

            // The real module is accepted and saved to the settings; offering it again shows
            // Pkcs11Exists and keeps a single entry.
            picked = SoftHsmTokens.Library;
            await dialog.SelectPkcs11LibraryAsync();
            Assert.Equal(new[] { SoftHsmTokens.Library }, dialog.Pkcs11Libraries);
            Assert.Equal(new[] { SoftHsmTokens.Library }, ClientSettings.GetInstance().Pkcs11Libraries);

            await dialog.SelectPkcs11LibraryAsync();
            Assert.Equal(Resources.Pkcs11Exists, this.shownErrors.Last());
            Assert.Single(dialog.Pkcs11Libraries);
        }

        [Fact]
        public async Task Scan_AddsTheNewLibrariesOfTheSearchFolders()
        {
            var dialog = this.Dialog();
            var changed = new List<string>();
            ((System.ComponentModel.INotifyPropertyChanged)dialog).PropertyChanged += (sender, e) => changed.Add(e.PropertyName);
            // Switching to tab 2 shows the scan action and raises PropertyChanged for
            // Pkcs11LibrariesScanVisible.
            dialog.SelectedTabIndex = 2;
            Assert.True(dialog.Pkcs11LibrariesScanVisible);
            Assert.Contains(nameof(dialog.Pkcs11LibrariesScanVisible), changed);

            // Two scans find ScanLink in the search folders but add it only once, both to the
            // dialog and to the settings.
            await dialog.ScanPkcs11LibrariesAsync();
            await dialog.ScanPkcs11LibrariesAsync();

            Assert.Single(dialog.Pkcs11Libraries, SoftHsmTokens.ScanLink);
            Assert.Single(ClientSettings.GetInstance().Pkcs11Libraries, SoftHsmTokens.ScanLink);
        }

        [Fact]
        public void RemoveLibrary()
        {
            ClientSettings.GetInstance().Pkcs11Libraries = new[] { SoftHsmTokens.Library };
            var dialog = this.Dialog();

            dialog.SelectedPkcs11Library = SoftHsmTokens.Library;
            dialog.RemovePkcs11Library();

            Assert.Empty(dialog.Pkcs11Libraries);
            Assert.Empty(ClientSettings.GetInstance().Pkcs11Libraries);
        }

        [Fact]
        public void Store_ListsTheTokensCertificateWithItsLabel()
        {
            // A library path that does not exist is listed first, and the token is still read from
            // the second path.
            var item = ListedItem(SoftHsmTokens.Label, "/nonexistent/libnone.so", SoftHsmTokens.Library);

            Assert.Equal("CN=Token Certificate", item.Name);
            // The token certificate is usable, and its key asks for a PIN before login.
            Assert.True(item.CanUse);
            Assert.True(item.PrivateKey.PrivateKeyPasswordRequired);
        }

        [Fact]
        public async Task Sign_WithThePinOnTheToken_Verifies()
        {
            var item = ListedItem(SoftHsmTokens.Label);
            // SetPassword with the PIN logs in. The batch then gives one response whose signature
            // verifies over the content bytes as SHA-256 with PKCS#1 padding.
            item.PrivateKey.SetPassword(SoftHsmTokens.Pin);
            var request = new SignatureRequest(new TextContent("signed on the token"), SignaturePurpose.Created());

            var response = Assert.Single(await new Signing.SignatureService(item).SignBatchAsync(new[] { request }));

            Assert.Equal(request.Id, response.Id);
            using (var publicKey = item.Certificate.GetRSAPublicKey())
            {
                Assert.True(publicKey.VerifyData(request.Content.GetContentData(), response.Signature,
                    System.Security.Cryptography.HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
            }
        }

        [Fact]
        public void WrongPin_IsABadPasswordAndThePinIsAskedAgain()
        {
            var item = ListedItem(SoftHsmTokens.Label);

            // A wrong PIN throws with the BadPassword type and leaves the key asking for its PIN.
            var error = Assert.Throws<UserFriendlyCryptographicException>(() => item.PrivateKey.SetPassword("0000"));

            Assert.Equal(UserFriendlyCryptographicException.UserFriendlyMessageType.BadPassword, error.MessageType);
            Assert.True(item.PrivateKey.PrivateKeyPasswordRequired);
        }

        [Fact]
        public void MissingKey_FailsAfterLogin()
        {
            var item = ListedItem(SoftHsmTokens.KeylessLabel);
            Assert.True(item.PrivateKey.PrivateKeyPasswordRequired);

            // Even the right PIN fails on the keyless token. xUnit's Assert.Throws matches the
            // exact type Exception, and afterwards the PIN is still required.
            Assert.Throws<Exception>(() => item.PrivateKey.SetPassword(SoftHsmTokens.Pin));
            Assert.True(item.PrivateKey.PrivateKeyPasswordRequired);
        }
    }
}
