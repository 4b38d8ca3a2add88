using System;

namespace CyriRio.WebSigner
{
    /// <summary>
    /// Why a document is signed: its author created it, or the signer confirms it.
    /// </summary>
    [Serializable]
    public sealed class SignaturePurpose
    {
        private readonly string _name;

        private SignaturePurpose(string name)
        {
            _name = name;
        }

        public override string ToString() => _name;

        public static SignaturePurpose Created() => new SignaturePurpose("Created");

        public static SignaturePurpose Confirmed() => new SignaturePurpose("Confirmed");
    }
}
