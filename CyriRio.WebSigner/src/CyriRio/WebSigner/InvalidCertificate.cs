using System;
using System.Runtime.Serialization;

namespace CyriRio.WebSigner
{
	/// <summary>
	/// Represents the SHA-1 <see cref="System.Security.Cryptography.X509Certificates.X509Certificate2.Thumbprint">Thumbprint</see> of an invalid certificate
	/// and the error message detailing why it is considered invalid.
	/// </summary>
	[DataContract]
	[Serializable]
	public class InvalidCertificate
	{
		/// <summary>
		/// Backing fields are not marked as data members; serialization goes through the
		/// properties, whose private setters let deserialization restore them.
		/// </summary>
		private string _thumbprint;
		private string _errorMessage;

		/// <summary>
		/// Initializes an instance of the <see cref="InvalidCertificate"/> class with the specified <see cref="InvalidCertificate.Thumbprint"/> and <see cref="InvalidCertificate.ErrorMessage"/>.
		/// </summary>
		/// <param name="thumbprint">The hex-encoded SHA-1 <see cref="System.Security.Cryptography.X509Certificates.X509Certificate2.Thumbprint">Thumbprint</see> of the invalid certificate.</param>
		/// <param name="errorMessage">A message detailing why the certificate is not valid.</param>
		public InvalidCertificate(string thumbprint, string errorMessage)
		{
			// Lower-casing makes hex thumbprints from different sources compare as equal strings;
			// a null thumbprint throws NullReferenceException here rather than an
			// ArgumentNullException.
			this.Thumbprint = thumbprint.ToLower();

			// Stored as given; null and empty messages are accepted.
			this.ErrorMessage = errorMessage;
		}

		/// <summary>
		/// Gets the hex-encoded SHA-1 <see cref="System.Security.Cryptography.X509Certificates.X509Certificate2.Thumbprint">Thumbprint</see> of the invalid certificate.
		/// </summary>
		[DataMember]
		public string Thumbprint
		{
			get { return _thumbprint; }
			private set { _thumbprint = value; }
		}

		/// <summary>
		/// Gets the error message detailing why the certificate is invalid.
		/// </summary>
		[DataMember]
		public string ErrorMessage
		{
			get { return _errorMessage; }
			private set { _errorMessage = value; }
		}
	}
}
