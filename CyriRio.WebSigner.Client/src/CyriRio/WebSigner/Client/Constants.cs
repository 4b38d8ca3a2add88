namespace CyriRio.WebSigner.Client
{
    internal static class Constants
    {
        /// <summary>
        /// The download page of one request: {0} the base download URL, {1} the request id.
        /// </summary>
        public const string SignatureOpenPageUrl = "{0}{1}";
    }
}
