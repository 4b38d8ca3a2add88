/*
 * Runs the client view model's asynchronous signing and, when SignAsync returns true, invokes the
 * pending action stored on this command. _isStarted blocks a second run while signing is in
 * progress; CanExecute also needs CanSign and a non-null pending action. Change notifications go
 * through the view model's dispatcher delegate when it is set, and are raised directly otherwise.
 */
using System;
using System.Windows.Input;

namespace CyriRio.WebSigner.Client.UI
{
    public class SignCommand : ICommand
    {
        private readonly ClientViewModel _viewModel;
        private Action _pendingAction;

        private bool _isStarted;

        internal SignCommand(ClientViewModel viewModel)
        {
            this._viewModel = viewModel;
        }

        public bool CanExecute(object parameter)
        {
            return this._viewModel.CanSign && this._pendingAction != null && !this._isStarted;
        }

        public async void Execute(object parameter)
        {
            // Disable the command before awaiting so repeated clicks cannot start parallel
            // signing.
            this._isStarted = true;
            this.NotifyCanExecuteChanged();

            var canContinue = await this._viewModel.SignAsync();

            // On success _isStarted stays true, so the command remains disabled after the pending
            // action runs.
            if (canContinue)
            {
                this.GetPendingAction()();
                return;
            }

            // Signing returned false: clear the flag and re-notify so the user can try again.
            this._isStarted = false;
            this.NotifyCanExecuteChanged();
        }

        public event EventHandler CanExecuteChanged;

        internal Action GetPendingAction()
        {
            return this._pendingAction;
        }

        internal void SetPendingAction(Action value)
        {
            this._pendingAction = value;
            // The pending action is part of CanExecute, so bound controls must re-query.
            this.NotifyCanExecuteChanged();
        }

        internal void NotifyCanExecuteChanged()
        {
            if (this.CanExecuteChanged == null)
            {
                return;
            }

            if (this._viewModel._dispatcherInvokeFunc == null)
            {
                this.CanExecuteChanged(this, EventArgs.Empty);
                return;
            }

            // The handler is read again inside the lambda because subscribers may change before
            // the dispatcher runs it.
            this._viewModel._dispatcherInvokeFunc(() => { this.CanExecuteChanged?.Invoke(this, EventArgs.Empty); });
        }
    }
}
