using System;
using System.IO;
using Configuration;
using CyriRio.WebSigner.Client.Settings;
using Server;
using Xunit;

namespace CyriRio.WebSigner.Tests
{
    public class SettingsTests
    {
        [Fact]
        public void ClientSettingsAndServerConfigAreWrittenAndReadBack()
        {
            var settings = ClientSettings.GetInstance();
            var folders = settings.Folders;
            try
            {
                settings.Folders = new[] { "/tmp/certificates" };
                bool reading = false;
                var read = SettingsStore.ReadSettingsFile<ClientSettings>((string)ClientSettings.GetSettingsPathObject(), ref reading);
                Assert.Equal(new[] { "/tmp/certificates" }, read.Folders);
                Assert.Equal(Bootstrap2.ResourceStrings.cis(2206), Path.GetFileName((string)ClientSettings.GetSettingsPathObject()));
            }
            finally
            {
                settings.Folders = folders;
            }

            var server = new Uri("http://127.0.0.1:5099/app/");
            ServerConfig.Load(server).LastSelectedCertificateThumbprint = "ABC";
            ServerConfig.Load(server).Logo = new byte[] { 1, 2 };

            var config = ServerConfig.Load(server);
            Assert.Equal("127.0.0.1:5099/app/", config.ServerUrl);
            Assert.Equal("ABC", config.LastSelectedCertificateThumbprint);
            Assert.Equal(new byte[] { 1, 2 }, config.Logo);
            Assert.Equal("", ServerConfig.Load(null).ServerUrl);
        }
    }
}
