using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Text;
using System.Runtime.InteropServices;

/// <summary>
/// Resolves assemblies that the runtime could not find by loading them from this assembly's
/// manifest resources. Each result is cached by resource id.
/// </summary>
internal static class EmbeddedAssemblyLoader
{
    /// <summary>
    /// Moves the specified file to a new location, providing the option to specify a new file name.
    /// </summary>
    /// <param name="lpExistingFileName">The name of the existing file.</param>
    /// <param name="lpNewFileName">The new name of the file to move.</param>
    /// <param name="dwFlags">Flags.</param>
    /// <returns>True if successful or false otherwise.</returns>
    [DllImport("kernel32.dll", EntryPoint = "MoveFileEx")]
    static extern bool MoveFileEx(string lpExistingFileName, string lpNewFileName, int dwFlags);

    internal static void RegisterResolver()
    {
        // AssemblyResolve is raised only after normal probing fails. Calling this twice would
        // subscribe the handler twice.
        AppDomain.CurrentDomain.AssemblyResolve += OnResolveAssembly;
    }


    [MethodImpl(MethodImplOptions.NoInlining)]
    static Assembly OnResolveAssembly(object sender, ResolveEventArgs args)
    {
        AssemblyNameInfo reqName = new AssemblyNameInfo(args.Name);
        // The version is left out, so every requested version of a listed assembly maps to the
        // same entry.
        string shortName = reqName.ToFullName(false);
        // Table entries hold the Base64 of the UTF-8 name and are compared ordinally, so they must
        // be built with exactly this encoding.
        string encodedName = Convert.ToBase64String(Encoding.UTF8.GetBytes(shortName));
        // The list is read in triples: encoded name, resource id, encoded file name. Its length
        // must be a multiple of three because i + 1 and i + 2 are read.
        string[] list = StringTable.Get(555713267).Split(new char[] { ',' });

        bool decrypt = false;
        bool inflate = false;
        bool loadFromFile = false;

        string rid = null;
        string altName = null;
        for (int i = 0; i < list.Length; i += 3)
        {
            if (list[i].Equals(encodedName, StringComparison.Ordinal))
            {
                rid = list[i + 1];
                altName = list[i + 2];
                // An optional flag prefix ends at '|'. 'a' means decrypt, 'b' means inflate, and
                // 'c' means load from a file on disk. For example "ab|res" gives rid "res" with
                // both decrypt and inflate set.
                int index = rid.IndexOf('|');
                if (index >= 0)
                {
                    string flags = rid.Substring(0, index);
                    rid = rid.Substring(index + 1);
                    decrypt = flags.IndexOf('a') != -1;
                    inflate = flags.IndexOf('b') != -1;
                    loadFromFile = flags.IndexOf('c') != -1;
                }
                break;
            }
        }
        // Returning null leaves the request to other handlers or to the normal load failure.
        if (rid == null)
        {
            return null;
        }

        Dictionary<string, Assembly> cache = AssemblyCache.Cache;
        // The lock makes concurrent resolves read and load each resource only once. A null result
        // is cached too, so a failed load is not retried.
        lock (cache)
        {
            Assembly asm;
            if (!cache.TryGetValue(rid, out asm))
            {
                Stream data = Assembly.GetExecutingAssembly().GetManifestResourceStream(rid);
                if (data == null)
                {
                    return null;
                }
                int asmLen = (int)data.Length;
                byte[] asmData = new byte[asmLen];
                data.Read(asmData, 0, asmLen);
                data.Dispose();
                // Decryption must run before inflation. Swapping these two steps would feed
                // ciphertext to the deflate reader.
                if (decrypt)
                {
                    asmData = Decrypt(asmData);
                }
                if (inflate)
                {
                    asmData = Inflate(asmData);
                }
                asmLen = asmData.Length;
                byte[] asciiBuffer = Convert.FromBase64String(altName);
                altName = Encoding.UTF8.GetString(asciiBuffer, 0, asciiBuffer.Length);

                // The assembly is first loaded from memory. A load or image-format error falls
                // back to writing it to disk.
                if (!loadFromFile)
                {
                    try
                    {
                        asm = Assembly.Load(asmData);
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
                        // A folder per resource id keeps same-named files from different resources
                        // apart. An existing file is reused, not overwritten.
                        string basePath = Path.Combine(Path.GetTempPath(), rid);
                        Directory.CreateDirectory(basePath);
                        string path = Path.Combine(basePath, altName);
                        if (!File.Exists(path))
                        {
                            data = File.Create(path);
                            data.Write(asmData, 0, asmLen);
                            data.Dispose();
                            try
                            {
                                MoveFileEx(path, null, 0x00000004); // Delete on reboot
                                MoveFileEx(basePath, null, 0x00000004); // Delete on reboot
                            }
                            catch
                            { 
                            }
                        }
                        // Any disk or load failure is swallowed, leaving asm null, and that null
                        // is what gets cached.
                        asm = Assembly.LoadFrom(path);
                    }
                    catch
                    {
                    }
                }
                cache.Add(rid, asm);
            }
            return asm;
        }
    }

    /// <summary>
    /// Each comma-separated part is matched against known prefixes. Any part without one becomes
    /// Name, so the last such part wins.
    /// </summary>
    private struct AssemblyNameInfo
    {
        public System.Version Version;
        public string Name;
        public string Culture;
        public string PublicKeyToken;

        public AssemblyNameInfo(string s)
        {
            Version = new System.Version();
            Name = string.Empty;
            Culture = null;
            PublicKeyToken = null;
            string[] parts = s.Split(',');
            string part;
            foreach (string itm in parts)
            {
                part = itm.Trim();
                if (part.StartsWith(StringTable.Get(555713130), System.StringComparison.Ordinal))
                {
                    this.Version = new System.Version(part.Substring(StringTable.Get(555713130).Length));
                }
                else if (part.StartsWith(StringTable.Get(555713147), System.StringComparison.Ordinal))
                {
                    this.Culture = part.Substring(StringTable.Get(555713147).Length);
                    // A sentinel value is stored as null, and ToFullName writes the sentinel back,
                    // so round-tripping keeps the text unchanged.
                    if (this.Culture == StringTable.Get(555713160))
                        this.Culture = null;
                }
                else if (part.StartsWith(StringTable.Get(555713182), System.StringComparison.Ordinal))
                {
                    this.PublicKeyToken = part.Substring(StringTable.Get(555713182).Length);
                    if (this.PublicKeyToken == StringTable.Get(555713204))
                        this.PublicKeyToken = null;
                }
                else
                {
                    this.Name = part;
                }
            }
        }

        /// <summary>
        /// The output must match the table's names exactly once encoded, including separators and
        /// sentinel values.
        /// </summary>
        public string ToFullName(bool appendVersion)
        {
            StringBuilder builder = new StringBuilder();
            builder.Append(Name);
            if (appendVersion)
            {
                builder.Append(StringTable.Get(555713209)).Append(this.Version);
            }
            builder.Append(StringTable.Get(555713224)).Append(this.Culture ?? StringTable.Get(555713160));
            builder.Append(StringTable.Get(555713243)).Append(this.PublicKeyToken ?? StringTable.Get(555713204));
            return builder.ToString();
        }
    }

    private static class AssemblyCache
    {
        internal static readonly Dictionary<string, Assembly> Cache = new Dictionary<string, Assembly>(StringComparer.Ordinal);
    }


    /// <summary>
    /// The byte order is unusual: byte 0 holds bits 0-7, byte 2 bits 8-15, byte 3 bits 16-23, and
    /// byte 1 bits 24-31. For example, bytes 01 02 03 04 give 0x02040301.
    /// </summary>
    private static int ReadInt32(byte[] a, int startIndex)
    {
        return unchecked((int)(a[startIndex] | a[startIndex + 1] << 24 | a[startIndex + 2] << 8 | a[startIndex + 3] << 16));
    }


    /// <summary>
    /// Header layout: a 4-byte marker, then a 4-byte output length, both in ReadInt32 order,
    /// followed by raw deflate data from offset 8. A marker mismatch throws.
    /// </summary>
    static byte[] Inflate(byte[] a)
    {
        int marker = ReadInt32(a, 0);
        if (marker != -1686991929)
        {
            throw new Exception();
        }
        int length = ReadInt32(a, 4);
        Stream stream = new MemoryStream(a, false);
        stream.Position = 8L;
        stream = new DeflateStream(stream, CompressionMode.Decompress);
        a = new byte[length];
        // A deflate read may return fewer bytes than asked for, so it is repeated until the
        // whole output is in.
        int read = 0, n;
        while (read < length && (n = stream.Read(a, read, length - read)) > 0)
        {
            read += n;
        }
        return a;
    }




    /// <summary>
    /// RC4 keystream generator. The key must be non-empty, or the modulo in the key schedule
    /// divides by zero.
    /// </summary>
    private sealed class Rc4Generator
    {
        private int i;
        private int j;
        private byte[] s = new byte[256];

        public Rc4Generator(byte[] key)
        {
            int num = key.Length;
            for (this.i = 0; this.i < 256; this.i++)
            {
                this.s[this.i] = (byte)this.i;
            }
            this.i = (this.j = 0);
            while (this.i < 256)
            {
                // '&' binds looser than '+', so the whole sum is reduced to 0-255.
                this.j = this.j + key[this.i % num] + this.s[this.i] & 255;
                this.Swap(this.i, this.j);
                this.i++;
            }
        }

        private void Swap(int i, int j)
        {
            byte b = this.s[i];
            this.s[i] = this.s[j];
            this.s[j] = b;
        }

        public byte NextByte()
        {
            this.i = (this.i + 1 & 255);
            this.j = this.j + (int)this.s[this.i] & 255;
            this.Swap(this.i, this.j);
            return this.s[(int)((this.s[this.i] + this.s[this.j] & 255))];
        }
    }


    [MethodImpl(MethodImplOptions.NoInlining)]
    static byte[] Decrypt(byte[] a)
    {
        string encodedKey = StringTable.Get(555713403);
        byte[] key = Convert.FromBase64String(encodedKey);
        Verifier.ek(key);
        Rc4Generator rc4 = new Rc4Generator(key);
        int len = a.Length;
        byte inx = 0;
        byte acc = 121;
        byte[] maskKey = new byte[] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };

        for (int i = 0; i != len; i++)
        {
            // One keystream byte is drawn per 32-byte block. inx runs 1 to 31 and then wraps to 0,
            // so bytes are drawn at i = 0, 32, 64, and so on.
            if (inx == 0)
            {
                acc = rc4.NextByte();
            }
            inx = (byte)(inx + 1);
            if (inx == 32) { inx = 0; }
            a[i] = (byte)(a[i] ^ (byte)(acc ^ maskKey[(i >> 2) & 3] ^ maskKey[inx & 3]));
        }
        return a;
    }
}
