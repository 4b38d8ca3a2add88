/*
 * Drives ClientViewModel against SessionServerProcess instances on loopback and checks the view
 * model's state along with the server's log lines, such as CONNECTED, VALID, CANCELLED and ERROR.
 * Window registers the certificate stores, builds the view model and supplies callbacks that run
 * UI actions inline, answer prompts at once and complete Closed. StoreCertificates keeps test
 * certificates in CurrentUser/My for a using block. OpenedUrl puts stubs/bin on PATH so the
 * document opener writes the URL it was given to a log file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using CyriRio.WebSigner.Client;
using CyriRio.WebSigner.Client.Properties;
using CyriRio.WebSigner.Client.UI;
using Xunit;

namespace CyriRio.WebSigner.Tests
{
    /// <summary>
    /// The session jobs, through ClientViewModel and App.Sessions.SignatureSessionClient against the server stand-in.
    /// </summary>
    public class SessionTests
    {
        private sealed class Window
        {
            public readonly ClientViewModel ViewModel;
            /// <summary>
            /// RunContinuationsAsynchronously keeps awaiting code from running inline on the thread
            /// that completes the close.
            /// </summary>
            public readonly TaskCompletionSource<bool> Closed = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

            public Window(Uri root, string sessionId)
            {
                // Registers the certificate stores before the view model is built.
                CyriRio.WebSigner.Client.Windows.BrowserClient.RegisterCertificateStores();
                ViewModel = new ClientViewModel(root, sessionId);
                // UI actions run at once on the calling thread; the close callback completes
                // Closed; the password prompt answers null, which
                // CancellingThePasswordPromptCancelsTheSession relies on; the add-certificate
                // dialog always reports success.
                ViewModel.SetUserInteractiveAction(a => { a(); return Task.CompletedTask; }, () => Closed.TrySetResult(true),
                    description => Task.FromResult<string>(null), null,
                    () => Task.FromResult(new ClientViewModel.AddCertificateDialogResult(true)),
                    message => Task.CompletedTask);
            }

            public async Task<Window> Connected()
            {
                // Returns this, so a test can build and connect a window in one await.
                await ViewModel.WaitForConnectingResult();
                return this;
            }
        }

        /// <summary>Certificates with their keys in the OS store (CurrentUser/My), removed again by Dispose.</summary>
        private sealed class StoreCertificates : IDisposable
        {
            public readonly X509Certificate2[] Certificates;

            public StoreCertificates(params string[] names)
            {
                // Each test certificate goes through a PFX export, and PersistKeySet keeps its
                // private key with the stored certificate so it can sign.
                Certificates = names.Select(n => new X509Certificate2(ContractTests.MakeCertificate(n).Export(X509ContentType.Pfx), (string)null, X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet)).ToArray();
                Change(store => store.AddRange(new X509Certificate2Collection(Certificates)));
            }

            private static void Change(Action<X509Store> change)
            {
                using (var store = new X509Store(StoreName.My, StoreLocation.CurrentUser))
                {
                    store.Open(OpenFlags.ReadWrite);
                    change(store);
                }
            }

            /// <summary>
            /// Removes the same certificate objects that the constructor added.
            /// </summary>
            public void Dispose() => Change(store => store.RemoveRange(new X509Certificate2Collection(Certificates)));
        }

        private static string TempFile(string name, string text)
        {
            // A GUID folder per call, so equal file names from different tests never collide.
            var path = Path.Combine(TestEnvironment.Home, Guid.NewGuid().ToString("N"), name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }

        [Fact]
        public async Task ConnectListsTheSessionDocuments()
        {
            using (new StoreCertificates("Connect"))
            using (var server = new SessionServerProcess("--text", "first", "--text", "second"))
            using (var single = new SessionServerProcess("--text", "only"))
            using (var empty = new SessionServerProcess())
            {
                var window = await new Window(server.Root, server.SessionId).Connected();
                var vm = window.ViewModel;

                // With more than one document, each request gets a row number; with exactly one,
                // RowNumber is null.
                Assert.Equal(new[] { "1-م", "2-م" }, vm.SignatureRequests.Select(r => r.RowNumber));
                Assert.Equal(new[] { "first", "second" }, vm.SignatureRequests.Select(r => r.ContentTitleText));
                Assert.Equal("CERTIFICATE_SIGNER_WEB_APP", vm.ApplicationName);
                Assert.Equal(Resources.SigningContent, vm.ConnectionStatusText);
                Assert.True(vm.IsValidConnectionStatus);
                // ServerUrl holds only scheme, host and port, with no path.
                Assert.Equal(server.Root.GetLeftPart(UriPartial.Authority), vm.ServerUrl);
                server.WaitFor("CONNECTED " + server.SessionId);

                var alone = await new Window(single.Root, single.SessionId).Connected();
                Assert.Null(alone.ViewModel.SignatureRequests.Single().RowNumber);
                var nothing = await new Window(empty.Root, empty.SessionId).Connected();
                Assert.Empty(nothing.ViewModel.SignatureRequests);
                // A session without documents connects, lists nothing and shows the not-found
                // status.
                Assert.Equal(Resources.NotFoundContentForSigning, nothing.ViewModel.ConnectionStatusText);

                await vm.CancelActiveSession();
                await alone.ViewModel.CancelActiveSession();
            }
        }

        [Fact]
        public async Task ReportedCertificatesAreMarkedAndRefreshedAfterAdding()
        {
            using (var certificates = new StoreCertificates("Reported"))
            using (var server = new SessionServerProcess("--text", "document"))
            {
                // without a licence the server marks the certificates of every third connection
                var windows = new List<Window>();
                for (var i = 0; i < 3; i++)
                {
                    windows.Add(await new Window(server.Root, server.SessionId).Connected());
                }
                // Certificate may be null for items in the list, hence the ?. when matching by
                // thumbprint.
                var item = windows[2].ViewModel.Certificates.Single(c => c.Certificate?.Thumbprint == certificates.Certificates[0].Thumbprint);
                Assert.False(item.CanUse);
                Assert.Equal(Strings.StringResources.GetString(302), item.InvalidCertificateMessage);
                Assert.Single(windows[2].ViewModel.SignatureRequests);

                // With the dialog reporting success, adding makes the client ask the server again
                // (INVALIDCHECK) and refresh the list, after which the certificate is usable.
                await windows[2].ViewModel.AddNewCertificate();

                Assert.StartsWith("INVALIDCHECK ", server.WaitFor("INVALIDCHECK "));
                Assert.True(windows[2].ViewModel.Certificates.Single(c => c.Certificate?.Thumbprint == certificates.Certificates[0].Thumbprint).CanUse);
                foreach (var window in windows)
                {
                    await window.ViewModel.CancelActiveSession();
                }
            }
        }

        [Fact]
        public async Task SignSendsVerifiedSignaturesAndRemembersTheCertificate()
        {
            var file = TempFile("contract.txt", "the contract");
            // The hash document is the SHA-256 of the bytes 1, 2, 3, in Base64.
            var hash = Convert.ToBase64String(SHA256.HashData(new byte[] { 1, 2, 3 }));
            using (var certificates = new StoreCertificates("Alice", "Bob"))
            {
                int port;
                // Three documents: a text, a hash and a file, each expected to produce one VALID
                // line below.
                using (var server = new SessionServerProcess("--text", "terms", "--hash", hash, file))
                {
                    port = server.Root.Port;
                    var window = await new Window(server.Root, server.SessionId).Connected();
                    var vm = window.ViewModel;
                    // Until a certificate is chosen, the placeholder is selected and Sign cannot
                    // run.
                    Assert.Same(CertificateItem.SelectCertificatePlaceholder, vm.SelectedCertificate);
                    Assert.False(vm.Sign.CanExecute(null));
                    vm.SelectedCertificate = vm.Certificates.Single(c => c.Certificate?.Thumbprint == certificates.Certificates[1].Thumbprint);

                    vm.Sign.Execute(null);

                    Assert.True(await window.Closed.Task.WaitAsync(TimeSpan.FromSeconds(20)));
                    server.WaitFor("CONTENTS ");
                    for (var i = 0; i < 3; i++)
                    {
                        // Every signature must come from Bob's certificate, the one selected.
                        Assert.EndsWith(" " + certificates.Certificates[1].Thumbprint, server.WaitFor("VALID "));
                    }
                    server.WaitFor("ENDED ");
                }

                // A new session on the same port must preselect the certificate used in the last
                // one.
                using (var next = new SessionServerProcess("--port", port.ToString(), "--text", "again"))
                {
                    var window = await new Window(next.Root, next.SessionId).Connected();
                    Assert.Equal(certificates.Certificates[1].Thumbprint, window.ViewModel.SelectedCertificate.Certificate.Thumbprint);
                    await window.ViewModel.CancelActiveSession();
                }
            }
        }

        [Fact]
        public async Task CancellingThePasswordPromptCancelsTheSession()
        {
            var pfx = Path.Combine(TestEnvironment.Home, "password.pfx");
            // A PFX that can only be opened with the password "right".
            File.WriteAllBytes(pfx, ContractTests.MakeCertificate("Protected").Export(X509ContentType.Pfx, "right"));
            var settings = Configuration.ClientSettings.GetInstance();
            // The prompt given here answers "right", so adding the file succeeds; later the
            // Window's prompt answers null while signing.
            var dialog = new AddCertificateViewModel((title, filter) => Task.FromResult(pfx), title => Task.FromResult<string>(null),
                description => Task.FromResult("right"), message => Task.CompletedTask);
            await dialog.AddCertificateFileAsync();
            try
            {
                using (var server = new SessionServerProcess("--text", "document"))
                {
                    var window = await new Window(server.Root, server.SessionId).Connected();

                    await window.ViewModel.SignAsync();

                    server.WaitFor("CANCELLED " + server.SessionId);
                }
            }
            finally
            {
                // Resets the shared settings instance, so the PFX does not carry over into other
                // tests.
                settings.PfxFiles = new Configuration.PfxFile[0];
            }
        }

        [Fact]
        public async Task SigningErrorIsSentToTheServer()
        {
            using (new StoreCertificates("Failing"))
            using (var server = new SessionServerProcess("--hash", Convert.ToBase64String(new byte[300])))
            {
                var window = await new Window(server.Root, server.SessionId).Connected();

                await window.ViewModel.SignAsync();

                server.WaitFor("ERROR ");
            }
        }

        [Fact]
        public async Task DocumentLinkGoesToTheOpenerAndTheServerServesIt()
        {
            var file = TempFile("report.txt", "the report");
            using (var server = new SessionServerProcess(file))
            {
                var window = await new Window(server.Root, server.SessionId).Connected();
                var document = window.ViewModel.SignatureRequests.Single();
                Assert.Equal("report.txt", document.ContentTitleLink);
                var path = Environment.GetEnvironmentVariable("PATH");
                try
                {
                    // With an empty PATH no opener can be found, so the state is NoBrowser; PATH
                    // is restored in finally because it is process-wide.
                    Environment.SetEnvironmentVariable("PATH", string.Empty);
                    Assert.Equal(PlatformSupport.PlatformKind.NoBrowser, ClientUtil.GetBrowserOpenerState());
                }
                finally
                {
                    Environment.SetEnvironmentVariable("PATH", path);
                }

                var url = await OpenedUrl(document);

                // The opened URL names the request id, and fetching it returns the file's text.
                Assert.Contains(document.SignatureRequest.Id.ToString(), url);
                using (var http = new HttpClient())
                {
                    Assert.Equal("the report", await http.GetStringAsync(url));
                }
                await window.ViewModel.CancelActiveSession();
            }
        }

        /// <summary>Opens the document with stubs/bin first on PATH; returns the one URL the opener stand-in was handed.</summary>
        private static async Task<string> OpenedUrl(SignatureRequestItem document)
        {
            var log = Path.Combine(TestEnvironment.Home, "xdg-open.log");
            var path = Environment.GetEnvironmentVariable("PATH");
            try
            {
                // Uses ':' as the separator, unlike Run's Path.PathSeparator.
                Environment.SetEnvironmentVariable("PATH", Path.Combine(TestEnvironment.Stubs, "bin") + ":" + path);
                Environment.SetEnvironmentVariable("XDG_OPEN_LOG", log);

                document.OpenDocument.Execute(null);

                // Polls for the log for up to 5 seconds (50 × 100 ms); Single then requires
                // exactly one opened URL.
                for (var wait = 0; wait < 50 && !File.Exists(log); wait++)
                {
                    await Task.Delay(100);
                }
                return File.ReadAllLines(log).Single();
            }
            finally
            {
                Environment.SetEnvironmentVariable("PATH", path);
                File.Delete(log);
            }
        }

        [Fact]
        public async Task WindowClosesWhenTheServerEndsTheSessionAndLogsWhenItStopsAnswering()
        {
            using (var server = new SessionServerProcess("--text", "document"))
            {
                var window = await new Window(server.Root, server.SessionId).Connected();

                // "cancel" on the server's stdin makes it end the session, after which the window
                // must close within 10 seconds.
                server.Send("cancel");

                Assert.True(await window.Closed.Task.WaitAsync(TimeSpan.FromSeconds(10)));
            }

            var output = new StringWriter();
            var console = Console.Out;
            // Console output is captured process-wide, so it is put back in finally.
            Console.SetOut(output);
            try
            {
                Window window;
                using (var server = new SessionServerProcess("--text", "document"))
                {
                    // Disposing the server kills it while the window stays connected.
                    window = await new Window(server.Root, server.SessionId).Connected();
                }
                // Polls up to 30 seconds (300 × 100 ms) for the connection error to be written to
                // the console.
                for (var wait = 0; wait < 300 && !output.ToString().Contains(Resources.ServerConnectionError); wait++)
                {
                    await Task.Delay(100);
                }
                Assert.Contains(Resources.ServerConnectionError, output.ToString());
                // A server that stops answering is only logged; the window stays open.
                Assert.False(window.Closed.Task.IsCompleted);
            }
            finally
            {
                Console.SetOut(console);
            }
        }

        [Fact]
        public async Task ClosingWithoutSigningCancelsTheSession()
        {
            using (var server = new SessionServerProcess("--text", "document"))
            {
                var window = await new Window(server.Root, server.SessionId).Connected();

                await window.ViewModel.CancelActiveSession();

                server.WaitFor("CANCELLED " + server.SessionId);
            }
        }

        [Fact]
        public async Task SimulatedSessionListsItsSamplesAndSigns()
        {
            using (new StoreCertificates("Mockup"))
            {
                // No server is started: the session id "mockup" with this root yields the sample
                // documents.
                var window = await new Window(new Uri("http://127.0.0.1:5080/signer/"), "mockup").Connected();

                Assert.Equal(new[] { "1-م", "2-م" }, window.ViewModel.SignatureRequests.Select(r => r.RowNumber));
                Assert.Equal("FALS V2 Test", window.ViewModel.SignatureRequests[0].ContentTitleText);
                Assert.True(window.ViewModel.SignatureRequests[1].SignatureRequest.Content.IsLink);
                // The expected download URL is the root, then WebSigner/Download.aspx, then the
                // session id directly, with no '/' between them.
                Assert.StartsWith("http://127.0.0.1:5080/signer/WebSigner/Download.aspxmockup/", await OpenedUrl(window.ViewModel.SignatureRequests[1]));
                Assert.True(await window.ViewModel.SignAsync());
            }
        }
    }
}
