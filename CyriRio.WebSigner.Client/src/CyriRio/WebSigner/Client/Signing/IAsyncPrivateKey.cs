using System.Security.Cryptography;
using System.Threading.Tasks;

namespace CyriRio.WebSigner.Client.Signing
{
    /// <summary>
    /// Async counterparts of the IPrivateKey signing methods; implementers still must provide the
    /// synchronous members inherited from IPrivateKey.
    /// </summary>
    public interface IAsyncPrivateKey: IPrivateKey
    {
        /// <summary>
        /// Signs the provided Hash with the loaded private key
        /// </summary>
        /// <param name="rgbHash">The Hash to Sign</param>
        /// <param name="hashAlgorithm">The HashAlgorithm used to obtain rgbHash</param>
        /// <returns>array of bytes with the signed Hash.</returns>
        Task<byte[]> SignHashAsync(byte[] rgbHash, HashAlgorithmName hashAlgorithm);
        /// <summary>
        /// Signs the provided Data with the loaded private key
        /// </summary>
        /// <param name="buffer">The data to Sign</param>
        /// <param name="hashAlgorithm">The HashAlgorithm to use for Signing</param>
        /// <returns>array of bytes with the signed data.</returns>
        Task<byte[]> SignDataAsync(byte[] buffer, HashAlgorithmName hashAlgorithm);

    }
}
