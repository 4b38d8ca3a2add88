/*
 * Names of the framework subfolders that hold client builds; StartupBase uses NetCore20 unless a
 * subclass overrides it.
 */
namespace CyriRio.WebSigner.Client.Runtime
{
    internal static class NetFrameworkFolder
    {
        public const string Net45 = "net45";

        public const string NetCore20 = "netcoreapp2.0";
    }
}
