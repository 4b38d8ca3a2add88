/*
 * Builds the candidate PKCS#11 module names and the directories to look in, choosing them by the
 * platform detected at run time. Each list is produced once, when the type is first used, by
 * running an iterator property into an array held in a static field, and the internal getters hand
 * out those arrays. Each entry keeps a bare file name and, when its path points somewhere other
 * than the working directory, that directory. On an unknown platform only the bare-name entries
 * remain, no search directories exist, and the extension lookup throws.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using PlatformSupport;

namespace CyriRio.WebSigner.Client.Pkcs11
{
    public sealed partial class Pkcs11LibraryName
    {
        /// <summary>
        /// Runs the iterator once at type initialization, so GetCurrentPlatform is consulted only
        /// then and every caller shares this one array.
        /// </summary>
        private static readonly Pkcs11LibraryName[] SupportedLibraryNames = LibNames.ToArray();
        /// <summary>
        /// Existence is checked only once, at type initialization, so a directory created later
        /// stays out and one removed later stays in.
        /// </summary>
        private static readonly DirectoryInfo[] SearchPaths = LibSearchDirectories.Where(d => d.Exists).ToArray();

        private readonly string _libName;
        /// <summary>
        /// Null when the file's directory equals the current working directory, or when the
        /// three-name constructor built the entry.
        /// </summary>
        private readonly DirectoryInfo _libDirectory;

        public string LibName
        {
            get { return _libName; }
        }

        public DirectoryInfo LibDirectory
        {
            get { return _libDirectory; }
        }

        /// <summary>
        /// Hands out the shared array itself rather than a copy, so writing into it changes what
        /// later callers see.
        /// </summary>
        internal static Pkcs11LibraryName[] GetAllLibraries()
        {
            return SupportedLibraryNames;
        }

        internal static DirectoryInfo[] GetLibraryDirectories()
        {
            return SearchPaths;
        }

        internal static PlatformKind GetCurrentPlatform()
        {
            return PlatformProbe.DetectPlatform();
        }

        /// <summary>
        /// Returns the endings of this platform's library file names, which the file dialog's
        /// filter prefixes with '*'. Throws on any platform other than Windows, OSX or Linux.
        /// </summary>
        internal static string[] GetPlatformLibraryExtensions()
        {
            PlatformKind platform = GetCurrentPlatform();

            if (platform == PlatformKind.Windows)
                return new string[] { @".dll" };

            if (platform == PlatformKind.Mac)
                return new string[] { @".dylib", @".so" };

            if (platform == PlatformKind.Linux)
                return new string[] { @".so" };

            throw new PlatformNotSupportedException();
        }

        /// <summary>
        /// The eight bare names come first on every platform, followed by full paths for the
        /// detected platform. Mac lists both .dylib and .so variants, matching
        /// GetPlatformLibraryExtensions. Nothing here checks that a file exists.
        /// </summary>
        private static IEnumerable<Pkcs11LibraryName> LibNames
        {
            get
            {
                yield return new Pkcs11LibraryName("eTPKCS11.dll");
                yield return new Pkcs11LibraryName("eTPKCS11.dll");
                yield return new Pkcs11LibraryName("rtPKCS11.dll");
                yield return new Pkcs11LibraryName("cknfast.dll");
                yield return new Pkcs11LibraryName("soloPkcs11.dll");
                yield return new Pkcs11LibraryName("SCP11.dll");
                yield return new Pkcs11LibraryName("eToken.dll");
                yield return new Pkcs11LibraryName("keyos.dll");

                PlatformKind platform = GetCurrentPlatform();

                if (platform == PlatformKind.Windows)
                {
                    yield return new Pkcs11LibraryName(new FileInfo(@"C:\Windows\System32\opensc-pkcs11.dll"));
                    yield return new Pkcs11LibraryName(new FileInfo(@"C:\Windows\SysWOW64\opensc-pkcs11.dll"));
                }
                else if (platform == PlatformKind.Mac)
                {
                    yield return new Pkcs11LibraryName(new FileInfo(@"/usr/lib/pkcs11/opensc-pkcs11.dylib"));
                    yield return new Pkcs11LibraryName(new FileInfo(@"/usr/lib/libp11proxy.dylib"));
                    yield return new Pkcs11LibraryName(new FileInfo(@"/usr/lib/pkcs11/opensc-pkcs11.so"));
                    yield return new Pkcs11LibraryName(new FileInfo(@"/usr/lib/libp11proxy.so"));
                    yield return new Pkcs11LibraryName(new FileInfo(@"/usr/lib/context/ycspkcs11.dylib"));
                }
                else if (platform == PlatformKind.Linux)
                {
                    yield return new Pkcs11LibraryName(new FileInfo(@"/usr/lib/pkcs11/opensc-pkcs11.so"));
                    yield return new Pkcs11LibraryName(new FileInfo(@"/usr/lib/libp11proxy.so"));
                    yield return new Pkcs11LibraryName(new FileInfo(@"/usr/lib/context/ycspkcs11.so"));
                }
            }
        }

        /// <summary>
        /// Mac and Linux share one list, which includes the x86_64-linux-gnu folders. Any other
        /// platform yields nothing, which leaves SearchPaths empty.
        /// </summary>
        private static IEnumerable<DirectoryInfo> LibSearchDirectories
        {
            get
            {
                PlatformKind platform = GetCurrentPlatform();

                if (platform == PlatformKind.Windows)
                {
                    yield return new DirectoryInfo(Environment.GetFolderPath(Environment.SpecialFolder.Windows));
                    yield return new DirectoryInfo(Environment.GetFolderPath(Environment.SpecialFolder.System));
                    // On 64-bit Windows, SysWOW64 holds the 32-bit system libraries, so it is
                    // listed alongside System.
                    yield return new DirectoryInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "SysWOW64"));
                    yield return new DirectoryInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "System32", "pkcs11", "lib"));
                }
                else if (platform == PlatformKind.Mac || platform == PlatformKind.Linux)
                {
                    yield return new DirectoryInfo(@"/usr/lib");
                    yield return new DirectoryInfo(@"/usr/lib64");
                    yield return new DirectoryInfo(@"/usr/local/lib");
                    yield return new DirectoryInfo(@"/usr/local/lib64");
                    yield return new DirectoryInfo(@"/lib");
                    yield return new DirectoryInfo(@"/lib64");
                    yield return new DirectoryInfo(@"/usr/lib/pkcs11");
                    yield return new DirectoryInfo(@"/usr/local/lib/pkcs11");
                    yield return new DirectoryInfo(@"/usr/lib/x86_64-linux-gnu");
                    yield return new DirectoryInfo(@"/usr/lib/x86_64-linux-gnu/pkcs11");
                    yield return new DirectoryInfo(@"/opt/local/lib");
                }
            }
        }

        public Pkcs11LibraryName(FileInfo libPath)
        {
            if (libPath == null)
                throw new ArgumentNullException("libName");

                // Keeps only the file name. The directory is decided separately below.
                _libName = libPath.Name;

            DirectoryInfo directory = libPath.Directory;
            string directoryPath = directory != null ? directory.FullName : null;
            // FileInfo expands a relative name against the current working directory, so this
            // resolves to that directory. For example, new FileInfo("x.dll") has the same
            // directory, so _libDirectory stays null. For C:\Windows\System32\opensc-pkcs11.dll
            // the paths differ, unless that folder is the working directory, so the directory is
            // stored.
            DirectoryInfo defaultDirectory = new FileInfo("pkcs11").Directory;
            string defaultPath = defaultDirectory != null ? defaultDirectory.FullName : null;

            // String != is an ordinal, case-sensitive comparison, so paths that differ only in
            // letter case count as different directories.
            if (directoryPath != defaultPath)
                _libDirectory = libPath.Directory;
        }

        /// <summary>
        /// Picks the one name matching the detected platform and never sets _libDirectory. On any
        /// other platform _libName also stays null.
        /// </summary>
        private Pkcs11LibraryName(string windowsName, string osxName, string linuxName)
        {
            PlatformKind platform = GetCurrentPlatform();

            if (platform == PlatformKind.Windows)
            {
                _libName = windowsName;
                return;
            }

            if (platform == PlatformKind.Mac)
            {
                _libName = osxName;
                return;
            }

            if (platform == PlatformKind.Linux)
            {
                _libName = linuxName;
                return;
            }
        }
    }
}
