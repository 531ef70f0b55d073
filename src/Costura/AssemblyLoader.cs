/*
 * Resolves assemblies the runtime cannot find by itself. Attach hooks ResolveAssembly to
 * AppDomain.AssemblyResolve. The handler first returns an already loaded assembly whose name and
 * culture match. Otherwise it looks up an embedded manifest resource through the map filled by the
 * static constructor, inflates it and loads it, together with its symbols when those exist. Names
 * that fail are remembered in nullCache, so later requests for them return null at once.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Reflection;

namespace Costura
{
    static class AssemblyLoader
    {
        /// <summary>
        /// A null culture maps to "", which equals the invariant culture's Name, so neutral
        /// assemblies compare equal.
        /// </summary>
        static string CultureToString(CultureInfo culture)
        {
            if (culture == null)
            {
                return "";
            }
            return culture.Name;
        }

        /// <summary>
        /// Compares only simple name and culture, ignoring case, version and public key token. It
        /// returns the first match in GetAssemblies order, or null.
        /// </summary>
        static Assembly ReadExistingAssembly(AssemblyName name)
        {
            var currentDomain = AppDomain.CurrentDomain;
            var assemblies = currentDomain.GetAssemblies();

            foreach (var assembly in assemblies)
            {
                var assemblyName = assembly.GetName();
                if (!string.Equals(assemblyName.Name, name.Name, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                if (!string.Equals(CultureToString(assemblyName.CultureInfo), CultureToString(name.CultureInfo), StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                return assembly;
            }

            return null;
        }

        static void CopyTo(Stream source, Stream destination)
        {
            var buffer = new byte[81920];
            int read;
            while ((read = source.Read(buffer, 0, buffer.Length)) != 0)
            {
                destination.Write(buffer, 0, read);
            }
        }

        static Stream LoadStream(string fullname)
        {
            var executingAssembly = Assembly.GetExecutingAssembly();

            // Resources ending in ".zip" hold raw deflate data. They are inflated fully into a
            // MemoryStream that is rewound to 0, so callers get a seekable stream with a known
            // Length. Other resources are returned as they are.
            if (fullname.EndsWith(".zip"))
            {
                using (var stream = executingAssembly.GetManifestResourceStream(fullname))
                using (var deflateStream = new DeflateStream(stream, CompressionMode.Decompress))
                {
                    var memStream = new MemoryStream();
                    CopyTo(deflateStream, memStream);
                    memStream.Position = 0;
                    return memStream;
                }
            }

            return executingAssembly.GetManifestResourceStream(fullname);
        }

        static Stream LoadStream(Dictionary<string, string> resourceNames, string name)
        {
            string resourceName;
            if (resourceNames.TryGetValue(name, out resourceName))
            {
                return LoadStream(resourceName);
            }

            return null;
        }

        static byte[] ReadStream(Stream stream)
        {
            // Sizes the buffer from Length, so the stream must be seekable, as the inflated
            // MemoryStream is.
            var buffer = new byte[stream.Length];
            stream.Read(buffer, 0, buffer.Length);
            return buffer;
        }

        static Assembly ReadFromEmbeddedResources(Dictionary<string, string> assemblyNames, Dictionary<string, string> symbolNames, AssemblyName requestedAssemblyName)
        {
            // Builds the lookup key. For example, "Newtonsoft.Json, Culture=neutral" becomes
            // "newtonsoft.json", and a request with culture "fr" becomes "fr.newtonsoft.json".
            var assemblyName = requestedAssemblyName.Name.ToLowerInvariant();
            if (requestedAssemblyName.CultureInfo != null && !string.IsNullOrEmpty(requestedAssemblyName.CultureInfo.Name))
            {
                assemblyName = string.Format("{0}.{1}", requestedAssemblyName.CultureInfo.Name, assemblyName);
            }

            byte[] assemblyData;
            using (var stream = LoadStream(assemblyNames, assemblyName))
            {
                if (stream == null)
                {
                    return null;
                }

                assemblyData = ReadStream(stream);
            }

            // Symbols are optional. When a symbol resource exists under the same key, both byte
            // arrays are loaded together.
            using (var stream = LoadStream(symbolNames, assemblyName))
            {
                if (stream != null)
                {
                    var symbolData = ReadStream(stream);
                    return Assembly.Load(assemblyData, symbolData);
                }
            }

            return Assembly.Load(assemblyData);
        }

        /// <summary>
        /// Keyed by the full requested name string. Access goes through nullCacheLock because
        /// resolve events may fire on several threads.
        /// </summary>
        static Dictionary<string, bool> nullCache = new Dictionary<string, bool>();
        static object nullCacheLock = new object();

        public static Assembly ResolveAssembly(object sender, ResolveEventArgs e)
        {
            lock (nullCacheLock)
            {
                if (nullCache.ContainsKey(e.Name))
                {
                    return null;
                }
            }

            var requestedAssemblyName = new AssemblyName(e.Name);

            var existingAssembly = ReadExistingAssembly(requestedAssemblyName);
            if (existingAssembly != null)
            {
                return existingAssembly;
            }

            var assembly = ReadFromEmbeddedResources(assemblyNames, symbolNames, requestedAssemblyName);
            if (assembly == null)
            {
                lock (nullCacheLock)
                {
                    nullCache[e.Name] = true;
                }
                // Only retargetable references fall through to a normal Assembly.Load after the
                // embedded lookup fails. All others return null.
                if (requestedAssemblyName.Flags == AssemblyNameFlags.Retargetable)
                {
                    // This is needed to load retargetable assemblies
                    assembly = Assembly.Load(requestedAssemblyName);
                }
            }

            return assembly;
        }

        /// <summary>
        /// Keys are lowercase simple names, prefixed with the culture for satellites. Values are
        /// manifest resource names. Only one entry also has a symbol resource.
        /// </summary>
        static Dictionary<string, string> assemblyNames = new Dictionary<string, string>();
        static Dictionary<string, string> symbolNames = new Dictionary<string, string>();

        static AssemblyLoader()
        {
            assemblyNames.Add("icsharpcode.sharpziplib", "costura.icsharpcode.sharpziplib.dll.zip");

            assemblyNames.Add("newtonsoft.json", "costura.newtonsoft.json.dll.zip");

            assemblyNames.Add("nknife.autoupdater", "costura.nknife.autoupdater.dll.zip");
            symbolNames.Add("nknife.autoupdater", "costura.nknife.autoupdater.pdb.zip");

            assemblyNames.Add("scintillanet", "costura.scintillanet.dll.zip");

            assemblyNames.Add("system.valuetuple", "costura.system.valuetuple.dll.zip");

        }

        /// <summary>
        ///   Installs the assembly loader.
        /// </summary>
        public static void Attach()
        {
            // Must be called before any code touches an embedded assembly. Calling it twice
            // subscribes the handler twice.
            AppDomain.CurrentDomain.AssemblyResolve += ResolveAssembly;
        }
    }
}
