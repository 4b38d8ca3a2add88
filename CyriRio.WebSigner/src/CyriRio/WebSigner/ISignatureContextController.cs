/*
 * Declares the operations a signature-session controller provides: connecting to, ending or
 * cancelling a session, waiting until it is alive, and fetching a document, request contents or
 * invalid certificates; three of the seven run asynchronously.
 */
using System;
using System.Threading.Tasks;

namespace CyriRio.WebSigner
{
    public interface ISignatureContextController
    {
        SignatureSessionRequest ConnectToSession(SignatureSessionConnection connection);

        bool EndSession(SignatureSessionResponse signatureSessionResponse);

        void CancelSession(string sessionId);

        Task<object> GetDocument(string sessionId, Guid requestId);

        Task<SignatureRequest[]> GetContents(SignatureSessionResponse signatureSessionResponse);

        Task<bool> WaitForSessionIsAlive(string sessionId);

        InvalidCertificate[] GetInvalidCertificates(SignatureSessionCertificates connectionCertificates);
    }
}
