/*
 * Prepares data for a raw PKCS#1 v1.5 RSA signature made through PKCS#11. A fixed prefix chosen by
 * hash algorithm is put in front of the hash, giving the DigestInfo that the CKM_RSA_PKCS
 * mechanism signs.
 */
using System.Linq;
using System.Security.Cryptography;
using Net.Pkcs11Interop.HighLevelAPI;

namespace Pkcs11Signing
{
    partial class Pkcs11RsaKey
    {
        /// <summary>
        /// Builds the PKCS#11 attributes and mechanisms of this key.
        /// </summary>
        private static readonly Pkcs11InteropFactories Factories = new Pkcs11InteropFactories();

        /// <summary>
        /// The PKCS#1 DigestInfo of the hash, which CKM_RSA_PKCS signs; null for an algorithm it
        /// does not know.
        /// </summary>
        private static byte[] GetDigestInfo(byte[] hash, HashAlgorithmName hashAlgorithm)
        {
            byte[] prefix;
            // HashAlgorithmName equality compares the names. Any algorithm not listed returns
            // null, and the caller has to treat that as unsupported.
            if (hashAlgorithm == HashAlgorithmName.MD5)
                prefix = new byte[] { 0x30, 0x20, 0x30, 0x0c, 0x06, 0x08, 0x2a, 0x86, 0x48, 0x86, 0xf7, 0x0d, 0x02, 0x05, 0x05, 0x00, 0x04, 0x10 };
            else if (hashAlgorithm == HashAlgorithmName.SHA1)
                prefix = new byte[] { 0x30, 0x21, 0x30, 0x09, 0x06, 0x05, 0x2b, 0x0e, 0x03, 0x02, 0x1a, 0x05, 0x00, 0x04, 0x14 };
            else if (hashAlgorithm == HashAlgorithmName.SHA256)
                prefix = new byte[] { 0x30, 0x31, 0x30, 0x0d, 0x06, 0x09, 0x60, 0x86, 0x48, 0x01, 0x65, 0x03, 0x04, 0x02, 0x01, 0x05, 0x00, 0x04, 0x20 };
            else if (hashAlgorithm == HashAlgorithmName.SHA384)
                prefix = new byte[] { 0x30, 0x41, 0x30, 0x0d, 0x06, 0x09, 0x60, 0x86, 0x48, 0x01, 0x65, 0x03, 0x04, 0x02, 0x02, 0x05, 0x00, 0x04, 0x30 };
            else if (hashAlgorithm == HashAlgorithmName.SHA512)
                prefix = new byte[] { 0x30, 0x51, 0x30, 0x0d, 0x06, 0x09, 0x60, 0x86, 0x48, 0x01, 0x65, 0x03, 0x04, 0x02, 0x03, 0x05, 0x00, 0x04, 0x40 };
            else
                return null;

            // The hash is appended as given, with no check of its length. The result is the prefix
            // length plus the hash length: for SHA-256 that is 19 + 32 = 51 bytes.
            return prefix.Concat(hash).ToArray();
        }
    }
}
