/*
 * Starts a scan for PKCS#11 libraries through the add-certificate view model and disables itself
 * while the scan runs. Execute sets a flag and raises CanExecuteChanged, awaits the scan, then
 * clears the flag and raises the event again. Subscribers are kept in a delegate that is updated
 * with a lock-free compare-exchange loop.
 */
using System;
using System.Windows.Input;

namespace CyriRio.WebSigner.Client.UI
{
    public class Pkcs11LibrariesScanCommand : ICommand
    {
        #region fields

        private readonly AddCertificateViewModel _viewModel;
        /// <summary>
        /// True while a scan is running, so CanExecute returns its inverse.
        /// </summary>
        private bool _isScanning;

        /// <summary>
        /// Combined CanExecuteChanged handlers; null when there are none.
        /// </summary>
        private EventHandler _canExecuteChanged;

        #endregion fields

        internal Pkcs11LibrariesScanCommand(AddCertificateViewModel viewModel)
        {
            _viewModel = viewModel;
        }

        #region ICommand

        public bool CanExecute(object parameter)
        {
            return !_isScanning;
        }

        /// <summary>
        /// async void because ICommand.Execute returns void. A second call during a scan is
        /// prevented only where the caller honours CanExecute.
        /// </summary>
        public async void Execute(object parameter)
        {
            _isScanning = true;
            // Raising before the await lets bound controls disable themselves before the scan
            // starts.
            RaiseCanExecuteChanged();

            await _viewModel.ScanPkcs11LibrariesAsync();

            _isScanning = false;
            RaiseCanExecuteChanged();
        }

        public event EventHandler CanExecuteChanged
        {
            add
            {
                EventHandler original, exchanged;
                do
                {
                    original = _canExecuteChanged;
                    exchanged = (EventHandler) Delegate.Combine(original, value);
                } while (System.Threading.Interlocked.CompareExchange(ref _canExecuteChanged, exchanged, original) != original);
            }
            remove
            {
                EventHandler original, exchanged;
                do
                {
                    original = _canExecuteChanged;
                    exchanged = (EventHandler) Delegate.Remove(original, value);
                } while (System.Threading.Interlocked.CompareExchange(ref _canExecuteChanged, exchanged, original) != original);
            }
        }

        /// <summary>
        /// Internal, so code elsewhere in the assembly can also force a requery. A local copy keeps
        /// the null check and the call on one delegate.
        /// </summary>
        internal void RaiseCanExecuteChanged()
        {
            var evt = _canExecuteChanged;
            evt?.Invoke(this, EventArgs.Empty);
        }

        #endregion ICommand
    }
}
