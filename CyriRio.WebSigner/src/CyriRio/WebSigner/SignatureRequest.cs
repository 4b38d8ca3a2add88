using CyriRio.WebSigner.Content;
using System;
using System.Runtime.Serialization;

namespace CyriRio.WebSigner
{
	/// <summary>
	/// Describes the content that needs to be signed along with the settings requested to perform the signature.
	/// </summary>
	[DataContract]
	[Serializable]
	public partial class SignatureRequest : SignatureBase
	{
		#region 'Private' members

		/// <summary>
		/// Serialized as a raw string so the struct itself never goes on the wire; HashAlgorithm
		/// rebuilds a fresh instance on each read.
		/// </summary>
		[DataMember]
		private readonly string _hashAlgorithm;
		
		[DataContract]
		private partial class WrappedContent : ContentBase<byte[]>
		{
			private string _title;

			/// <summary>
			/// Carries the data, title, link flag and signature type of any content over the wire;
			/// content that did not come with the request stays without data.
			/// </summary>
			public WrappedContent(ContentBase content)
				: base(content.SignatureType)
			{
				if (content.HasContent)
				{
					this.Content = content.GetContentData();
				}
				_title = content.GetContentTitle();
				_isLink = content.IsLink;
			}

			/// <summary>
			/// Explicit member names fix the wire contract, so renaming the C# members does not
			/// change the serialized form.
			/// </summary>
			[DataMember(Name = "_isLink")]
			private readonly bool _isLink;

			[DataMember(Name = "ContentTitle")]
			private string ContentTitle
			{
				get { return _title; }
				set { _title = value; }
			}

			public override bool IsLink
			{
				get { return _isLink; }
			}
			
			public override byte[] GetContentData()
			{
				return this.Content;
			}

			public override string GetContentTitle()
			{
				return this.ContentTitle;
			}
		}
		#endregion

		private ContentBase _content;

		/// <summary>
		/// Initializes a request for the given content with a new <see cref="SignatureBase.Id"/> and SHA-256.
		/// </summary>
		public SignatureRequest(ContentBase content, SignaturePurpose purpose)
			: base(Guid.NewGuid())
		{
			this._hashAlgorithm = HashAlgorithmName.SHA256.Name;
			this.Content = content;
		}

		/// <summary>
		/// Gets or sets the state of this request.
		/// </summary>
		[DataMember]
		public CyriRio.WebSigner.Client.Types.SignatureRequestStatus Status { get; set; }

		/// <summary>
		/// Gets the <see cref="HashAlgorithmName"/> that should be used to compute the hash of <see cref="Content"/>.
		/// </summary>
		public HashAlgorithmName HashAlgorithm => new HashAlgorithmName(this._hashAlgorithm);

		/// <summary>
		/// Gets the object that should be signed.
		/// </summary>
		public ContentBase Content
		{
			get { return _content; }
			set { _content = value; }
		}

		[DataMember]
		private WrappedContent ContentWrapper
		{
			get
			{
				// Any other content type is wrapped on each read, so serialization always writes
				// the wrapper type and the receiving side only ever sees WrappedContent.
				if (!(this.Content is WrappedContent))
				{
					return new WrappedContent(this.Content);
				}

				return this.Content as WrappedContent;
			}
			// After deserialization Content holds the wrapper itself, whose data is always a byte
			// array.
			set { this.Content = value; }
		}
	}
}
