/*
 * Locates, optionally installs, loads and runs the client assembly. Run picks a version folder
 * under the platform folder beside the runtime and builds the zip URL from the server root. It
 * lets ModuleLoader install that folder and register it for assembly resolution, then loads the
 * client by name and calls Run on its Startup type late-bound. Subclasses can change the platform
 * folder, the zip name, the folder choice and how the client is started.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;

namespace CyriRio.WebSigner.Client.Runtime
{
    internal abstract class StartupBase
    {
        protected StartupBase(StartArgs startArgs)
        {
            StartArgs = startArgs;
        }

        protected StartArgs StartArgs { get; }

        public void Run()
        {
            // load client
            string platformDir = GetPlatformDir();
            DirectoryInfo clientDirectory = GetClientDirectory(platformDir);

            // Null when the arguments are invalid and no folder under the platform folder parses
            // as a version. Run then does nothing, and Main treats that as success.
            if (clientDirectory != null)
            {
                Console.WriteLine($"Startup in: {clientDirectory.FullName}...");
                Console.WriteLine();
                Uri serverDownloadZipUri = (StartArgs?.IsValid ?? false)
                    ? new Uri(StartArgs.ServerAppRootUri.OriginalString + $"SOLRADEXWebSigner/Client/{platformDir}/" + GetClientZipFileName())
                    : null;
                ModuleLoader.LoadModule(
                    clientDirectory,
                    ProtocolInfo.CLIENT_ASSEMBLY_NAME,
                    serverDownloadZipUri
                );

                // When the client is not beside the runtime, it is found through the Resolving
                // handler that LoadModule registered.
                Assembly clientAssembly = Assembly.Load(ProtocolInfo.CLIENT_ASSEMBLY_NAME);
                RunClient(clientAssembly);
            }
        }

        protected virtual string GetPlatformDir()
        {
            return NetFrameworkFolder.NetCore20;
        }

        protected virtual string GetClientZipFileName()
        {
            // netcoreapp2.0 becomes netcoreapp20, giving <client assembly name>.netcoreapp20.zip.
            var netCoreDir = GetPlatformDir().Replace(".", "");
            return ProtocolInfo.CLIENT_ASSEMBLY_NAME + "." + netCoreDir + ".zip";
        }

        protected virtual DirectoryInfo GetClientDirectory(string platformDir)
        {
            string currDir = new FileInfo(Assembly.GetExecutingAssembly().Location).Directory.FullName;
            string clientVersion;
            if (StartArgs?.IsValid ?? false)
            {
                clientVersion = StartArgs.ClientVersion;
            }
            else
            {
                DirectoryInfo baseDirectory = new DirectoryInfo(Path.Combine(currDir, platformDir));
                // Folder names are parsed as Version and compared numerically, so 1.10 beats 1.9.
                // Non-numeric names are dropped, and an empty set makes Max return null.
                clientVersion = baseDirectory.GetDirectories()
                    .Select(d =>
                    {
                        System.Version.TryParse(d.Name, out var version);
                        return version;
                    })
                    .Where(v => v != null)
                    ?.Max()
                    ?.ToString();
            }
            DirectoryInfo clientDirectory = clientVersion != null
                ? new DirectoryInfo(Path.Combine(currDir, platformDir, clientVersion))
                : null;
            // the client folder stays inside the platform folder, whatever the link names as its version
            if (clientDirectory != null && !clientDirectory.FullName.StartsWith(Path.GetFullPath(Path.Combine(currDir, platformDir)) + Path.DirectorySeparatorChar, StringComparison.Ordinal))
                throw new ArgumentException("Invalid client version: " + clientVersion);
            return clientDirectory;
        }

        protected virtual void RunClient(Assembly clientAssembly)
        {
            // The type is looked up as <assembly simple name>.Startup. dynamic binds Run at run
            // time, so the client needs a compatible Run(Uri, string[]) and no shared interface.
            object startup = Activator.CreateInstance(clientAssembly.GetType(clientAssembly.GetName().Name + ".Startup"));
            // Invalid arguments start the client with a null root and null parameters.
            if (StartArgs?.IsValid ?? false)
                ((dynamic)startup).Run(StartArgs.ServerAppRootUri, StartArgs.StartupParams);
            else
                ((dynamic)startup).Run(null, null);
        }
    }
}
