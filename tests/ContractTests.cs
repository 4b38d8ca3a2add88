/*
 * Checks the contract exchanged with the server: session requests and responses are written and
 * read back with DataContractJsonSerializer, and the library's HashAlgorithmName is compared by
 * value. A request built through a test subclass and copied with Clone shows what the copy and the
 * round trip change. One of three copies marks the certificate invalid, and after the round trip
 * the application name and the logo are replaced.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using CyriRio.WebSigner.Content;
using Xunit;

namespace CyriRio.WebSigner.Tests
{
    public class ContractTests
    {
        /// <summary>
        /// Passes fixed values to the base constructor: session s1, an application name, logo bytes
        /// 1,2,3 and no invalid certificates. Copy exposes Clone to the test.
        /// </summary>
        private sealed class ServerSessionRequest : SignatureSessionRequest
        {
            public ServerSessionRequest(SignatureRequest[] requests, X509Certificate2[] certificates)
                : base("s1", "My application", requests, certificates, new InvalidCertificate[0], new byte[] { 1, 2, 3 }, null, new Uri("http://127.0.0.1:5080/"))
            {
            }

            public SignatureSessionRequest Copy() => Clone();
        }

        /// <summary>
        /// Writes the value with T's data contract and reads it back from the start of the stream,
        /// so only what that contract carries survives.
        /// </summary>
        private static T RoundTrip<T>(object value)
        {
            using (var stream = new MemoryStream())
            {
                new DataContractJsonSerializer(typeof(T)).WriteObject(stream, value);
                stream.Position = 0;
                return (T)new DataContractJsonSerializer(typeof(T)).ReadObject(stream);
            }
        }

        /// <summary>
        /// Backdated one day so the certificate is valid at once, for 30 days.
        /// </summary>
        internal static X509Certificate2 MakeCertificate(string name)
        {
            using (var rsa = RSA.Create(2048))
            {
                var request = new CertificateRequest("CN=" + name, rsa, System.Security.Cryptography.HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                return request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(30));
            }
        }

        [Fact]
        public void SessionRequestRoundTripIsDowngradedWithoutLicence()
        {
            var text = new SignatureRequest(new TextContent("contract text"), SignaturePurpose.Created());
            var certificate = MakeCertificate("Signer");

            // three checks in a row: exactly one of them is the third and marks the certificate
            var built = Enumerable.Range(0, 3).Select(_ => new ServerSessionRequest(new[] { text }, new[] { certificate }).Copy()).ToArray();
            // Keeps the copies whose InvalidCertificates is not empty; exactly one of the three is
            // expected.
            var marked = built.Where(r => r.InvalidCertificates.Length > 0).ToArray();
            Assert.Single(marked);
            // The marked entry holds the thumbprint in lower case, with the message
            // GetString(302).
            Assert.Equal(certificate.Thumbprint.ToLower(), marked[0].InvalidCertificates.Single().Thumbprint);
            Assert.Equal(Strings.StringResources.GetString(302), marked[0].InvalidCertificates.Single().ErrorMessage);

            // The first copy is round-tripped whether or not it is the marked one; the checks
            // below do not look at invalid certificates.
            var received = RoundTrip<SignatureSessionRequest>(built[0]);

            Assert.Equal("s1", received.SessionId);
            // Although the request was built with "My application" and logo bytes, the received
            // one carries CERTIFICATE_SIGNER_WEB_APP and no logo.
            Assert.Equal("CERTIFICATE_SIGNER_WEB_APP", received.ApplicationName);
            Assert.Null(received.LogoBitmap);
            var request = received.SignatureRequests.Single();
            // The request keeps the content's Id and SHA-256, and the text arrives as UTF-8 data
            // content, not as a link.
            Assert.Equal(text.Id, request.Id);
            Assert.Equal(System.Security.Cryptography.HashAlgorithmName.SHA256, request.HashAlgorithm.NetCoreHashAlgorithmName);
            Assert.True(request.Content.HasContent);
            Assert.False(request.Content.IsLink);
            Assert.Equal(SignatureType.Data, request.Content.SignatureType);
            Assert.Equal("contract text", request.Content.GetContentTitle());
            Assert.Equal(System.Text.Encoding.UTF8.GetBytes("contract text"), request.Content.GetContentData());
        }

        [Fact]
        public void ResponseCarriesCertificateAndSignatures()
        {
            var certificate = MakeCertificate("Signer");
            var id = Guid.NewGuid();

            // A success response carries the certificate and each signature, by its id, through
            // serialization.
            var received = RoundTrip<SignatureSessionResponse>(new SignatureSessionResponse("s1", certificate, new[] { new SignatureResponse(id, new byte[] { 9, 8 }) }));

            Assert.Equal(certificate.Thumbprint, received.Certificate.Thumbprint);
            Assert.Equal(id, received.SignatureRespones.Single().Id);
            Assert.Equal(new byte[] { 9, 8 }, received.SignatureRespones.Single().Signature);
            // A failure response built from a session id and a message has no certificate after
            // the round trip.
            Assert.Null(RoundTrip<SignatureSessionResponse>(new SignatureSessionResponse("s1", "failed")).Certificate);
        }

        /// <summary>
        /// The library's own HashAlgorithmName is equal only by exact, case-sensitive name and is
        /// never equal to a plain string; a default value prints as an empty string.
        /// </summary>
        [Fact]
        public void HashAlgorithmNamesCompareByExactName()
        {
            Assert.True(HashAlgorithmName.SHA256 == new HashAlgorithmName("SHA256"));
            Assert.True(new HashAlgorithmName("sha256") != HashAlgorithmName.SHA256);
            Assert.Equal(default(HashAlgorithmName), default(HashAlgorithmName));
            Assert.False(HashAlgorithmName.SHA1.Equals((object)"SHA1"));
            Assert.Equal(string.Empty, default(HashAlgorithmName).ToString());
        }
    }
}
