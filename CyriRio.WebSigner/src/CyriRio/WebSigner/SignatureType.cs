namespace CyriRio.WebSigner
{
    /// <summary>
    /// Data starts at 1, so Hash is 2 and a default zero matches neither member.
    /// </summary>
    public enum SignatureType
    {
        Data = 1,

        Hash,

        /// <summary>
        /// The simulated session's hash content, signed as data.
        /// </summary>
        CadesHash
    }
}
