/*
 * Performs AES-256-GCM through the Windows CNG bcrypt API. Each Transform call opens the AES
 * provider, switches it to GCM and imports the 32-byte key. It then pins nonce and tag so their
 * addresses can go into the authenticated-mode structure, runs one encrypt or decrypt, and
 * releases everything in finally. No associated data is used. On encryption the tag array receives
 * the computed tag; on decryption it is the tag checked, and a mismatch surfaces as
 * InvalidDataException.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace PBZSaveTool.Codec
{
    internal static class WindowsGcm
    {
        [DllImport("bcrypt.dll", CharSet = CharSet.Unicode)]
        private static extern int BCryptOpenAlgorithmProvider(out IntPtr handle, string algorithm, string provider, int flags);
        [DllImport("bcrypt.dll", CharSet = CharSet.Unicode)]
        private static extern int BCryptSetProperty(IntPtr handle, string property, byte[] value, int size, int flags);
        [DllImport("bcrypt.dll")]
        private static extern int BCryptGenerateSymmetricKey(IntPtr algorithm, out IntPtr key, IntPtr keyObject, int keyObjectSize, byte[] secret, int secretSize, int flags);
        [DllImport("bcrypt.dll")]
        private static extern int BCryptEncrypt(IntPtr key, byte[] input, int inputSize, ref AuthenticatedMode mode, IntPtr iv, int ivSize, byte[] output, int outputSize, out int written, int flags);
        [DllImport("bcrypt.dll")]
        private static extern int BCryptDecrypt(IntPtr key, byte[] input, int inputSize, ref AuthenticatedMode mode, IntPtr iv, int ivSize, byte[] output, int outputSize, out int written, int flags);
        [DllImport("bcrypt.dll")]
        private static extern int BCryptDestroyKey(IntPtr key);
        [DllImport("bcrypt.dll")]
        private static extern int BCryptCloseAlgorithmProvider(IntPtr algorithm, int flags);

        /// <summary>
        /// Output length equals input length since GCM adds no padding; wrong key, nonce or tag
        /// lengths fail before any native call.
        /// </summary>
        internal static byte[] Transform(byte[] keyBytes, byte[] input, byte[] nonce, byte[] tag, bool encrypt)
        {
            if (keyBytes.Length != 32 || nonce.Length != 12 || tag.Length != 16) throw new InvalidDataException("AES-GCM 参数长度不正确。");
            IntPtr algorithm = IntPtr.Zero;
            IntPtr key = IntPtr.Zero;
            GCHandle nonceHandle = new GCHandle();
            GCHandle tagHandle = new GCHandle();
            try
            {
                Ensure(BCryptOpenAlgorithmProvider(out algorithm, "AES", null, 0), "打开 AES");
                // The property value must be a null-terminated UTF-16 string, hence
                // Encoding.Unicode and the explicit terminator.
                byte[] mode = Encoding.Unicode.GetBytes("ChainingModeGCM\0");
                Ensure(BCryptSetProperty(algorithm, "ChainingMode", mode, mode.Length, 0), "设置 GCM");
                // Passing no key-object buffer lets CNG allocate it; the handle is destroyed in
                // finally.
                Ensure(BCryptGenerateSymmetricKey(algorithm, out key, IntPtr.Zero, 0, keyBytes, keyBytes.Length, 0), "创建密钥");
                // Pinning stops the arrays moving while bcrypt holds their raw addresses.
                nonceHandle = GCHandle.Alloc(nonce, GCHandleType.Pinned);
                tagHandle = GCHandle.Alloc(tag, GCHandleType.Pinned);
                AuthenticatedMode authMode = new AuthenticatedMode();
                // Size and Version 1 identify the structure layout to CNG; unused fields stay
                // zero.
                authMode.Size = Marshal.SizeOf(typeof(AuthenticatedMode));
                authMode.Version = 1;
                authMode.Nonce = nonceHandle.AddrOfPinnedObject();
                authMode.NonceSize = nonce.Length;
                authMode.Tag = tagHandle.AddrOfPinnedObject();
                authMode.TagSize = tag.Length;
                byte[] output = new byte[input.Length];
                int written;
                // The IV arguments are empty because the nonce travels in authMode.
                int result = encrypt
                    ? BCryptEncrypt(key, input, input.Length, ref authMode, IntPtr.Zero, 0, output, output.Length, out written, 0)
                    : BCryptDecrypt(key, input, input.Length, ref authMode, IntPtr.Zero, 0, output, output.Length, out written, 0);
                if (result != 0) throw new InvalidDataException(encrypt ? "存档加密失败。" : "存档认证失败：文件损坏或格式不受支持。");
                if (written != output.Length) throw new InvalidDataException("存档加密数据长度不一致。");
                return output;
            }
            finally
            {
                // Each release is conditional, so a failure at any step frees only what was
                // acquired.
                if (nonceHandle.IsAllocated) nonceHandle.Free();
                if (tagHandle.IsAllocated) tagHandle.Free();
                if (key != IntPtr.Zero) BCryptDestroyKey(key);
                if (algorithm != IntPtr.Zero) BCryptCloseAlgorithmProvider(algorithm, 0);
            }
        }

        /// <summary>
        /// Any non-zero status is treated as failure and reported in hex.
        /// </summary>
        private static void Ensure(int status, string operation)
        {
            if (status != 0) throw new CryptographicException(operation + "失败，状态码 0x" + status.ToString("X8"));
        }

        /// <summary>
        /// Sequential layout mirrors the native authenticated cipher mode info structure field for
        /// field.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct AuthenticatedMode
        {
            public int Size;
            public int Version;
            public IntPtr Nonce;
            public int NonceSize;
            public IntPtr AssociatedData;
            public int AssociatedDataSize;
            public IntPtr Tag;
            public int TagSize;
            public IntPtr MacContext;
            public int MacContextSize;
            public int AssociatedDataCount;
            public ulong DataCount;
            public int Flags;
        }
    }
}
