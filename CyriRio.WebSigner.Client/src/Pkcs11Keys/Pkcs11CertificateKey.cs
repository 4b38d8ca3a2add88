/*
 * Wraps a certificate object found on a PKCS#11 token as a certificate and key pair. The
 * constructor reads the object's ID, label and encoded value through an open session and builds
 * the X509Certificate2 from that value. It keeps the slot and ID so a private key can be located
 * later. If the label is present, it also searches the same session for a matching private key,
 * and if none is visible there a PIN is marked as required. GetPrivateKey then builds a
 * Pkcs11RsaKey, which loads its own library instance and opens its own session from the stored
 * slot and ID.
 */
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using App.Crypto;
using App.Keys;
using Pkcs11Loading;
using Pkcs11Signing;

namespace Pkcs11Keys
{
    class Pkcs11CertificateKey : ICertificateKeyPair, IRsaKeyProvider
    {
        /// <summary>
        /// Sertifikat javnog kljuca
        /// </summary>
        public X509Certificate2 Certificate { get; }

        /// <summary>
        /// Da li objekat sertifikata na kartici ima oznaku
        /// </summary>
        public bool IsKeyAvailable { get; }

        /// <summary>
        /// Da li kljuc zahtijeva lozinku privatnog kljuca pri koristenju
        /// </summary>
        public bool PrivateKeyPasswordRequired { get; }

        /// <summary>
        /// Tekstualni opis kljuca kao sto stoji na smart kartici na kojoj se nalazi
        /// </summary>
        public string PrivateKeyStoreDescription { get; }

        /// <summary>
        /// Kept so each private key created later can create its own PKCS#11 library instance
        /// instead of reusing the session passed to the constructor.
        /// </summary>
        private readonly Pkcs11LibraryLocator _libraryLocator;
        private readonly ulong _privateKeySlotId;
        private readonly byte[] _privateKeyObjectId;

        public Pkcs11CertificateKey(Pkcs11LibraryLocator libraryLocator, Net.Pkcs11Interop.HighLevelAPI.ISession session, Net.Pkcs11Interop.HighLevelAPI.IObjectHandle certificateObject, string tokenLabel)
        {
            _libraryLocator = libraryLocator;
            // The slot comes from the session, so a key built later opens a new session on the
            // same token slot.
            _privateKeySlotId = session.GetSessionInfo().SlotId;

            // sertifikat
            var attributes = session.GetAttributeValue(certificateObject, new List<Net.Pkcs11Interop.Common.CKA>()
            {
                Net.Pkcs11Interop.Common.CKA.CKA_ID,
                Net.Pkcs11Interop.Common.CKA.CKA_LABEL,
                Net.Pkcs11Interop.Common.CKA.CKA_VALUE
            });

            // The indices follow the order of the requested attribute list: 0 is CKA_ID, 1 is
            // CKA_LABEL and 2 is CKA_VALUE. The certificate's CKA_ID is reused as the search key
            // for the private key object.
            _privateKeyObjectId = attributes[0].GetValueAsByteArray();

            Certificate = new X509Certificate2(attributes[2].GetValueAsByteArray());
            IsKeyAvailable = !string.IsNullOrEmpty(attributes[1].GetValueAsString());
            PrivateKeyStoreDescription = "Pametna kartica: " + tokenLabel;

            // When the label is empty or missing, the private key lookup is skipped and
            // PrivateKeyPasswordRequired stays false.
            if (!IsKeyAvailable)
            {
                return;
            }

            // privatni kljuc
            PrivateKeyPasswordRequired = Pkcs11RsaKey.FindPrivateKeyHandle(session, _privateKeyObjectId) == null;
        }

        /// <summary>
        /// Each call returns a new RSA object that holds its own session and library until it is
        /// disposed. The key size is read from the certificate's public key, and privateKeyPassword
        /// is used as the token PIN.
        /// </summary>
        public RSA GetPrivateKey(string privateKeyPassword = null)
        {
            return new Pkcs11RsaKey(Certificate.GetRSAPublicKey().KeySize, _libraryLocator, _privateKeySlotId, _privateKeyObjectId, privateKeyPassword);
        }
    }
}
