/*
 * Loads an X.509 certificate and its RSA private key from text files that wrap base64 data between
 * begin and end markers. Open chooses the layout. For one extension it pairs the key file with a
 * same-named certificate file in that directory; otherwise it reads both from a single file. The
 * key text is kept whole. GetPrivateKey picks one of three marker pairs, decodes or decrypts the
 * base64 body, and parses the resulting integer sequence into RSAParameters for a new RSA
 * instance.
 */
using App.Crypto;
using App.Keys;
using System;
using System.Linq;
using System.Text;
using System.IO;
using Tlv;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Encryption;
using ao;

namespace Certificates
{

    /// <summary>
    /// Pairs a parsed certificate with the raw key text, and exposes the certificate, a display
    /// description and an RSA key built on demand for a given password.
    /// </summary>
    internal class KeyStoreCertificate : ICertificateKeyPair, IRsaKeyProvider
    {
        /// <summary>
        /// Whole key-file text; every marker test and decode searches it again, so nothing about
        /// the key is cached.
        /// </summary>
        private readonly string keyContent;
        private readonly string description;
        private readonly X509Certificate2 certificate;

        public static KeyStoreCertificate Open(FileInfo keyFile)
        {
            KeyStoreCertificate result = null;
            // Files with this extension are expected to sit beside a separate certificate file; if
            // that search yields nothing usable, the single-file attempt below still runs.
            if (keyFile.Extension.EndsWith(ResourceStrings.cis(92), StringComparison.InvariantCultureIgnoreCase))
                result = LoadFromDirectory(keyFile);

            if (result != null) return result;

            try {
                var candidate = new KeyStoreCertificate(keyFile.FullName);
                // A candidate is accepted only if it has a key section and either needs a password
                // or decodes without one. The short-circuit matters because GetPrivateKey(null)
                // throws ArgumentException when a password is required. Any parsing exception
                // lands in the empty catch and gives null.
                if (candidate.HasPrivateKeySection() && (candidate.PrivateKeyPasswordRequired || candidate.GetPrivateKey(null) != null))
                    return candidate;
            }
            catch {
            }
            return null;
        }

        private static KeyStoreCertificate LoadFromDirectory(FileInfo keyFile)
        {
            // Strips the extension, e.g. "signer.ext" with extension ".ext" gives "signer", which
            // is combined with two suffix patterns for GetFiles.
            string baseName = keyFile.Name.Substring(0, keyFile.Name.Length - keyFile.Extension.Length);

            // Union drops files matched by both patterns. Each certificate file is tried with the
            // same acceptance test as Open, and the first that passes is returned.
            var certificateFiles = keyFile.Directory.GetFiles(baseName + ResourceStrings.cis(7350), SearchOption.TopDirectoryOnly)
                .Union(keyFile.Directory.GetFiles(baseName + ResourceStrings.cis(7362), SearchOption.TopDirectoryOnly));

            foreach (FileInfo certificateFile in certificateFiles) {
                try
                {
                    var candidate = new KeyStoreCertificate(certificateFile.FullName, keyFile.FullName);
                    if (candidate.HasPrivateKeySection() && (candidate.PrivateKeyPasswordRequired || candidate.GetPrivateKey(null) != null))
                        return candidate;
                }
                catch { }
            }
            return null;
        }

        /// <summary>
        /// Single-file form: the certificate block and the key sections are read from the same
        /// text.
        /// </summary>
        public KeyStoreCertificate(string path) : this(path, path)
        {
        }

        public KeyStoreCertificate(string certificatePath, string keyPath)
        {
            // Only the text from the begin marker through the end marker is kept, so anything
            // around it is ignored; the ASCII bytes of that block go to X509Certificate2.
            string certificateText = ExtractBetween(File.ReadAllText(certificatePath), ResourceStrings.cis(7374), ResourceStrings.cis(7432));
            this.certificate = new X509Certificate2(Encoding.ASCII.GetBytes(certificateText));
            this.description = CyriRio.WebSigner.Client.Properties.Resources.File + ResourceStrings.cis(7486) + new FileInfo(keyPath).Name;
            this.keyContent = File.ReadAllText(keyPath);
        }

        public bool HasPrivateKeySection()
        {
            // True when any of three begin/end marker pairs is present; both markers of a pair
            // must appear, but their order is not checked here.
            return (keyContent.Contains(ResourceStrings.cis(7494)) && keyContent.Contains(ResourceStrings.cis(7552))) ||
                (keyContent.Contains(ResourceStrings.cis(7606)) && keyContent.Contains(ResourceStrings.cis(7684))) ||
                (keyContent.Contains(ResourceStrings.cis(7758)) && keyContent.Contains(ResourceStrings.cis(7824)));
        }

        public bool PrivateKeyPasswordRequired
        {
            get
            {
                // The second pair always implies a password. The third pair does so only when one
                // further marker string also appears; otherwise its body is plain base64.
                return (keyContent.Contains(ResourceStrings.cis(7606)) && keyContent.Contains(ResourceStrings.cis(7684))) ||
                    (keyContent.Contains(ResourceStrings.cis(7758)) && keyContent.Contains(ResourceStrings.cis(7824)) && keyContent.Contains(ResourceStrings.cis(5448)));
            }
        }

        public string PrivateKeyStoreDescription
        {
            get {
                return description;
            }
        }

        public X509Certificate2 Certificate
        {
            get {
                return certificate;
            }
        }

        public RSA GetPrivateKey(string password = null)
        {
            // Checked first, so a protected key with a null or empty password fails with
            // ArgumentException before any decoding.
            if (PrivateKeyPasswordRequired && string.IsNullOrEmpty(password))
                throw new ArgumentException(ResourceStrings.cis(7886), ResourceStrings.cis(7972));

            RSAParameters parameters;

            // Pairs are tested in the same order as HasPrivateKeySection, so if the text held
            // several, the first match decides the format.
            if (keyContent.Contains(ResourceStrings.cis(7494)) && keyContent.Contains(ResourceStrings.cis(7552)))
            {
                parameters = DecodeRsaParameters(new PrivateKeyInfo(DecodeSection(ResourceStrings.cis(7494), ResourceStrings.cis(7552))).PrivateKey);
            }
            else if (keyContent.Contains(ResourceStrings.cis(7606)) && keyContent.Contains(ResourceStrings.cis(7684)))
            {
                var encrypted = new EncryptedPrivateKeyInfo(DecodeSection(ResourceStrings.cis(7606), ResourceStrings.cis(7684)));
                // The encrypted structure supplies the cipher, IV, salt, key-derivation method,
                // iteration count and PRF. The decrypted bytes are again a PrivateKeyInfo, whose
                // inner key is parsed as in the unencrypted case.
                var decrypted = new EncryptedPayloadDecryptor().Decrypt(encrypted.EncryptedData, password, EncryptedPayloadDecryptor.MapAlgorithmName(encrypted.Cipher),
                    encrypted.Iv, encrypted.Salt, encrypted.KeyDerivation, encrypted.IterationCount, encrypted.Prf);
                parameters = DecodeRsaParameters(new PrivateKeyInfo(decrypted).PrivateKey);
            }
            else if (keyContent.Contains(ResourceStrings.cis(7758)) && keyContent.Contains(ResourceStrings.cis(7824)))
            {
                parameters = ReadProtectedKeyParameters(password);
            }
            else
            {
                return null;
            }

            // A new RSA object is created on every call, and the caller owns it.
            var rsa = RSA.Create();
            rsa.ImportParameters(parameters);
            return rsa;
        }

        private static string ExtractBetween(string text, string begin, string end)
        {
            // The search is case-insensitive, and the result includes both markers. For example,
            // "x BEGIN abc END y" with markers "BEGIN" and "END" yields "BEGIN abc END".
            int index = text.IndexOf(begin, StringComparison.OrdinalIgnoreCase);
            if (index < 0) throw new CryptographicException(ResourceStrings.cis(7992));

            text = text.Substring(index, text.Length - index);
            index = text.IndexOf(end, StringComparison.OrdinalIgnoreCase);
            text = text.Substring(0, index + end.Length);

            if (string.IsNullOrWhiteSpace(text))
            {
                throw new CryptographicException(ResourceStrings.cis(7992));
            }
            return text;
        }

        private string ExtractInner(string begin, string end)
        {
            // Removes the marker text to leave only the body; an empty or whitespace-only body is
            // rejected.
            var body = ExtractBetween(keyContent, begin, end).Replace(begin, "").Replace(end, "");
            if (string.IsNullOrWhiteSpace(body))
            {
                throw new CryptographicException(ResourceStrings.cis(7992));
            }
            return body;
        }

        private byte[] DecodeSection(string begin, string end)
        {
            // Two further strings are removed and the rest is trimmed before base64 decoding; a
            // FormatException from Convert reaches the caller.
            var base64 = ExtractInner(begin, end).Replace(ResourceStrings.cis(5522), "").Replace(ResourceStrings.cis(5528), "").Trim();
            return Convert.FromBase64String(base64);
        }

        private RSAParameters ReadProtectedKeyParameters(string password)
        {
            byte[] bytes;

            // For third-pair keys, an encrypted body goes through DecryptPayload on the raw inner
            // text, and a plain body is base64-decoded. Either way the result is a bare RSA
            // integer sequence, not a PrivateKeyInfo.
            if (PrivateKeyPasswordRequired)
                bytes = DecryptProtectedKey(password);
            else
                bytes = DecodeSection(ResourceStrings.cis(7758), ResourceStrings.cis(7824));

            return DecodeRsaParameters(bytes);
        }

        private byte[] DecryptProtectedKey(string password)
        {
            var payload = ExtractInner(ResourceStrings.cis(7758), ResourceStrings.cis(7824));
            return new EncryptedPayloadDecryptor().DecryptPayload(payload, password);
        }

        private static RSAParameters DecodeRsaParameters(byte[] keyBlob)
        {
            var sequence = new TlvNode(keyBlob);

            // Requires outer tag 48, a first child tagged 2 and at least nine children. Children 1
            // to 8 are read as modulus, public exponent, private exponent, two primes, two prime
            // exponents and the coefficient.
            if (sequence.Tag != 48) throw new CryptographicException(ResourceStrings.cis(8016));

            if (sequence.GetChild(0).Tag != 2) throw new CryptographicException(ResourceStrings.cis(8072));

            if (sequence.ChildCount < 9) throw new CryptographicException(ResourceStrings.cis(8106));

            var rsaParameters = new RSAParameters();

            rsaParameters.Modulus = TrimLeadingZero(sequence.GetChild(1).Content);

            var modulusSize = rsaParameters.Modulus.Length;
            // Sizes come from the trimmed modulus. A 257-byte modulus with a leading zero becomes
            // 256 bytes, so D is fitted to 256 bytes and the prime-sized values to 128, the
            // lengths ImportParameters expects.
            var halfModulusSize = modulusSize >> 1;

            rsaParameters.D = PadTo(sequence.GetChild(3).Content, modulusSize);

            rsaParameters.DP = PadTo(sequence.GetChild(6).Content, halfModulusSize);
            rsaParameters.DQ = PadTo(sequence.GetChild(7).Content, halfModulusSize);

            rsaParameters.Exponent = TrimLeadingZero(sequence.GetChild(2).Content);

            rsaParameters.InverseQ = PadTo(sequence.GetChild(8).Content, halfModulusSize);

            rsaParameters.P = PadTo(sequence.GetChild(4).Content, halfModulusSize);
            rsaParameters.Q = PadTo(sequence.GetChild(5).Content, halfModulusSize);
            return rsaParameters;
        }

        private static byte[] TrimLeadingZero(byte[] value)
        {
            int offset = 0;
            int length = value.Length;

            // DER integers are signed, so a value whose top bit is set carries one extra leading
            // zero byte; only that single byte is removed.
            if (value[0] == 0)
            {
                offset = 1;
                length--;
            }

            var result = new byte[length];
            Array.Copy(value, offset, result, 0, length);
            return result;
        }

        private static byte[] PadTo(byte[] value, int length)
        {
            if (value.Length == length)
            {
                return value;
            }

            // A longer value is treated as carrying the sign zero, e.g. a 129-byte prime starting
            // 0x00 becomes 128 bytes.
            if (value.Length > length)
            {
                return TrimLeadingZero(value);
            }

            // Shorter values are right-aligned into a zero-filled array. For example, 127 bytes
            // copied into 128 leave result[0] as zero, so the big-endian value is unchanged.
            var result = new byte[length];
            Array.Copy(value, 0, result, length - value.Length, value.Length);
            return result;
        }
    }
}
