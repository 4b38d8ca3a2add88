namespace CyriRio.WebSigner.Client.Common
{
    /// <summary>
    /// Element names of the licence file read by LicenseReader and UrlLicenseReader.
    /// </summary>
    internal static class LicenseKeys
    {
        public const string LicensedTo = "LicensedTo";

        public const string LicensedAssembly = "LicensedAssembly";

        public const string SubscriptionExpiry = "SubscriptionExpiry";

        public const string TrialExpiry = "TrialExpiry";

        public const string Signature = "Signature";

        public const string AllowedSigners = "AllowedSigners";
    }
}
