/*
 * Lists the available certificates, each with its own private key provider.
 */
using System.Security.Cryptography.X509Certificates;

namespace CyriRio.WebSigner.Client.Certificates
{
    public interface ICertificateStore
    {
        ICertificate[] GetCertificates();
    }
}
