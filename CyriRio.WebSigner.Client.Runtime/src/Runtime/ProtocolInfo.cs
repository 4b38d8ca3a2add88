/*
 * Shared constants: the URL scheme StartArgs matches, a version label, and the client assembly's
 * name.
 */
namespace CyriRio.WebSigner.Client.Runtime
{
    internal static class ProtocolInfo
    {
        public const string PROTOCOL_NAME = "asdwebsigner";

        public const string PROTOCOL_VERSION = "v1";

        public const string CLIENT_ASSEMBLY_NAME = "CyriRio.WebSigner.Client";
    }
}
