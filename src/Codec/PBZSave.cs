/*
 * Parses, reads and rebuilds an encrypted save container. A 12-byte header holds the magic,
 * version bytes, record count and length of a sealed index. Once unsealed, the index repeats that
 * header and then lists each record's name, raw size, offset and sealed size. Every sealed piece
 * is AES-GCM with a random nonce via WindowsGcm, and record payloads are decoded by OozNative. The
 * constructor validates the whole layout up front. GetPlain decodes and caches lazily, and Build
 * reseals changed records and patches index numbers in place, leaving names and order intact.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace PBZSaveTool.Codec
{
    public sealed class PBZSave
    {
        private const int MaximumFileSize = 128 * 1024 * 1024;
        /// <summary>
        /// Private copy of the input; Entry.Record slices and every rebuild's header come from it.
        /// </summary>
        private readonly byte[] original;
        /// <summary>
        /// Unsealed index, kept so Build can patch numbers at each NumericPosition and reseal it.
        /// </summary>
        private readonly byte[] index;
        private readonly List<Entry> records = new List<Entry>();
        /// <summary>
        /// Filled by GetPlain; callers always receive clones, so cached arrays stay unchanged.
        /// </summary>
        private readonly Dictionary<string, byte[]> plain = new Dictionary<string, byte[]>(StringComparer.Ordinal);
        private readonly Dictionary<string, Entry> byName = new Dictionary<string, Entry>(StringComparer.Ordinal);
        private readonly ReadOnlyCollection<string> names;
        /// <summary>
        /// Throws on invalid UTF-8, so a malformed record name fails the load instead of becoming
        /// U+FFFD.
        /// </summary>
        private static readonly UTF8Encoding StrictUtf8 = new UTF8Encoding(false, true);
        private static readonly byte[] Key = KeyBytes();

        public IList<string> RecordNames { get { return names; } }
        /// <summary>
        /// Returns a fresh copy on each call so callers cannot alter the stored bytes.
        /// </summary>
        public byte[] OriginalBytes { get { return (byte[])original.Clone(); } }
        public string OriginalSha256 { get { return OozNative.Hash(original); } }

        public static PBZSave Load(string path)
        {
            FileInfo info = new FileInfo(path);
            // Checks the size on disk before reading, so files over 128 MiB are never read into
            // memory.
            if (info.Length < 48 || info.Length > MaximumFileSize) throw new InvalidDataException("文件大小不符合 PBZS 存档格式。");
            return new PBZSave(File.ReadAllBytes(path));
        }

        public static PBZSave Load(byte[] bytes)
        {
            return new PBZSave(bytes);
        }

        private PBZSave(byte[] bytes)
        {
            if (bytes == null || bytes.Length < 48 || bytes.Length > MaximumFileSize) throw new InvalidDataException("存档文件大小不正确。");
            original = (byte[])bytes.Clone();
            // Byte 4 must be 3 (container version) and byte 5 must be 1 (key version).
            if (!Magic(original, 0) || original[4] != 3 || original[5] != 1)
                throw new InvalidDataException("仅支持 PBZS 版本 3、密钥版本 1 的存档。");
            // Header fields are little-endian: record count as 16 bits at 6, sealed index length
            // as 32 bits at 8.
            int recordCount = U16(original, 6);
            int indexContainerSize = I32(original, 8);
            // 36 is the smallest sealed container: 8 header bytes, 12 nonce bytes and 16 tag bytes
            // with an empty payload.
            if (recordCount < 1 || recordCount > 1024 || indexContainerSize < 36 || indexContainerSize > 4 * 1024 * 1024 || 12L + indexContainerSize > original.Length)
                throw new InvalidDataException("存档目录长度不正确。");
            index = Unseal(Slice(original, 12, indexContainerSize));
            if (index.Length < 12) throw new InvalidDataException("存档目录过短。");
            // The unsealed index must start with the file's own 12 header bytes, tying the
            // authenticated index to the plain outer header.
            for (int i = 0; i < 12; i++) if (index[i] != original[i]) throw new InvalidDataException("存档内外目录头不一致。");
            int offsetInIndex = 12;
            long expectedRecordOffset = 0;
            List<string> order = new List<string>();
            // Each entry is a 2-byte name length, the UTF-8 name, version bytes 2 and 1, then
            // three 32-bit numbers; the +14 check covers those trailing 14 bytes.
            while (offsetInIndex < index.Length)
            {
                int nameLength = U16(index, offsetInIndex);
                offsetInIndex += 2;
                if (nameLength < 1 || nameLength > 1024 || offsetInIndex + nameLength + 14 > index.Length) throw new InvalidDataException("存档目录条目不正确。");
                Entry entry = new Entry();
                entry.Name = StrictUtf8.GetString(index, offsetInIndex, nameLength);
                offsetInIndex += nameLength;
                if (index[offsetInIndex] != 2 || index[offsetInIndex + 1] != 1) throw new InvalidDataException("不支持的存档压缩版本。");
                offsetInIndex += 2;
                // Remembers where the three numbers sit so Build can overwrite them without
                // re-serialising the entry.
                entry.NumericPosition = offsetInIndex;
                entry.RawSize = I32(index, offsetInIndex);
                entry.Offset = I32(index, offsetInIndex + 4);
                entry.EncryptedSize = I32(index, offsetInIndex + 8);
                offsetInIndex += 12;
                // Offsets are relative to the end of the sealed index; long arithmetic keeps the
                // bound check from overflowing.
                if (entry.RawSize < 1 || entry.RawSize > 64 * 1024 * 1024 || entry.EncryptedSize < 36 || entry.Offset < 0 || 12L + indexContainerSize + entry.Offset + entry.EncryptedSize > original.Length)
                    throw new InvalidDataException("存档分块越界。");
                if (byName.ContainsKey(entry.Name)) throw new InvalidDataException("存档分块名称重复。");
                entry.Record = Slice(original, 12 + indexContainerSize + entry.Offset, entry.EncryptedSize);
                records.Add(entry);
                byName.Add(entry.Name, entry);
                order.Add(entry.Name);
            }
            if (records.Count != recordCount) throw new InvalidDataException("存档分块数量不一致。");
            // Walking records in offset order proves they tile the data region: sizes 100 and 60
            // at offsets 0 and 100 pass, while a second offset of 104 or 96 fails.
            List<Entry> contiguous = new List<Entry>(records);
            contiguous.Sort(delegate(Entry a, Entry b) { return a.Offset.CompareTo(b.Offset); });
            foreach (Entry entry in contiguous)
            {
                if (entry.Offset != expectedRecordOffset) throw new InvalidDataException("存档分块存在空洞或重叠。");
                expectedRecordOffset = checked(expectedRecordOffset + entry.EncryptedSize);
            }
            // Together with the tiling check, this rejects any bytes after the last record.
            if (12L + indexContainerSize + expectedRecordOffset != original.Length) throw new InvalidDataException("存档有未识别的尾部数据。");
            names = new ReadOnlyCollection<string>(order);
        }

        /// <summary>
        /// Unseals and decodes on first use; if either step throws, nothing is cached for that
        /// name.
        /// </summary>
        public byte[] GetPlain(string name)
        {
            Entry entry;
            if (!byName.TryGetValue(name, out entry)) throw new KeyNotFoundException("存档分块不存在：" + name);
            byte[] result;
            if (!plain.TryGetValue(name, out result))
            {
                result = OozNative.Decode(Unseal(entry.Record), entry.RawSize);
                plain.Add(name, result);
            }
            return (byte[])result.Clone();
        }

        /// <summary>
        /// Returns the original bytes when nothing actually changes. Otherwise records keep their
        /// offset order, replaced ones go through Store and a fresh seal, and untouched ones reuse
        /// their original sealed bytes.
        /// </summary>
        public byte[] Build(IDictionary<string, byte[]> replacements)
        {
            if (replacements == null || replacements.Count == 0) return OriginalBytes;
            Dictionary<string, byte[]> normalized = new Dictionary<string, byte[]>(StringComparer.Ordinal);
            foreach (KeyValuePair<string, byte[]> replacement in replacements)
            {
                if (!byName.ContainsKey(replacement.Key)) throw new InvalidDataException("不能增加未知存档分块。");
                if (replacement.Value == null || replacement.Value.Length < 1 || replacement.Value.Length > 64 * 1024 * 1024)
                    throw new InvalidDataException("替换数据长度无效。");
                // Compares against the current decoded content, so an identical replacement is
                // dropped; this decodes each named record, so an unreadable one fails here.
                if (!Equal(GetPlain(replacement.Key), replacement.Value)) normalized.Add(replacement.Key, replacement.Value);
            }
            if (normalized.Count == 0) return OriginalBytes;
            // Patching a copy leaves names and the embedded header unchanged, so the index length
            // stays the same.
            byte[] newIndex = (byte[])index.Clone();
            List<Entry> ordered = new List<Entry>(records);
            ordered.Sort(delegate(Entry a, Entry b) { return a.Offset.CompareTo(b.Offset); });
            using (MemoryStream sealedRecords = new MemoryStream())
            {
                foreach (Entry entry in ordered)
                {
                    byte[] encrypted;
                    int rawSize;
                    byte[] replacement;
                    if (normalized.TryGetValue(entry.Name, out replacement))
                    {
                        encrypted = Seal(OozNative.Store(replacement));
                        rawSize = replacement.Length;
                    }
                    else
                    {
                        encrypted = entry.Record;
                        rawSize = entry.RawSize;
                    }
                    PutI32(newIndex, entry.NumericPosition, rawSize);
                    // Offsets come from the running length, so a resized record shifts all later
                    // ones and the layout stays contiguous.
                    PutI32(newIndex, entry.NumericPosition + 4, checked((int)sealedRecords.Length));
                    PutI32(newIndex, entry.NumericPosition + 8, encrypted.Length);
                    sealedRecords.Write(encrypted, 0, encrypted.Length);
                }
                byte[] encryptedIndex = Seal(newIndex);
                // Only the sealed index length at offset 8 changes; the magic, versions and count
                // are copied.
                byte[] outer = Slice(original, 0, 12);
                PutI32(outer, 8, encryptedIndex.Length);
                // Sealing adds exactly 36 bytes, so this holds whenever the index length is
                // unchanged.
                if (encryptedIndex.Length != index.Length + 36) throw new InvalidDataException("重建目录长度不正确。");
                using (MemoryStream output = new MemoryStream())
                {
                    output.Write(outer, 0, outer.Length);
                    output.Write(encryptedIndex, 0, encryptedIndex.Length);
                    sealedRecords.Position = 0;
                    sealedRecords.CopyTo(output);
                    if (output.Length > MaximumFileSize) throw new InvalidDataException("重建后的存档过大。");
                    return output.ToArray();
                }
            }
        }

        /// <summary>
        /// The two parts are XORed byte by byte. Part B must be at least as long as part A, and
        /// Transform accepts only a 32-byte result. These parts form a stand-in key, shared with the
        /// stand-in game in stubs/PBZ.c; the game's own key is not part of this source.
        /// </summary>
        private static byte[] KeyBytes()
        {
            byte[] a = Hex("ff04b8b02bfac33d3d8a653552095e813fce8938b004d5ab2533d300d5f3435b");
            byte[] b = Hex("72d3b175c8579f0409587413a06697371d8d3897d4cd1eeb58ad3b2953d5565c");
            for (int i = 0; i < a.Length; i++) a[i] ^= b[i];
            return a;
        }
        /// <summary>
        /// Reads two hex digits per byte; integer division drops an odd trailing character.
        /// </summary>
        private static byte[] Hex(string value)
        {
            byte[] result = new byte[value.Length / 2];
            for (int i = 0; i < result.Length; i++) result[i] = Convert.ToByte(value.Substring(i * 2, 2), 16);
            return result;
        }
        /// <summary>
        /// Sealed layout: PBZS, then bytes 1, 1, 0, 0, a 12-byte nonce at 8, a 16-byte tag at 20
        /// and ciphertext from 36, the layout Seal writes.
        /// </summary>
        private static byte[] Unseal(byte[] record)
        {
            if (record.Length < 36 || !Magic(record, 0) || record[4] != 1 || record[5] != 1 || record[6] != 0 || record[7] != 0)
                throw new InvalidDataException("不支持的存档加密记录。");
            return WindowsGcm.Transform(Key, Slice(record, 36, record.Length - 36), Slice(record, 8, 12), Slice(record, 20, 16), false);
        }
        private static byte[] Seal(byte[] bytes)
        {
            byte[] nonce = new byte[12], tag = new byte[16];
            // A fresh random nonce per seal, so resealing identical bytes gives different output
            // each time.
            using (RandomNumberGenerator random = RandomNumberGenerator.Create()) random.GetBytes(nonce);
            // WindowsGcm writes the computed tag into this array through its pinned address.
            byte[] encrypted = WindowsGcm.Transform(Key, bytes, nonce, tag, true);
            byte[] result = new byte[36 + encrypted.Length];
            byte[] magic = { (byte)'P', (byte)'B', (byte)'Z', (byte)'S', 1, 1, 0, 0 };
            Buffer.BlockCopy(magic, 0, result, 0, 8);
            Buffer.BlockCopy(nonce, 0, result, 8, 12);
            Buffer.BlockCopy(tag, 0, result, 20, 16);
            Buffer.BlockCopy(encrypted, 0, result, 36, encrypted.Length);
            return result;
        }
        private static bool Magic(byte[] data, int at) { return at >= 0 && at + 4 <= data.Length && data[at] == (byte)'P' && data[at + 1] == (byte)'B' && data[at + 2] == (byte)'Z' && data[at + 3] == (byte)'S'; }
        private static int U16(byte[] data, int at)
        {
            if (at < 0 || at + 2 > data.Length) throw new InvalidDataException("存档目录截断。");
            return data[at] | (data[at + 1] << 8);
        }
        private static int I32(byte[] data, int at)
        {
            if (at < 0 || at + 4 > data.Length) throw new InvalidDataException("存档目录截断。");
            // Little-endian; values with the top bit set are rejected rather than read as
            // negative, e.g. bytes 00 00 00 80.
            uint value = (uint)(data[at] | (data[at + 1] << 8) | (data[at + 2] << 16) | (data[at + 3] << 24));
            if (value > Int32.MaxValue) throw new InvalidDataException("存档目录数字越界。");
            return (int)value;
        }
        private static void PutI32(byte[] data, int at, int value)
        {
            if (value < 0 || at < 0 || at + 4 > data.Length) throw new InvalidDataException("重建目录数字越界。");
            // Writes little-endian, the inverse of I32.
            for (int i = 0; i < 4; i++) data[at + i] = (byte)(value >> (i * 8));
        }
        private static byte[] Slice(byte[] data, int at, int length)
        {
            if (at < 0 || length < 0 || (long)at + length > data.Length) throw new InvalidDataException("存档记录截断。");
            byte[] result = new byte[length];
            Buffer.BlockCopy(data, at, result, 0, length);
            return result;
        }
        private static bool Equal(byte[] a, byte[] b)
        {
            if (a.Length != b.Length) return false;
            for (int i = 0; i < a.Length; i++) if (a[i] != b[i]) return false;
            return true;
        }

        /// <summary>
        /// NumericPosition indexes into the unsealed index; Record holds the sealed bytes sliced
        /// from the original file.
        /// </summary>
        private sealed class Entry
        {
            internal string Name;
            internal int RawSize;
            internal int Offset;
            internal int EncryptedSize;
            internal int NumericPosition;
            internal byte[] Record;
        }
    }
}
