using CyriRio.WebSigner.Content;
using System;
using System.Linq;
using System.Runtime.Serialization;
using System.Security.Cryptography;

namespace CyriRio.WebSigner
{
	/// <summary>
	/// Defines the basic members of signature session implementations.
	/// </summary>
	[DataContract]
	[Serializable]
	public abstract class SignatureSessionBase
	{
		private string _sessionId;
		
		/// <summary>
		/// Initializes a new instance of the <see cref="SignatureSessionBase"/> class with a signature <see cref="SignatureSessionBase.SessionId"/>.
		/// </summary>
		/// <param name="sessionId">The unique identifier of the signature session. This is used to match requested signature sessions with the ones received.</param>
		protected SignatureSessionBase(string sessionId)
		{
			this.SessionId = sessionId;
		}

		/// <summary>
		/// A unique identifier of the signature session. This is used to match requested signature sessions with the ones received.
		/// </summary>
		[DataMember]
		public string SessionId
		{
			get { return _sessionId; }
			private set { _sessionId = value; }
		}

		/// <summary>
		/// Computes a hash from a sequence of bytes representing some binary data.
		/// </summary>
		/// <param name="binaryData">The sequence of bytes to hash.</param>
		/// <returns>A <see cref="string"/> that contains the hex-encoded MD5 hash computed from the <c>byte[]</c>
		/// object <paramref name="binaryData"/> that was received; <c>null</c> if it is <c>null</c>, or an empty string if it is empty.</returns>
		/// <exception cref="CryptographicException"/>
		protected string ComputeHashFromBinaryData(byte[] binaryData)
		{
			// Null and empty input get distinct results (null versus empty string), so a missing
			// logo can be told apart from an empty one.
			if (binaryData == null) return null;

			if (binaryData.Length == 0) return string.Empty;

			// MD5 here only fingerprints the logo for comparison; it does not protect anything.
			using (var hashAlgorithm = MD5.Create())
			{
				// BitConverter gives "AB-CD-..." in upper case; removing the dashes gives 32
				// upper-case hex characters for the 16-byte digest.
				return BitConverter.ToString(hashAlgorithm.ComputeHash(binaryData)).Replace("-", string.Empty);
			}
		}
	}

	/// <summary>
	/// Represents a signature session that carries information about certificates to be used for the duration of a signature session.
	/// </summary>
	[DataContract]
	[Serializable]
	public class SignatureSessionCertificates : SignatureSessionBase
	{
		/// <summary>
		/// Certificates are not data members themselves; only their raw encoded bytes travel,
		/// through RawCertificatesData.
		/// </summary>
		private System.Security.Cryptography.X509Certificates.X509Certificate2[] _certificates;
		
		/// <summary>
		/// Initializes an instance of a <see cref="SignatureSessionCertificates"/> with the specified <see cref="SignatureSessionBase.SessionId"/> and <see cref="SignatureSessionCertificates.Certificates"/>.
		/// </summary>
		/// <param name="sessionId">The unique identifier of the signature session. This is used to match requested signature sessions with the ones received.</param>
		/// <param name="certificates">Contains the certificates that will be used to perform any signature in the same session.</param>
		public SignatureSessionCertificates(string sessionId, System.Security.Cryptography.X509Certificates.X509Certificate2 [] certificates) : base (sessionId)
		{
			this.Certificates = certificates;
		}
		
		/// <summary>
		/// An array of certificates that will be used during the signature session represented by this <see cref="SignatureSessionCertificates"/>.
		/// </summary>
		public System.Security.Cryptography.X509Certificates.X509Certificate2 [] Certificates
		{
			get { return _certificates; }
			private set { _certificates = value; }
		}

		/// <summary>
		/// The explicit name pins the wire contract even though the C# member is private.
		/// </summary>
		[DataMember(Name="RawCertificatesData")]
		private byte[][] RawCertificatesData
		{
			get
			{
				var certificates = this.Certificates;
				
				// Null is kept as null rather than turned into an empty array, so the receiving
				// side can tell "no certificates" from "empty list".
				return certificates == null
					? null 
					: certificates.Select(c => c.RawData).ToArray();
			}
			set
			{
				// Each raw blob is parsed into a new certificate object; only the public DER data
				// travels, so private keys are never carried, and malformed bytes throw
				// CryptographicException during deserialization.
				Certificates = value == null
					? null
					: value.Select(c => new System.Security.Cryptography.X509Certificates.X509Certificate2(c)).ToArray();
			}
		}
	}
    
	/// <summary>
	/// Represents a session that carries information about certificates and a bitmap to be used for the duration of a signature session.
	/// </summary>
	[DataContract]
	[Serializable]
	public class SignatureSessionConnection : SignatureSessionCertificates
	{
		private string _logoBitmapHash;

		/// <summary>
		/// Initializes an instance of a <see cref="SignatureSessionConnection"/> with the specified <see cref="SignatureSessionBase.SessionId"/>, <see cref="SignatureSessionCertificates.Certificates"/>
		/// and hash of the bitmap sent in the <paramref name="logoBitmap"/>.
		/// </summary>
		/// <param name="sessionId">The unique identifier of the signature session. This is used to match requested signature sessions with the ones received.</param>
		/// <param name="certificates">Contains the certificates that will be used to perform any signature in the same session.</param>
		/// <param name="logoBitmap">A bitmap that needs to be displayed in signature providers that present one during the signature session.</param>
		public SignatureSessionConnection(string sessionId, System.Security.Cryptography.X509Certificates.X509Certificate2 [] certificates, byte[] logoBitmap) : base (sessionId, certificates)
		{
			// Only the hash is kept, never the bitmap, so the session stays small; a null or empty
			// logo gives a null or empty hash instead of throwing.
			this.LogoBitmapHash = ComputeHashFromBinaryData(logoBitmap);
		}

		/// <summary>
		/// Gets the MD5 hex-encoded hash of the bitmap sent as the initial logo.
		/// </summary>
		[DataMember]
		public string LogoBitmapHash
		{
			get { return _logoBitmapHash; }
			private set { _logoBitmapHash = value; }
		}
	}
}
