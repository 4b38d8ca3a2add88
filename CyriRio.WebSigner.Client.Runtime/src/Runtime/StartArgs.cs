using System;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;

namespace CyriRio.WebSigner.Client.Runtime
{
    internal class StartArgs
    {
        public StartArgs(string[] args)
        {
            foreach (string arg in args)
            {
                Match match = Regex.Match(WebUtility.UrlDecode(arg), $"{ProtocolInfo.PROTOCOL_NAME}://v(\\d)/(.*?)/(http.*)", RegexOptions.IgnoreCase);
                if (match.Success && match.Groups.Count == 4)
                {
                    ProtocolVersion = int.Parse(match.Groups[1].Value);
                    ClientVersion = match.Groups[2].Value;
                    var urlParams = match.Groups[3].Value.Split(' ');
                    // A match with no parameters still sets the version fields, but the search
                    // continues and a later match overwrites them.
                    if (urlParams.Length >= 2)
                    {
                        // An unparsable root becomes null, and IsValid then reports false.
                        ServerAppRootUri = Uri.TryCreate(urlParams[0], UriKind.Absolute, out Uri serverAppRootUri) ? serverAppRootUri : null;
                        StartupParams = urlParams.Skip(1).ToArray();
                        break;
                    }
                }
            }
        }

        public bool IsValid
        {
            get { return ProtocolVersion != default(int) && ServerAppRootUri != null && !string.IsNullOrWhiteSpace(ClientVersion); }
        }

        public int ProtocolVersion { get; }
        public string ClientVersion { get; }
        public Uri ServerAppRootUri { get; }
        public string[] StartupParams { get; }
    }
}
