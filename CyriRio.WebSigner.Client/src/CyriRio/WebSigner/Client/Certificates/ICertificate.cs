/*
 * Pairs an X.509 certificate with a provider that yields its private key for signing.
 */
using System.Security.Cryptography.X509Certificates;
using CyriRio.WebSigner.Client.Signing;

namespace CyriRio.WebSigner.Client.Certificates
{
    public interface ICertificate
    {
        X509Certificate2 Certificate { get; }
        IPrivateKeyProvider PrivateKeyProvider { get; }
    }
}
