using System;
using System.Security.Cryptography;

namespace CyriRio.WebSigner.Client.Signing
{
    /// <summary>
    /// Signing key contract: callers should check PrivateKeyPasswordRequired and call SetPassword
    /// before signing when it is true.
    /// </summary>
    public interface IPrivateKey
    {
        /// <summary>
        /// Signs the provided Hash with the loaded private key
        /// </summary>
        /// <param name="rgbHash">The Hash to Sign</param>
        /// <param name="hashAlgorithm">The HashAlgorithm used to obtain rgbHash</param>
        /// <returns>array of bytes with the signed Hash.</returns>
        byte[] SignHash(byte[] rgbHash, HashAlgorithmName hashAlgorithm);
        /// <summary>
        /// Signs the provided Data with the loaded private key
        /// </summary>
        /// <param name="buffer">The data to Sign</param>
        /// <param name="hashAlgorithm">The HashAlgorithm to use for Signing</param>
        /// <returns>array of bytes with the signed data.</returns>
        byte[] SignData(byte[] buffer, HashAlgorithmName hashAlgorithm);

        /// <summary>
        /// Checks If the Signing Algorithm support SHA2
        /// </summary>
        /// <returns>True if the Algorithm supports SHA2, otherwise False</returns>
        bool IsReadyForSha2();
        /// <summary>
        /// Determines if the Provider is password protected
        /// </summary>
        bool PrivateKeyPasswordRequired { get; }

        /// <summary>
        /// Sets the password to protect the private key file
        /// </summary>
        /// <param name="password">The password</param>
        void SetPassword(String password);
    }
}
