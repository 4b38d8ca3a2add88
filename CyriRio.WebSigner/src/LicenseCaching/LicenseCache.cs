using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using Licensing;

namespace LicenseCaching
{
    /// <summary>
    /// Loader for <see cref="LicenseReader"/> by file.
    /// </summary>
    /// <typeparam name="T">The licence info type.</typeparam>
    internal sealed class LicenseCache<T> where T : LicenseReader, new()
    {
        /// <summary>
        /// Keyed by assembly. Only licenses that verify are cached; a failure is read and checked
        /// again on the next call.
        /// </summary>
        private static readonly Dictionary<Assembly, T> Licenses = new Dictionary<Assembly, T>();

        private static readonly InstanceHolder<T> SyncRoot = new InstanceHolder<T>();

        /// <summary>
        /// Gets the license info for the requested assembly.
        /// </summary>
        /// <param name="assembly">The assembly whose license file is read.</param>
        /// <param name="message">The outcome of the request.</param>
        /// <returns>The license info if found or null otherwise.</returns>
        public T Load(Assembly assembly, out string message)
        {
            message = null;
            // This first lookup is made without the lock; only a miss takes the lock, and the
            // lookup is repeated there so two threads do not both load and add.
            if (Licenses.TryGetValue(assembly, out var info))
                return info;

            lock (SyncRoot)
            {
                if (Licenses.TryGetValue(assembly, out info))
                    return info;

                // The license file is expected beside the assembly, with the same name and a
                // ".license" extension, e.g. Foo.dll becomes Foo.license.
                var fi = new FileInfo(Path.ChangeExtension(new Uri(assembly.CodeBase).LocalPath, ".license"));

                if (fi.Exists)
                {
                    var text = File.ReadAllText(fi.FullName, Encoding.UTF8);

                    info = CreateFromText(text, assembly, out message);

                    if (info != null)
                    {
                        Licenses.Add(assembly, info);
                        return info;
                    }
                }
                else
                {
                    message = "Unable to find license file " + fi.FullName;
                }
            }
            return null;
        }

        /// <summary>
        /// Parses the supplied data using the library authentication type.
        /// </summary>
        /// <param name="data">The authentication file data.</param>
        /// <param name="assembly">The assembly to validate against.</param>
        /// <param name="message">The outcome of the request.</param>
        /// <returns>The authentication info or null if invalid license.</returns>
        public T CreateFromText(string data, Assembly assembly, out string message)
        {
            var info = new T();

            if (info.TryLoad(data, assembly, out message))
                return info;

            return null;
        }

        /// <summary>
        /// An empty type whose one instance serves only as the lock object for this closed generic
        /// type.
        /// </summary>
        private sealed class InstanceHolder<TItem> where TItem : T
        {
        }
    }
}
