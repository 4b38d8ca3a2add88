using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;
using CyriRio.WebSigner.Client.Certificates;

namespace CyriRio.WebSigner.Client.Windows
{
    /// <summary>
    /// Opens the client's window over <see cref="ClientViewModel"/>; Startup calls Run by name.
    /// </summary>
    public static class BrowserClient
    {
        private static bool certificateStoresRegistered;

        /// <summary>
        /// Shows the window for the session and returns when it has closed.
        /// </summary>
        public static void Run(Uri serverAppRootUri, string sessionId)
        {
            RegisterCertificateStores();

            var lifetime = new ClassicDesktopStyleApplicationLifetime { ShutdownMode = ShutdownMode.OnMainWindowClose };
            Program.BuildAvaloniaApp().SetupWithLifetime(lifetime);

            var viewModel = new ClientViewModel(serverAppRootUri, sessionId);
            var window = new MainWindow { DataContext = viewModel };

            // Set when the view model closes the window (signed, or the session died on the
            // server); any other close is the user's and cancels the session first.
            var closedByViewModel = false;
            var cancelling = false;
            viewModel.SetUserInteractiveAction(
                InvokeOnUIThread,
                () =>
                {
                    closedByViewModel = true;
                    window.Close();
                },
                description => PasswordWindow.Show(window, description),
                null,
                () => AddCertificateWindow.Open(window),
                message => MessageBoxWindow.Show(window, message));

            window.Opened += async (sender, e) => await viewModel.WaitForConnectingResult();
            window.Closing += async (sender, e) =>
            {
                if (closedByViewModel)
                {
                    return;
                }

                // The window stays open until the server has been told, then closes for good.
                e.Cancel = true;
                if (cancelling)
                {
                    return;
                }

                cancelling = true;
                await viewModel.CancelActiveSession();
                closedByViewModel = true;
                window.Close();
            };

            lifetime.MainWindow = window;
            lifetime.Start(Array.Empty<string>());
        }

        /// <summary>
        /// Registers the certificate stores the certificate list is read from, once per process.
        /// </summary>
        internal static void RegisterCertificateStores()
        {
            if (certificateStoresRegistered)
            {
                return;
            }

            certificateStoresRegistered = true;
            CertificateStoreProvider.Add(new X509Stores.X509StoreCertificates());
            CertificateStoreProvider.Add(new CertificateStores.FileCertificateStore());
            CertificateStoreProvider.Add(new FileStores.FileCertificateStore());
            CertificateStoreProvider.Add(new Pkcs11Keys.Pkcs11CertificateStore());
        }

        /// <summary>
        /// Runs the action on the UI thread: at once when called there, so collection notices
        /// reach the lists in the order of the changes, otherwise queued.
        /// </summary>
        private static Task InvokeOnUIThread(Action action)
        {
            if (Dispatcher.UIThread.CheckAccess())
            {
                action();
                return Task.CompletedTask;
            }

            return Dispatcher.UIThread.InvokeAsync(action).GetTask();
        }
    }
}
