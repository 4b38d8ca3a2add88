/*
 * Carries the result of a signing session back in one of three forms: a certificate with its
 * per-request responses, an error message, or a certificate alone. The X509Certificate2 is not
 * itself a data member. It crosses serialization as raw bytes through RawCertificateData, which
 * rebuilds the certificate when the response is read.
 */
using System.Runtime.Serialization;
using System.Security.Cryptography.X509Certificates;

namespace CyriRio.WebSigner
{
    [DataContract]
    public class SignatureSessionResponse : SignatureSessionBase
    {
        private string _ErrorMessage;
        private SignatureResponse[] _SignatureResponses;
        private X509Certificate2 _Certificate;

        public SignatureSessionResponse(string sessionId, X509Certificate2 certificate, SignatureResponse[] signatureResponses)
            : base(sessionId)
        {
            Certificate = certificate;
            this.SignatureRespones = signatureResponses;
        }

        /// <summary>
        /// The error form leaves Certificate and SignatureRespones null.
        /// </summary>
        public SignatureSessionResponse(string sessionId, string errorMessage)
            : base(sessionId)
        {
            this.ErrorMessage = errorMessage;
        }

        /// <summary>
        /// The certificate-only form leaves SignatureRespones and ErrorMessage null.
        /// </summary>
        public SignatureSessionResponse(string sessionId, X509Certificate2 certificate)
            : base(sessionId)
        {
            Certificate = certificate;
        }

        #region Serialized properties

        [DataMember]
        public string ErrorMessage
        {
            get
            {
                return _ErrorMessage;
            }

            private set
            {
                _ErrorMessage = value;
            }
        }

        [DataMember]
        public SignatureResponse[] SignatureRespones
        {
            get
            {
                return _SignatureResponses;
            }

            private set
            {
                _SignatureResponses = value;
            }
        }


        /// <summary>
        /// Has no DataMember attribute; it is serialized only through RawCertificateData.
        /// </summary>
        public X509Certificate2 Certificate
        {
            get
            {
                return _Certificate;
            }

            private set
            {
                _Certificate = value;
            }
        }

        [DataMember(Name = "RawCertificateData")]
        private byte[] RawCertificateData
        {
            get
            {
                var cert = Certificate;
                // Writes only the encoded certificate bytes, so any private key on the certificate
                // is not included.
                return cert == null ? null : cert.RawData;
            }

            set
            {
                // Null reads back as a null certificate. Non-null bytes are parsed by the
                // X509Certificate2 constructor, which throws on invalid data.
                Certificate = value == null ? null : new X509Certificate2(value);
            }
        }

        
        #endregion
    }
}
