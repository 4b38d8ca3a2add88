/*
 * Wraps a cryptographic failure in an exception whose message is a localized resource text, chosen
 * from a small set of user-facing categories. The enum has four distinct values, 0 to 3, and every
 * other member is an alias of one of them. Because of this, the four cases in GetMessage cover
 * every named member. The chosen category is kept in MessageType and is also written into the
 * serialization data.
 */
using System;
using System.Runtime.Serialization;
using System.Security.Cryptography;

namespace CyriRio.WebSigner.Client
{
    [Serializable]
    class UserFriendlyCryptographicException : CryptographicException
    {
        public enum UserFriendlyMessageType
        {
            UserCanceled = 0,
            NoCard = 1,
            NoPIN = 2,
            BadPassword = 3,
            /// <summary>
            /// Aliases share their target's value. For example, DecryptionFailed equals BadPassword
            /// (3), so it picks the bad-password text and reads back as BadPassword.
            /// </summary>
            Canceled = UserCanceled,
            OperationCancelled = UserCanceled,
            AccessToPrivateKey = BadPassword,
            DecryptionFailed = BadPassword,
            PrivateKeyPinIncorrect = BadPassword,
            KeyNotFound = NoCard,
            NotAuthenticated = NoPIN
        }

        public UserFriendlyCryptographicException(UserFriendlyMessageType messageType, Exception inner)
            : base(GetMessage(messageType), inner)
        {
            this.MessageType = messageType;
        }

        private UserFriendlyMessageType messageType;

        public UserFriendlyMessageType MessageType
        {
            get { return this.messageType; }
            private set { this.messageType = value; }
        }

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            // The category is stored under the name "MessageType" after the base exception's own
            // fields.
            info.AddValue("MessageType", this.MessageType);
        }


        private static string GetMessage(UserFriendlyMessageType messageType)
        {
            switch (messageType)
            {
                case UserFriendlyMessageType.NoCard: return Properties.Resources.UserFriendlyMessageTypeNoCard;
                case UserFriendlyMessageType.UserCanceled: return Properties.Resources.UserFriendlyMessageTypeUserCanceled;
                case UserFriendlyMessageType.NoPIN: return Properties.Resources.UserFriendlyMessageTypeNoPin;
                case UserFriendlyMessageType.BadPassword: return Properties.Resources.UserFriendlyMessageTypeBadPassword;
            }

            // Only a value cast to the enum from outside 0 to 3 reaches this line. The reported
            // parameter name is "enumValue", not the method's messageType.
            throw new ArgumentException(string.Format("Erreur de développement. Valeur {0} non considérée dans le switch.", messageType), "enumValue");
        }
    }
}
