using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Diagnostics;

/// <summary>
/// Resolves this assembly's own bundled libraries from manifest resources: it looks them up by
/// identity, decrypts and decompresses them as flagged, then loads them in memory or from an
/// extracted file.
/// </summary>
static class EmbeddedAssemblyLoader
{
    /// <summary>
    /// Flag value passed to MoveFileEx so that a call with a null target schedules deletion at the
    /// next restart.
    /// </summary>
    const int DelayUntilReboot = 4;

    [DllImport("kernel32.dll", EntryPoint = "MoveFileEx")]
    static extern bool MoveFileEx(string existingFileName, string newFileName, int flags);

    [MethodImpl(MethodImplOptions.NoInlining)]
    static bool IsTrustedCaller()
    {
        return IsCallerInOwnAssembly();
    }

    /// <summary>
    /// Stays out of line so the frame count below holds: frame 0 is this method, 1 is
    /// IsTrustedCaller, 2 is ParseManifestEntries, and 3 is whoever enumerated it.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    static bool IsCallerInOwnAssembly()
    {
        StackTrace trace = new StackTrace();
        StackFrame frame = trace.GetFrame(3);
        MethodBase method = frame == null ? null : frame.GetMethod();
        Type callerType = method == null ? null : method.DeclaringType;
        // A frame declared on RuntimeMethodHandle comes from a reflection invoke, so it is refused
        // even though that type's assembly is never this one.
        if (callerType == typeof(System.RuntimeMethodHandle))
            return false;
        if (callerType == null)
            return false;
        if (callerType.Assembly != typeof(EmbeddedAssemblyLoader).Assembly)
            return false;
        return true;
    }

    /// <summary>
    /// Call this before any type from a bundled library is touched; otherwise the runtime fails the
    /// bind before the handler can answer.
    /// </summary>
    internal static void RegisterAssemblyResolver()
    {
        AppDomain.CurrentDomain.AssemblyResolve += OnAssemblyResolve;
    }

    internal static Assembly LoadAssembly(string name)
    {
        return ResolveAssembly(name);
    }

    static Assembly OnAssemblyResolve(object sender, ResolveEventArgs args)
    {
        return ResolveAssembly(args.Name);
    }

    /// <summary>
    /// Returns null when no manifest entry matches or the resource is absent, so the runtime goes
    /// on with its normal failure.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    static Assembly ResolveAssembly(string name)
    {
        // The name is upper-cased before parsing, so lookups ignore case as long as the manifest
        // was built from upper-cased identities.
        LicenseSpec spec = new LicenseSpec(name.ToUpperInvariant());
        ManifestResources.ManifestEntry entry = null;
        // The version is left out of the key, so any requested version maps to the same bundled
        // entry.
        string identity = spec.BuildIdentityString(false);
        string encodedName = Convert.ToBase64String(Encoding.UTF8.GetBytes(identity));
        // Only the first match is used; later entries with the same encoded name are never
        // reached.
        foreach (ManifestResources.ManifestEntry candidate in ManifestResources.ParseManifestEntries(encodedName))
        {
            entry = candidate;
            break;
        }
        if (entry == null)
            return null;

        Dictionary<string, Assembly> dictionary = AssemblyCache.LoadedAssemblies;
        Assembly assembly;
        // The lock covers the whole load, so two threads that ask for the same library at once
        // still get one Assembly instance.
        lock (dictionary)
        {
            if (!dictionary.TryGetValue(entry.ResourceName, out assembly))
            {
                byte[] data = ManifestResources.ReadManifestResource(entry);
                if (data == null)
                    return null;
                bool loadFromFile = entry.RequiresFileLoad;
                if (!loadFromFile)
                {
                    try
                    {
                        // Loading from bytes is tried first; an image the runtime refuses from
                        // memory falls back to a file on disk.
                        assembly = Assembly.Load(data);
                    }
                    catch (FileLoadException)
                    {
                        loadFromFile = true;
                    }
                    catch (BadImageFormatException)
                    {
                        loadFromFile = true;
                    }
                }
                if (loadFromFile)
                {
                    try
                    {
                        // The true argument asks for the file and its folder to be deleted at the
                        // next reboot.
                        string path = ManifestResources.ExtractToDisk(entry, true, data);
                        assembly = Assembly.LoadFrom(path);
                    }
                    catch { }
                }
                dictionary.Add(entry.ResourceName, assembly);
            }
            return assembly;
        }
    }

    /// <summary>
    /// Keystream generator: the constructor runs the 256-step key schedule over the state, and each
    /// NextKeyByte call does one swap and returns one byte.
    /// </summary>
    sealed class Rc4Cipher
    {
        public Rc4Cipher(byte[] key)
        {
            // An empty key throws DivideByZeroException in the modulo below.
            int keyLength = key.Length;
            for (this.i = 0; this.i < 256; this.i++)
                this.state[this.i] = (byte)this.i;
            for (this.i = this.j = 0; this.i < 256; this.i++)
            {
                this.j = (this.j + key[this.i % keyLength] + this.state[this.i]) & 0xFF;
                this.Swap(this.i, this.j);
            }
        }

        void Swap(int first, int second)
        {
            byte temp = this.state[first];
            this.state[first] = this.state[second];
            this.state[second] = temp;
        }

        public byte NextKeyByte()
        {
            this.i = (this.i + 1) & 0xFF;
            this.j = (this.j + this.state[this.i]) & 0xFF;
            this.Swap(this.i, this.j);
            // The cast to byte wraps the sum into 0..255, so the index always falls inside the
            // state array.
            return this.state[(byte)(this.state[this.i] + this.state[this.j])];
        }

        byte[] state = new byte[256];
        int i, j;
    }

    /// <summary>
    /// Byte order is mixed, not little-endian: bytes b0 b1 b2 b3 give b0 | b2&lt;&lt;8 |
    /// b3&lt;&lt;16 | b1&lt;&lt;24, so 01 02 03 04 gives 0x02040301.
    /// </summary>
    static int ReadHeaderInt32(byte[] buffer, int offset)
    {
        return buffer[offset] | (buffer[offset + 1] << 24) | (buffer[offset + 2] << 8) | (buffer[offset + 3] << 16);
    }

    static int ReadLengthInt32(byte[] buffer, int offset)
    {
        return buffer[offset] | (buffer[offset + 1] << 24) | (buffer[offset + 2] << 8) | (buffer[offset + 3] << 16);
    }

    /// <summary>
    /// Layout: 4-byte tag, 4-byte uncompressed length in the same mixed order, then raw deflate
    /// data from offset 8.
    /// </summary>
    static byte[] Decompress(byte[] data)
    {
        int magic = ReadHeaderInt32(data, 0);
        if (magic != -1686991929)
            throw new Exception();
        int length = ReadLengthInt32(data, 4);
        Stream stream = new MemoryStream(data, false);
        stream.Position = 8;
        stream = new DeflateStream(stream, CompressionMode.Decompress);
        BinaryReader reader = new BinaryReader(stream);
        data = reader.ReadBytes(length);
        reader.Close();
        int readLength = data.Length;
        // A short read means the stream was truncated or the length field is wrong, and both cases
        // are rejected.
        if (readLength != length)
            throw new Exception();
        return data;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    static byte[] Decrypt(byte[] data)
    {
        string encodedKey = EncryptedResourceLoader.GetString(382292489);
        byte[] key = Convert.FromBase64String(encodedKey);
        // The decoded key is changed in place by KeyExpander.hfq before the cipher is seeded.
        KeyExpander.hfq(key);
        Rc4Cipher cipher = new Rc4Cipher(key);
        int length = data.Length;
        byte counter = 0;
        byte keyByte = 121;
        byte[] mask = new byte[8] { 0, 0, 0, 0, 0, 0, 0, 0 };
        for (int index = 0; index != length; index++)
        {
            // One keystream byte serves 32 data bytes: counter cycles 0..31 and a new byte is
            // drawn only when it wraps to 0.
            if (counter == 0)
                keyByte = cipher.NextKeyByte();
            counter++;
            if (counter == 32)
                counter = 0;
            data[index] ^= (byte)(keyByte ^ mask[index >> 2 & 3] ^ mask[counter & 3]);
        }
        return data;
    }

    /// <summary>
    /// Parsed form of an assembly display name: each comma-separated part is matched against known
    /// prefixes, and any part that matches none becomes Identity.
    /// </summary>
    struct LicenseSpec
    {
        public LicenseSpec(string text)
        {
            this = new LicenseSpec();
            this.RequiredVersion = new Version();
            this.Identity = string.Empty;
            foreach (string part in text.Split(new char[] { ',' }))
            {
                string item = part.Trim();
                if (item.StartsWith(EncryptedResourceLoader.GetString(382292023), StringComparison.OrdinalIgnoreCase))
                {
                    // A malformed version text makes the Version constructor throw, which fails
                    // the whole resolve.
                    this.RequiredVersion = new Version(item.Substring(EncryptedResourceLoader.GetString(382292023).Length));
                    this.HasVersion = true;
                }
                else if (item.StartsWith(EncryptedResourceLoader.GetString(382292040), StringComparison.OrdinalIgnoreCase))
                {
                    this.Licensee = item.Substring(EncryptedResourceLoader.GetString(382292040).Length);
                    if (this.Licensee.Equals(EncryptedResourceLoader.GetString(382292057), StringComparison.OrdinalIgnoreCase))
                        this.Licensee = null;
                    this.HasLicensee = true;
                }
                else if (item.StartsWith(EncryptedResourceLoader.GetString(382292075), StringComparison.OrdinalIgnoreCase))
                {
                    this.Edition = item.Substring(EncryptedResourceLoader.GetString(382292075).Length);
                    if (this.Edition.Equals(EncryptedResourceLoader.GetString(382292085), StringComparison.OrdinalIgnoreCase))
                        this.Edition = null;
                    this.HasEdition = true;
                }
                else
                    this.Identity = item;
            }
        }

        public string BuildIdentityString(bool includeVersion)
        {
            StringBuilder builder = new StringBuilder();
            builder.Append(this.Identity);
            // ResolveAssembly passes false, so the version never takes part in the lookup key.
            if (includeVersion)
                builder.Append(EncryptedResourceLoader.GetString(382292874)).Append(this.RequiredVersion);
            builder.Append(EncryptedResourceLoader.GetString(382292889)).Append(this.Licensee ?? EncryptedResourceLoader.GetString(382292904)).Append(EncryptedResourceLoader.GetString(382292922)).Append(this.Edition ?? EncryptedResourceLoader.GetString(382292930));
            return builder.ToString();
        }

        public Version RequiredVersion;
        public bool HasVersion;
        public string Identity;
        public string Licensee;
        public bool HasLicensee;
        public string Edition;
        public bool HasEdition;
    }

    static class AssemblyCache
    {
        /// <summary>
        /// Ordinal keys on resource names; it is guarded by locking the dictionary itself in
        /// ResolveAssembly.
        /// </summary>
        internal static readonly Dictionary<string, Assembly> LoadedAssemblies = new Dictionary<string, Assembly>(StringComparer.Ordinal);
    }

    static class ManifestResources
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static IEnumerable<ManifestEntry> ParseManifestEntries(string encodedName)
        {
            // Flat list: element 0 is the shared folder name, then groups of four starting at
            // index 1, of which only the first three are read (name, flagged resource name, file
            // name).
            string[] parts = EncryptedResourceLoader.GetString(382292744).Split(new char[] { ',' });
            // A null name lists every entry, but only for callers from this assembly; anyone else
            // gets an empty sequence.
            if (encodedName == null)
            {
                if (!IsTrustedCaller())
                    yield break;
            }
            string folderName = parts[0];
            for (int index = 1; index < parts.Length; index += 4)
            {
                string name = parts[index];
                if (encodedName != null && !name.Equals(encodedName, StringComparison.Ordinal))
                    continue;
                ManifestEntry entry = new ManifestEntry();
                entry.FolderName = folderName;
                entry.EncodedName = name;
                string resourceName = parts[index + 1];
                // An optional prefix before '|' holds flag letters: a means encrypted, b
                // compressed, c load from file, f use the resource name as the folder.
                int separator = resourceName.IndexOf('|');
                if (separator >= 0)
                {
                    string flags = resourceName.Substring(0, separator);
                    resourceName = resourceName.Substring(separator + 1);
                    entry.IsEncrypted = flags.IndexOf('a') != -1;
                    entry.IsCompressed = flags.IndexOf('b') != -1;
                    entry.RequiresFileLoad = flags.IndexOf('c') != -1;
                    entry.UsesResourceNameAsFolder = flags.IndexOf('f') != -1;
                }
                entry.ResourceName = resourceName;
                entry.EncodedFileName = parts[index + 2];
                yield return entry;
            }
        }

        internal static byte[] ReadManifestResource(ManifestEntry entry)
        {
            // Reads from the assembly that holds this code, not from the caller's assembly.
            Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(entry.ResourceName);
            if (stream == null)
                return null;
            int length = (int)stream.Length;
            byte[] data = new byte[length];
            // A single Read call is taken to fill the whole buffer.
            stream.Read(data, 0, length);
            stream.Dispose();
            // Decryption runs before decompression, so the compressed bytes are what get
            // encrypted.
            if (entry.IsEncrypted)
                data = EmbeddedAssemblyLoader.Decrypt(data);
            if (entry.IsCompressed)
                data = EmbeddedAssemblyLoader.Decompress(data);
            return data;
        }

        internal static string ExtractToDisk(ManifestEntry entry, bool deleteOnReboot, byte[] data)
        {
            string folderName = entry.UsesResourceNameAsFolder ? entry.ResourceName : entry.FolderName;
            string directory = Path.Combine(Path.GetTempPath(), folderName);
            try
            {
                Directory.CreateDirectory(directory);
            }
            catch
            {
                string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

                directory = Path.Combine(localAppData, EncryptedResourceLoader.GetString(382292706));
                directory = Path.Combine(directory, folderName);
                Directory.CreateDirectory(directory);
            }
            string filePath = Path.Combine(directory, entry.GetDecodedFileName());
            // A lock file beside the target keeps other processes from writing the same file at
            // once; an existing file is reused without being rewritten.
            FileLock fileLock = new FileLock(filePath + EncryptedResourceLoader.GetString(382292725));
            fileLock.Acquire();
            try
            {
                if (!File.Exists(filePath))
                {
                    // A null data argument makes this method read and decode the resource itself.
                    if (data == null)
                        data = ReadManifestResource(entry);
                    File.WriteAllBytes(filePath, data);
                    if (deleteOnReboot)
                    {
                        try
                        {
                            EmbeddedAssemblyLoader.MoveFileEx(filePath, null, DelayUntilReboot);
                            // The folder is queued after the file, so at reboot the file is
                            // removed before its folder is.
                            EmbeddedAssemblyLoader.MoveFileEx(directory, null, DelayUntilReboot);
                        }
                        catch { }
                    }
                }
            }
            finally
            {
                fileLock.Release();
            }
            return filePath;
        }

        internal static void DeleteExtracted(string filePath, bool deleteOnReboot)
        {
            bool fileDeleted = false;
            try
            {
                File.Delete(filePath);
                fileDeleted = true;
            }
            catch { }
            string directory = Path.GetDirectoryName(filePath);
            bool directoryDeleted = false;
            try
            {
                Directory.Delete(directory);
                fileDeleted = true;
            }
            catch { }
            if (deleteOnReboot)
            {
                if (!fileDeleted)
                {
                    try
                    {
                        EmbeddedAssemblyLoader.MoveFileEx(filePath, null, DelayUntilReboot);
                    }
                    catch { }
                }
                if (!directoryDeleted)
                {
                    try
                    {
                        EmbeddedAssemblyLoader.MoveFileEx(directory, null, DelayUntilReboot);
                    }
                    catch { }
                }
            }
        }

        internal struct FileLock
        {
            /// <summary>
            /// The path names a lock file that is opened with DeleteOnClose, so it disappears once
            /// the lock is released.
            /// </summary>
            public FileLock(string path)
            {
                this = new FileLock();
                this.path = path;
            }

            /// <summary>
            /// Returns false when this instance already holds the lock, or when the open fails
            /// because another holder has the file.
            /// </summary>
            public bool TryAcquire()
            {
                try
                {
                    if (this.stream != null)
                        return false;
                    this.stream = new FileStream(this.path, FileMode.OpenOrCreate, FileAccess.Write, FileShare.None, 0x80, FileOptions.DeleteOnClose);
                }
                catch
                {
                    return false;
                }
                return true;
            }

            /// <summary>
            /// Backs off 25, 50, 100, 200, then 250 ms per retry and throws TimeoutException after
            /// about 300 seconds of waiting.
            /// </summary>
            public void Acquire()
            {
                Stopwatch stopwatch = null;
                int delay = 25;
                int maxDelay = 250;
                while (!TryAcquire())
                {
                    if (stopwatch == null)
                    {
                        stopwatch = Stopwatch.StartNew();
                    }
                    else
                    {
                        if (stopwatch.Elapsed.TotalSeconds > 300)
                            throw new TimeoutException(string.Format(EncryptedResourceLoader.GetString(382292951), this.path));
                        if (delay < maxDelay)
                            delay = Math.Min(delay * 2, maxDelay);
                    }
                    Thread.Sleep(delay);
                }
            }

            public void Release()
            {
                if (this.stream != null)
                {
                    this.stream.Dispose();
                    this.stream = null;
                }
            }

            readonly string path;
            FileStream stream;
        }

        internal sealed class ManifestEntry
        {
            public string EncodedName;
            string decodedName;
            public string FolderName;
            public string ResourceName;
            public bool IsEncrypted;
            public bool IsCompressed;
            public bool RequiresFileLoad;
            public bool IsPreloadFlag;
            public bool IsDebugFlag;
            public bool UsesResourceNameAsFolder;
            public string EncodedFileName;
            string decodedFileName;

            /// <summary>
            /// Decoded once on first use and cached; invalid base64 throws FormatException.
            /// </summary>
            public string GetDecodedName()
            {
                if (this.decodedName == null)
                {
                    byte[] bytes = Convert.FromBase64String(this.EncodedName);
                    this.decodedName = Encoding.UTF8.GetString(bytes, 0, bytes.Length);
                }
                return this.decodedName;
            }

            public string GetDecodedFileName()
            {
                if (this.decodedFileName == null)
                {
                    byte[] bytes = Convert.FromBase64String(this.EncodedFileName);
                    this.decodedFileName = Encoding.UTF8.GetString(bytes, 0, bytes.Length);
                }
                return this.decodedFileName;
            }
        }
    }
}
