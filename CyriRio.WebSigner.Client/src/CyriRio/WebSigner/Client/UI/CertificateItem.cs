/*
 * Wraps one certificate and its private key for display in a certificate list, and records whether
 * the item can be used and why not. The main constructor fetches the private key at once: if that
 * throws, the item is unusable and keeps the exception message. A text-only constructor builds the
 * "select a certificate" placeholder. Equality and hashing use only the id, which is the
 * certificate thumbprint or the placeholder text. MarkInvalid and CheckSha2Support can later
 * disable an item and notify bound views through a handler list that is updated with a lock-free
 * compare-exchange loop.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using CyriRio.WebSigner.Client.Certificates;
using CyriRio.WebSigner.Client.Signing;

namespace CyriRio.WebSigner.Client.UI
{
    // certificate item for UI
    public class CertificateItem : INotifyPropertyChanged
    {
        /// <summary>
        /// Shared placeholder entry: it has no certificate, so ToString shows only the resource
        /// text, and it equals only items whose id is that same text.
        /// </summary>
        internal static readonly CertificateItem SelectCertificatePlaceholder = new CertificateItem(Properties.Resources.SelectCertificate);

        private readonly string _id;
        private readonly X509Certificate2 _cert;
        private readonly IPrivateKey _privateKey;
        private readonly string _name;
        private readonly string _issuer;
        private readonly DateTime? _validTo;
        private bool _canUse;
        private readonly string _keyStoreDescription;

        /// <summary>
        /// Stays null unless MarkInvalid has run.
        /// </summary>
        private string _invalidCertificateMessage;
        private PropertyChangedEventHandler _propertyChanged;

        internal CertificateItem(ICertificate certificate)
        {
            // get id
            _id = certificate.Certificate.Thumbprint;

            // cert
            _cert = certificate.Certificate;

            // private key provider
            _keyStoreDescription = certificate.PrivateKeyProvider.PrivateKeyStoreDescription;

            // private key
            try
            {
                // If this throws, _privateKey stays null and CanUse ends up false through
                // MarkInvalid. No handler can be attached yet, so the events that MarkInvalid
                // raises here reach nobody.
                _privateKey = certificate.PrivateKeyProvider.GetPrivateKey();

                CanUse = true;
            }
            catch (Exception ex)
            {
                // invalid certificate
                MarkInvalid(ex.Message);
            }

            // name, issuer, validTo

            _name = string.IsNullOrEmpty(_cert.Subject) ? _cert.GetNameInfo(X509NameType.SimpleName, false) : _cert.Subject;
            // Passing true asks for the issuer's simple name, not the subject's.
            _issuer = certificate.Certificate.GetNameInfo(X509NameType.SimpleName, true);
            // ValidTo is null only for the placeholder, which never sets it.
            _validTo = certificate.Certificate.NotAfter;
        }

        /// <summary>
        /// Placeholder constructor: there is no certificate, key, issuer or expiry, but the item
        /// counts as usable so it can be selected.
        /// </summary>
        private CertificateItem(string text)
        {
            // id
            _id = text;

            // name
            _name = text;

            CanUse = true;
        }

        internal string GetIdentityKey()
        {
            return _id;
        }

        public X509Certificate2 Certificate =>
            _cert;

        public IPrivateKey PrivateKey =>
            _privateKey;

        public string Name =>
            _name;

        public string Issuer =>
            _issuer;

        public DateTime? ValidTo =>
            _validTo;

        public bool CanUse
        {
            get { return _canUse; }
            // Raises no event; MarkInvalid sends the notification after setting the message as
            // well.
            private set
            {
                // set value
                _canUse = value;
            }
        }

        internal string GetKeyStoreDescription()
        {
            return _keyStoreDescription;
        }

        internal string InvalidCertificateMessage
        {
            get { return _invalidCertificateMessage; }
            private set
            {
                // The comparison only skips a redundant assignment. MarkInvalid raises its event
                // whether or not the text changed.
                if (_invalidCertificateMessage != value)
                {
                    // set value
                    _invalidCertificateMessage = value;
                }
            }
        }

        internal void CheckSha2Support()
        {
            // Expects a private key to be present, which holds only for items whose key lookup
            // succeeded.
            if (PrivateKey.IsReadyForSha2())
                return;

            MarkInvalid(Properties.Resources.CertificateNotSupportSHA2);
        }

        internal void MarkInvalid(string message)
        {
            // Both values are set before either event fires, so a handler reading one property
            // already sees the other updated.
            CanUse = false;
            InvalidCertificateMessage = message;

            OnPropertyChanged(nameof(InvalidCertificateMessage));
            OnPropertyChanged(nameof(CanUse));
        }

        public override string ToString()
        {
            // For example "CN=Alice, O=Org (Org CA) [31/12/2025 00:00:00]". The date is formatted
            // with the current culture.
            if (Certificate != null)
                return $"{Name} ({Issuer}) [{ValidTo}]";

            return Name;
        }

        public override bool Equals(object obj)
        {
            // different objects
            if (obj == null || GetType() != obj.GetType())
                return false;

            return _id == ((CertificateItem) obj)._id;
        }

        public override int GetHashCode()
        {
            return _id.GetHashCode();
        }

        /// <summary>
        /// Unlike Equals, this does not compare runtime types. Two nulls are equal through the
        /// reference check.
        /// </summary>
        public static bool operator ==(CertificateItem v1, CertificateItem v2)
        {
            if (ReferenceEquals(v1, v2))
                return true;

            // one of the passed value is null
            if (ReferenceEquals(v1, null) || ReferenceEquals(v2, null))
                return false;

            return v1._id == v2._id;
        }

        public static bool operator !=(CertificateItem v1, CertificateItem v2)
        {
            return !(v1 == v2);
        }

        #region INotifyPropertyChanged

        /// <summary>
        /// Implemented explicitly, so subscribers must go through the interface. If another thread
        /// replaced the field between the read and the exchange, the loop retries with the new
        /// list.
        /// </summary>
        event PropertyChangedEventHandler INotifyPropertyChanged.PropertyChanged
        {
            add
            {
                PropertyChangedEventHandler original, exchanged;
                do
                {
                    original = _propertyChanged;
                    exchanged = (PropertyChangedEventHandler) Delegate.Combine(original, value);
                } while (Interlocked.CompareExchange(ref _propertyChanged, exchanged, original) != original);
            }
            remove
            {
                PropertyChangedEventHandler original, exchanged;
                do
                {
                    original = _propertyChanged;
                    exchanged = (PropertyChangedEventHandler) Delegate.Remove(original, value);
                } while (Interlocked.CompareExchange(ref _propertyChanged, exchanged, original) != original);
            }
        }

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            // Copying to a local means the null check and the call see the same delegate even if a
            // handler is removed in between.
            var handler = _propertyChanged;
            handler?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion INotifyPropertyChanged
    }
}
