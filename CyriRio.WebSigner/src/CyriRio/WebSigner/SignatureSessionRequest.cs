/*
 * Builds the request that starts a signing session and carries a licence payload inside it. The
 * constructor stores the requests, name and invalid-certificate list, and decides whether to send
 * the logo or reuse the client's cached one. It then records the root URL and creates an
 * AppInfoPayload, which loads a licence, checks that it allows the root URL and keeps it encoded
 * for serialization. When that check fails, the payload replaces the application name, drops the
 * logo and may add the certificates to the invalid list. On deserialization the payload is rebuilt
 * from AppInfoData, which is read last.
 */
using CyriRio.WebSigner.Content;
using LicenseCaching;
using Strings;
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using UrlRestriction;

namespace CyriRio.WebSigner
{
    [DataContract]
    public partial class SignatureSessionRequest : SignatureSessionBase
    {
        private static readonly string AppName = "CERTIFICATE_SIGNER_WEB_APP";
        private AppInfoPayload _AppInfo;
        private string _AbsoluteApplicationRootUrl;
        private SignatureRequest[] _SignatureRequests;
        private string _ApplicationName;
        private InvalidCertificate[] _InvalidCertificates;
        private byte[] _LogoBitmap;
        private bool _UseCachedCustomLogo;


        protected SignatureSessionRequest(string sessionId, string applicationName, SignatureRequest[] signatureRequests, System.Security.Cryptography.X509Certificates.X509Certificate2[] certificates, InvalidCertificate[] invalidCertificates, byte[] logoBitmap, string currentClientLogoBitmapHash, Uri absoluteApplicationRootUrl)
            : base(sessionId)
        {
            this.SignatureRequests = signatureRequests;
            this.ApplicationName = applicationName;
            this.InvalidCertificates = invalidCertificates;

            // When the logo's hash equals the hash the client reports for its current logo, only
            // the flag is set and LogoBitmap stays null, so the bytes are not sent again. A null
            // or empty logo is stored as given.
            if (logoBitmap != null && logoBitmap.Length > 0 && ComputeHashFromBinaryData(logoBitmap) == currentClientLogoBitmapHash)
                this.UseCachedCustomLogo = true;
            else
                this.LogoBitmap = logoBitmap;

            // absoluteApplicationRootUrl must be non-null. OriginalString keeps the text as given,
            // and SetData later parses it again with new Uri.
            _AbsoluteApplicationRootUrl = absoluteApplicationRootUrl.OriginalString ;
            // Must run after the assignments above. The payload reads the root URL and
            // InvalidCertificates and may overwrite ApplicationName and LogoBitmap, so setting
            // those afterwards would undo its result.
            this._AppInfo = new AppInfoPayload(this, certificates);
        }

        /// <summary>
        /// The copy that Clone makes: every field, the licence payload included.
        /// </summary>
        protected SignatureSessionRequest(SignatureSessionRequest other)
            : base(other.SessionId)
        {
            // Copies references only, so the clone shares the payload object and the arrays with
            // the original.
            _AppInfo = other._AppInfo;
            _AbsoluteApplicationRootUrl = other._AbsoluteApplicationRootUrl;
            _SignatureRequests = other._SignatureRequests;
            _ApplicationName = other._ApplicationName;
            _InvalidCertificates = other._InvalidCertificates;
            _LogoBitmap = other._LogoBitmap;
            _UseCachedCustomLogo = other._UseCachedCustomLogo;
        }

        protected SignatureSessionRequest Clone()
        {
            return new SignatureSessionRequest(this);
        }

        #region Serialized properties

        /// <summary>
        /// DataContractSerializer handles members without an Order first and then in ascending
        /// Order, so this is read just before AppInfoData.
        /// </summary>
        [DataMember(Name  = "AbsoluteApplicationRootUrl", Order = int.MaxValue - 1)]
        private string AbsoluteApplicationRootUrl
        {
            get
            {
                return _AbsoluteApplicationRootUrl;
            }

            set
            {
                _AbsoluteApplicationRootUrl = value;
            }
        }



        /// <summary>
        /// With the highest Order, this setter runs after every other member, the root URL
        /// included. The rebuilt payload can therefore check the URL and adjust the
        /// ApplicationName, LogoBitmap and InvalidCertificates just read.
        /// </summary>
        [DataMember(Name = "AppInfoData", Order = int.MaxValue)]
        private byte[] AppInfoData
        {
            get
            {
                var appInfo = _AppInfo;
                // Null when there is no payload; otherwise the stored bytes, which stay null if
                // SetData never accepted a licence.
                return appInfo == null ? null : appInfo.GetData();
            }

            set
            {
                // A null value becomes an empty array in the payload constructor, which decodes to
                // empty text. Unless the host matches the excluded host, deserializing without
                // licence data therefore takes the failure path.
                _AppInfo = new AppInfoPayload(value, this);
            }
        }


        [DataMember]
        public SignatureRequest[] SignatureRequests
        {
            get
            {
                return _SignatureRequests;
            }

            private set
            {
                _SignatureRequests = value;
            }
        }


        [DataMember]
        public string ApplicationName
        {
            get
            {
                return _ApplicationName;
            }

            private set
            {
                _ApplicationName = value;
            }
        }

        [DataMember]
        public InvalidCertificate[] InvalidCertificates
        {
            get
            {
                return _InvalidCertificates;
            }

            set
            {
                _InvalidCertificates = value;
            }
        }



        [DataMember]
        public byte[] LogoBitmap
        {
            get
            {
                return _LogoBitmap;
            }

            private set
            {
                _LogoBitmap = value;
            }
        }

        [DataMember]
        public bool UseCachedCustomLogo
        {
            get
            {
                return _UseCachedCustomLogo;
            }

            private set
            {
                _UseCachedCustomLogo = value;
            }
        }

        #endregion

        private sealed class AppInfoPayload
        {
            /// <summary>
            /// Read once from string resource 232 in the static constructor and compared with the
            /// lowercased root URL host; a match skips both licence handling and the failure path.
            /// </summary>
            private static readonly string _IdNo;
            /// <summary>
            /// Static, so one count is shared by every payload in the process; it grows on each
            /// failure path.
            /// </summary>
            private static int _CounterMessage;
            private byte[] _SerializedData;

            public AppInfoPayload(SignatureSessionRequest request, X509Certificate2[] certificates)
            {
                SetData(request, null, certificates);
            }

            public AppInfoPayload(byte[] serializedData, SignatureSessionRequest request)
            {
                if (serializedData == null)
                    serializedData = new byte[0];

                SetData(request, serializedData, null);
            }




            public byte[] GetData()
            {
                return _SerializedData;
            }

            private void SetSerializedData(byte[] value)
            {
                _SerializedData = value;

            }

            static AppInfoPayload()
            {
                _IdNo = StringResources.GetString(232);
                _CounterMessage = 0;
            }



            private byte[] EncodeToUTF8Encoding(string value)
            {
                return XorIt(Encoding.UTF8.GetBytes(value), true);
            }

            private string UTF8EncodedToString(byte[] value)
            {
                // Null or empty input gives an empty string. Otherwise the bytes are unchained by
                // XorIt and then read as UTF-8.
                return value == null || value.Length == 0 ? string.Empty : Encoding.UTF8.GetString(XorIt(value, false));
            }

            /// <summary>
            /// Each output byte is the input byte XORed with the previous plaintext byte, the first
            /// with a fixed seed. Encoding takes the previous plaintext from the input, decoding
            /// from the output just produced, so decoding inverts encoding. For example, [65, 66]
            /// encodes to [65^170=235, 66^65=3] and decodes back to [235^170=65, 3^65=66]. Empty
            /// input gives an empty array.
            /// </summary>
            private byte[] XorIt(byte[] bytes, bool encode)
            {
                var destinationArray = new byte[bytes.Length];
                int index = 0;
                byte num = 170;
                if (encode)
                {
                    for (index = 0; index < bytes.Length; ++index)
                    {
                        destinationArray[index] = (byte)(bytes[index] ^ num);
                        num = bytes[index];
                    }
                }
                else
                {
                    for (index = 0; index < bytes.Length; ++index)
                    {
                        destinationArray[index] = (byte)(bytes[index] ^ num);
                        num = destinationArray[index];
                    }
                }

                return destinationArray;
            }

            private bool SetData( SignatureSessionRequest request, byte[] value, X509Certificate2[] certificates)
            {
                // Runs outside the try, so a null or non-absolute root URL throws to the caller
                // instead of reaching the failure path.
                var url = new Uri(request.AbsoluteApplicationRootUrl);
                if (url.Host.ToLower() == _IdNo)
                    return false;

                try
                {
                    UrlLicenseReader theTnC = null;
                    var proxy = new LicenseCache<UrlLicenseReader>();
                    Assembly assembly = System.Reflection.Assembly.GetExecutingAssembly();
                    string tnC;

                    // A null value means a new request, whose licence comes from the cache for
                    // this assembly. Otherwise the received bytes are decoded back to licence
                    // text.
                    if (value == null)
                    {
                        theTnC = proxy.Load(assembly, out tnC);
                    }
                    else
                    {
                        var str = UTF8EncodedToString(value);
                        // Empty decoded text leaves theTnC null, which leads to the failure path.
                        if (str.Length > 0)
                            theTnC = proxy.CreateFromText(str, assembly, out tnC);
                    }

                    if (theTnC != null && theTnC.IsUrlAllowed(url))
                    {
                        // For a new request the licence source is encoded so it travels with the
                        // request; a received payload keeps its original bytes unchanged.
                        if (value == null)
                            value = EncodeToUTF8Encoding(theTnC.GetSource());

                        SetSerializedData(value);
                        return true;
                    }
                }
                catch
                {
                }

                // Reached when no licence was found, the licence rejects the URL, or any exception
                // was thrown while reading it.
                request.ApplicationName = AppName;
                request.LogoBitmap = null;
                CheckForInvalidCertificates(request, certificates);

                return false;
            }

            private void CheckForInvalidCertificates(SignatureSessionRequest request, X509Certificate2[] certificates)
            {
                // Incremented before the null check, so failures on the deserialization path,
                // where certificates is null, also advance the count.
                ++_CounterMessage;

                if (certificates == null) return;

                // Only every third failure in the process goes on, at counts 3, 6, 9 and so on,
                // and only when certificates were passed.
                if (_CounterMessage % 3 != 0) return;

                // Thumbprints already listed, compared ignoring case, are skipped.
                // InvalidCertificates must be non-null here.
                string[] array = certificates.Select(c => c.Thumbprint).Where(t => !request.InvalidCertificates.Any(ic => ic.Thumbprint.Equals(t, StringComparison.OrdinalIgnoreCase))).ToArray();
                // Each new entry's message comes from string resource 302.
                request.InvalidCertificates = request.InvalidCertificates.Union(array.Select(t => new InvalidCertificate(t, StringResources.GetString(302)))).ToArray();
            }
        }
    }
}
