/*
 * Implements RSA so that private-key operations run on a PKCS#11 token. The constructor loads the
 * library, opens a read-only session on the given slot, logs in as user with the PIN and finds the
 * private key by CKA_ID. If any of these steps fails, it releases whatever it opened and rethrows.
 * SignHash wraps the hash as a DigestInfo and signs it with CKM_RSA_PKCS in that session, while
 * HashData computes digests on the token. The session and library stay open until Dispose, and
 * encryption, decryption and parameter import or export throw NotSupportedException.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using CyriRio.WebSigner.Client;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;
using Pkcs11Loading;

namespace Pkcs11Signing
{
    partial class Pkcs11RsaKey : RSA
    {
        private readonly IPkcs11Library _pkcs11;
        private readonly ISession _session;
        private readonly IObjectHandle _privateKeyObject;

        public Pkcs11RsaKey(int keySize, Pkcs11LibraryLocator libraryLocator, ulong slotId, byte[] privateKeyId, string pin = null)
        {
            // These get-only properties are set only here, and both name RSA-SHA256 as an XML
            // signature algorithm URI.
            SignatureAlgorithm = "http://www.w3.org/2001/04/xmldsig-more#rsa-sha256";
            KeyExchangeAlgorithm = "http://www.w3.org/2001/04/xmldsig-more#rsa-sha256";

            // The token key is not read, so the size comes from the caller. LegalKeySizes then
            // allows only that one size; for example, 2048 gives a range of 2048 to 2048 with step
            // 0.
            KeySizeValue = keySize;

            LegalKeySizesValue = new KeySizes[] { new KeySizes(KeySizeValue, KeySizeValue, 0) };

            try
            {
                _pkcs11 = libraryLocator.CreatePkcs11();

                // Only slots with a token present are searched, so if the card has been removed
                // since the certificate was read, First throws InvalidOperationException.
                var slot = _pkcs11.GetSlotList(SlotsType.WithTokenPresent).First(s => s.SlotId == slotId);

                _session = slot != null ? slot.OpenSession(SessionType.ReadOnly) : null;

                if (_session == null)
                {
                    throw new Exception("Sesi ke token tidak dapat dibuka.");
                }

                try
                {
                    // A wrong PIN becomes a user-facing exception, and a Pkcs11Exception with any
                    // other return value is rethrown unchanged.
                    _session.Login(CKU.CKU_USER, pin);
                }
                catch (Pkcs11Exception ex)
                {
                    if ((CKR)ex.RV == CKR.CKR_PIN_INCORRECT)
                    {
                        throw new UserFriendlyCryptographicException(UserFriendlyCryptographicException.UserFriendlyMessageType.PrivateKeyPinIncorrect, null);
                    }
                    else
                    {
                        throw;
                    }
                }

                // The search runs after login, so private objects that the token hides from
                // unauthenticated sessions can be found here.
                _privateKeyObject = FindPrivateKeyHandle(_session, privateKeyId);

                if (_privateKeyObject == null)
                {
                    throw new Exception("Kunci privat tidak ditemukan pada token.");
                }
            }
            catch
            {
                // Whatever was opened before the failure is disposed here, so a failed constructor
                // leaves no open session or loaded library, and the original exception continues
                // to the caller.
                Release();
                throw;
            }
        }

        /// <summary>
        /// Matches token private key objects that have the given CKA_ID and returns the first
        /// match, or null if there is none. Pkcs11CertificateKey also calls this with its own
        /// session to decide whether a PIN is required.
        /// </summary>
        internal static IObjectHandle FindPrivateKeyHandle(ISession session, byte[] privateKeyId)
        {
            var objects = session.FindAllObjects(new System.Collections.Generic.List<IObjectAttribute>()
            {
                Factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, CKO.CKO_PRIVATE_KEY),
                Factories.ObjectAttributeFactory.Create(CKA.CKA_TOKEN, true),
                Factories.ObjectAttributeFactory.Create(CKA.CKA_ID, privateKeyId),
            });

            return objects.FirstOrDefault();
        }

        /// <summary>
        /// The session is disposed before the library that created it, and the null checks cover a
        /// constructor that failed partway.
        /// </summary>
        private void Release()
        {
            if (_session != null)
            {
                _session.Dispose();
            }

            if (_pkcs11 != null)
            {
                _pkcs11.Dispose();
            }
        }

        /// <summary>
        /// Only PKCS#1 v1.5 padding is accepted, and any other padding, such as PSS, throws.
        /// CKM_RSA_PKCS signs its input as given, so the DigestInfo is built here before it goes to
        /// the token.
        /// </summary>
        public override byte[] SignHash(byte[] hash, HashAlgorithmName hashAlgorithm, RSASignaturePadding padding)
        {
            IMechanism mechanism = null;

            try
            {
                byte[] output = null;

                if (padding == RSASignaturePadding.Pkcs1)
                {
                    // The DigestInfo of the hash is checked for null before it is used as the data
                    // signed by CKM_RSA_PKCS.
                    output = GetDigestInfo(hash, hashAlgorithm);

                    if (output == null)
                    {
                        throw new NotSupportedException($"Hash algoritam {hashAlgorithm} belum didukung.");
                    }

                    mechanism = Factories.MechanismFactory.Create(CKM.CKM_RSA_PKCS);
                }
                else
                {
                    throw new NotSupportedException($"Informasi hendak ditandatangani belum dihashkan. Ini bukan dokumen atau dokumen terlalu besar. {nameof(RSASignaturePadding)} bernilai {padding}.");
                }

                // The result is the raw signature, whose length equals the modulus size in bytes,
                // for example 256 for a 2048-bit key.
                return _session.Sign(mechanism, _privateKeyObject, output);
            }
            finally
            {
                // The mechanism is disposed even when signing throws, and it is still null when
                // the padding was rejected before it was created.
                mechanism?.Dispose();
            }
        }

        /// <summary>
        /// Maps a .NET hash name to a PKCS#11 digest mechanism, and any name other than MD5, SHA1,
        /// SHA256, SHA384 or SHA512 throws.
        /// </summary>
        private static IMechanism GetHashAlgorithmIdentifiedMechanism(HashAlgorithmName hashAlgorithm)
        {
            if (hashAlgorithm == HashAlgorithmName.MD5)
            {
                return Factories.MechanismFactory.Create(CKM.CKM_MD5);
            }
            else if (hashAlgorithm == HashAlgorithmName.SHA1)
            {
                return Factories.MechanismFactory.Create(CKM.CKM_SHA_1);
            }
            else if (hashAlgorithm == HashAlgorithmName.SHA256)
            {
                return Factories.MechanismFactory.Create(CKM.CKM_SHA256);
            }
            else if (hashAlgorithm == HashAlgorithmName.SHA384)
            {
                return Factories.MechanismFactory.Create(CKM.CKM_SHA384);
            }
            else if (hashAlgorithm == HashAlgorithmName.SHA512)
            {
                return Factories.MechanismFactory.Create(CKM.CKM_SHA512);
            }
            else
            {
                throw new NotSupportedException($"Hash algoritam {hashAlgorithm} belum didukung.");
            }
        }

        protected override byte[] HashData(byte[] data, int offset, int count, HashAlgorithmName hashAlgorithm)
        {
            IMechanism mechanism = null;

            try
            {
                mechanism = GetHashAlgorithmIdentifiedMechanism(hashAlgorithm);

                // Only the requested range is copied into a new array before it is sent to the
                // token; for example, offset 4 and count 10 send bytes 4 through 13.
                return _session.Digest(mechanism, data.Skip(offset).Take(count).ToArray());
            }
            finally
            {
                mechanism?.Dispose();
            }
        }

        protected override byte[] HashData(System.IO.Stream data, HashAlgorithmName hashAlgorithm)
        {
            IMechanism mechanism = null;

            try
            {
                mechanism = GetHashAlgorithmIdentifiedMechanism(hashAlgorithm);

                // The stream is handed to the session's digest call, which reads it.
                return _session.Digest(mechanism, data);
            }
            finally
            {
                mechanism?.Dispose();
            }
        }

        #region Not implemented methods

        public override string SignatureAlgorithm { get; }

        public override string KeyExchangeAlgorithm { get; }

        /// <summary>
        /// The session and library are released only on explicit disposal, not on the finalizer
        /// path.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);

            if (disposing)
            {
                Release();
            }
        }

        public override byte[] DecryptValue(byte[] rgb)
        {
            throw new NotSupportedException();
        }

        public override byte[] EncryptValue(byte[] rgb)
        {
            throw new NotSupportedException();
        }

        public override RSAParameters ExportParameters(bool includePrivateParameters)
        {
            throw new NotSupportedException();
        }

        public override void ImportParameters(RSAParameters parameters)
        {
            throw new NotSupportedException();
        }

        #endregion
    }
}
