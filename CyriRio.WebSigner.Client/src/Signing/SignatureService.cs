/*
 * Signs a batch of requests with one certificate's private key, one request at a time and in
 * order, returning one response per request that carries that request's Id. The key's async
 * interface is used when the key offers it, and its synchronous methods otherwise; the content's
 * signature type chooses hash or data signing. A CryptographicException whose HResult matches a
 * known value (and, in one case, whose message also matches) is rethrown wrapped as a
 * UserFriendlyCryptographicException. Any other is rethrown unchanged.
 */
using System;
using System.Threading.Tasks;
using CyriRio.WebSigner;
using CyriRio.WebSigner.Client;
using CyriRio.WebSigner.Client.UI;
using CyriRio.WebSigner.Client.Signing;

namespace Signing
{
    internal class SignatureService
    {
        /// <summary>
        /// Set once in the constructor and never null; its PrivateKey produces every signature.
        /// </summary>
        private readonly CertificateItem _signatureCertificate;

        public SignatureService(CertificateItem c)
        {
            if (c == null)
                throw new ArgumentNullException(nameof(c));

            _signatureCertificate = c;
        }

        public async Task<SignatureResponse[]> SignBatchAsync(SignatureRequest[] signatureRequests)
        {
            // Result index i holds the response for request i. Awaiting each call in turn keeps
            // the signing sequential, so the first failure ends the batch with its exception and
            // earlier signatures are dropped. An empty array yields an empty result.
            SignatureResponse[] result = new SignatureResponse[signatureRequests.Length];
            for (int i = 0; i < signatureRequests.Length; i++)
            {
                result[i] = await Sign(signatureRequests[i]);
            }
            return result;
        }

        private async Task<SignatureResponse> Sign(SignatureRequest signatureRequest)
        {
            SignatureResponse r;
            try
            {
                byte[] signature;
                // This cast throws InvalidCastException if the key does not implement IPrivateKey,
                // and the catch below does not handle it.
                IPrivateKey privateKey = (IPrivateKey)_signatureCertificate.PrivateKey;
                IAsyncPrivateKey asyncPrivateKey = privateKey as IAsyncPrivateKey;
                if (asyncPrivateKey != null)
                {
                    // Hash content is signed as an already computed digest; any other type is
                    // signed as raw data, hashed with HashAlgorithm.
                    if (signatureRequest.Content.SignatureType == SignatureType.Hash)
                        signature = await asyncPrivateKey.SignHashAsync(signatureRequest.Content.GetContentData(), signatureRequest.HashAlgorithm);
                    else
                        signature = await asyncPrivateKey.SignDataAsync(signatureRequest.Content.GetContentData(), signatureRequest.HashAlgorithm);
                }
                else
                {
                    if (signatureRequest.Content.SignatureType == SignatureType.Hash)
                        signature = privateKey.SignHash(signatureRequest.Content.GetContentData(), signatureRequest.HashAlgorithm);
                    else
                        signature = privateKey.SignData(signatureRequest.Content.GetContentData(), signatureRequest.HashAlgorithm);
                }

                r = new SignatureResponse(signatureRequest.Id, signature);
            }
            catch (System.Security.Cryptography.CryptographicException ex)
            {
                UserFriendlyCryptographicException uex;
                if (BuildUserFriendlyException(ex, out uex))
                    throw uex;
                // A bare throw keeps the original stack trace.
                throw;
            }
            return r;
        }

        private bool BuildUserFriendlyException(System.Security.Cryptography.CryptographicException ex, out UserFriendlyCryptographicException uex)
        {
            uex = null;
            // The checks run in order and the first match sets uex. An unmatched exception leaves
            // uex null, so the method returns false.
            if (ex.HResult == -2146893799)
            {
                uex = new UserFriendlyCryptographicException(UserFriendlyCryptographicException.UserFriendlyMessageType.KeyNotFound, ex);
            }
            else if (ex.HResult == -2146434961)
            {
                uex = new UserFriendlyCryptographicException(UserFriendlyCryptographicException.UserFriendlyMessageType.NotAuthenticated, ex);
            }
            else if (ex.HResult == -2146434962
                || ex.HResult == -2147023673
                || ex.HResult == -2146893808)
            {
                uex = new UserFriendlyCryptographicException(UserFriendlyCryptographicException.UserFriendlyMessageType.OperationCancelled, ex);
            }
            else if (ex.Message.ToLowerInvariant().Contains("not valid for use in specified state") && ex.HResult == -2147416032)
            {
                uex = new UserFriendlyCryptographicException(UserFriendlyCryptographicException.UserFriendlyMessageType.OperationCancelled, ex);
            }
            return uex != null;
        }
    }
}
