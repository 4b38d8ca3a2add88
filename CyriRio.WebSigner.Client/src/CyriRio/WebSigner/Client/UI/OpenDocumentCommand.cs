/*
 * Opens the web page of one signature request in a browser. The URL is built from a base address
 * and the request id through a format constant. Before opening, the command asks the platform
 * whether a browser can be opened, and if not it shows a message that includes the URL. The
 * command is disabled only for requests that have timed out.
 */
using System;
using System.Windows.Input;
using CyriRio.WebSigner.Client.Types;
using PlatformSupport;

namespace CyriRio.WebSigner.Client.UI
{
    public class OpenDocumentCommand : ICommand
    {
        #region fields

        private readonly ClientViewModel _clientViewModel;
        private readonly SignatureRequestItem _signatureRequestItem;
        private readonly Uri _baseDownloadUrl;

        #endregion fields

        internal OpenDocumentCommand(ClientViewModel viewModel, SignatureRequestItem signatureRequestItem, Uri baseDownloadUrl)
        {
            _clientViewModel = viewModel;
            _signatureRequestItem = signatureRequestItem;
            _baseDownloadUrl = baseDownloadUrl;
        }

        #region ICommand

        public event EventHandler CanExecuteChanged
        {
            // Handlers are discarded, so this command never tells bound controls to query
            // CanExecute again.
            add { }
            remove { }
        }

        public bool CanExecute(object parameter)
        {
            // Every status except Timeout leaves the command enabled.
            return _signatureRequestItem.SignatureRequest.Status != SignatureRequestStatus.Timeout;
        }

        public void Execute(object parameter)
        {
            var url = GetOpenPageUrl();

            var openResult = ClientUtil.GetBrowserOpenerState();

            // Any result other than the three handled below does nothing.
            switch (openResult)
            {
                case PlatformKind.OK:
                {
                    ClientUtil.OpenUrlInBrowserInNewWindow(url);
                }
                break;

                case PlatformKind.NoBrowser:
                {
                    // The message box receives the URL as an argument along with the text.
                    App.MsgBoxShow(Properties.Resources.OpenDocumentNoBrowserFound, url);
                }
                break;

                case PlatformKind.Error:
                {
                    App.MsgBoxShow(Properties.Resources.OpenDocumentError, url);
                }
                break;
            }
        }

        #endregion ICommand

        private string GetOpenPageUrl()
        {
            // The base URL and the request id are the format's first and second arguments.
            return string.Format(
                Constants.SignatureOpenPageUrl,
                    // url
                    _baseDownloadUrl.ToString(),

                    // id
                    _signatureRequestItem.SignatureRequest.Id
            );
        }
    }
}
