/*
 * Runs the runtime assembly under dotnet as its own process, with a link as its argument, and
 * checks what it writes to ErrorLog.txt and which files it asks the opener in stubs/bin to open,
 * as recorded in xdg-open.log. Each test builds runtime folders under a per-instance _dir by
 * copying only the runtime dll and runtimeconfig, and may add client version folders. Server and
 * Stub start SessionServer processes, and Dispose stops them through stdin. Run clears display and
 * proxy variables so the machine's own settings cannot steer a run, and it waits at most a minute.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using CyriRio.WebSigner.Client.Runtime;
using CyriRio.WebSigner.Client.Settings;
using CyriRio.WebSigner.Client.WebProxy;
using Xunit;

namespace CyriRio.WebSigner.Tests
{
    /// <summary>
    /// The runtime's own jobs, run as a user runs them: the runtime exe (copied out of the test output, Debug or
    /// the Release build in ReleaseRuntime/) with a link as its one argument, stubs/bin first on PATH, against
    /// the session server stand-in and its proxy mode on loopback.
    /// </summary>
    public sealed class RuntimeJobTests : IDisposable
    {
        private const string RuntimeName = "CyriRio.WebSigner.Client.Runtime";
        /// <summary>
        /// Test output folder: the runtime, the client dlls and SessionServer.dll are all copied or
        /// started from here.
        /// </summary>
        private static readonly string Out = AppContext.BaseDirectory;
        private static readonly string[] ClientFiles = { "CyriRio.WebSigner.Client.dll", "CyriRio.WebSigner.dll" };
        /// <summary>
        /// Lives under the shared TestEnvironment.Home rather than _dir, so Dispose deletes it
        /// separately; the protocol-version and proxy tests both expect the runtime to download the
        /// installer to this path.
        /// </summary>
        private static readonly string Installer = Path.Combine(TestEnvironment.Home, "Downloads", "WebSigner Setup.run");
        /// <summary>
        /// A fresh folder per test-class instance, named by a GUID in "N" form (32 hex digits, no
        /// dashes); Dispose deletes it recursively.
        /// </summary>
        private readonly string _dir = Directory.CreateDirectory(Path.Combine(TestEnvironment.Home, "runtime-jobs-" + Guid.NewGuid().ToString("N"))).FullName;
        /// <summary>
        /// Every SessionServer process that Stub starts, kept so Dispose can stop each one.
        /// </summary>
        private readonly List<Process> _stubs = new List<Process>();

        [Fact]
        public void BadLinkStartsNewestClientWithoutServerAndOpensTheLogWhenNoClientStarts()
        {
            string runtime = Runtime("held");
            Directory.CreateDirectory(Path.Combine(runtime, NetFrameworkFolder.NetCore20, "2.9.0.0"));
            Client(Path.Combine(runtime, NetFrameworkFolder.NetCore20, "2.10.0.0"));

            // The link carries a version and client version but no server root or session, so
            // StartArgs is invalid; the v1 startup still runs and falls back to the newest local
            // client.
            string log = Run(runtime, "asdwebsigner://v1/2.0.0.0/");

            Assert.Contains("Error: Invalid input arguments", log);
            Assert.Contains("Startup in: " + Path.Combine(runtime, NetFrameworkFolder.NetCore20, "2.10.0.0") + "...", log);
            Assert.Contains(Environment.NewLine + "Run " + Environment.NewLine, log); // the client's Startup ran

            // a client version that names a folder outside netcoreapp2.0 starts nothing
            log = Run(Runtime("outside"), "asdwebsigner://v1/../2.0.0.0/http://127.0.0.1/ session en-US");
            Assert.Contains("Invalid client version: ../2.0.0.0", log);
            Assert.DoesNotContain("Startup in:", log);

            string empty = Runtime("none");
            // Null means no argument at all is passed to the runtime.
            log = Run(empty, null);

            Assert.Contains("Error: Invalid input arguments", log);
            // The opener must have been asked for LastErrorLog.txt and nothing else, yet the file
            // is not left in the runtime folder once the process has ended.
            Assert.Equal(new[] { Path.Combine(empty, "LastErrorLog.txt") }, Opened());
            Assert.False(File.Exists(Path.Combine(empty, "LastErrorLog.txt")));
        }

        [Fact]
        public void UnsupportedProtocolVersionDownloadsTheInstallerAndOpensIt()
        {
            // The server has to be running first, because its root, port included, is part of the
            // link.
            string root = Server();
            string runtime = Runtime("v2");

            string log = Run(runtime, "asdwebsigner://v2/2.0.0.0/" + root + " session en-US");

            Assert.Contains("Error: Unsupported Protocol Version", log);
            // "installer" is the text Server wrote into Installer/<OS>, so this proves the file
            // came from the server.
            Assert.Equal("installer", File.ReadAllText(Installer));
            // Order matters here: first the downloaded installer is opened, then the error log.
            Assert.Equal(new[] { Installer, Path.Combine(runtime, "LastErrorLog.txt") }, Opened());
        }

        [Fact]
        public void ReleaseBuildInstallsTheClientFromTheServerZipAndStartsIt()
        {
            // The zip holds the two client files at the archive root, under the name the runtime
            // requests from SOLRADEXWebSigner/Client/netcoreapp2.0/.
            string files = Directory.CreateDirectory(Path.Combine(_dir, "files")).FullName;
            using (ZipArchive zip = ZipFile.Open(Path.Combine(files, "CyriRio.WebSigner.Client.netcoreapp20.zip"), ZipArchiveMode.Create))
            {
                foreach (string file in ClientFiles)
                    zip.CreateEntryFromFile(Path.Combine(Out, file), file);
            }
            // The server's first output line is "LINK " followed by a full link with session
            // arguments, which is passed on unchanged.
            string link = Stub("--files-dir", files)[0].Substring("LINK ".Length);
            // Copies the runtime from ReleaseRuntime/ rather than the test output folder.
            string runtime = Runtime("release", release: true);

            string log = Run(runtime, link);

            string client = Path.Combine(runtime, NetFrameworkFolder.NetCore20, "2.0.0.0");
            // The expected URL is built from the same link's root, which ends in '/', so the path
            // appends directly.
            Assert.Contains("Installing client assemblies from " + new StartArgs(new[] { link }).ServerAppRootUri
                + "SOLRADEXWebSigner/Client/netcoreapp2.0/CyriRio.WebSigner.Client.netcoreapp20.zip", log);
            // The installed folder must hold exactly the two client files; both sides are sorted
            // by name, so enumeration order does not matter.
            Assert.Equal(ClientFiles.OrderBy(f => f), Directory.GetFiles(client).Select(Path.GetFileName).OrderBy(f => f));
            Assert.Contains(Environment.NewLine + "Run " + Environment.NewLine, log);
        }

        [Fact]
        public void DownloadThroughProxyIsRetriedWithStoredCredentials()
        {
            string root = Server();
            // The proxy listens on port 0, so the OS picks a free port that comes back in the
            // LISTENING line; it requires the user "signer" with a password that contains a colon.
            List<string> proxyLines = Stub("proxy", "--port", "0", "--user", "signer", "--password", "p@ss:word");
            // named by localhost: GetProxyAddress takes a proxy on the request's own host (127.0.0.1) for no proxy
            string proxy = proxyLines[0].Substring("LISTENING ".Length).Replace("127.0.0.1", "localhost");
            string runtime = Runtime("proxy");
            // a request that ends with no result is not sent again
            Assert.True(System.Threading.Tasks.Task.Run(() => WebProxyHelper.DoHttpRequest<object>(() => null, new Uri(root))).Wait(5000));
            // A self-signed certificate valid from a day ago to a day ahead, placed in
            // CurrentUser/My so that its private key is available to the runtime process.
            using (RSA key = RSA.Create(2048))
            using (X509Certificate2 certificate = new CertificateRequest("CN=SOLRADEXWebSigner", key, System.Security.Cryptography.HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
                .CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1)))
            using (X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser))
            {
                store.Open(OpenFlags.ReadWrite);
                store.Add(certificate);
                try
                {
                    // The stored password is encrypted with this certificate's RSA public key
                    // using OAEP SHA-256, so only a holder of the matching private key can recover
                    // "p@ss:word".
                    string password = Convert.ToBase64String(certificate.GetRSAPublicKey().Encrypt(Encoding.UTF8.GetBytes("p@ss:word"), RSAEncryptionPadding.OaepSHA256));
                    // A single proxy entry, written as Settings/WebProxy.Settings.json inside the
                    // runtime folder.
                    SettingsStore.SaveSettingsFile(Path.Combine(Directory.CreateDirectory(Path.Combine(runtime, "Settings")).FullName, "WebProxy.Settings.json"),
                        new[] { new WebProxySettings(proxy, "signer", password) });

                    // http_proxy is set for the runtime process only; the v2 link makes it fetch
                    // the installer through the proxy.
                    string log = Run(runtime, "asdwebsigner://v2/2.0.0.0/" + root + " session en-US", proxy);

                    // The runtime's log is the failure message, so a failed download shows the
                    // runtime's own error.
                    Assert.True(File.Exists(Installer), log);
                }
                finally
                {
                    // In finally, so the certificate leaves the user store even when the run or
                    // the assertion fails.
                    store.Remove(certificate);
                }
            }
            Assert.Equal("installer", File.ReadAllText(Installer));
            // The lock is needed because Stub's output handler keeps adding lines from another
            // thread.
            lock (proxyLines)
            {
                // Both lines must appear: the proxy first turned the request away with 407, and
                // later passed it once credentials were sent.
                Assert.Contains("PROXY 407 " + root + "SOLRADEXWebSigner/Resources/Installer/Linux", proxyLines);
                Assert.Contains("PROXY OK " + root + "SOLRADEXWebSigner/Resources/Installer/Linux", proxyLines);
            }
        }

        /// <summary>
        /// Each server gets "quit" on stdin and 5 seconds to exit before it is killed; after that
        /// the downloaded installer and the whole _dir are deleted.
        /// </summary>
        public void Dispose()
        {
            foreach (Process stub in _stubs)
            {
                // Writing to stdin is only attempted while the process still runs.
                if (!stub.HasExited)
                    stub.StandardInput.WriteLine("quit");
                if (!stub.WaitForExit(5000))
                    stub.Kill();
                stub.Dispose();
            }
            if (File.Exists(Installer))
                File.Delete(Installer);
            Directory.Delete(_dir, true);
        }

        /// <summary>The server stand-in with an installer for this OS; returns the server's root.</summary>
        private string Server()
        {
            string files = Path.Combine(_dir, "files");
            // Files are served from Installer/<current OS platform name>, under the file name the
            // runtime saves to Downloads.
            string os = Directory.CreateDirectory(Path.Combine(files, "Installer", OSPlatformExtension.GetCurrentOSPlatform().ToString())).FullName;
            File.WriteAllText(Path.Combine(os, Path.GetFileName(Installer)), "installer");
            string link = Stub("--files-dir", files)[0];
            // AbsoluteUri keeps the trailing '/', which the tests rely on when they append paths.
            return new StartArgs(new[] { link.Substring("LINK ".Length) }).ServerAppRootUri.AbsoluteUri;
        }

        /// <summary>Starts SessionServer with the arguments; returns its output lines, the first one already there.</summary>
        private List<string> Stub(params string[] args)
        {
            var lines = new List<string>();
            var info = new ProcessStartInfo("dotnet") { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true };
            info.ArgumentList.Add(Path.Combine(Out, "SessionServer.dll"));
            args.ToList().ForEach(info.ArgumentList.Add);
            var stub = new Process { StartInfo = info };
            // A null Data marks the end of output and is dropped; the lock guards the list that
            // the test thread reads.
            stub.OutputDataReceived += (s, e) => { if (e.Data != null) lock (lines) lines.Add(e.Data); };
            stub.Start();
            // Recorded before reading starts, so Dispose can stop the process even if the wait
            // below fails.
            _stubs.Add(stub);
            stub.BeginOutputReadLine();
            // Waits up to 20 seconds for the first output line, which Server and the proxy test
            // parse right away.
            Assert.True(SpinWait.SpinUntil(() => { lock (lines) return lines.Count > 0; }, 20000), "SessionServer did not start");
            return lines;
        }

        /// <summary>A runtime folder: the runtime's assembly and runtimeconfig, alone.</summary>
        private string Runtime(string name, bool release = false)
        {
            // Release picks the build kept in ReleaseRuntime/; both builds use the same two file
            // names.
            string from = release ? Path.Combine(Out, "ReleaseRuntime") : Out;
            string dir = Directory.CreateDirectory(Path.Combine(_dir, name)).FullName;
            // Only these two files are copied, so no client assemblies sit beside the runtime.
            foreach (string file in new[] { RuntimeName + ".dll", RuntimeName + ".runtimeconfig.json" })
                File.Copy(Path.Combine(from, file), Path.Combine(dir, file));
            return dir;
        }

        /// <summary>
        /// Makes a client version folder that holds both client dlls from the test output.
        /// </summary>
        private static void Client(string folder)
        {
            Directory.CreateDirectory(folder);
            foreach (string file in ClientFiles)
                File.Copy(Path.Combine(Out, file), Path.Combine(folder, file));
        }

        /// <summary>Runs the runtime with the link (none when null); returns its ErrorLog.txt.</summary>
        private string Run(string runtime, string link, string proxy = null)
        {
            var info = new ProcessStartInfo("dotnet") { UseShellExecute = false };
            info.ArgumentList.Add(Path.Combine(runtime, RuntimeName + ".dll"));
            if (link != null)
                info.ArgumentList.Add(link);
            // Removed so that no display and no proxy setting of the machine reaches the runtime.
            foreach (string name in new[] { "DISPLAY", "WAYLAND_DISPLAY", "http_proxy", "HTTP_PROXY", "no_proxy", "NO_PROXY", "all_proxy", "ALL_PROXY" })
                info.Environment.Remove(name);
            if (proxy != null)
                info.Environment["http_proxy"] = proxy;
            // stubs/bin comes first, so the opener the runtime calls is resolved there.
            info.Environment["PATH"] = Path.Combine(TestEnvironment.Stubs, "bin") + Path.PathSeparator + info.Environment["PATH"];
            info.Environment["XDG_OPEN_LOG"] = Path.Combine(_dir, "xdg-open.log");
            info.Environment["HOME"] = TestEnvironment.Home;
            // Cleared before each run, so Opened reports only what this run opened.
            File.Delete(Path.Combine(_dir, "xdg-open.log"));
            using (Process process = Process.Start(info))
            {
                // 60 seconds at most; Kill(true) ends the whole process tree before the test
                // fails.
                if (!process.WaitForExit(60000))
                {
                    process.Kill(true);
                    Assert.Fail("the runtime did not end");
                }
            }
            string log = Path.Combine(runtime, "ErrorLog.txt");
            // An empty string when the runtime wrote no log.
            return File.Exists(log) ? File.ReadAllText(log) : "";
        }

        private string[] Opened()
        {
            string log = Path.Combine(_dir, "xdg-open.log");
            // The opener's log holds one line per opened path, in order; with no log the result is
            // empty.
            return File.Exists(log) ? File.ReadAllLines(log) : new string[0];
        }
    }
}
