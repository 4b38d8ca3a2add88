/*
 * Implements ISignatureSessionClient as a simulation that sends no requests. Each session call
 * waits a fixed delay and then returns a canned result. ConnectToSession returns a session named
 * "mockup" with two sample requests, built from the server root URI given to the constructor.
 * EndSession and WaitForSessionIsAlive report true, and CancelSession only waits. GetContents and
 * GetInvalidCertificates throw NotSupportedException.
 */
using App.Sessions;
using CyriRio.WebSigner;
using CyriRio.WebSigner.Content;
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;

namespace SignatureClient
{
    class SignatureSessionClient : ISignatureSessionClient
    {
        private readonly Uri _serverAppRootUri;

        public SignatureSessionClient(Uri serverAppRootUri)
        {
            _serverAppRootUri = serverAppRootUri;
        }

        public async Task<SignatureSessionRequest> ConnectToSession(SignatureSessionConnection connection)
        {
            // The 2000 ms wait simulates connection latency, and the connection argument is never
            // read.
            await Task.Delay(2000);

            return new DefaultSessionRequest(_serverAppRootUri);
        }

        public async Task<bool> EndSession(SignatureSessionResponse signatureSessionResponse)
        {
            int delayForXseconds = 3000;
            await Task.Delay(delayForXseconds);
            return true;
        }

        public async Task CancelSession(string sessionId)
        {
            await Task.Delay(500);
        }

        public Uri GetDocumentBaseDownloadUrl()
        {
            // This uses relative resolution. A root path ending in "/app/" gives
            // "/app/WebSigner/Download.aspx", but "/app" without a trailing slash loses the "app"
            // segment.
            return new Uri(_serverAppRootUri, "WebSigner/Download.aspx");
        }

        public Task<SignatureRequest[]> GetContents(SignatureSessionResponse signatureSessionResponse)
        {
            throw new NotSupportedException();
        }

        public async Task<bool> WaitForSessionIsAlive(string sessionId)
        {
            int idleWaitForXseconds = 5000;
            await Task.Delay(idleWaitForXseconds);
            return true;
        }

        public Task<InvalidCertificate[]> GetInvalidCertificates(SignatureSessionCertificates signatureSessionSertificates)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Builds the fixed session: the id "mockup", the two sample requests, an empty
        /// invalid-certificate array, and a base URI for the "WebSigner/" folder under the root,
        /// resolved by the same trailing-slash rule as the download URL.
        /// </summary>
        private sealed class DefaultSessionRequest : SignatureSessionRequest
        {
            /// <summary>
            /// The simulated session "mockup" with its two sample requests.
            /// </summary>
            public DefaultSessionRequest(Uri serverAppRootUri)
                : base("mockup", "WebSigner", signatureRequests(), null, new InvalidCertificate[0], null, null, new Uri(serverAppRootUri, "WebSigner/"))
            {
            }

            /// <summary>
            /// A new array is built per session. The first request signs plain text for a Created
            /// purpose, and the second signs a hashed link for a Confirmed purpose.
            /// </summary>
            private static SignatureRequest[] signatureRequests()
            {
                return new SignatureRequest[]
                {
                    new SignatureRequest(new TextContent("FALS V2 Test"), SignaturePurpose.Created()),
                    new SignatureRequest(new HashLinkContent(), SignaturePurpose.Confirmed()),
                };
            }

            internal sealed class HashLinkContent : ContentBase
            {
                /// <summary>
                /// The parameterless form fixes the signature type to CadesHash and passes 1 as the
                /// base parameter.
                /// </summary>
                public HashLinkContent() : base(SignatureType.CadesHash, 1)
                {

                }
                public HashLinkContent(SignatureType signType, object param = null) : base(signType, param)
                {
                }

                public override bool IsLink => true;

                public override bool HasContent => true;

                /// <summary>
                /// Content is fixed, so setting it is refused, while HasContent still reports true.
                /// </summary>
                public override void SetContent(object content)
                {
                    throw new NotSupportedException();
                }

                /// <summary>
                /// Returns the SHA-512 of the UTF-8 title, which is always 64 bytes and the same on
                /// every call because the title is constant. A new hash object is created and
                /// disposed on each call.
                /// </summary>
                public override byte[] GetContentData()
                {
                    using (var cryptoHashProvider = new System.Security.Cryptography.SHA512Managed())
                    {
                        return cryptoHashProvider.ComputeHash(Encoding.UTF8.GetBytes(GetContentTitle()));
                    }        
                }

                public override string GetContentTitle()
                {
                    // This title is also the hash input in GetContentData, so editing it changes
                    // the signed bytes.
                    return "NUGET WebSignerConnector 1.1.0 LOCAL";
                }
            }
        }
    }
}
