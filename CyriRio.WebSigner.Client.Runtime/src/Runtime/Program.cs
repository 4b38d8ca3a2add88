/*
 * Entry point of the runtime. It captures all console output in memory, parses the launch
 * arguments, sets up TLS and default proxy credentials, and hands control to the startup chosen by
 * StartupFactory. After a normal return, the captured text is appended to ErrorLog.txt only if it
 * mentions an error or an exception. If startup throws or none is returned, the text is appended
 * to that log, written to LastErrorLog.txt beside the executable, shown through the OS, and then
 * deleted.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;

namespace CyriRio.WebSigner.Client.Runtime
{
    internal class Program
    {
        [STAThread]
        internal static void Main(string[] args)
        {
            var outputText = new StringBuilder();
            // From here on, every Console write by code in this process goes into outputText and
            // not to a terminal; the text becomes visible only through the log files.
            Console.SetOut(new StringWriter(outputText));

            Console.WriteLine("*********************************");
            Console.WriteLine("* SOLRADEX Web Signer Client Runtime *");
            Console.WriteLine("*********************************");
            Console.WriteLine();

            Console.WriteLine($"Starting at {DateTime.Now}");

            Console.WriteLine("Runtime type: " + ProtocolInfo.PROTOCOL_NAME);
            var startArgs = new StartArgs(args);
            // Invalid arguments are still passed on: their ProtocolVersion is 0, which
            // StartupFactory maps to the version 1 startup.
            if (startArgs.IsValid)
            {
                Console.WriteLine($"Protocol version: {startArgs.ProtocolVersion}");
                Console.WriteLine("Client version: " + startArgs.ClientVersion);
                Console.WriteLine($"Server application root: {startArgs.ServerAppRootUri}");

                Console.WriteLine("Startup arguments:");
                Console.WriteLine(string.Join(Environment.NewLine, startArgs.StartupParams));
            }
            else
            {
                Console.WriteLine("Error: Invalid input arguments:");
                Console.WriteLine(string.Join(Environment.NewLine, args));
            }

            try
            {
                ConfigureTls();
                // The default proxy first authenticates as the current user; WebProxyHelper swaps
                // in stored credentials only if the proxy answers 407.
                System.Net.WebRequest.DefaultWebProxy.Credentials = System.Net.CredentialCache.DefaultNetworkCredentials;

                StartupBase startup = StartupFactory.CreateStartup(startArgs);
                if (startup != null)
                {
                    startup.Run();
                    LogErrorIfNeed(outputText.ToString());
                    return;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
            }
            // Reached when an exception was caught, or when StartupFactory returned null after
            // launching an installer.
            Console.WriteLine();

            LogError(outputText.ToString());
            string lastErrorLogPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "LastErrorLog.txt");
            File.WriteAllText(lastErrorLogPath, outputText.ToString());
            ShowLastError(lastErrorLogPath);
            // Deletion follows ShowLastError, which on Windows blocks until the console window
            // closes and on Linux and macOS waits a fixed two seconds after starting the viewer.
            File.Delete(lastErrorLogPath);
        }

        private static void LogErrorIfNeed(string outputText)
        {
            // This is a plain substring test on lower-cased text, so a line such as "Errors: 0"
            // also counts, and any run printing those words gets logged.
            if (outputText.ToLower().Contains("error") || outputText.ToLower().Contains("exception"))
            {
                LogError(outputText);
            }
        }

        private static void LogError(string outputText)
        {
            string logPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ErrorLog.txt");
            // Appends, so the log grows across runs.
            File.AppendAllText(logPath, outputText, Encoding.UTF8);
        }

        private static void ShowLastError(string errorfile)
        {
            switch (OSPlatformExtension.GetCurrentOSPlatform())
            {
                // cmd /K prints the file with type and keeps the window open. WaitForExit blocks
                // until the user closes it, and ?. covers Process.Start returning null.
                case OSPlatform.Windows:
                    // pause after error
                    Process.Start("cmd.exe", "/K \"type \"" + errorfile + "\"\"")?.WaitForExit();
                    return;

                case OSPlatform.Linux:
                    // xdg-open hands the file to the desktop's default viewer, and the call does
                    // not wait for it.
                    Process.Start("xdg-open", "\"" + errorfile + "\"");
                    Thread.Sleep(2000);
                    break;

                case OSPlatform.OSX:
                    Process.Start("open", "\"" + errorfile + "\"");
                    Thread.Sleep(2000);
                    break;
            }
        }

        private static void ConfigureTls()
        {
            // With SystemDefault the OS picks the protocols and nothing changes. Any other value
            // is replaced by TLS 1.0, 1.1 and 1.2 combined.
            if (System.Net.ServicePointManager.SecurityProtocol == System.Net.SecurityProtocolType.SystemDefault)
            {
                return;
            }
            System.Net.ServicePointManager.SecurityProtocol =
                System.Net.SecurityProtocolType.Tls
                | System.Net.SecurityProtocolType.Tls11
                | System.Net.SecurityProtocolType.Tls12;
        }
    }
}
