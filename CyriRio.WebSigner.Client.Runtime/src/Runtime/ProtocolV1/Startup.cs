/*
 * Startup for protocol versions 0 and 1, using StartupBase's behaviour unchanged.
 */
namespace CyriRio.WebSigner.Client.Runtime.ProtocolV1
{
    internal class Startup : StartupBase
    {
        public Startup(StartArgs startArgs) : base(startArgs) { }
    }
}
