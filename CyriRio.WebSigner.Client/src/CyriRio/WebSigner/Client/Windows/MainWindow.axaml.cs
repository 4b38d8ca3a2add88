using Avalonia.Controls;

namespace CyriRio.WebSigner.Client.Windows
{
    /// <summary>
    /// The client's window over <see cref="ClientViewModel"/>.
    /// </summary>
    internal partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
        }
    }
}
