namespace App.Sessions
{
    using CyriRio.WebSigner;
    using CyriRio.WebSigner.Client.Properties;
    using System;
    using System.IO;
    using System.Net;
    using System.Runtime.Serialization.Json;
    using System.Threading.Tasks;

    internal class SignatureSessionClient : ISignatureContextController, ISignatureSessionClient
    {
        // web signer service endpoint
        private readonly Uri _endPointContextAddress;
        /// <summary>
        /// A Func that returns the network credentials
        /// </summary>
        private readonly Func<Task<NetworkCredential>> getCredentials;
        /// <summary>
        /// Flag that signals when we tried the system proxy once
        /// </summary>
        private bool haveTriedSystemProxy;

        // construct the default web signer service
        public SignatureSessionClient(Uri serverAddress, Func<Task<NetworkCredential>> credentials)
        {
            // The address is used as given; AbsoluteUri of a bare host ends in "/", so appended
            // paths can start with a double slash.
            this._endPointContextAddress = serverAddress;
            this.getCredentials = credentials;
        }

        /// <summary>
        /// Asynchronously call ConnectToSession method of the connection object
        /// </summary>
        /// <returns>SignatureSessionRequest</returns>
        public async Task<SignatureSessionRequest> ConnectToSession(SignatureSessionConnection connection)
        {
            // An empty or whitespace SessionId is reported as a FormatException rather than passed
            // on.
            var session = await this.InvokeAsyncMethod<SignatureSessionRequest>("/webapi/ConnectToSession", connection);
            // check the session id
            if (String.IsNullOrWhiteSpace(session.SessionId))
                throw new FormatException(Resources.ServerReturnBadData);

            return session;
        }

        // non-async connect ...
        SignatureSessionRequest ISignatureContextController.ConnectToSession(SignatureSessionConnection c) =>
            this.ConnectToSession(c).Result;

        /// <summary>
        /// The synchronous interface members block on Result, which wraps any failure in an
        /// AggregateException.
        /// </summary>
        public Task<bool> EndSession(SignatureSessionResponse signatureSessionResponse) =>
            this.InvokeAsyncMethod<bool>("/webapi/EndSession", signatureSessionResponse);

        bool ISignatureContextController.EndSession(SignatureSessionResponse c) => this.EndSession(c).Result;

        /// <summary>
        /// The reply is read as an empty SessionCleanup just to consume it; callers get a plain
        /// Task with no value.
        /// </summary>
        public Task CancelSession(string sessionId) => this.InvokeAsyncMethod<SessionCleanup>("/webapi/CancelSession", sessionId);

        /// <summary>
        /// The synchronous interface cancel always throws; only the async CancelSession sends the
        /// request.
        /// </summary>
        void ISignatureContextController.CancelSession(string c) => throw new NotSupportedException();

        /// <summary>
        /// Get document download link
        /// </summary>
        /// <returns>Base download URI</returns>
        public Uri GetDocumentBaseDownloadUrl() => new Uri(this._endPointContextAddress.AbsoluteUri + "/webapi/Download");

        // get signature document
        Task<object> ISignatureContextController.GetDocument(string c, Guid d) => throw new NotSupportedException();

        /// <summary>
        /// Wait for the session to be alive
        /// </summary>
        /// <param name="sessionId">session id</param>
        /// <returns>bool</returns>
        public Task<bool> WaitForSessionIsAlive(string sessionId) => this.InvokeAsyncMethod<bool>("/webapi/WaitForDebug", sessionId);

        /// <summary>
        /// Get the content of the signing request
        /// </summary>
        /// <returns>SignatureRequest[]</returns>
        public Task<SignatureRequest[]> GetContents(SignatureSessionResponse signatureSessionResponse) => this.InvokeAsyncMethod<SignatureRequest[]>("/webapi/GetContents", signatureSessionResponse);

        /// <summary>
        /// Get the list of invalid certificates for a signing request
        /// </summary>
        /// <returns>InvalidCertificate[]</returns>
        public Task<InvalidCertificate[]> GetInvalidCertificates(SignatureSessionCertificates signatureSessionSertificates) => this.InvokeAsyncMethod<InvalidCertificate[]>("/webapi/GetInvalidCertificates", signatureSessionSertificates);

        // get invalid certificates synchronously
        InvalidCertificate[] ISignatureContextController.GetInvalidCertificates(SignatureSessionCertificates c) => this.GetInvalidCertificates(c).Result;
        
        /// <summary>
        /// call an async service method
        /// </summary>
        /// <param name="methodPath">service method path</param>
        /// <param name="objectContent">request content</param>
        private async Task<T> InvokeAsyncMethod<T>(string methodPath, object objectContent)
        {
            HttpWebResponse restServiceResponse = await InvokeAsyncMethod(methodPath, objectContent);
            // check for data in response
            using (Stream responseStream = restServiceResponse.GetResponseStream())
            {
                // The reply is deserialized as T with no null check; a JSON null body gives null
                // for reference types, which ConnectToSession would then dereference.
                return (T)new DataContractJsonSerializer(typeof(T))
                    .ReadObject(responseStream);
            }
        }
        /// <summary>
        /// call an async service method
        /// </summary>
        /// <param name="methodPath">service method path</param>
        /// <param name="objectContent">request content</param>
        private async Task<HttpWebResponse> InvokeAsyncMethod(string methodPath, object objectContent)
        {
            // create request
            HttpWebRequest webRequest = WebRequest.CreateHttp(this._endPointContextAddress.AbsoluteUri + Resources.SessionManagerUri + methodPath);
            // POST json
            webRequest.Method = "POST";
            // json agent
            webRequest.Accept = "application/json";
            // The three headers are set before the request stream is opened, since headers cannot
            // change once the body is being written.
            webRequest.ContentType = "application/json";
            webRequest.MediaType = "application/json";

            // The body must be fully written and the stream disposed before GetResponseAsync, or
            // the request is not complete when the response is awaited.
            using (Stream requestStream = await webRequest.GetRequestStreamAsync())
            {
                // The serializer uses the runtime type, so a plain string such as a session id
                // goes out as a JSON string literal.
                new DataContractJsonSerializer(objectContent.GetType())
                        .WriteObject(requestStream, objectContent);
            }
            // GetResponseAsync throws WebException on error status codes, so a failing call never
            // reaches the deserializer.
            return (HttpWebResponse)await webRequest.GetResponseAsync();
        }

        /// <summary>
        /// Credentials
        /// </summary>
        private Task<NetworkCredential> GetCredentialsForSync()
        {
            if(!this.haveTriedSystemProxy)
            {
                this.haveTriedSystemProxy = true;
                // Asked at most once per instance: the flag is set before the lookup, so a null
                // result or an exception still leaves later calls going straight to the supplied
                // delegate.
                NetworkCredential creds = CyriRio.WebSigner.Client.WebProxy.WebProxyHelper.GetStoredCredentials(this._endPointContextAddress);
                if (creds != null)
                    return Task.FromResult(creds);
            }
            // Every call after the first, and a first call where the proxy lookup gives null,
            // reaches the delegate passed to the constructor.
            return this.getCredentials();
        }

        // empty result of a cancelled session
        private class SessionCleanup
        {
        }
    }
}
