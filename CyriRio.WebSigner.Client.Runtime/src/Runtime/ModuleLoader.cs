/*
 * Makes the client's assemblies loadable from a per-version folder. LoadModule can first install
 * them by downloading and extracting a zip from the server, then hooks the default load context so
 * that assemblies the runtime cannot find are looked up in that folder. DownloadFile is shared
 * with RuntimeInstaller and runs the download through WebProxyHelper, which may repeat it after a
 * proxy authentication failure. It returns the WebClient so callers can read the response headers,
 * and callers must dispose it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http.Headers;
using System.Reflection;
using System.Runtime.Loader;
using CyriRio.WebSigner.Client.WebProxy;

namespace CyriRio.WebSigner.Client.Runtime
{
    internal static class ModuleLoader
    {
        /// <exception cref="WebException">Web download exception.</exception>
        public static void LoadModule(DirectoryInfo clientDirectory, string mainAssemblyName, Uri serverDownloadZipUri)
        {
            // A null URI skips installation and only registers the resolver. EnsureClientDirectory
            // carries Conditional("RELEASE"), so the compiler drops this call unless RELEASE is
            // defined, and other builds never download.
            if (serverDownloadZipUri != null)
                EnsureClientDirectory(clientDirectory, mainAssemblyName, serverDownloadZipUri);

            AddBinFolder(clientDirectory);
        }

        /// <exception cref="WebException">Web download exception.</exception>
        public static WebClient DownloadFile(Uri serverDownloadFileUri, FileInfo targetTmpFile)
        {
            // Any file already at the target path, such as a temp file from an earlier run, is
            // removed first.
            if (targetTmpFile.Exists)
            {
                targetTmpFile.Delete();
            }

            // DoHttpRequest may call this lambda more than once after a proxy authentication
            // failure. Each attempt makes its own WebClient, and a failed one is disposed before
            // the exception leaves, so only the successful client reaches the caller, who owns it.
            return WebProxyHelper.DoHttpRequest(() =>
            {
                WebClient webClient = new WebClient();
                try
                {
                    webClient.DownloadFile(serverDownloadFileUri, targetTmpFile.FullName);
                    // Refresh reloads the cached file state so Exists and Length describe the
                    // downloaded file.
                    targetTmpFile.Refresh();
                }
                catch
                {
                    webClient.Dispose();
                    throw;
                }
                return webClient;
            }, serverDownloadFileUri);
        }

        ///<param name="binDirectory">is Assembly dll in netcore.</param>
        private static void AddBinFolder(DirectoryInfo binDirectory)
        {
            // Resolving fires only after default probing fails, so assemblies beside the runtime
            // take precedence. Each call adds another handler.
            AssemblyLoadContext.Default.Resolving += (context, assemblyName) => ResolveAssembly(binDirectory, assemblyName);
        }

        ///<param name="serverDownloadZipUri">is .zip</param>
        ///<exception cref="WebException">Web download exception</exception>
        [Conditional("RELEASE")]
        private static void EnsureClientDirectory(DirectoryInfo clientDirectory, string mainAssemblyName, Uri serverDownloadZipUri)
        {
            // Installation is skipped only when the main assembly's dll sits directly in the
            // client folder. A folder that exists but lacks it still triggers a download.
            if (clientDirectory.Exists && clientDirectory.EnumerateFiles(mainAssemblyName + ".dll").Any())
            {
                return;
            }
            Console.WriteLine($"Installing client assemblies from {serverDownloadZipUri}...");
            Install(clientDirectory, serverDownloadZipUri);
        }

        ///<param name="serverDownloadZipUri">is .zip file</param>
        ///<exception cref="WebException">Web download exception</exception>
        private static void Install(DirectoryInfo clientDirectory, Uri serverDownloadZipUri)
        {
            if (!clientDirectory.Exists)
            {
                clientDirectory.Create();
            }
            // The zip is downloaded into the client folder itself under a fixed temp name and
            // deleted after extraction.
            FileInfo tmpFileZip = new FileInfo(Path.Combine(clientDirectory.FullName, "~module.zip.tmp"));
            // The empty using block disposes the returned WebClient at once, because only the file
            // on disk is needed.
            using (DownloadFile(serverDownloadZipUri, tmpFileZip))
            {
            }
            ZipFile.ExtractToDirectory(tmpFileZip.FullName, clientDirectory.FullName);
            tmpFileZip.Delete();
        }

        private static Assembly ResolveAssembly(DirectoryInfo binDirectory, AssemblyName assemblyName)
        {
            string cultureName = string.Empty;
            // Satellite resource assemblies live in a culture subfolder. For Foo.resources with
            // culture de the path is <bin>/de/Foo.resources.dll, while for Foo the empty culture
            // segment drops out of Path.Combine, giving <bin>/Foo.dll.
            if (assemblyName.Name.ToLower().EndsWith(".resources"))
            {
                cultureName = assemblyName.CultureName;
            }
            try
            {
                return Assembly.LoadFile(Path.Combine(binDirectory.FullName, cultureName, assemblyName.Name + ".dll"));
            }
            catch (FileNotFoundException)
            {
                // Returning null tells the load context this handler cannot resolve the name, so
                // loading goes on or fails in the usual way. Load errors other than a missing file
                // propagate.
                return null;
            }
        }
    }
}
