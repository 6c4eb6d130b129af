/*
 * Resolves assemblies the runtime cannot find on its own. ResolveEmbeddedAssemblyEventHandler,
 * registered by SingletonExecutor, looks for a manifest resource of the executing assembly whose
 * name ends with the simple name plus .dll, then .exe, and loads it from its bytes.
 * ResolveSatelliteAssemblyEventHandler instead loads Name.dll from the folder of the executing
 * assembly and declines serializer and resource assemblies. Both handlers return null on failure,
 * so resolution falls through to the runtime.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Brimerel.Distribution.Helper
{
    internal static class AssemblyHelper
    {
        #region Fields

        private const string LibraryFileName = "{0}.dll";
        private const string ProcessFileName = "{0}.exe";
        private const string SerializerAssemblyExtension = ".XmlSerializers";
        private const string ResourceAssemblyExtension = ".resources";

        #endregion

        #region Delegates

        internal static Assembly ResolveEmbeddedAssemblyEventHandler(object sender, ResolveEventArgs eventArgs)
        {
            var resourceName = string.Format(CultureInfo.InvariantCulture, LibraryFileName, new AssemblyName(eventArgs.Name).Name);
            // The .dll name is tried first, and the .exe name only when no .dll resource loads.
            // Version, culture and key are dropped from the requested name, so any resource with a
            // matching simple name is accepted.
            return ResolveEmbeddedAssembly(resourceName) ??
                ResolveEmbeddedAssembly(string.Format(CultureInfo.InvariantCulture, ProcessFileName, new AssemblyName(eventArgs.Name).Name));
        }

        private static Assembly ResolveEmbeddedAssembly(string resourceName)
        {
            try
            {
                var manifestResourceNames = Assembly.GetExecutingAssembly().GetManifestResourceNames();
                // This is a case-insensitive suffix match, so a resource named
                // Some.Namespace.Lib.dll still matches Lib.dll. The first matching resource that
                // loads wins.
                var resourceNames = manifestResourceNames.Where(item => item.EndsWith(resourceName, StringComparison.OrdinalIgnoreCase));

                foreach (var item in resourceNames)
                {
                    try
                    {
                        using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(item))
                        {
                            if (null == stream) { continue; }

                            var buffer = new byte[stream.Length];
                            stream.Read(buffer, 0, buffer.Length);
                            return Assembly.Load(buffer);
                        }
                    }
                    catch { }
                }
            }
            catch { }

            return null;
        }

        internal static Assembly ResolveSatelliteAssemblyEventHandler(object sender, ResolveEventArgs eventArgs)
        {
            try
            {
                var assemblyName = new AssemblyName(eventArgs.Name);
                // Names ending in .XmlSerializers or .resources are declined at once, which leaves
                // those lookups to the runtime's own fallback.
                if (assemblyName.Name.EndsWith(SerializerAssemblyExtension) || assemblyName.Name.EndsWith(ResourceAssemblyExtension)) { return null; }

                // CodeBase is a file URI. UriBuilder.Path takes its path part, and unescaping
                // turns sequences such as %20 back into characters before the directory is taken.
                var assemblyLocation = Assembly.GetExecutingAssembly().CodeBase;
                var builderPath = new UriBuilder(assemblyLocation).Path;
                var unescapedDataString = Uri.UnescapeDataString(builderPath);
                var workingDirectory = Path.GetDirectoryName(unescapedDataString);
                var assemblyPath = Path.Combine(workingDirectory, assemblyName.Name);
                var libraryPath = string.Format(CultureInfo.InvariantCulture, LibraryFileName, assemblyPath);

                // LoadFrom throws when the file is missing, and the catch below turns that into
                // null.
                return Assembly.LoadFrom(libraryPath);
            }
            catch { }

            return null;
        }

        #endregion
    }
}
