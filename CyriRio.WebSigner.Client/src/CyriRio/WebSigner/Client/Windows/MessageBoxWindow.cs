/*
 * Builds a small message window in code and shows it. Over a visible owner it is a modal dialog;
 * without one it opens on its own. Either way the returned task completes only when the window has
 * closed, so callers can await the user's OK.
 */
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Layout;

namespace CyriRio.WebSigner.Client.Windows
{
    /// <summary>
    /// A message box: the text, an optional URL to copy, and OK.
    /// </summary>
    internal sealed class MessageBoxWindow : Window
    {
        private MessageBoxWindow(string message, string url)
        {
            Title = "WebSigner";
            SizeToContent = SizeToContent.WidthAndHeight;
            MaxWidth = 600;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;

            var ok = new Button { Content = "OK", HorizontalAlignment = HorizontalAlignment.Right, IsDefault = true };
            ok.Click += (sender, e) => Close();

            var panel = new StackPanel { Margin = new Avalonia.Thickness(16), Spacing = 12 };
            panel.Children.Add(new SelectableTextBlock { Text = message, TextWrapping = Avalonia.Media.TextWrapping.Wrap });
            // A null or empty URL adds no second text block, so the box then holds only the
            // message and the OK button.
            if (!string.IsNullOrEmpty(url))
            {
                panel.Children.Add(new SelectableTextBlock { Text = url, TextWrapping = Avalonia.Media.TextWrapping.Wrap });
            }
            panel.Children.Add(ok);
            Content = panel;
        }

        public static Task Show(Window owner, string message, string url = null)
        {
            var window = new MessageBoxWindow(message, url);
            // App.MsgBoxShow can pass a null main window. Without a visible owner the window is
            // shown non-modally, and a task source completed from Closed gives callers the same
            // wait-until-closed result that ShowDialog gives.
            if (owner != null && owner.IsVisible)
            {
                return window.ShowDialog(owner);
            }

            var closed = new TaskCompletionSource<object>();
            window.Closed += (sender, e) => closed.TrySetResult(null);
            window.Show();
            return closed.Task;
        }
    }
}
