using System;
using Avalonia;
using Avalonia.Dialogs;
using CyriRio.WebSigner.Client.Windows;

namespace CyriRio.WebSigner.Client
{
    /// <summary>
    /// The client's program: Startup finds the window's assembly by it, and it builds the Avalonia app.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Starts the client alone: the server's root URI and the session id.
        /// </summary>
        public static void Main(string[] args)
        {
            BrowserClient.Run(ClientViewModel.ToUri(args), ClientViewModel.HasTwoItems(args) ? args[1] : null);
        }

        public static AppBuilder BuildAvaloniaApp()
        {
            var builder = AppBuilder.Configure<App>()
                .UsePlatformDetect();
            // Linux file dialogs otherwise need a desktop portal or GTK; Avalonia's own work anywhere.
            return OperatingSystem.IsLinux() ? builder.UseManagedSystemDialogs() : builder;
        }
    }
}
