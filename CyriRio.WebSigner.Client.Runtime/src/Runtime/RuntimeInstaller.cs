/*
 * Fetches and launches an installer when the runtime cannot handle the requested protocol version.
 * The file is downloaded through ModuleLoader.DownloadFile into Downloads in the user's profile
 * under a temp name. It is renamed to the name in the response's Content-Disposition header when
 * one is given. The OS-specific opener then launches it without waiting.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http.Headers;

namespace CyriRio.WebSigner.Client.Runtime
{
    internal class RuntimeInstaller
    {
        ///<exception cref="WebException">Web download exception.</exception>
        public void Install(Uri serverDownloadInstallerUri)
        {
            FileInfo installerFile = DownloadFile(serverDownloadInstallerUri);
            RunInstaller(installerFile);
        }

        private void RunInstaller(FileInfo installerFile)
        {
            // Windows starts the file itself, while Linux and macOS pass its quoted path to their
            // default-opener commands.
            switch (OSPlatformExtension.GetCurrentOSPlatform())
            {
                case OSPlatform.Windows:
                    Process.Start(installerFile.FullName);
                    break;

                case OSPlatform.Linux:
                    Process.Start("xdg-open", "\"" + installerFile.FullName + "\"");
                    break;

                case OSPlatform.OSX:
                    Process.Start("open", "\"" + installerFile.FullName + "\"");
                    break;
            }
        }

        ///<exception cref="WebException">Web download exception.</exception>
        private FileInfo DownloadFile(Uri serverDownloadFileUri)
        {
            // The folder is created if it is missing so the download has a target.
            DirectoryInfo downloadsDirectory = new DirectoryInfo(
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads")
            );
            if (!downloadsDirectory.Exists)
            {
                downloadsDirectory.Create();
            }
            // Fixed temp name; DownloadFile deletes any existing file with it first.
            FileInfo tmpFile = new FileInfo(
                Path.Combine(downloadsDirectory.FullName, "~installer.tmp")
            );
            // The client stays open only so the headers of the response it received can be read;
            // it is disposed afterwards.
            using (WebClient client = ModuleLoader.DownloadFile(serverDownloadFileUri, tmpFile))
            {
                // rename to original file name
                string contentDisposition = client.ResponseHeaders.Get("Content-Disposition");
                if (!string.IsNullOrWhiteSpace(contentDisposition))
                {
                    ContentDispositionHeaderValue headerValue = ContentDispositionHeaderValue.Parse(contentDisposition);
                    // the name alone, without any folder the server put in it, so the file stays in Downloads
                    string fileName = Path.GetFileName(headerValue.FileName);
                    // Path.GetFileName keeps only the last segment, so filename=setup.exe gives
                    // Downloads/setup.exe. A header with no plain filename parameter yields null,
                    // and the temp name is kept.
                    if (!string.IsNullOrWhiteSpace(fileName))
                    {
                        FileInfo targetFile = new FileInfo(Path.Combine(downloadsDirectory.FullName, fileName));
                        // FileInfo.MoveTo fails when the target exists, so an earlier download
                        // with the same name is deleted first.
                        if (targetFile.Exists)
                        {
                            targetFile.Delete();
                        }
                        tmpFile.MoveTo(targetFile.FullName);
                        // Refresh so the returned FileInfo describes the moved file.
                        targetFile.Refresh();
                        return targetFile;
                    }
                }
            }
            // Without a usable header, the installer is opened under the temp name.
            return tmpFile;
        }
    }
}
