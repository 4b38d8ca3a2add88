using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Themes.Fluent;
using CyriRio.WebSigner.Client.Windows;

namespace CyriRio.WebSigner.Client
{
    /// <summary>
    /// The Avalonia application of the client.
    /// </summary>
    public class App : Application
    {
        public override void Initialize()
        {
            Styles.Add(new FluentTheme());
        }

        /// <summary>
        /// Shows a message box with the message and the URL, over the main window when there is one.
        /// </summary>
        public static Task MsgBoxShow(string message, string url)
        {
            return MessageBoxWindow.Show(GetMainWindow(), message, url);
        }

        internal static Window GetMainWindow()
        {
            return (Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow;
        }
    }
}
