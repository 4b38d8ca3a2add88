// Stand-in for the signing server used by runs and tests: one session, the client's routes, real signature checks.
using CyriRio.WebSigner;
using CyriRio.WebSigner.Content;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace SessionServer
{
    /// <summary>A document that does not come with the session; only GetContents and the download carry its bytes.</summary>
    internal sealed class FileContent : ContentBase<byte[]>
    {
        private readonly string _title;

        public FileContent(string title) : base(SignatureType.Data) { _title = title; }

        public FileContent(string title, byte[] data, SignatureType type = SignatureType.Data) : base(data, type) { _title = title; }

        public override bool IsLink => true;

        public override byte[] GetContentData() => Content;

        public override string GetContentTitle() => _title;
    }

    /// <summary>Builds the answer to ConnectToSession through the 002 constructor and Clone(), licence check included.</summary>
    internal sealed class StubSessionRequest : SignatureSessionRequest
    {
        public StubSessionRequest(string sessionId, SignatureRequest[] requests, X509Certificate2[] certificates,
            InvalidCertificate[] invalidCertificates, string clientLogoHash, Uri root)
            : base(sessionId, "SessionServer", requests, certificates, invalidCertificates, null, clientLogoHash, root)
        {
        }

        public SignatureSessionRequest Answer() => Clone();
    }

    internal sealed class Document
    {
        public SignatureRequest Request;
        public ContentBase Full;      // with its data: GetContents, verification, download
        public ContentBase Announced; // what ConnectToSession sends (no data for files)
    }

    internal enum SessionState { Active, Ended, Cancelled, Expired }

    internal sealed class UsageException : Exception
    {
        public UsageException(string message) : base(message) { }
    }

    internal static class Program
    {
        private const string Usage =
            "usage: SessionServer [--port N] [--files-dir DIR] [--session ID] [--expire-after SECONDS] [--text \"some text\"]... [--hash BASE64]... [file path]...\n" +
            "       SessionServer proxy --port N --user U --password P";

        internal static readonly ManualResetEventSlim StopRequested = new ManualResetEventSlim(false);
        private static readonly object Gate = new object();
        private static readonly ManualResetEventSlim Closed = new ManualResetEventSlim(false);
        private static readonly List<Document> Documents = new List<Document>();
        private static string _sessionId;
        private static SessionState _state = SessionState.Active;
        private static string _filesDir;
        private static Uri _root;
        private static Timer _expiry;

        private static int Main(string[] args)
        {
            var stdout = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false)) { AutoFlush = true };
            Console.SetOut(TextWriter.Synchronized(stdout));
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; StopRequested.Set(); };
            using (PosixSignalRegistration.Create(PosixSignal.SIGTERM, c => { c.Cancel = true; StopRequested.Set(); }))
            {
                try
                {
                    return args.Length > 0 && args[0] == "proxy" ? Proxy.Run(args.Skip(1).ToArray()) : RunServer(args);
                }
                catch (UsageException ex)
                {
                    Console.Error.WriteLine("SessionServer: " + ex.Message);
                    Console.Error.WriteLine(Usage);
                    return 2;
                }
                catch (Exception ex) when (ex is HttpListenerException || ex is SocketException)
                {
                    Console.Error.WriteLine("SessionServer: cannot listen: " + ex.Message);
                    return 1;
                }
            }
        }

        internal static void Log(string line) => Console.Out.WriteLine(line);

        internal static string Value(string[] args, ref int i)
        {
            if (i + 1 >= args.Length) throw new UsageException(args[i] + " needs a value");
            return args[++i];
        }

        internal static int Port(string text)
        {
            if (!int.TryParse(text, out int port) || port < 0 || port > 65535) throw new UsageException("bad port " + text);
            return port;
        }

        /// <summary>Reads "cancel", "end" and "quit" from stdin; end of input leaves the server running.</summary>
        internal static void StartStdinCommands(bool sessionCommands)
        {
            var thread = new Thread(() =>
            {
                string line;
                while ((line = Console.In.ReadLine()) != null)
                {
                    string command = line.Trim().ToLowerInvariant();
                    if (command == "quit") { StopRequested.Set(); return; }
                    if (sessionCommands && command == "cancel") CloseSession(SessionState.Cancelled);
                    else if (sessionCommands && command == "end") CloseSession(SessionState.Ended);
                    else if (command.Length > 0) Console.Error.WriteLine("SessionServer: unknown command " + line);
                }
            });
            thread.IsBackground = true;
            thread.Start();
        }

        private static int RunServer(string[] args)
        {
            int port = 0;
            double expireAfter = 0;
            _sessionId = Guid.NewGuid().ToString("N");
            _filesDir = Directory.GetCurrentDirectory();
            var items = new List<KeyValuePair<bool, string>>(); // true = text, false = file path
            var hashes = new List<byte[]>(); // already hashed content (SignatureType.Hash), sent with the session
            for (int i = 0; i < args.Length; i++)
            {
                switch (args[i])
                {
                    case "--port": port = Port(Value(args, ref i)); break;
                    case "--files-dir": _filesDir = Value(args, ref i); break;
                    case "--session": _sessionId = Value(args, ref i); break;
                    case "--expire-after":
                        string v = Value(args, ref i);
                        if (!double.TryParse(v, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out expireAfter) || expireAfter < 0)
                            throw new UsageException("bad --expire-after " + v);
                        break;
                    case "--text": items.Add(new KeyValuePair<bool, string>(true, Value(args, ref i))); break;
                    case "--hash": hashes.Add(Convert.FromBase64String(Value(args, ref i))); break;
                    default:
                        if (args[i].StartsWith("--")) throw new UsageException("unknown option " + args[i]);
                        items.Add(new KeyValuePair<bool, string>(false, args[i]));
                        break;
                }
            }
            if (string.IsNullOrWhiteSpace(_sessionId)) throw new UsageException("empty --session");

            foreach (var item in items)
            {
                if (item.Key)
                {
                    if (string.IsNullOrWhiteSpace(item.Value)) throw new UsageException("empty --text");
                    var text = new TextContent(item.Value);
                    Documents.Add(new Document { Request = new SignatureRequest(text, SignaturePurpose.Created()), Full = text, Announced = text });
                }
                else
                {
                    if (!File.Exists(item.Value)) throw new UsageException("no such file " + item.Value);
                    string name = Path.GetFileName(item.Value);
                    var full = new FileContent(name, File.ReadAllBytes(item.Value));
                    Documents.Add(new Document { Request = new SignatureRequest(full, SignaturePurpose.Created()), Full = full, Announced = new FileContent(name) });
                }
            }

            foreach (var hash in hashes)
            {
                var content = new FileContent("hash", hash, SignatureType.Hash);
                Documents.Add(new Document { Request = new SignatureRequest(content, SignaturePurpose.Created()), Full = content, Announced = content });
            }

            if (port == 0)
            {
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
            }
            _root = new Uri("http://127.0.0.1:" + port + "/");
            var listener = new HttpListener();
            listener.Prefixes.Add(_root.AbsoluteUri);
            listener.Start();

            Log("LINK asdwebsigner://v1/2.0.0.0/" + _root.AbsoluteUri + " " + _sessionId + " en-US");
            if (expireAfter > 0)
                _expiry = new Timer(_ => CloseSession(SessionState.Expired), null, TimeSpan.FromSeconds(expireAfter), Timeout.InfiniteTimeSpan);
            StartStdinCommands(true);

            Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = await listener.GetContextAsync(); }
                    catch (Exception) { break; }
                    _ = Task.Run(() => Handle(context));
                }
            });

            StopRequested.Wait();
            listener.Close();
            Log("STOPPED");
            return 0;
        }

        private static bool CloseSession(SessionState state)
        {
            lock (Gate)
            {
                if (_state != SessionState.Active) return false;
                _state = state;
                Closed.Set();
            }
            Log((state == SessionState.Ended ? "ENDED " : state == SessionState.Cancelled ? "CANCELLED " : "EXPIRED ") + _sessionId);
            return true;
        }

        private static void Handle(HttpListenerContext context)
        {
            string raw = context.Request.RawUrl ?? "/";
            int query = raw.IndexOf('?');
            string path = Uri.UnescapeDataString(Regex.Replace(query >= 0 ? raw.Substring(0, query) : raw, "/{2,}", "/"));
            try
            {
                if (context.Request.HttpMethod == "POST")
                {
                    HandlePost(context, path);
                    return;
                }
                if (context.Request.HttpMethod == "GET") HandleGet(context, path);
                else Finish(context, 405);
            }
            catch (Exception ex)
            {
                bool badBody = ex is System.Runtime.Serialization.SerializationException;
                Console.Error.WriteLine("SessionServer: " + context.Request.HttpMethod + " " + raw + ": " + (badBody ? ex.Message : ex.ToString()));
                int status = badBody ? 400 : 500;
                if (context.Request.HttpMethod == "POST") Log("POST " + raw + " " + status);
                try { Finish(context, status); } catch (Exception) { }
            }
        }

        private static void HandlePost(HttpListenerContext context, string path)
        {
            var match = Regex.Match(path, "^/" + Regex.Escape(ControllerPaths.CONTROLLER_PATH) + "/webapi/(\\w+)/?$", RegexOptions.IgnoreCase);
            string method = match.Success ? match.Groups[1].Value : null;
            switch (method)
            {
                case ControllerPaths.CONNECT_TO_SESSION_PATH:
                {
                    var connection = Read<SignatureSessionConnection>(context);
                    if (!IsOpen(context, method, connection.SessionId)) return;
                    byte[] body;
                    lock (Gate)
                    {
                        foreach (var d in Documents) d.Request.Content = d.Announced;
                        var request = new StubSessionRequest(_sessionId, Documents.Select(d => d.Request).ToArray(), connection.Certificates,
                            CheckCertificates(connection.Certificates), connection.LogoBitmapHash, _root);
                        body = Serialize(request.Answer());
                    }
                    Log("CONNECTED " + _sessionId);
                    Send(context, body);
                    return;
                }
                case ControllerPaths.GET_CONTENTS_PATH:
                {
                    var response = Read<SignatureSessionResponse>(context);
                    if (!IsOpen(context, method, response.SessionId)) return;
                    byte[] body;
                    lock (Gate)
                    {
                        foreach (var d in Documents) d.Request.Content = d.Full;
                        body = Serialize(Documents.Select(d => d.Request).ToArray());
                    }
                    Log("CONTENTS " + _sessionId + " " + Documents.Count);
                    Send(context, body);
                    return;
                }
                case ControllerPaths.END_SESSION_PATH:
                {
                    var response = Read<SignatureSessionResponse>(context);
                    if (!IsOpen(context, method, response.SessionId)) return;
                    if (!string.IsNullOrEmpty(response.ErrorMessage))
                        Log("ERROR " + Regex.Replace(response.ErrorMessage.Trim(), "\\s*[\\r\\n]+\\s*", " "));
                    else
                        VerifyAll(response);
                    CloseSession(SessionState.Ended);
                    Send(context, Serialize(true));
                    return;
                }
                case ControllerPaths.CANCEL_SESSION_PATH:
                {
                    string sessionId = Read<string>(context);
                    if (sessionId != _sessionId) { NotFound(context, method, sessionId); return; }
                    CloseSession(SessionState.Cancelled);
                    Send(context, Encoding.UTF8.GetBytes("{}"));
                    return;
                }
                case "WaitForDebug":
                {
                    string sessionId = Read<string>(context);
                    bool alive = sessionId == _sessionId && !Closed.Wait(TimeSpan.FromSeconds(3));
                    Send(context, Serialize(alive));
                    return;
                }
                case ControllerPaths.GET_INVALID_CERTIFICATES:
                {
                    var certificates = Read<SignatureSessionCertificates>(context);
                    var invalid = CheckCertificates(certificates.Certificates);
                    Log("INVALIDCHECK " + (certificates.Certificates?.Length ?? 0) + " " + invalid.Length);
                    Send(context, Serialize(invalid));
                    return;
                }
                default:
                    Log("POST " + context.Request.RawUrl + " 404");
                    Finish(context, 404);
                    return;
            }
        }

        /// <summary>Answers 404 for another session id and 410 once the session ended, was cancelled or expired.</summary>
        private static bool IsOpen(HttpListenerContext context, string method, string sessionId)
        {
            if (sessionId != _sessionId) { NotFound(context, method, sessionId); return false; }
            SessionState state;
            lock (Gate) state = _state;
            if (state == SessionState.Active) return true;
            Log("GONE " + method + " " + sessionId + " " + state);
            Finish(context, 410);
            return false;
        }

        private static void NotFound(HttpListenerContext context, string method, string sessionId)
        {
            Log("NOTFOUND " + method + " " + sessionId);
            Finish(context, 404);
        }

        private static void VerifyAll(SignatureSessionResponse response)
        {
            var responses = response.SignatureRespones ?? new SignatureResponse[0];
            string thumbprint = response.Certificate?.Thumbprint ?? "-";
            foreach (var d in Documents)
            {
                var signature = responses.FirstOrDefault(r => r != null && r.Id == d.Request.Id);
                if (signature == null) { Log("MISSING " + d.Request.Id); continue; }
                bool valid = Verify(d, signature.Signature, response.Certificate);
                Log((valid ? "VALID " : "INVALID ") + d.Request.Id + " " + thumbprint);
            }
            foreach (var r in responses.Where(r => r != null && Documents.All(d => d.Request.Id != r.Id)))
                Log("UNKNOWN " + r.Id);
        }

        private static bool Verify(Document document, byte[] signature, X509Certificate2 certificate)
        {
            if (signature == null || certificate == null) return false;
            try
            {
                using (RSA rsa = certificate.GetRSAPublicKey())
                {
                    if (rsa == null) return false;
                    byte[] data = document.Full.GetContentData();
                    var algorithm = document.Request.HashAlgorithm.NetCoreHashAlgorithmName;
                    return document.Full.SignatureType == SignatureType.Hash
                        ? rsa.VerifyHash(data, signature, algorithm, RSASignaturePadding.Pkcs1)
                        : rsa.VerifyData(data, signature, algorithm, RSASignaturePadding.Pkcs1);
                }
            }
            catch (Exception ex) when (ex is CryptographicException || ex is ArgumentException)
            {
                return false;
            }
        }

        private static InvalidCertificate[] CheckCertificates(X509Certificate2[] certificates)
        {
            var invalid = new List<InvalidCertificate>();
            DateTime now = DateTime.Now;
            foreach (var certificate in certificates ?? new X509Certificate2[0])
            {
                string reason = null;
                if (now < certificate.NotBefore)
                    reason = "The certificate is not valid before " + certificate.NotBefore.ToUniversalTime().ToString("u") + ".";
                else if (now > certificate.NotAfter)
                    reason = "The certificate expired on " + certificate.NotAfter.ToUniversalTime().ToString("u") + ".";
                else
                {
                    try
                    {
                        using (RSA rsa = certificate.GetRSAPublicKey())
                            if (rsa == null) reason = "The certificate has no RSA public key.";
                    }
                    catch (CryptographicException)
                    {
                        reason = "The certificate has no usable RSA public key.";
                    }
                }
                if (reason != null) invalid.Add(new InvalidCertificate(certificate.Thumbprint, reason));
            }
            return invalid.ToArray();
        }

        private static int HandleGet(HttpListenerContext context, string path)
        {
            var download = Regex.Match(path, "Download([^/]+)/([^/]+)/?$", RegexOptions.IgnoreCase);
            if (download.Success)
            {
                Document document = null;
                if (download.Groups[1].Value == _sessionId && Guid.TryParse(download.Groups[2].Value, out Guid id))
                    document = Documents.FirstOrDefault(d => d.Request.Id == id);
                if (document == null) return Finish(context, 404);
                string title = document.Full.GetContentTitle();
                string type = document.Full is TextContent ? "text/plain; charset=utf-8" : ContentType(title);
                return SendFile(context, document.Full.GetContentData(), title, "inline", type);
            }

            string installer = "/" + ControllerPaths.RESOURCES_PATH + "/" + ControllerPaths.INSTALLER_PATH + "/";
            if (path.StartsWith(installer, StringComparison.OrdinalIgnoreCase))
            {
                string os = path.Substring(installer.Length).Trim('/');
                string dir = Path.Combine(_filesDir, "Installer", os);
                if (os.Length == 0 || os.Contains('/') || os.Contains('\\') || os == "." || os == ".." || !Directory.Exists(dir))
                    return Finish(context, 404);
                string file = Directory.GetFiles(dir).OrderBy(f => f, StringComparer.Ordinal).FirstOrDefault();
                if (file == null) return Finish(context, 404);
                return SendFile(context, File.ReadAllBytes(file), Path.GetFileName(file), "attachment", ContentType(file));
            }

            const string clientZip = "CyriRio.WebSigner.Client.netcoreapp20.zip";
            if (path.Equals("/" + ControllerPaths.ASDWEBSIGNER_ROOT_PATH + "/" + ControllerPaths.CLIENT_FOLDER + "/netcoreapp2.0/" + clientZip, StringComparison.OrdinalIgnoreCase))
            {
                string file = Path.Combine(_filesDir, clientZip);
                if (!File.Exists(file)) return Finish(context, 404);
                return SendFile(context, File.ReadAllBytes(file), clientZip, "attachment", "application/zip");
            }
            return Finish(context, 404);
        }

        private static string ContentType(string name)
        {
            switch (Path.GetExtension(name).ToLowerInvariant())
            {
                case ".pdf": return "application/pdf";
                case ".txt": return "text/plain";
                case ".xml": return "application/xml";
                case ".zip": return "application/zip";
                default: return "application/octet-stream";
            }
        }

        private static int SendFile(HttpListenerContext context, byte[] data, string name, string disposition, string type)
        {
            string ascii = new string(name.Select(c => c < 0x20 || c > 0x7e || c == '"' || c == '\\' ? '_' : c).ToArray());
            string header = disposition + "; filename=\"" + ascii + "\"";
            if (ascii != name) header += "; filename*=UTF-8''" + Uri.EscapeDataString(name);
            context.Response.AddHeader("Content-Disposition", header);
            context.Response.ContentType = type;
            Send(context, data, 200);
            return 200;
        }

        private static T Read<T>(HttpListenerContext context) =>
            (T)new DataContractJsonSerializer(typeof(T)).ReadObject(context.Request.InputStream);

        private static byte[] Serialize<T>(T value)
        {
            using (var stream = new MemoryStream())
            {
                new DataContractJsonSerializer(typeof(T)).WriteObject(stream, value);
                return stream.ToArray();
            }
        }

        /// <summary>Writes the answer; requests other than POST are logged as "GET path status" before it goes out.</summary>
        private static void Send(HttpListenerContext context, byte[] body, int status = 200)
        {
            if (context.Request.HttpMethod != "POST") Log(context.Request.HttpMethod + " " + context.Request.RawUrl + " " + status);
            context.Response.StatusCode = status;
            if (context.Response.ContentType == null) context.Response.ContentType = "application/json; charset=utf-8";
            context.Response.ContentLength64 = body.Length;
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }

        private static int Finish(HttpListenerContext context, int status)
        {
            if (context.Request.HttpMethod != "POST") Log(context.Request.HttpMethod + " " + context.Request.RawUrl + " " + status);
            context.Response.StatusCode = status;
            context.Response.ContentLength64 = 0;
            context.Response.Close();
            return status;
        }
    }
}
