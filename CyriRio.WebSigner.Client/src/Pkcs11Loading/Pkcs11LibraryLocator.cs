using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using CyriRio.WebSigner.Client.Pkcs11;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;

namespace Pkcs11Loading
{
    /// <summary>
    /// Finds and loads a PKCS#11 library.
    /// </summary>
    internal sealed class Pkcs11LibraryLocator
    {
        private readonly Pkcs11LibraryName _libraryName;

        /// <summary>
        /// Pkcs11Interop imports dlopen from "libdl", a name glibc systems without development
        /// files do not have: there it is mapped to libdl.so.2, elsewhere the default applies.
        /// </summary>
        static Pkcs11LibraryLocator()
        {
            NativeLibrary.SetDllImportResolver(typeof(IPkcs11Library).Assembly, (name, assembly, searchPath) =>
                name == "libdl" && RuntimeInformation.IsOSPlatform(OSPlatform.Linux) && NativeLibrary.TryLoad("libdl.so.2", out var handle) ? handle : IntPtr.Zero);
        }

        private Pkcs11LibraryLocator(Pkcs11LibraryName libraryName)
        {
            _libraryName = libraryName;
        }

        /// <summary>
        /// Validates the library by loading it; on failure the error tells why.
        /// </summary>
        public static bool TryCreate(Pkcs11LibraryName libraryName, out Pkcs11LibraryLocator locator, out Exception error)
        {
            locator = new Pkcs11LibraryLocator(libraryName);
            try
            {
                using (locator.CreatePkcs11())
                {
                }
                error = null;
                return true;
            }
            catch (Exception ex)
            {
                locator = null;
                error = ex;
                return false;
            }
        }

        /// <summary>
        /// The supported libraries found in the search folders.
        /// </summary>
        public static IEnumerable<Pkcs11LibraryLocator> Enumerate()
        {
            var found = new HashSet<string>();
            foreach (var name in Pkcs11LibraryName.GetAllLibraries().Where(n => n.LibName != null))
            {
                var candidates = name.LibDirectory != null
                    ? new[] { new FileInfo(Path.Combine(name.LibDirectory.FullName, name.LibName)) }
                    : Pkcs11LibraryName.GetLibraryDirectories().Select(d => new FileInfo(Path.Combine(d.FullName, name.LibName)));

                foreach (var file in candidates.Where(f => f.Exists && found.Add(f.FullName)))
                {
                    yield return new Pkcs11LibraryLocator(new Pkcs11LibraryName(file));
                }
            }
        }

        /// <summary>
        /// The library's path, or its bare name when it has no folder.
        /// </summary>
        public string GetLibName()
        {
            return _libraryName.LibDirectory != null
                ? Path.Combine(_libraryName.LibDirectory.FullName, _libraryName.LibName)
                : _libraryName.LibName;
        }

        public IPkcs11Library CreatePkcs11()
        {
            var factories = new Pkcs11InteropFactories();
            return factories.Pkcs11LibraryFactory.LoadPkcs11Library(factories, GetLibName(), AppType.MultiThreaded);
        }
    }
}
