using System.Linq;

namespace Server
{
    internal partial class ServerConfig
    {
        /// <summary>
        /// Makes the server's key (its lower-cased authority and path) into a file name: every
        /// character that is not a letter, a digit, '.' or '-' becomes '_'.
        /// </summary>
        internal static string ToFileName(string serverUrl)
        {
            return new string(serverUrl.Select(c => char.IsLetterOrDigit(c) || c == '.' || c == '-' ? c : '_').ToArray());
        }
    }
}
