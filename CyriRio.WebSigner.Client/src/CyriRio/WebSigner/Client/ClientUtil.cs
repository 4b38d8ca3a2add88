using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using PlatformSupport;

namespace CyriRio.WebSigner.Client
{
    internal static class ClientUtil
    {
        /// <summary>
        /// Tells whether this platform has a program that opens a URL in the browser: OK when it
        /// has one, NoBrowser when it has none, Error when the look-up failed.
        /// </summary>
        internal static PlatformKind GetBrowserOpenerState()
        {
            try
            {
                var opener = GetBrowserOpener(PlatformProbe.DetectPlatform());
                if (opener == null)
                {
                    return PlatformKind.OK;
                }

                var path = Environment.GetEnvironmentVariable("PATH") ?? string.Empty;
                return path.Split(Path.PathSeparator).Any(d => d.Length > 0 && File.Exists(Path.Combine(d, opener)))
                    ? PlatformKind.OK
                    : PlatformKind.NoBrowser;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
                return PlatformKind.Error;
            }
        }

        /// <summary>
        /// Opens the URL with the platform's opener: xdg-open, open, or the Windows shell.
        /// </summary>
        internal static void OpenUrlInBrowserInNewWindow(string url)
        {
            var opener = GetBrowserOpener(PlatformProbe.DetectPlatform());
            if (opener == null)
            {
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            else
            {
                Process.Start(new ProcessStartInfo(opener) { ArgumentList = { url }, UseShellExecute = false });
            }
        }

        /// <summary>
        /// The program that opens a URL; null where the shell opens it itself.
        /// </summary>
        private static string GetBrowserOpener(PlatformKind platform)
        {
            switch (platform)
            {
                case PlatformKind.Linux:
                    return "xdg-open";
                case PlatformKind.Mac:
                    return "open";
                default:
                    return null;
            }
        }
    }
}
