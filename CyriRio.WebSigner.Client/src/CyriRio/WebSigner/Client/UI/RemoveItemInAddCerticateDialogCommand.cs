/*
 * Removes the item currently selected in the add-certificate dialog, choosing what to remove from
 * the view model's selected tab: tab 0 is a certificate file, tab 1 a folder, tab 2 a PKCS#11
 * library. CanExecute and Execute use the same tab-to-item mapping, so both must change together.
 * Bound controls only re-query CanExecute when RaiseCanExecuteChanged fires.
 */
using System;
using System.IO;
using System.Windows.Input;
using CertificateStores;

namespace CyriRio.WebSigner.Client.UI
{
    public class RemoveItemInAddCerticateDialogCommand : ICommand
    {
        private readonly AddCertificateViewModel _viewModel;

        internal RemoveItemInAddCerticateDialogCommand(AddCertificateViewModel viewModel)
        {
            _viewModel = viewModel;
        }

        public bool CanExecute(object parameter)
        {
            switch (_viewModel.SelectedTabIndex)
            {
                case 0:
                    return !string.IsNullOrEmpty(_viewModel.SelectedFile);
                case 1:
                    return !string.IsNullOrEmpty(_viewModel.SelectedFolder)
                           && !FileCertificateStore.IsBaseFolder(new DirectoryInfo(_viewModel.SelectedFolder));
                case 2:
                    return !string.IsNullOrEmpty(_viewModel.SelectedPkcs11Library);
            }

            // Any other tab index leaves the command disabled.
            return false;
        }

        public void Execute(object parameter)
        {
            // An unmatched tab index does nothing here.
            switch (_viewModel.SelectedTabIndex)
            {
                case 0:
                    _viewModel.RemoveCertificateFile();
                    break;
                case 1:
                    _viewModel.RemoveFolder();
                    break;
                case 2:
                    _viewModel.RemovePkcs11Library();
                    break;
            }
        }

        public event EventHandler CanExecuteChanged;

        internal void RaiseCanExecuteChanged()
        {
            CanExecuteChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
