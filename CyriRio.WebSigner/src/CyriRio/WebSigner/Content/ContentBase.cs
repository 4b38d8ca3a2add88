/*
 * Defines the content that gets signed. The non-generic ContentBase holds the signature type and
 * an application-supplied id, and declares what every content must supply. ContentBase<T> stores
 * one typed Content value that can be set only once. TextContent and LoginContent wrap a string
 * whose UTF-8 bytes are the data to sign. Content arrives either through the typed constructor or
 * later through SetContent, which refuses a second value or a value of the wrong type.
 */
using System;
using System.Runtime.Serialization;
using System.Text;

namespace CyriRio.WebSigner.Content
{
    [Serializable]
    [DataContract]
    public abstract class ContentBase<T> : ContentBase
    {
        /// <summary>
        /// Leaves Content at its default so it can be supplied once, afterwards, through
        /// SetContent.
        /// </summary>
        protected ContentBase(SignatureType signatureType, object applicationContentId = null)
            : base(signatureType, applicationContentId)
        {

        }

        protected ContentBase(T content, SignatureType signatureType, object applicationContentId = null)
            : base(signatureType, applicationContentId)
        {
            // The cast to object lets the null test compile for an unconstrained T.
            if ((object)content == null) throw new ArgumentNullException("content");

            Content = content;
        }

        [DataMember]
        public T Content { get; internal set; }



        #region ContentBase members

        public override bool HasContent
        {
            get { return (object)Content != null; }
        }

        /// <summary>
        /// Sets the content to sign. The object passed must be of the T type
        /// or this method will throw an exception
        /// </summary>
        public override void SetContent(object content)
        {
            if (content == null) throw new ArgumentNullException("content");

            // Content is write-once: after the typed constructor or an earlier call has stored a
            // value, any further call throws.
            if ((object)Content != null) throw new InvalidOperationException("Content cannot be set more than once");

            // The type check comes after the null and once-only checks. For example, a
            // ContentBase<string> given an int throws, naming String as the expected type and
            // Int32 as the given one.
            if (content is T == false)
                throw new InvalidOperationException("The content of the ContentBase object must be of "
                    + typeof(T).Name + " type. Cannot set an object of " + content.GetType().Name + " type");

            Content = (T)content;
        }

        #endregion ContentBase members
    }

    /// <summary>
    /// Base class for any signatures' content type
    /// </summary>
    [Serializable]
    [DataContract]
    public abstract class ContentBase
    {
        private SignatureType _SignatureType;
        private object _ApplicationContentId;

        public abstract bool IsLink { get; }
        public abstract bool HasContent { get; }
        public abstract void SetContent(object content);
        public abstract byte[] GetContentData();
        public abstract string GetContentTitle();

        protected ContentBase(SignatureType signatureType, object applicationContentId = null)
        {
            SignatureType = signatureType;
            ApplicationContentId = applicationContentId;
        }



        #region Serialized properties

        [DataMember]
        public SignatureType SignatureType
        {
            get
            {
                return _SignatureType;
            }

            private set
            {
                _SignatureType = value;
            }
        }


        /// <summary>
        /// Has no DataMember attribute, so unlike SignatureType it is not part of the data contract
        /// and is not carried by DataContract serialization.
        /// </summary>
        public object ApplicationContentId
        {
            get
            {
                return _ApplicationContentId;
            }



            private set
            {
                _ApplicationContentId = value;
            }
        }

      
      
        #endregion
    }


    [Serializable]
    public class LoginContent : TextContent
    {
        /// <summary>
        /// Passes a null application id, so a login message is plain SignatureType.Data text like
        /// any other TextContent.
        /// </summary>
        public LoginContent(string loginMessage)
            : base(loginMessage, null) { }
    }

    /// <summary>
    /// A simple string content
    /// </summary>
    [Serializable]
    public class TextContent : ContentBase<string>
    {
        public TextContent(string content, object applicationContentId = null)
            : base(content, SignatureType.Data, applicationContentId)
        {
            // The base constructor has already rejected null. This adds empty and whitespace-only
            // strings, which also throw ArgumentNullException.
            if (string.IsNullOrWhiteSpace(content)) throw new ArgumentNullException("content");
        }



        #region ContentBase members

        public override bool IsLink
        {
            get { return false; }
        }

        public override byte[] GetContentData()
        {
            // The signed data is the UTF-8 encoding of the text, so equal strings always give
            // equal bytes.
            return System.Text.Encoding.UTF8.GetBytes(Content);
        }

        public override string GetContentTitle()
        {
            // For text content the title shown is the text itself.
            return Content;
        }

        #endregion ContentBase members
    }
}
