/*
 * Wraps a SignatureRequest as one display row, pairing it with an open-document command built from
 * the view model, this row and the base download URL. The content title is exposed through two
 * properties, exactly one of which is non-empty depending on whether the content is a link. An
 * optional row number is turned into text with a fixed suffix.
 */
using System;

namespace CyriRio.WebSigner.Client.UI
{
    public class SignatureRequestItem
    {
        private readonly SignatureRequest _signatureRequest;
        private readonly string _rowNumber;
        private readonly OpenDocumentCommand _openDocument;

        internal SignatureRequestItem(ClientViewModel viewModel, SignatureRequest signatureRequest, Uri baseDownloadUrl, int? rowNumber = null)
        {
            _signatureRequest = signatureRequest;
            _openDocument = new OpenDocumentCommand(viewModel, this, baseDownloadUrl);
            // A null rowNumber leaves RowNumber null and skips the suffix below.
            _rowNumber = rowNumber == null ? null : rowNumber.ToString();

            if (RowNumber != null)
            {
                // RowNumber already holds the string form here, so rowNumber 3 becomes "3" and
                // then "3-م".
                _rowNumber = RowNumber + "-م";
            }
        }

        public SignatureRequest SignatureRequest
        {
            get { return _signatureRequest; }
        }

        public string ContentTitleText
        {
            get
            {
                // Non-empty only for non-link content; ContentTitleLink covers the link case.
                return this.SignatureRequest.Content.IsLink ? string.Empty :
                    this.SignatureRequest.Content.GetContentTitle();
            }
        }

        public string ContentTitleLink
        {
            get
            {
                return this.SignatureRequest.Content.IsLink
                ? this.SignatureRequest.Content.GetContentTitle()
                : string.Empty;
            }
        }

        public string RowNumber
        {
            get { return _rowNumber; }
        }

        public OpenDocumentCommand OpenDocument
        {
            get { return _openDocument; }
        }

    }
}
