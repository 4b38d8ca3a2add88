using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;

namespace CyriRio.WebSigner.Client.Windows
{
    /// <summary>
    /// The dialog over <see cref="AddCertificateViewModel"/>: certificate files, folders and
    /// PKCS#11 libraries.
    /// </summary>
    internal partial class AddCertificateWindow : Window
    {
        public AddCertificateWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Shows the dialog over the owner; the result tells whether the sources changed and which
        /// certificate was added last.
        /// </summary>
        public static async Task<ClientViewModel.AddCertificateDialogResult> Open(Window owner)
        {
            var window = new AddCertificateWindow();
            var viewModel = new AddCertificateViewModel(window.OpenFile, window.OpenFolder,
                description => PasswordWindow.Show(window, description),
                message => MessageBoxWindow.Show(window, message));
            window.DataContext = viewModel;
            await window.ShowDialog(owner);
            return new ClientViewModel.AddCertificateDialogResult(viewModel.HasChanges, viewModel.LastAddedCertificateThumbprint);
        }

        /// <summary>
        /// Picks a file; the filter comes as "Label (patterns)|patterns", patterns split by ';'.
        /// </summary>
        private async Task<string> OpenFile(string title, string filter)
        {
            var parts = filter.Split('|');
            var fileType = new FilePickerFileType(parts[0])
            {
                Patterns = parts[1].Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            };
            var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions { Title = title, FileTypeFilter = new[] { fileType } });
            return files.Count == 0 ? null : files[0].TryGetLocalPath();
        }

        private async Task<string> OpenFolder(string title)
        {
            var folders = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions { Title = title });
            return folders.Count == 0 ? null : folders[0].TryGetLocalPath();
        }

        private void OnCloseClick(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
