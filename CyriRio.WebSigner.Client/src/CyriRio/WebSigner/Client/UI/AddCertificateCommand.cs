namespace CyriRio.WebSigner.Client.UI
{
    using System;
    using System.Net.Http.Headers;
    using System.Runtime.Serialization.Json;
    using System.Security.Cryptography.X509Certificates;
    using System.Windows.Input;

    /// <summary>
    /// Command that is used to add new certificate to the list of imported certificates
    /// </summary>
    public class AddCertificateCommand : ICommand
    {
        private readonly ClientViewModel viewModel;

        internal AddCertificateCommand(ClientViewModel viewModel)
        {
            this.viewModel = viewModel;
        }

        /// <summary>Determines whether a command can execute in its current state.</summary>
        /// <param name="parameter">Data used by the command.  If the command does not require data to be passed, this object can be set to null.</param>
        /// <returns>true if this command can be executed; false if not.</returns>
        public bool CanExecute(object parameter)
        {
            // Always enabled, so CanExecuteChanged never needs to fire.
            return true;
        }

        /// <summary>Defines the method to be called when the command is invoked.</summary>
        /// <param name="parameter">Data used by the command.  If the command does not require data to be passed, this object can be set to null.</param>
        public async void Execute(object parameter)
        {
            await this.viewModel.AddNewCertificate();
        }

        /// <summary>
        /// The accessors keep no handlers, because the state never changes.
        /// </summary>
        public event EventHandler CanExecuteChanged
        {
            add { }
            remove { }
        }
    }
}
