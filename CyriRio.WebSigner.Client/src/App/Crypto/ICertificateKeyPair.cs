/*
 * Pairs an X.509 certificate with the RSA private key source it inherits.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace App.Crypto
{
    interface ICertificateKeyPair : App.Keys.IRsaKeyProvider
    {
        X509Certificate2 Certificate { get; }
    }
}
