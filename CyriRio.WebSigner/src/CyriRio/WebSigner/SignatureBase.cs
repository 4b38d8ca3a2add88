using System;
using System.Runtime.Serialization;

namespace CyriRio.WebSigner
{
	/// <summary>
	/// Defines the basic members of signature request/response implementations.
	/// </summary>
	[DataContract]
	[Serializable]
	public abstract class SignatureBase
	{
		/// <summary>
		/// Only serialized through Id; the private setter keeps the value fixed after construction
		/// while still letting the serializer set it.
		/// </summary>
		private Guid _id;
		
		/// <summary>
		/// Initializes a new instance of the <see cref="SignatureBase"/> class with a signature <see cref="SignatureBase.Id"/>.
		/// </summary>
		/// <param name="id"><see cref="Guid">GUID</see> of the signature. This is used to match requested signatures with the ones received.</param>
		protected SignatureBase(Guid id)
		{
			// Guid.Empty is accepted, so requests and responses can only be matched if the caller
			// supplies distinct identifiers.
			this.Id = id;
		}

		/// <summary>
		/// The <see cref="Guid">GUID</see> of the signature. This is used to match requested signatures with the ones received.
		/// </summary>
		[DataMember]
		public Guid Id
		{
			get { return _id; }
			private set { _id = value; }
		}
	}
}
