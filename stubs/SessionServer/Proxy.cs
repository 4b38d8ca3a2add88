// Stand-in for the signing server used by runs and tests: the "proxy" mode, a forward proxy with Basic authentication.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace SessionServer
{
    /// <summary>
    /// Minimal forward proxy for absolute-URI GET requests to 127.0.0.1/localhost only. It sits on a plain
    /// TcpListener because HttpListener matches the request's target host against its prefixes.
    /// </summary>
    internal static class Proxy
    {
        private static string _credentials;
        private static readonly HttpClient Http = new HttpClient(new HttpClientHandler { UseProxy = false, AllowAutoRedirect = false });

        public static int Run(string[] args)
        {
            int port = 0;
            string user = null, password = null;
            for (int i = 0; i < args.Length; i++)
            {
                switch (args[i])
                {
                    case "--port": port = Program.Port(Program.Value(args, ref i)); break;
                    case "--user": user = Program.Value(args, ref i); break;
                    case "--password": password = Program.Value(args, ref i); break;
                    default: throw new UsageException("unknown proxy argument " + args[i]);
                }
            }
            if (user == null || password == null) throw new UsageException("proxy needs --user and --password");
            _credentials = user + ":" + password;

            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Program.Log("LISTENING http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/");
            Program.StartStdinCommands(false);
            Task.Run(async () =>
            {
                while (true)
                {
                    TcpClient client;
                    try { client = await listener.AcceptTcpClientAsync(); }
                    catch (Exception) { break; }
                    _ = Task.Run(() => Serve(client));
                }
            });
            Program.StopRequested.Wait();
            listener.Stop();
            Program.Log("STOPPED");
            return 0;
        }

        private static async Task Serve(TcpClient client)
        {
            using (client)
            {
                try
                {
                    NetworkStream stream = client.GetStream();
                    var reader = new StreamReader(stream, Encoding.Latin1);
                    string requestLine = await reader.ReadLineAsync();
                    if (string.IsNullOrEmpty(requestLine)) return;
                    var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    string line;
                    while (!string.IsNullOrEmpty(line = await reader.ReadLineAsync()))
                    {
                        int colon = line.IndexOf(':');
                        if (colon > 0) headers[line.Substring(0, colon).Trim()] = line.Substring(colon + 1).Trim();
                    }

                    string[] parts = requestLine.Split(' ');
                    string target = parts.Length > 1 ? parts[1] : "";
                    if (parts[0] != "GET")
                    {
                        await Answer(stream, 405, "Method Not Allowed", target);
                        return;
                    }
                    if (!Authorized(headers.TryGetValue("Proxy-Authorization", out string auth) ? auth : null))
                    {
                        await Answer(stream, 407, "Proxy Authentication Required", target,
                            new KeyValuePair<string, string>("Proxy-Authenticate", "Basic realm=\"stub\""));
                        return;
                    }
                    if (!Uri.TryCreate(target, UriKind.Absolute, out Uri uri) || uri.Scheme != Uri.UriSchemeHttp)
                    {
                        await Answer(stream, 400, "Bad Request", target);
                        return;
                    }
                    if (uri.Host != "127.0.0.1" && !uri.Host.Equals("localhost", StringComparison.OrdinalIgnoreCase))
                    {
                        await Answer(stream, 403, "Forbidden", target);
                        return;
                    }

                    // The signing server's HttpListener answers only for the host 127.0.0.1, so localhost goes there too.
                    var forward = new UriBuilder(uri) { Host = "127.0.0.1" }.Uri;
                    HttpResponseMessage response;
                    try { response = await Http.GetAsync(forward); }
                    catch (HttpRequestException)
                    {
                        await Answer(stream, 502, "Bad Gateway", target);
                        return;
                    }
                    using (response)
                    {
                        byte[] body = await response.Content.ReadAsByteArrayAsync();
                        var relayed = new List<KeyValuePair<string, string>>();
                        foreach (string name in new[] { "Content-Disposition", "Content-Type" })
                            if (response.Content.Headers.TryGetValues(name, out var values))
                                relayed.Add(new KeyValuePair<string, string>(name, string.Join(", ", values)));
                        Program.Log("PROXY OK " + target);
                        await Write(stream, (int)response.StatusCode, response.ReasonPhrase ?? "", relayed, body);
                    }
                }
                catch (IOException)
                {
                }
            }
        }

        private static bool Authorized(string header)
        {
            if (header == null) return false;
            string[] parts = header.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length != 2 || !parts[0].Equals("Basic", StringComparison.OrdinalIgnoreCase)) return false;
            try
            {
                return Encoding.UTF8.GetString(Convert.FromBase64String(parts[1].Trim())) == _credentials;
            }
            catch (FormatException)
            {
                return false;
            }
        }

        private static async Task Answer(Stream stream, int status, string reason, string target, params KeyValuePair<string, string>[] headers)
        {
            Program.Log("PROXY " + status + " " + target);
            await Write(stream, status, reason, headers, Encoding.ASCII.GetBytes(status + " " + reason + "\n"));
        }

        private static async Task Write(Stream stream, int status, string reason, IEnumerable<KeyValuePair<string, string>> headers, byte[] body)
        {
            var head = new StringBuilder("HTTP/1.1 " + status + " " + reason + "\r\n");
            foreach (var header in headers) head.Append(header.Key + ": " + header.Value + "\r\n");
            if (!headers.Any(h => h.Key == "Content-Type")) head.Append("Content-Type: text/plain\r\n");
            head.Append("Content-Length: " + body.Length + "\r\nConnection: close\r\n\r\n");
            byte[] bytes = Encoding.Latin1.GetBytes(head.ToString());
            await stream.WriteAsync(bytes, 0, bytes.Length);
            await stream.WriteAsync(body, 0, body.Length);
            await stream.FlushAsync();
        }
    }
}
