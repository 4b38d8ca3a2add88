/*
 * Declares the asynchronous calls a client makes for a signature session: connecting, fetching the
 * contents to sign, checking certificates for invalid ones, and ending or cancelling the session.
 */
using System;
using System.Threading.Tasks;
using CyriRio.WebSigner;

namespace App.Sessions
{
    interface ISignatureSessionClient
    {
        Task<SignatureSessionRequest> ConnectToSession(SignatureSessionConnection connection);
        Task<bool> EndSession(SignatureSessionResponse signatureSessionResponse);
        Task CancelSession(string sessionId);
        /// <summary>
        /// This is the only synchronous member; it returns the base Uri for document downloads.
        /// </summary>
        Uri GetDocumentBaseDownloadUrl();
        Task<SignatureRequest[]> GetContents(SignatureSessionResponse signatureSessionResponse);
        Task<bool> WaitForSessionIsAlive(string sessionId);
        Task<InvalidCertificate[]> GetInvalidCertificates(SignatureSessionCertificates signatureSessionSertificates);
    }
}
