/*
 * Wraps a native decompressor that ships as an embedded resource. On first use it is extracted to
 * a per-user folder named by its SHA-256, verified, loaded, and bound to two exported functions
 * under a lock. Decode hands back input that already looks like text starting with '{' or '['
 * unchanged; otherwise it calls the bound decoder and requires exactly the expected output size.
 * Store does not compress. It splits input into 256 KiB pieces, each prefixed by two fixed bytes,
 * so its output is always larger than its input.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace PBZSaveTool.Codec
{
    internal static class OozNative
    {
        private const string ResourceName = "PBZSaveTool.OozDecode.dll";
        /// <summary>
        /// Guards the one-time load in EnsureLoaded so concurrent first callers bind the decoder
        /// only once.
        /// </summary>
        private static readonly object Sync = new object();
        /// <summary>
        /// Assigned last in EnsureLoaded, so a non-null value means the module was hashed, loaded
        /// and ABI-checked.
        /// </summary>
        private static DecodeFunction decoder;
        private static IntPtr module = IntPtr.Zero;

        /// <summary>
        /// The arrays marshal as pointers to their contents; Decode accepts the call only when the
        /// returned count equals outputSize.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate long DecodeFunction(byte[] input, UIntPtr inputSize, byte[] output, UIntPtr outputSize);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate uint VersionFunction();
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr LoadLibrary(string path);
        [DllImport("kernel32.dll", ExactSpelling = true, CharSet = CharSet.Ansi, SetLastError = true)]
        private static extern IntPtr GetProcAddress(IntPtr module, string name);

        /// <summary>
        /// Produces 64 lowercase hex characters; used to name the extraction folder, to compare
        /// file contents and for PBZSave.OriginalSha256.
        /// </summary>
        internal static string Hash(byte[] value)
        {
            using (SHA256 sha = SHA256.Create())
            {
                StringBuilder builder = new StringBuilder();
                foreach (byte b in sha.ComputeHash(value)) builder.Append(b.ToString("x2"));
                return builder.ToString();
            }
        }

        private static void EnsureLoaded()
        {
            lock (Sync)
            {
                if (decoder != null) return;
                // Only 64-bit processes may load the decoder; a 32-bit process fails before
                // anything is written to disk.
                if (IntPtr.Size != 8) throw new PlatformNotSupportedException("请使用 64 位 Windows。");
                byte[] bytes;
                using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(ResourceName))
                {
                    // A missing resource, or one over 16 MiB, is rejected before being copied into
                    // memory.
                    if (stream == null || stream.Length > 16 * 1024 * 1024) throw new InvalidDataException("工具中的解码组件缺失。");
                    using (MemoryStream memory = new MemoryStream())
                    {
                        stream.CopyTo(memory);
                        bytes = memory.ToArray();
                    }
                }
                string expected = Hash(bytes);
                // Naming the folder by content hash means a different embedded DLL is extracted to
                // a different folder.
                string directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PBZSaveTool", "native", expected);
                Directory.CreateDirectory(directory);
                string path = Path.Combine(directory, "OozDecode.dll");
                // Rewrites only when the file is absent or its content differs, e.g. a truncated
                // earlier write.
                if (!File.Exists(path) || Hash(File.ReadAllBytes(path)) != expected)
                {
                    // Writing a uniquely named temporary file first means path only receives a
                    // complete copy through the move; finally removes the leftover if the move
                    // fails.
                    string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
                    File.WriteAllBytes(temporary, bytes);
                    try
                    {
                        if (File.Exists(path)) File.Delete(path);
                        File.Move(temporary, path);
                    }
                    finally { if (File.Exists(temporary)) File.Delete(temporary); }
                }
                // Re-hashes after any rewrite so the file given to LoadLibrary is the one that
                // matched the resource.
                if (Hash(File.ReadAllBytes(path)) != expected) throw new InvalidDataException("解码组件校验失败。");
                module = LoadLibrary(path);
                if (module == IntPtr.Zero) throw new InvalidDataException("解码组件载入失败，Windows 错误 " + Marshal.GetLastWin32Error());
                IntPtr decodePtr = GetProcAddress(module, "pbz_ooz_decode");
                IntPtr versionPtr = GetProcAddress(module, "pbz_ooz_abi_version");
                if (decodePtr == IntPtr.Zero || versionPtr == IntPtr.Zero) throw new InvalidDataException("解码组件版本不正确。");
                VersionFunction version = (VersionFunction)Marshal.GetDelegateForFunctionPointer(versionPtr, typeof(VersionFunction));
                // Version 1 is the only interface the DecodeFunction signature is bound for.
                if (version() != 1) throw new InvalidDataException("解码组件接口版本不受支持。");
                decoder = (DecodeFunction)Marshal.GetDelegateForFunctionPointer(decodePtr, typeof(DecodeFunction));
            }
        }

        internal static byte[] Decode(byte[] input, int outputSize)
        {
            // Accepts 1 byte to 64 MiB, the same range PBZSave enforces on RawSize.
            if (outputSize <= 0 || outputSize > 64 * 1024 * 1024) throw new InvalidDataException("存档分块大小超出支持范围。");
            // Input of exactly the expected length starting with '{' or '[' is treated as already
            // plain and returned as a copy, without loading native code.
            if (input.Length == outputSize && input.Length > 0 && (input[0] == (byte)'{' || input[0] == (byte)'[')) return (byte[])input.Clone();
            EnsureLoaded();
            byte[] output = new byte[outputSize];
            long decodedSize = decoder(input, (UIntPtr)(uint)input.Length, output, (UIntPtr)(uint)outputSize);
            if (decodedSize != outputSize)
                throw new InvalidDataException("存档压缩数据解码失败（" + decodedSize + "），未执行写入。");
            return output;
        }

        /// <summary>
        /// For 600,000 bytes the pieces are 262,144, 262,144 and 75,712 bytes, each preceded by two
        /// header bytes, giving 600,006 bytes.
        /// </summary>
        internal static byte[] Store(byte[] input)
        {
            if (input.Length <= 0 || input.Length > 64 * 1024 * 1024) throw new InvalidDataException("存档分块大小超出支持范围。");
            using (MemoryStream output = new MemoryStream())
            {
                const int BlockSize = 0x40000;
                for (int offset = 0; offset < input.Length; offset += BlockSize)
                {
                    output.WriteByte(0xCC);
                    output.WriteByte(0x0A);
                    output.Write(input, offset, Math.Min(BlockSize, input.Length - offset));
                }
                return output.ToArray();
            }
        }
    }
}
