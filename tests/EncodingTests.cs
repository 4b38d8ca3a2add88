/*
 * Checks the DER reader and writer: TlvNode parses and re-encodes a PKCS#8 key, Asn1Converter
 * encodes and decodes INTEGERs, and the PKCS#8 readers unwrap a plain RSA key and a
 * password-encrypted one, both made by .NET.
 */
using System.Linq;
using System.Security.Cryptography;
using Asn1Encoding;
using Tlv;
using Xunit;

namespace CyriRio.WebSigner.Tests
{
    public class EncodingTests
    {
        [Fact]
        public void TlvNodeParsesAndEncodesDer()
        {
            using (var rsa = RSA.Create(2048))
            {
                // long-form lengths at every level
                var der = rsa.ExportPkcs8PrivateKey();
                var node = new TlvNode(der);

                // A PKCS#8 PrivateKeyInfo is a SEQUENCE (0x30) of version, algorithm and key,
                // hence three children. Re-encoding returns the input unchanged, and index 3 is
                // out of range, so it gives null.
                Assert.Equal(0x30, node.Tag);
                Assert.Equal(3, node.ChildCount);
                Assert.Equal(der, node.GetBytes());
                Assert.Null(node.GetChild(3));
                // bytes after the declared content are no part of the element
                Assert.Equal(der, new TlvNode(der.Concat(new byte[] { 0x05, 0x00 }).ToArray()).GetBytes());
            }

            // 300 is 0x012C in two bytes, and 0 still needs one content byte. 128 gets a leading
            // 0x00 so its top bit is not read as a negative sign.
            Assert.Equal(new byte[] { 0x02, 0x02, 0x01, 0x2C }, Asn1Converter.EncodeInteger(300).GetBytes());
            Assert.Equal(new byte[] { 0x02, 0x01, 0x00 }, Asn1Converter.EncodeInteger(0).GetBytes());
            Assert.Equal(new byte[] { 0x02, 0x02, 0x00, 0x80 }, Asn1Converter.EncodeInteger(128).GetBytes());
            Assert.Equal(300, Asn1Converter.DecodeInteger(new TlvNode(new byte[] { 0x02, 0x02, 0x01, 0x2C })));
        }

        [Fact]
        public void Pkcs8ReaderGivesTheInnerRsaKey()
        {
            using (var rsa = RSA.Create(2048))
            {
                // The PKCS#8 key's inner octet string is the PKCS#1 RSAPrivateKey, byte for byte.
                Assert.Equal(rsa.ExportRSAPrivateKey(), new Certificates.PrivateKeyInfo(rsa.ExportPkcs8PrivateKey()).PrivateKey);
            }
        }

        [Fact]
        public void EncryptedPkcs8ReaderGivesItsPbes2Parameters()
        {
            using (var rsa = RSA.Create(2048))
            {
                var parameters = new PbeParameters(PbeEncryptionAlgorithm.Aes256Cbc, System.Security.Cryptography.HashAlgorithmName.SHA256, 2048);
                var info = new Certificates.EncryptedPrivateKeyInfo(rsa.ExportEncryptedPkcs8PrivateKey("secret", parameters));

                // The iteration count comes back as given, and the IV is one 16-byte AES block.
                Assert.Equal(2048, info.IterationCount);
                Assert.Equal(16, info.Iv.Length);
                Assert.NotEmpty(info.Salt);
                Assert.NotEmpty(info.EncryptedData);
                // the names are object identifiers, written with the hidden separator string
                var dot = Bootstrap2.ResourceStrings.GetString(5268);
                // These OIDs are AES-256-CBC, PBKDF2 and HMAC-SHA256, which is what .NET writes
                // for these parameters.
                Assert.Equal(string.Join(dot, "2.16.840.1.101.3.4.1.42".Split('.')), info.Cipher);
                Assert.Equal(string.Join(dot, "1.2.840.113549.1.5.12".Split('.')), info.KeyDerivation);
                Assert.Equal(string.Join(dot, "1.2.840.113549.2.9".Split('.')), info.Prf);
            }
        }
    }
}
