/*
 * Reads a session id and a culture name from exactly two command-line arguments, sets that culture
 * as the default for new threads, then starts a browser client found by reflection. When no server
 * URI is given, the arguments are skipped and the client starts with a null session id. Missing or
 * blank arguments raise ArgumentNullException. An unknown culture name is only printed, and
 * startup goes on with the existing culture.
 */
using System;
using System.Globalization;

namespace CyriRio.WebSigner.Client
{
    public class Startup
    {
        public void Run(Uri serverAppRootUri, string[] args)
        {
            string sessionId = null;
            // A null root URI skips all argument checks, so args may be null or of any length in
            // this case.
            if (serverAppRootUri == null)
            {
                Run(serverAppRootUri, sessionId);
                return;
            }

            if (args == null || args.Length != 2)
            {
                throw new ArgumentNullException("Debug with uri argument line");
            }

            if (string.IsNullOrWhiteSpace(args[0]) || string.IsNullOrWhiteSpace(args[1]))
            {
                throw new ArgumentNullException("Debug with uri argument line");
            }

            sessionId = args[0];


            var culture = args[1];
            try
            {
                var cultureInfo = CultureInfo.GetCultureInfo(culture);
                CultureInfo.DefaultThreadCurrentCulture = cultureInfo;
                CultureInfo.DefaultThreadCurrentUICulture = cultureInfo;
            }
            catch (System.Globalization.CultureNotFoundException ex)
            {
                Console.WriteLine(ex.Message);
            }


            Run(serverAppRootUri, sessionId);
        }

        private static void Run(Uri serverAppRootUri, string sessionId)
        {
            // Passing true makes GetType throw TypeLoadException when the type is absent instead
            // of returning null; the static Run(Uri, string) is then invoked with a null target.
            var browserClient = typeof(Program).Assembly.GetType("CyriRio.WebSigner.Client.Windows.BrowserClient", true);
            var startMethod = browserClient.GetMethod("Run", new[] { typeof(Uri), typeof(string) });
            Console.WriteLine("Run ");
            startMethod.Invoke(null, new object[] { serverAppRootUri, sessionId });
        }
    }
}
