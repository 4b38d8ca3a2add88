using Asn1Encoding;
using Tlv;

namespace Certificates
{
    /// <summary>
    /// PKCS#8 PrivateKeyInfo: SEQUENCE { version, AlgorithmIdentifier, OCTET STRING privateKey }.
    /// </summary>
    internal class PrivateKeyInfo
    {
        public PrivateKeyInfo(byte[] der)
        {
            // The third child holds the inner (RSA) private key.
            PrivateKey = new TlvNode(der).GetChild(2).Content;
        }

        public byte[] PrivateKey { get; }
    }

    /// <summary>
    /// PKCS#8 EncryptedPrivateKeyInfo with PBES2: SEQUENCE { SEQUENCE { pbes2 OID, SEQUENCE {
    /// SEQUENCE { kdf OID, SEQUENCE { salt, iterationCount, [keyLength], [prf] } },
    /// SEQUENCE { cipher OID, iv } } }, OCTET STRING encryptedData }.
    /// </summary>
    internal class EncryptedPrivateKeyInfo
    {
        private readonly byte[] encryptedData;
        private readonly string cipher;
        private readonly byte[] iv;
        private readonly byte[] salt;
        private readonly string keyDerivation;
        private readonly string prf;

        public EncryptedPrivateKeyInfo(byte[] der)
        {
            var root = new TlvNode(der);
            var pbes2Parameters = root.GetChild(0).GetChild(1);
            var kdf = pbes2Parameters.GetChild(0);
            var kdfParameters = kdf.GetChild(1);
            var scheme = pbes2Parameters.GetChild(1);

            encryptedData = root.GetChild(1).Content;
            keyDerivation = Asn1Converter.DecodeObjectId(kdf.GetChild(0));
            salt = kdfParameters.GetChild(0).Content;
            IterationCount = Asn1Converter.DecodeInteger(kdfParameters.GetChild(1));

            // keyLength and prf are both optional; the prf is the one given as a sequence.
            for (var index = 2; index < kdfParameters.ChildCount; index++)
            {
                if (kdfParameters.GetChild(index).Tag == 0x30)
                {
                    prf = Asn1Converter.DecodeObjectId(kdfParameters.GetChild(index).GetChild(0));
                }
            }

            cipher = Asn1Converter.DecodeObjectId(scheme.GetChild(0));
            iv = scheme.GetChild(1).Content;
        }

        public int IterationCount { get; }

        public byte[] EncryptedData => encryptedData;

        public string Cipher => cipher;

        public byte[] Iv => iv;

        public byte[] Salt => salt;

        public string KeyDerivation => keyDerivation;

        /// <summary>
        /// The PRF of the key derivation, or null when the default is meant.
        /// </summary>
        public string Prf => prf;
    }
}
