namespace CyriRio.WebSigner.Client.UI
{
    using System;
    using System.Security.Cryptography.X509Certificates;
    using System.Windows.Input;

    /// <summary>
    /// Command that is used to add new certificate to the list of imported certificates
    /// </summary>
    public class AddItemInAddCerticateDialogCommand : ICommand
    {
        private readonly AddCertificateViewModel viewModel;

        internal AddItemInAddCerticateDialogCommand(AddCertificateViewModel viewModel)
        {
            this.viewModel = viewModel;
        }

        /// <summary>Determines whether a command can execute in its current state.</summary>
        /// <param name="parameter">Data used by the command.  If the command does not require data to be passed, this object can be set to null.</param>
        /// <returns>true if this command can be executed; false if not.</returns>
        public bool CanExecute(object parameter)
        {
            // Always enabled, whatever tab is selected.
            return true;
        }

        /// <summary>Defines the method to be called when the command is invoked.</summary>
        /// <param name="parameter">Data used by the command.  If the command does not require data to be passed, this object can be set to null.</param>
        public async void Execute(object parameter)
        {
            // Tab 0 adds a certificate file, tab 1 a folder and tab 2 a token library. Any other
            // index does nothing.
            switch (this.viewModel.SelectedTabIndex)
            {
                case 0:
                    await this.viewModel.AddCertificateFileAsync();
                    break;
                case 1:
                    await this.viewModel.AddFolderAsync();
                    break;
                case 2:
                    await this.viewModel.SelectPkcs11LibraryAsync();
                    break;
            }
        }

        /// <summary>
        /// Handlers are discarded, because CanExecute never changes its answer.
        /// </summary>
        public event EventHandler CanExecuteChanged
        {
            add { }
            remove { }
        }
    }
}
