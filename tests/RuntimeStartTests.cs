/*
 * Checks how StartArgs splits a link into protocol version, client version, server root and
 * session parameters, and that StartupFactory picks the v1 Startup for both valid and invalid
 * arguments. The client Startup is also checked to refuse a missing or blank culture.
 */
using System;
using CyriRio.WebSigner.Client.Runtime;
using Xunit;

namespace CyriRio.WebSigner.Tests
{
    public class RuntimeStartTests
    {
        [Fact]
        public void LinkIsParsedAndVersionOneStartsTheClient()
        {
            // "%20" separates the server root from the session id and the culture, which become
            // StartupParams.
            var args = new StartArgs(new[] { "asdwebsigner://v1/2.0.0.0/http://127.0.0.1:5080/%203f2a%20en-US" });

            Assert.True(args.IsValid);
            Assert.Equal(1, args.ProtocolVersion);
            Assert.Equal("2.0.0.0", args.ClientVersion);
            // The root keeps its trailing '/' and drops the parameters that follow it.
            Assert.Equal(new Uri("http://127.0.0.1:5080/"), args.ServerAppRootUri);
            Assert.Equal(new[] { "3f2a", "en-US" }, args.StartupParams);
            Assert.IsType<CyriRio.WebSigner.Client.Runtime.ProtocolV1.Startup>(StartupFactory.CreateStartup(args));
        }

        [Fact]
        public void BadLinkIsInvalidAndStillStartsVersionOne()
        {
            // a link without its session arguments, and no link at all
            foreach (var raw in new[] { new[] { "asdwebsigner://v1/2.0.0.0/http://127.0.0.1:5080/" }, new string[0] })
            {
                var args = new StartArgs(raw);
                Assert.False(args.IsValid);
                Assert.Null(args.ServerAppRootUri);
                // Even invalid arguments get the v1 Startup, which RuntimeJobTests relies on to
                // start a local client.
                Assert.IsType<CyriRio.WebSigner.Client.Runtime.ProtocolV1.Startup>(StartupFactory.CreateStartup(args));
            }
        }

        [Fact]
        public void ClientStartupWantsSessionAndCulture()
        {
            var startup = new CyriRio.WebSigner.Client.Startup();
            var server = new Uri("http://127.0.0.1:5080/");

            // The culture is missing in the first call and only whitespace in the second; both
            // must throw ArgumentNullException.
            Assert.Throws<ArgumentNullException>(() => startup.Run(server, new[] { "3f2a" }));
            Assert.Throws<ArgumentNullException>(() => startup.Run(server, new[] { "3f2a", " " }));
        }
    }
}
