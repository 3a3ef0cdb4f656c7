// Stand-in for the test engine's plug-in discovery: the assemblies of the installation folder that
// reference this engine, and those already loaded in the running program.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;
using System.Runtime.Loader;

namespace OpenTap
{
    public static class PluginManager
    {
        static readonly string directory = Path.GetDirectoryName(typeof(PluginManager).Assembly.Location);
        static readonly object loadLock = new object();
        static bool loaded;

        static PluginManager()
        {
            // Plug-ins' own dependencies are found beside them.
            AssemblyLoadContext.Default.Resolving += (context, name) =>
            {
                var path = Path.Combine(directory, name.Name + ".dll");
                return File.Exists(path) ? context.LoadFromAssemblyPath(path) : null;
            };
        }

        static bool ReferencesEngine(string path)
        {
            try
            {
                using var stream = File.OpenRead(path);
                using var pe = new PEReader(stream);
                if (!pe.HasMetadata) return false;
                var reader = pe.GetMetadataReader();
                return reader.AssemblyReferences.Any(h => reader.GetString(reader.GetAssemblyReference(h).Name) == "OpenTap");
            }
            catch (BadImageFormatException)
            {
                return false;
            }
        }

        internal static void LoadInstallation()
        {
            lock (loadLock)
            {
                if (loaded) return;
                loaded = true;
                var names = new HashSet<string>(AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetName().Name));
                // Only DLLs directly in this folder are searched, not its subfolders. OpenTAP also
                // searches the subfolders of the installation, where packages install their
                // plug-ins.
                foreach (var file in Directory.EnumerateFiles(directory, "*.dll"))
                {
                    if (names.Contains(Path.GetFileNameWithoutExtension(file)) || !ReferencesEngine(file)) continue;
                    try { AssemblyLoadContext.Default.LoadFromAssemblyPath(file); }
                    catch (Exception) { /* not loadable here: not a plug-in */ }
                }
            }
        }

        static IEnumerable<Type> ExportedTypes(Assembly assembly)
        {
            if (assembly.IsDynamic) return Type.EmptyTypes;
            try { return assembly.GetExportedTypes(); }
            catch (Exception) { return Type.EmptyTypes; }
        }

        /// <summary> The concrete public types that derive from or implement baseType. </summary>
        public static IEnumerable<Type> GetPlugins(Type baseType)
        {
            LoadInstallation();
            return AppDomain.CurrentDomain.GetAssemblies()
                .Where(a => a == typeof(PluginManager).Assembly || a.GetReferencedAssemblies().Any(r => r.Name == "OpenTap"))
                .SelectMany(ExportedTypes)
                .Where(t => t.IsClass && !t.IsAbstract && !t.ContainsGenericParameters && baseType.IsAssignableFrom(t))
                .Distinct()
                .ToList();
        }

        public static IEnumerable<Type> GetPlugins<T>() => GetPlugins(typeof(T));
    }
}
