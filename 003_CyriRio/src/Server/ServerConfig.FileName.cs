using System.Linq;

namespace Server
{
    internal partial class ServerConfig
    {
        /// <summary>
        /// Makes the server's key (its lower-cased authority and path) into a file name: every
        /// character that is not a letter, a digit, '.' or '-' becomes '_'.
        /// </summary>
        internal static object axs(object serverUrl)
        {
            return new string(((string)serverUrl).Select(c => char.IsLetterOrDigit(c) || c == '.' || c == '-' ? c : '_').ToArray());
        }
    }
}
