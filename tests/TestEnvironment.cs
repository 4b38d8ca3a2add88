using System;
using System.IO;
using System.Runtime.CompilerServices;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CyriRio.WebSigner.Tests
{
    /// <summary>
    /// The client keeps process-wide settings (ClientSettings, the settings folder, the home
    /// folder's certificate store): every test run starts from an empty home and settings folder.
    /// </summary>
    internal static class TestEnvironment
    {
        public static readonly string Home = Path.Combine(Path.GetTempPath(), "websigner-tests-" + Guid.NewGuid().ToString("N"));

        /// <summary>The checkout's stubs/ folder, found above the test output.</summary>
        public static string Stubs
        {
            get
            {
                var directory = new DirectoryInfo(AppContext.BaseDirectory);
                while (directory != null && !File.Exists(Path.Combine(directory.FullName, "WebSigner.slnx")))
                {
                    directory = directory.Parent;
                }
                Assert.True(directory != null, "WebSigner.slnx not found above " + AppContext.BaseDirectory);
                return Path.Combine(directory.FullName, "stubs");
            }
        }

        [ModuleInitializer]
        internal static void Initialize()
        {
            Directory.CreateDirectory(Home);
            AppDomain.CurrentDomain.ProcessExit += (sender, e) => Directory.Delete(Home, true);
            Environment.SetEnvironmentVariable("HOME", Home);
            var settings = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Settings");
            if (Directory.Exists(settings))
            {
                Directory.Delete(settings, true);
            }
        }
    }
}
