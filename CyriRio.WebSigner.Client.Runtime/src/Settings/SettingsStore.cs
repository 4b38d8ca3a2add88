/*
 * Reads and writes settings as JSON with DataContractJsonSerializer and finds the per-OS settings
 * folder. I/O and serialization failures are written to the console, which Main captures, and are
 * not thrown to the caller. A missing file or failed read returns default(TSettings).
 */
using System;
using System.IO;
using System.Runtime.Serialization.Json;
using CyriRio.WebSigner.Client.Runtime;

namespace CyriRio.WebSigner.Client.Settings
{
    internal static class SettingsStore
    {
        public static void SaveSettingsFile<TSettings>(string filePath, TSettings settings)
        {
            try
            {
                using (FileStream stream = File.OpenWrite(filePath))
                {
                    // OpenWrite does not truncate, so without this a shorter JSON text would leave
                    // the tail of the old file behind.
                    stream.SetLength(0);
                    DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(TSettings));
                    serializer.WriteObject(stream, settings);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Settings read error:");
                Console.WriteLine(ex.ToString());
            }
        }

        ///<exception cref="InvalidOperationException">Invalid inner call.</exception>
        public static TSettings ReadSettingsFile<TSettings>(string filePath, ref bool deserializeInProgress)
        {
            // The caller owns the flag. A nested call with the same flag while a read is running,
            // e.g. from deserialization code, throws.
            if (deserializeInProgress)
            {
                throw new InvalidOperationException("Invalid call ReadSettingsFile inside another calling.");
            }
            if (File.Exists(filePath))
            {
                try
                {
                    using (FileStream stream = File.OpenRead(filePath))
                    {
                        DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(TSettings));
                        // The flag is set just before deserializing and cleared in finally, so it
                        // is false again after a return, a failure or a caught exception.
                        deserializeInProgress = true;
                        return (TSettings)serializer.ReadObject(stream);
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Settings read error:");
                    Console.WriteLine(ex.ToString());
                }
                finally
                {
                    deserializeInProgress = false;
                }
            }
            // A missing file or failed read yields default, which is null for arrays and classes.
            return default(TSettings);
        }

        public static DirectoryInfo EnsureSettingsDirectory()
        {
            DirectoryInfo result = null;
            switch (OSPlatformExtension.GetCurrentOSPlatform())
            {
                // Windows and Linux keep settings in a Settings folder beside the application.
                // macOS and iOS use Library/Preferences in the profile, and Android uses a folder
                // directly in the profile.
                case OSPlatform.Windows:
                case OSPlatform.Linux:
                    result = new DirectoryInfo(
                        Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Settings")
                    );
                    break;

                case OSPlatform.OSX:
                case OSPlatform.iOS:
                    result = new DirectoryInfo(
                        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Library/Preferences/SOLRADEXWebSigner")
                    );
                    break;

                case OSPlatform.Android:
                    result = new DirectoryInfo(
                        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "SOLRADEXWebSigner")
                    );
                    break;
            }

            // Every OSPlatform value sets result, and the folder is created if it is missing.
            if (!result.Exists)
            {
                result.Create();
            }
            return result;
        }
    }
}
