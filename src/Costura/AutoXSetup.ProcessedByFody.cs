/*
 * Makes assemblies embedded as resources in this executable available at run time. Attach runs
 * once. It records a target framework name when the AppDomain has none, then extracts each preload
 * resource into a hash-named folder under the temp directory while holding a named mutex. Existing
 * copies are checked against SHA-1 values and replaced on mismatch, and extracted .dll files are
 * loaded with LoadLibraryEx. Attach then hooks AssemblyResolve. From then on, ResolveAssembly
 * answers load requests from already-loaded assemblies or from that folder, and remembers names it
 * could not find.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace Costura
{
    static class AssemblyLoader
    {
        /// <summary>
        /// Guards nullCache, because resolve events can arrive on several threads.
        /// </summary>
        static object nullCacheLock;
        /// <summary>
        /// Full requested names that found no file. Repeat requests return null at once, without
        /// probing the disk again.
        /// </summary>
        static Dictionary<string, bool> nullCache;

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern IntPtr LoadLibraryEx(string lpFileName, IntPtr hReservedNull, uint dwFlags);

        [DllImport("kernel32.dll")]
        private static extern uint SetErrorMode(uint uMode);

        /// <summary>
        /// Folder for extracted files. Set by Attach before the resolver is hooked.
        /// </summary>
        static string tempBasePath;

        /// <summary>
        /// Resources extracted on every architecture. The two lists below hold extra
        /// per-pointer-size resources; the static constructor leaves them empty.
        /// </summary>
        static List<string> preloadList;
        static List<string> preload32List;
        static List<string> preload64List;

        /// <summary>
        /// Maps a resource name to the uppercase hex SHA-1 of its extracted file, in the format
        /// CalculateChecksum produces.
        /// </summary>
        static Dictionary<string, string> checksums;

        /// <summary>
        /// Maps a null culture to an empty string, so a missing culture and the invariant culture
        /// compare equal.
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
        /// Matches on simple name and culture only, case-insensitively. Version and public key are
        /// ignored, so any loaded version satisfies the request. The first match in GetAssemblies
        /// order wins.
        /// </summary>
        static Assembly ReadExistingAssembly(AssemblyName name)
        {
            var currentDomain = AppDomain.CurrentDomain;
            var assemblies = currentDomain.GetAssemblies();

            foreach (var assembly in assemblies)
            {
                var assemblyName = assembly.GetName();

                var cultureMatches = string.Equals(CultureToString(assemblyName.CultureInfo), CultureToString(name.CultureInfo), StringComparison.InvariantCultureIgnoreCase);
                var nameMatches = string.Equals(assemblyName.Name, name.Name, StringComparison.InvariantCultureIgnoreCase);

                if (nameMatches && cultureMatches)
                {
                    return assembly;
                }
            }

            return null;
        }

        /// <summary>
        /// The file name is the lower-cased simple name, prefixed by the culture name when there is
        /// one, e.g. 'fr-FR.mylib'. Probe order is base\name.dll, then base\name.exe, then base\32
        /// or 64\name.dll, then the same with .exe. The first file that exists is loaded with
        /// LoadFile.
        /// </summary>
        static Assembly ReadFromDiskCache(string tempBasePath, AssemblyName requestedAssemblyName)
        {
            var name = requestedAssemblyName.Name.ToLowerInvariant();
            if (requestedAssemblyName.CultureInfo != null && !string.IsNullOrEmpty(requestedAssemblyName.CultureInfo.Name))
            {
                name = requestedAssemblyName.CultureInfo.Name + "." + name;
            }

            var pointerSize = IntPtr.Size == 8 ? "64" : "32";

            var assemblyPath = Path.Combine(tempBasePath, name + ".dll");

            if (File.Exists(assemblyPath))
            {
                return Assembly.LoadFile(assemblyPath);
            }

            assemblyPath = Path.ChangeExtension(assemblyPath, "exe");

            if (File.Exists(assemblyPath))
            {
                return Assembly.LoadFile(assemblyPath);
            }

            assemblyPath = Path.Combine(Path.Combine(tempBasePath, pointerSize), name + ".dll");

            if (File.Exists(assemblyPath))
            {
                return Assembly.LoadFile(assemblyPath);
            }

            assemblyPath = Path.ChangeExtension(assemblyPath, "exe");

            if (File.Exists(assemblyPath))
            {
                return Assembly.LoadFile(assemblyPath);
            }

            return null;
        }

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

            var assembly = ReadFromDiskCache(tempBasePath, requestedAssemblyName);
            // Caches the miss before anything else, so a failing name is probed only once. Only
            // names flagged Retargetable then get one last Assembly.Load by name.
            if (assembly == null)
            {
                lock (nullCacheLock)
                {
                    nullCache[e.Name] = true;
                }

                if (requestedAssemblyName.Flags.HasFlag(AssemblyNameFlags.Retargetable))
                {
                    assembly = Assembly.Load(requestedAssemblyName);
                }
            }

            return assembly;
        }

        /// <summary>
        /// Registers the same three resources in both checksums and preloadList. Every preloaded
        /// resource therefore has a checksum entry, and InternalPreloadUnmanagedLibraries indexes
        /// that table without a guard.
        /// </summary>
        static AssemblyLoader()
        {
            nullCacheLock = new object();
            nullCache = new Dictionary<string, bool>();

            preloadList = new List<string>();
            preload32List = new List<string>();
            preload64List = new List<string>();

            checksums = new Dictionary<string, string>();
            checksums.Add("costura.costura.dll.compressed", "F1F25C01F6ACF33BDD62C4F82D3EF078E76F0906");
            checksums.Add("costura.newtonsoft.json.dll.compressed", "1E76E6099570EDE620B76ED47CF8D03A936D49F8");
            checksums.Add("costura.system.net.http.dll.compressed", "6D344A09471D8B4B849F16B0EEBBAFF8688A17CE");

            preloadList.Add("costura.costura.dll.compressed");
            preloadList.Add("costura.newtonsoft.json.dll.compressed");
            preloadList.Add("costura.system.net.http.dll.compressed");
        }

        static void CreateDirectory(string tempBasePath)
        {
            if (!Directory.Exists(tempBasePath))
            {
                Directory.CreateDirectory(tempBasePath);
            }
        }

        /// <summary>
        /// Turns a resource name into a path relative to tempBasePath. The 10 and 8 are the lengths
        /// of 'costura64.' or 'costura32.' and 'costura.', and 11 is the length of '.compressed'.
        /// Example: 'costura.newtonsoft.json.dll.compressed' becomes 'newtonsoft.json.dll', and
        /// 'costura64.x.dll' on a 64-bit process becomes '64\x.dll'. A prefix for the other pointer
        /// size is left unchanged.
        /// </summary>
        static string ResourceNameToPath(string lib)
        {
            var pointerSize = IntPtr.Size == 8 ? "64" : "32";

            var searchString = lib;
            if (lib.StartsWith("costura" + pointerSize + "."))
            {
                searchString = Path.Combine(pointerSize, lib.Substring(10));
            }
            else if (lib.StartsWith("costura."))
            {
                searchString = lib.Substring(8);
            }

            if (searchString.EndsWith(".compressed"))
            {
                searchString = searchString.Substring(0, searchString.Length - 11);
            }

            return searchString;
        }

        /// <summary>
        /// The sharing flags let the file be hashed while other handles write to or delete it. Each
        /// hash byte becomes two uppercase hex digits.
        /// </summary>
        static string CalculateChecksum(string filename)
        {
            using (var stream = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete))
            using (var bufferedStream = new BufferedStream(stream))
            using (var sha1 = new SHA1CryptoServiceProvider())
            {
                var hash = sha1.ComputeHash(bufferedStream);
                var formatted = new StringBuilder(2 * hash.Length);
                foreach (var b in hash)
                {
                    formatted.AppendFormat("{0:X2}", b);
                }

                return formatted.ToString();
            }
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

        /// <summary>
        /// A '.compressed' resource is inflated fully into memory, and the position is reset to 0
        /// so the caller reads from the start. The resource stream is disposed here, and the caller
        /// owns the returned stream.
        /// </summary>
        static Stream LoadStream(string fullName)
        {
            var thisAssembly = Assembly.GetExecutingAssembly();

            if (fullName.EndsWith(".compressed"))
            {
                using (var stream = thisAssembly.GetManifestResourceStream(fullName))
                using (var compressionStream = new DeflateStream(stream, CompressionMode.Decompress))
                {
                    var memStream = new MemoryStream();
                    CopyTo(compressionStream, memStream);
                    memStream.Position = 0;

                    return memStream;
                }
            }

            return thisAssembly.GetManifestResourceStream(fullName);
        }

        /// <summary>
        /// Runs in two passes. First, every file on disk is made to match: a copy with a wrong
        /// checksum is deleted and extracted again. Then every path ending in .dll is loaded with
        /// LoadLibraryEx. Load results are not checked.
        /// </summary>
        static void InternalPreloadUnmanagedLibraries(string tempBasePath, IList<string> libs, Dictionary<string, string> checksums)
        {
            foreach (var resourceName in libs)
            {
                var relativePath = ResourceNameToPath(resourceName);

                var resourceDest = Path.Combine(tempBasePath, relativePath);

                if (File.Exists(resourceDest))
                {
                    var checksum = CalculateChecksum(resourceDest);
                    if(checksum != checksums[resourceName])
                    {
                        File.Delete(resourceDest);
                    }
                }

                if(!File.Exists(resourceDest))
                {
                    using (var inStream = LoadStream(resourceName))
                    using (var outFile = File.OpenWrite(resourceDest))
                    {
                        CopyTo(inStream, outFile);
                    }
                }
            }

            // Changes the process error mode only for the loads below and restores the previous
            // mode afterwards.
            var old = SetErrorMode(0x8003);
            foreach (var resourceName in libs)
            {
                var relativePath = ResourceNameToPath(resourceName);

                if (relativePath.EndsWith(".dll"))
                {
                    var unmanagedDllPath = Path.Combine(tempBasePath, relativePath);
                    LoadLibraryEx(unmanagedDllPath, IntPtr.Zero, 8);
                }
            }

            SetErrorMode(old);
        }

        /// <summary>
        /// The hash-named mutex serialises extraction between processes sharing the folder. Waiting
        /// longer than 60 seconds throws TimeoutException. An abandoned mutex counts as acquired,
        /// and the mutex is released only if it was held.
        /// </summary>
        static void PreloadUnmanagedLibraries(string hash, string tempBasePath, List<string> libs, Dictionary<string, string> checksums)
        {
            var mutexname = "Costura" + hash;
            using (var mutex = new Mutex(false, mutexname))
            {
                var hasHandle = false;
                try
                {
                    try
                    {
                        hasHandle = mutex.WaitOne(60000, false);
                        if (hasHandle == false)
                            throw new TimeoutException("Timeout waiting for exclusive access");
                    }
                    catch (AbandonedMutexException)
                    {
                        hasHandle = true;
                    }

                    var pointerSize = IntPtr.Size == 8 ? "64" : "32";
                    // Directory.CreateDirectory also creates missing parent folders, so this
                    // prepares both tempBasePath and its 32 or 64 subfolder.
                    CreateDirectory(Path.Combine(tempBasePath, pointerSize));

                    InternalPreloadUnmanagedLibraries(tempBasePath, libs, checksums);
                }
                finally
                {
                    if (hasHandle)
                        mutex.ReleaseMutex();
                }
            }
        }

        /// <summary>
        /// Set to 1 by Interlocked.Exchange, so only the first call to Attach, even among
        /// concurrent calls, proceeds.
        /// </summary>
        static int isAttached;

        public static void Attach()
        {
            if (Interlocked.Exchange(ref isAttached, 1) == 1)
            {
                return;
            }

            var currentDomain = AppDomain.CurrentDomain;

            // Reads SetupInformation through reflection. If its TargetFrameworkName is null, the
            // calling assembly's TargetFrameworkAttribute value is stored as AppDomain data under
            // that name.
            var entry = currentDomain?.GetType()?.GetProperty("SetupInformation")?.GetValue(currentDomain);

            var targetFrameworkName = entry?.GetType()?.GetProperty("TargetFrameworkName");
            if(targetFrameworkName != null && targetFrameworkName.GetValue(entry) == null)
            {
                var assembly = Assembly.GetCallingAssembly();
                var targetFrameworkAttribute = assembly?.GetCustomAttribute(typeof(System.Runtime.Versioning.TargetFrameworkAttribute)) as System.Runtime.Versioning.TargetFrameworkAttribute;
                var frameworkName = targetFrameworkAttribute?.FrameworkName;
                if(frameworkName != null)
                {
                    currentDomain.SetData("TargetFrameworkName", frameworkName);
                }
            }

            const string hash = "D6BF4A17DBF7EC1132737580A54B7C8A";
            const string CreateDirectoryLibs = @"Costura";
            var subDirectory = Path.Combine(Path.GetTempPath(), CreateDirectoryLibs);
            // The same hash names both the folder and the mutex.
            tempBasePath = Path.Combine(subDirectory, hash);

            // The architecture-specific resources come first, then the shared list.
            var libs = IntPtr.Size == 8 ? preload64List : preload32List;
            var preload = new List<string>();
            preload.AddRange(libs);
            preload.AddRange(preloadList);
            PreloadUnmanagedLibraries(hash, tempBasePath, preload, checksums);

            // The resolver is hooked only after extraction, so every lookup it makes sees the
            // prepared folder.
            currentDomain.AssemblyResolve += ResolveAssembly;
        }
    }
}

class AutoXSetup_ProcessedByFody
{
    internal const string FodyVersion = "6.5.5.0";
    internal const string Costura     = "5.7.0";
}
