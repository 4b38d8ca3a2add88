/*
 * Chooses the startup for the requested protocol version. Versions 0 (from invalid or missing
 * arguments) and 1 get the version 1 startup. Any other version downloads and launches an
 * installer and returns null, which Main treats as a failure and shows the log.
 */
using System;

namespace CyriRio.WebSigner.Client.Runtime
{
    internal static class StartupFactory
    {
        public static StartupBase CreateStartup(StartArgs startArgs)
        {
            switch (startArgs.ProtocolVersion)
            {
                case 0:
                case 1:
                    return new ProtocolV1.Startup(startArgs);

                default:
                    RunRequiredInstaller(startArgs);
                    return null;
            }
        }

        private static void RunRequiredInstaller(StartArgs startArgs)
        {
            Console.WriteLine("Error: Unsupported Protocol Version");
            Console.WriteLine($"Download required installer for {OSPlatformExtension.GetCurrentOSPlatform()}...");
            // The installer URL appends the enum name, e.g. Windows, to the server root, which
            // must be set on this path.
            Uri serverDownloadInstallerUri = new Uri(string.Format(
                "{0}SOLRADEXWebSigner/Resources/Installer/{1}",
                startArgs.ServerAppRootUri.OriginalString,
                OSPlatformExtension.GetCurrentOSPlatform()
            ));
            RuntimeInstaller installer = new RuntimeInstaller();
            installer.Install(serverDownloadInstallerUri);
            Console.WriteLine("Running installer...");
        }
    }
}
