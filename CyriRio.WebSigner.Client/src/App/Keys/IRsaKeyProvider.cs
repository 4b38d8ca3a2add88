/*
 * Supplies an RSA private key, passing a password, null by default, when the store needs one.
 */
using System.Security.Cryptography;
using CyriRio.WebSigner.Client.Signing;

namespace App.Keys
{
    interface IRsaKeyProvider
    {
        bool PrivateKeyPasswordRequired { get; }
        string PrivateKeyStoreDescription { get; }

        RSA GetPrivateKey(string password = null);
    }
}
