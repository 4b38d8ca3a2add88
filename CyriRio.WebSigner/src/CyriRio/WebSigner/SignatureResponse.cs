using System.Runtime.Serialization;

using System;
using System.Linq;

namespace CyriRio.WebSigner
{
	/// <summary>
	/// Describes a performed signature request from the server identified by <see cref="SignatureBase.Id"/>.
	/// </summary>
	[DataContract]
	[Serializable]
	public class SignatureResponse : SignatureBase
	{
		private byte[] _signature;
		
		/// <summary>
		/// Initializes an instance of a <see cref="SignatureResponse"/> with the specified <see cref="SignatureBase.Id"/> and <see cref="SignatureResponse.Signature"/>.
		/// </summary>
		/// <param name="id"><see cref="Guid">GUID</see> of the requested signature.</param>
		/// <param name="signature">Contains the computed signature.</param>
		public SignatureResponse(Guid id, byte[] signature) : base (id)
		{
			// The array is kept by reference, so changes the caller makes to it afterwards show up
			// in Signature.
			this.Signature = signature;
		}

		/// <summary>
		/// A sequence of bytes that contains a signature receipt for the signed data that
		/// was sent in the <see cref="SignatureRequest"/> identified by its <see cref="SignatureBase.Id"/>
		/// </summary>
		[DataMember]
		public byte[] Signature
		{
			get { return _signature; }
			private set { _signature = value; }
		}
	}
}
