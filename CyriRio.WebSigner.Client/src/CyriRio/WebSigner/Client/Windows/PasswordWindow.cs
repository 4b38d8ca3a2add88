/*
 * Asks for a password in a modal window built in code. OK stores the typed text and closes;
 * Cancel, or closing the window any other way, leaves the stored value null. Show returns that
 * value after the dialog has ended.
 */
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Layout;

namespace CyriRio.WebSigner.Client.Windows
{
    /// <summary>
    /// Asks for the password of a key store: shows its description, returns the text, or null on
    /// cancel.
    /// </summary>
    internal sealed class PasswordWindow : Window
    {
        private string password;

        private PasswordWindow(string description)
        {
            Title = "WebSigner";
            SizeToContent = SizeToContent.WidthAndHeight;
            MinWidth = 360;
            MaxWidth = 600;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;

            var box = new TextBox { PasswordChar = '*' };
            var ok = new Button { Content = "OK", IsDefault = true };
            ok.Click += (sender, e) =>
            {
                // An empty box gives an empty string rather than null, so the caller can tell an
                // empty password from a cancel.
                password = box.Text ?? string.Empty;
                Close();
            };
            var cancel = new Button { Content = "Cancel", IsCancel = true };
            cancel.Click += (sender, e) => Close();

            var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right };
            buttons.Children.Add(ok);
            buttons.Children.Add(cancel);

            var panel = new StackPanel { Margin = new Avalonia.Thickness(16), Spacing = 12 };
            panel.Children.Add(new TextBlock { Text = description, TextWrapping = Avalonia.Media.TextWrapping.Wrap });
            panel.Children.Add(box);
            panel.Children.Add(buttons);
            Content = panel;
            // Focus goes to the box once the window is open, so the user can type at once without
            // clicking.
            Opened += (sender, e) => box.Focus();
        }

        public static async Task<string> Show(Window owner, string description)
        {
            var window = new PasswordWindow(description);
            await window.ShowDialog(owner);
            return window.password;
        }
    }
}
