/*
 * Loads a shared kernel assembly at most once per AppDomain and answers resolve requests for that
 * name. Install attaches the resolver and then loads eagerly. Load chooses between a copy beside
 * this assembly and one in the parent directory. It requires the expected name and major version
 * 1, and reuses an already loaded copy only if it came from the same file.
 */
using App.Strings;
using System;
using System.IO;
using System.Reflection;

namespace TortaRia.SharedRuntime
{
    internal static class SharedKernelLoader
    {
        private static bool installed;
        internal static void Install()
        {
            // Later calls return at once, so the handler is attached once.
            if (installed) return;
            installed = true;
            AppDomain.CurrentDomain.AssemblyResolve += Resolve;
            Load();
        }
        private static Assembly Resolve(object sender, ResolveEventArgs args)
        {
            AssemblyName requested = new AssemblyName(args.Name);
            // Other assembly names return null, leaving them to other resolvers.
            if (requested.Name != StringTable.GetString0()) return null;
            return Load();
        }
        private static Assembly Load()
        {
            string feature = Path.GetDirectoryName(typeof(SharedKernelLoader).Assembly.Location);
            string nested = Path.Combine(feature, StringTable.GetString1());
            string root = Path.Combine(Path.GetDirectoryName(feature), StringTable.GetString1());
            string own = typeof(SharedKernelLoader).Assembly.GetName().Name;
            // The parent-directory copy is used only when this assembly's name starts with the
            // table prefix and that file exists; otherwise the nested copy is used.
            string path = own.StartsWith(StringTable.GetString2(), StringComparison.Ordinal) && File.Exists(root) ? root : nested;
            if (!File.Exists(path)) throw new FileNotFoundException(StringTable.GetString3(), path);
            AssemblyName expected = AssemblyName.GetAssemblyName(path);
            if (expected.Name != StringTable.GetString0() || expected.Version.Major != 1) throw new InvalidOperationException(StringTable.GetString4() + path);
            // A loaded copy with a case-insensitively equal full path is returned; one from any
            // other path throws instead of loading a second copy.
            foreach (Assembly loaded in AppDomain.CurrentDomain.GetAssemblies())
                if (loaded.GetName().Name == StringTable.GetString0())
                {
                    if (!string.Equals(Path.GetFullPath(loaded.Location), Path.GetFullPath(path), StringComparison.OrdinalIgnoreCase))
                        throw new InvalidOperationException(StringTable.GetString5());
                    return loaded;
                }
            return Assembly.LoadFrom(path);
        }
    }
}
