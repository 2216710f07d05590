/*
 * Reads save files as byte snapshots that are checked not to have changed during the read, keeps
 * hash-verified backups of them, replaces them through a checked temporary file, and finds
 * candidate save files on disk. A snapshot carries a SHA-256 of its bytes; callers later pass that
 * hash back, and AtomicReplace writes only if the file on disk still hashes to it. Each backup is
 * its own directory under a backup root, holding a copy of the save and a JSON manifest that
 * ListBackups re-reads and checks against the copy. Replacing or restoring a save first requires
 * that no process named "PBZ" is running. Discovery gathers Steam library folders from the
 * registry and libraryfolders.vdf, then searches bounded directory trees for the save file name,
 * skipping folders that look like backups.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace PBZSaveTool
{
    /// <summary>
    /// Holds a save's bytes, their lowercase hex SHA-256, and the length and write time seen before
    /// the read; the hash is what later writes compare the disk file against.
    /// </summary>
    public sealed class SaveSnapshot
    {
        public byte[] Bytes { get; set; }
        public string Sha256 { get; set; }
        public DateTime LastWriteTimeUtc { get; set; }
        public long Length { get; set; }
    }

    /// <summary>
    /// Serialized as a backup's manifest; ListBackups overwrites the two path properties with the
    /// paths of the directory it actually found.
    /// </summary>
    public sealed class BackupRecord
    {
        public int SchemaVersion { get; set; }
        public string BackupId { get; set; }
        public string BackupFilePath { get; set; }
        public string ManifestPath { get; set; }
        public string SourcePath { get; set; }
        public DateTime CreatedUtc { get; set; }
        public long Length { get; set; }
        public string Sha256 { get; set; }
        public string Reason { get; set; }
        public override string ToString() { return CreatedUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss") + "  " + Reason; }
    }

    public static class BackupService
    {
        /// <summary>
        /// 128 MiB, that is 134,217,728 bytes; being below int.MaxValue, this cap keeps the (int)
        /// array-size cast in ReadRawStableSnapshot in range.
        /// </summary>
        public const long MaximumSaveBytes = 128L * 1024L * 1024L;
        public static string DefaultBackupRoot { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PBZSaveTool", "Backups"); } }
        /// <summary>
        /// Each Process object returned holds a handle, so all are disposed before returning;
        /// matching is by process name only.
        /// </summary>
        public static bool IsGameRunning() { var processes = System.Diagnostics.Process.GetProcessesByName("PBZ"); bool running = processes.Length > 0; foreach (var process in processes) process.Dispose(); return running; }
        public static void EnsureGameClosed() { if (IsGameRunning()) throw new InvalidOperationException("请先在游戏内保存并完全退出《影之刃零》，再执行写入或恢复。"); }

        /// <summary>
        /// Adds the header check, so a file without the save header is rejected;
        /// ReadRawStableSnapshot is used where the current file may be damaged.
        /// </summary>
        public static SaveSnapshot ReadStableSnapshot(string savePath)
        {
            SaveSnapshot snapshot = ReadRawStableSnapshot(savePath);
            ValidateMagic(snapshot.Bytes);
            return snapshot;
        }

        public static SaveSnapshot ReadRawStableSnapshot(string savePath)
        {
            string fullPath = Path.GetFullPath(savePath);
            FileInfo info = new FileInfo(fullPath); if (!info.Exists) throw new FileNotFoundException("找不到存档文件。", fullPath);
            // Length and write time are captured before opening, so a write by another program
            // during the read shows up as a difference afterwards.
            long before = info.Length; DateTime writeBefore = info.LastWriteTimeUtc;
            if (before < 0 || before > MaximumSaveBytes) throw new InvalidDataException("存档文件大小不受支持。");
            byte[] bytes = new byte[(int)before];
            // Read may return fewer bytes than asked, hence the loop; a zero read before the
            // buffer is full means the file shrank, and any byte left after it is full means the
            // file grew.
            using (FileStream stream = new FileStream(fullPath, FileMode.Open, FileAccess.Read, FileShare.Read)) { int offset = 0; while (offset < bytes.Length) { int read = stream.Read(bytes, offset, bytes.Length - offset); if (read == 0) throw new EndOfStreamException("读取存档时文件发生变化。"); offset += read; } if (stream.ReadByte() != -1) throw new IOException("读取存档时文件长度发生变化。"); }
            // A changed length or timestamp means the file was being written while it was read;
            // the caller is asked to read again.
            FileInfo after = new FileInfo(fullPath); if (after.Length != before || after.LastWriteTimeUtc != writeBefore) throw new IOException("存档正在更新，请稍后重新读取。");
            return new SaveSnapshot { Bytes = bytes, Sha256 = ComputeSha256(bytes), LastWriteTimeUtc = writeBefore, Length = before };
        }

        public static BackupRecord CreateBackup(string savePath, string backupRoot, string reason) { return CreateBackupFromSnapshot(savePath, ReadStableSnapshot(savePath), backupRoot, reason, false); }
        /// <summary>
        /// Checks the snapshot's hash against its bytes, refuses a backup root inside the save's
        /// folder, writes the copy, reads it back and compares hashes, and only then writes the
        /// manifest. As a result, a directory containing a manifest held a verified copy when it
        /// was written. allowDamagedSource skips the header check, so the pre-restore safety backup
        /// can keep a file that fails it.
        /// </summary>
        public static BackupRecord CreateBackupFromSnapshot(string savePath, SaveSnapshot snapshot, string backupRoot, string reason, bool allowDamagedSource = false)
        {
            if (snapshot == null || snapshot.Bytes == null) throw new ArgumentNullException("snapshot");
            if (snapshot.Bytes.LongLength > MaximumSaveBytes) throw new InvalidDataException("存档文件大小不受支持。");
            if (!allowDamagedSource) ValidateMagic(snapshot.Bytes);
            // Recomputing catches bytes altered after the snapshot was taken, and a snapshot whose
            // Sha256 was never set.
            string sha = ComputeSha256(snapshot.Bytes); if (!String.Equals(sha, snapshot.Sha256, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("备份快照校验失败。");
            string root = ResolveBackupRoot(backupRoot);
            string source = Path.GetDirectoryName(Path.GetFullPath(savePath)).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // Both sides end with a separator, so only the folder itself and its subfolders match:
            // for a save in C:\S, the root C:\S\B gives "C:\S\B\", which starts with "C:\S\" and
            // is rejected, while C:\S2 gives "C:\S2\" and is accepted.
            if ((root.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar).StartsWith(source, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("备份目录不能放在原存档目录内，请选择其他位置。");
            Directory.CreateDirectory(root);
            // UTC time to the millisecond plus eight hex characters of a new GUID, so ids sort by
            // time and two backups made in the same millisecond still differ; ListBackups requires
            // the manifest's BackupId to equal this directory name.
            string id = DateTime.UtcNow.ToString("yyyyMMddTHHmmssfffZ") + "_" + Guid.NewGuid().ToString("N").Substring(0,8);
            string directory = Path.Combine(root, id); Directory.CreateDirectory(directory);
            BackupRecord record = new BackupRecord { SchemaVersion = 1, BackupId = id, BackupFilePath = Path.Combine(directory, "PBZSaveGame.sav"), ManifestPath = Path.Combine(directory, "manifest.json"), SourcePath = Path.GetFullPath(savePath), CreatedUtc = DateTime.UtcNow, Length = snapshot.Bytes.Length, Sha256 = sha, Reason = String.IsNullOrWhiteSpace(reason) ? "手动备份" : reason };
            // WriteNewFile opens with CreateNew, so an existing file at the path makes it throw
            // instead of overwriting.
            WriteNewFile(record.BackupFilePath, snapshot.Bytes);
            byte[] copy = File.ReadAllBytes(record.BackupFilePath); if (!String.Equals(ComputeSha256(copy), sha, StringComparison.OrdinalIgnoreCase)) throw new IOException("写入备份后校验失败。");
            string json = new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(record);
            // The manifest is written as UTF-8 without a byte-order mark.
            WriteNewFile(record.ManifestPath, new UTF8Encoding(false).GetBytes(json));
            return record;
        }

        /// <summary>
        /// Each subdirectory of the root that passes every check becomes one record. An exception
        /// of any of the four caught kinds skips just that directory, and an absent root gives an
        /// empty list. A non-blank sourcePath keeps only the backups of that save.
        /// </summary>
        public static List<BackupRecord> ListBackups(string backupRoot, string sourcePath = null)
        {
            string root = ResolveBackupRoot(backupRoot); List<BackupRecord> records = new List<BackupRecord>(); if (!Directory.Exists(root)) return records;
            string expectedSource = String.IsNullOrWhiteSpace(sourcePath) ? null : Path.GetFullPath(sourcePath);
            // Reparse points are skipped so links are not followed out of the root; manifests over
            // 64 KiB, a schema other than 1, an id that differs from the folder name, a malformed
            // hash, or a copy whose length differs from the record all drop the entry.
            foreach (string directoryPath in Directory.GetDirectories(root)) { try { DirectoryInfo directory = new DirectoryInfo(directoryPath); if ((directory.Attributes & FileAttributes.ReparsePoint) != 0) continue; string manifest = Path.Combine(directoryPath, "manifest.json"); FileInfo manifestInfo = new FileInfo(manifest); if (!manifestInfo.Exists || manifestInfo.Length > 65536) continue; var serializer = new System.Web.Script.Serialization.JavaScriptSerializer(); BackupRecord record = serializer.Deserialize<BackupRecord>(File.ReadAllText(manifest, Encoding.UTF8)); if (record == null || record.SchemaVersion != 1 || record.BackupId != directory.Name || !IsSha256(record.Sha256)) continue; record.ManifestPath = manifest; record.BackupFilePath = Path.Combine(directoryPath, "PBZSaveGame.sav"); FileInfo file = new FileInfo(record.BackupFilePath); if (!file.Exists || file.Length != record.Length || file.Length > MaximumSaveBytes) continue; if (expectedSource != null && !SamePath(record.SourcePath, expectedSource)) continue; records.Add(record); } catch (IOException) { } catch (UnauthorizedAccessException) { } catch (ArgumentException) { } catch (InvalidOperationException) { } }
            // Comparing b to a orders newest first by CreatedUtc.
            records.Sort(delegate(BackupRecord a, BackupRecord b) { return b.CreatedUtc.CompareTo(a.CreatedUtc); }); return records;
        }

        /// <summary>
        /// Order matters: game closed, record belongs to this target, backup copy re-verified
        /// against its manifest, current file read raw and optionally matched to the caller's hash,
        /// safety backup of the current file, then the replace. Passing the current hash into
        /// AtomicReplace aborts the restore if the save changes after the safety backup. The safety
        /// record is returned so the caller can undo the restore.
        /// </summary>
        public static BackupRecord RestoreBackup(BackupRecord record, string targetPath, string backupRoot, string expectedCurrentSha256 = null)
        {
            EnsureGameClosed(); if (record == null) throw new ArgumentNullException("record"); string target = Path.GetFullPath(targetPath);
            if (!SamePath(record.SourcePath, target)) throw new InvalidOperationException("该备份属于另一个存档路径。请选择对应的存档后恢复。");
            // Reading through ReadStableSnapshot also applies the header check to the backup copy.
            byte[] backup = ReadStableSnapshot(record.BackupFilePath).Bytes; if (backup.Length != record.Length || !String.Equals(ComputeSha256(backup), record.Sha256, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("备份文件已改变或损坏，恢复已取消。");
            SaveSnapshot currentSnapshot = ReadRawStableSnapshot(target); if (expectedCurrentSha256 != null && !String.Equals(currentSnapshot.Sha256, expectedCurrentSha256, StringComparison.OrdinalIgnoreCase)) throw new IOException("当前存档已改变，请重新读取后恢复。");
            // allowDamagedSource is true here, so even a current file that fails the header check
            // is kept before it is overwritten.
            BackupRecord safety = CreateBackupFromSnapshot(target, currentSnapshot, backupRoot, "恢复前自动备份", true);
            AtomicReplace(target, backup, currentSnapshot.Sha256);
            return safety;
        }

        /// <summary>
        /// expectedSha256 must be 64 hex digits and must match the file on disk both at the start
        /// and just before the swap. The temporary file is created in the target's own directory,
        /// which keeps it on the same volume, as File.Replace requires. The result is read back
        /// with the header check, and a temporary file that was never swapped in is deleted in
        /// finally.
        /// </summary>
        public static void AtomicReplace(string savePath, byte[] newBytes, string expectedSha256)
        {
            EnsureGameClosed(); ValidateMagic(newBytes); if (!IsSha256(expectedSha256)) throw new ArgumentException("写入前必须提供当前存档的 SHA256。", "expectedSha256");
            string target = Path.GetFullPath(savePath); SaveSnapshot current = ReadRawStableSnapshot(target);
            if (!String.Equals(current.Sha256, expectedSha256, StringComparison.OrdinalIgnoreCase)) throw new IOException("存档已发生变化，请重新读取。未覆盖任何数据。");
            // The name never equals PBZSaveGame.sav, so discovery does not pick up a leftover
            // temporary file.
            string directory = Path.GetDirectoryName(target); string temporary = Path.Combine(directory, ".PBZSaveTool-" + Guid.NewGuid().ToString("N") + ".tmp"); bool temporaryExists = false;
            // The game check and the hash check are repeated just before File.Replace to narrow
            // the gap since the first check. After Replace the temporary file has become the
            // target, so the flag is cleared to stop finally from deleting it.
            try { WriteNewFile(temporary, newBytes); temporaryExists = true; string expectedTemporarySha = ComputeSha256(newBytes); byte[] written = File.ReadAllBytes(temporary); if (!String.Equals(ComputeSha256(written), expectedTemporarySha, StringComparison.OrdinalIgnoreCase)) throw new IOException("临时文件校验失败。"); EnsureGameClosed(); SaveSnapshot beforeReplace = ReadRawStableSnapshot(target); if (!String.Equals(beforeReplace.Sha256, expectedSha256, StringComparison.OrdinalIgnoreCase)) throw new IOException("存档在操作期间发生变化，已取消覆盖。"); File.Replace(temporary, target, null, true); temporaryExists = false; if (!String.Equals(ReadStableSnapshot(target).Sha256, expectedTemporarySha, StringComparison.OrdinalIgnoreCase)) throw new IOException("写入后的文件校验失败，请使用备份恢复。"); }
            finally { if (temporaryExists) { try { File.Delete(temporary); } catch (IOException) { } catch (UnauthorizedAccessException) { } } }
        }

        /// <summary>
        /// Produces 64 lowercase hex characters; comparisons elsewhere ignore case anyway.
        /// </summary>
        public static string ComputeSha256(byte[] bytes) { using (SHA256 sha = SHA256.Create()) { byte[] hash = sha.ComputeHash(bytes); StringBuilder builder = new StringBuilder(64); foreach (byte value in hash) builder.Append(value.ToString("x2")); return builder.ToString(); } }
        /// <summary>
        /// Accepts hex digits in either case; null or any length other than 64 is rejected.
        /// </summary>
        private static bool IsSha256(string value) { if (value == null || value.Length != 64) return false; foreach (char c in value) if (!Uri.IsHexDigit(c)) return false; return true; }
        /// <summary>
        /// Requires at least 12 bytes and the ASCII bytes "PBZS" at the start; nothing beyond this
        /// header is parsed.
        /// </summary>
        private static void ValidateMagic(byte[] data) { if (data == null || data.Length < 12 || data.LongLength > MaximumSaveBytes || data[0] != (byte)'P' || data[1] != (byte)'B' || data[2] != (byte)'Z' || data[3] != (byte)'S') throw new InvalidDataException("请选择原始 PBZSaveGame.sav 存档文件。"); }
        private static string ResolveBackupRoot(string root) { return Path.GetFullPath(String.IsNullOrWhiteSpace(root) ? DefaultBackupRoot : root); }
        /// <summary>
        /// Compares full paths ignoring case and a trailing separator; a blank side returns false,
        /// so a record without SourcePath never matches.
        /// </summary>
        private static bool SamePath(string a, string b) { if (String.IsNullOrWhiteSpace(a) || String.IsNullOrWhiteSpace(b)) return false; string left = Path.GetFullPath(a).TrimEnd(Path.DirectorySeparatorChar); string right = Path.GetFullPath(b).TrimEnd(Path.DirectorySeparatorChar); return String.Equals(left, right, StringComparison.OrdinalIgnoreCase); }
        /// <summary>
        /// Flush(true) pushes the data through to disk before the caller reads the file back to
        /// verify it.
        /// </summary>
        private static void WriteNewFile(string path, byte[] bytes) { using (FileStream stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { stream.Write(bytes, 0, bytes.Length); stream.Flush(true); } }
    }

    /// <summary>
    /// One found save file; Origin labels which search found it.
    /// </summary>
    public sealed class SaveCandidate
    {
        public string Path { get; set; }
        public DateTime LastWriteTimeUtc { get; set; }
        public long Length { get; set; }
        public string Origin { get; set; }
        public override string ToString() { return LastWriteTimeUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss") + "  " + Path; }
    }

    public static class DiscoveryService
    {
        /// <summary>
        /// Exact names, compared ignoring case; IsExcludedDirectory adds substring and suffix rules
        /// on top of these.
        /// </summary>
        private static readonly HashSet<string> ExcludedDirectories = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "1RealTime", "2Hourly", "3Daily", "Backup", "Backups", ".git", "PBZSaveTool" };

        /// <summary>
        /// Steam roots come from three registry values plus Program Files (x86)\Steam. Each root's
        /// libraryfolders.vdf adds library paths, and each library's app manifest supplies the
        /// install folder name. Two SaveGames folders under that install and three local-app-data
        /// folders are then searched. One shared set keeps each file once; results are sorted
        /// newest first, with ties broken by path.
        /// </summary>
        public static List<SaveCandidate> FindCandidates()
        {
            List<SaveCandidate> results = new List<SaveCandidate>(); HashSet<string> foundFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase); HashSet<string> steamRoots = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            string[] registrySources = new string[] { ReadRegistryString(Microsoft.Win32.Registry.CurrentUser, "Software\\Valve\\Steam", "SteamPath"), ReadRegistryString(Microsoft.Win32.Registry.LocalMachine, "SOFTWARE\\Valve\\Steam", "InstallPath"), ReadRegistryString(Microsoft.Win32.Registry.LocalMachine, "SOFTWARE\\WOW6432Node\\Valve\\Steam", "InstallPath") };
            foreach (string source in registrySources) AddPath(steamRoots, source);
            AddPath(steamRoots, CombineKnown(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Steam"));
            // Starts as a copy of the roots, since a Steam root is itself a library.
            HashSet<string> libraries = new HashSet<string>(steamRoots, StringComparer.OrdinalIgnoreCase);
            // The second pattern handles entries where a numbered key maps straight to a path
            // string: "1" "D:\\Games" yields D:\Games.
            foreach (string root in steamRoots) { string steamApps = Path.Combine(root, "steamapps"); string vdfPath = Path.Combine(steamApps, "libraryfolders.vdf"); string vdf = ReadSmallText(vdfPath); if (vdf != null) { foreach (string value in VdfValues(vdf, "path")) AddPath(libraries, value); foreach (System.Text.RegularExpressions.Match match in System.Text.RegularExpressions.Regex.Matches(vdf, "\"[0-9]+\"\\s*\"((?:\\\\.|[^\"\\\\])*)\"")) AddPath(libraries, UnescapeVdf(match.Groups[1].Value)); } }
            // The first installdir value is used, or "PBZ" when there is no manifest or no such
            // key; a name rejected by SafeChildPath skips the library.
            foreach (string library in libraries) { string steamApps = Path.Combine(library, "steamapps"); string manifest = Path.Combine(steamApps, "appmanifest_4115450.acf"); string installDir = null; string acf = ReadSmallText(manifest); if (acf != null) { List<string> names = VdfValues(acf, "installdir"); if (names.Count > 0) installDir = names[0]; } string common = Path.Combine(steamApps, "common"); string gameRoot = SafeChildPath(common, installDir ?? "PBZ"); if (gameRoot != null) { FindUnder(Path.Combine(gameRoot, "ProjectPBZ", "Saved", "SaveGames"), "Steam 安装目录", results, foundFiles); FindUnder(Path.Combine(gameRoot, "Saved", "SaveGames"), "Steam 安装目录", results, foundFiles); } }
            string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData); if (!String.IsNullOrEmpty(localAppData)) { foreach (string child in new string[] { "ProjectPBZ", "PBZ", "PhantomBladeZero" }) FindUnder(Path.Combine(localAppData, child, "Saved", "SaveGames"), "当前用户本地存档", results, foundFiles); }
            results.Sort(delegate(SaveCandidate a, SaveCandidate b) { int compare = b.LastWriteTimeUtc.CompareTo(a.LastWriteTimeUtc); if (compare == 0) return StringComparer.OrdinalIgnoreCase.Compare(a.Path, b.Path); return compare; });
            return results;
        }

        /// <summary>
        /// Searches one given root with a fresh set of seen files, using a default origin label
        /// when origin is null; results are sorted newest first only.
        /// </summary>
        public static List<SaveCandidate> FindInSaveRoot(string saveRoot, string origin) { List<SaveCandidate> results = new List<SaveCandidate>(); FindUnder(saveRoot, origin ?? "指定存档目录", results, new HashSet<string>(StringComparer.OrdinalIgnoreCase)); results.Sort(delegate(SaveCandidate a, SaveCandidate b) { return b.LastWriteTimeUtc.CompareTo(a.LastWriteTimeUtc); }); return results; }

        /// <summary>
        /// Breadth-first search from the root at depth 0, queueing children only below depth 5 and
        /// processing at most 2048 directories. An error in one directory skips only that
        /// directory. Files from 12 bytes up to MaximumSaveBytes are taken.
        /// </summary>
        private static void FindUnder(string saveRoot, string origin, List<SaveCandidate> results, HashSet<string> foundFiles)
        {
            if (String.IsNullOrEmpty(saveRoot) || !Directory.Exists(saveRoot)) return;
            Queue<KeyValuePair<string, int>> queue = new Queue<KeyValuePair<string, int>>(); queue.Enqueue(new KeyValuePair<string, int>(saveRoot, 0)); int visited = 0;
            while (queue.Count > 0 && visited++ < 2048) { var item = queue.Dequeue();
                try {
                    // A folder holding both manifest.json and the save name looks like a backup
                    // directory; continue skips its files and all its subfolders.
                    if (File.Exists(Path.Combine(item.Key, "manifest.json")) && File.Exists(Path.Combine(item.Key, "PBZSaveGame.sav"))) continue;
                    // foundFiles.Add returns false for a full path already seen, so a file reached
                    // from two roots is listed once.
                    foreach (string file in Directory.GetFiles(item.Key, "PBZSaveGame.sav", SearchOption.TopDirectoryOnly)) { FileInfo info = new FileInfo(file); string full = info.FullName; if (info.Length >= 12 && info.Length <= BackupService.MaximumSaveBytes && foundFiles.Add(full)) results.Add(new SaveCandidate { Path = full, LastWriteTimeUtc = info.LastWriteTimeUtc, Length = info.Length, Origin = origin }); }
                    if (item.Value < 5) foreach (string directory in Directory.GetDirectories(item.Key)) { DirectoryInfo info = new DirectoryInfo(directory); if (!IsExcludedDirectory(info.Name) && (info.Attributes & FileAttributes.ReparsePoint) == 0) queue.Enqueue(new KeyValuePair<string, int>(info.FullName, item.Value + 1)); }
                } catch (IOException) { } catch (UnauthorizedAccessException) { } catch (System.Security.SecurityException) { } } }
        /// <summary>
        /// Besides the exact names, any name containing "backup" in any case, containing 备份, or
        /// ending in ".bak" is skipped.
        /// </summary>
        private static bool IsExcludedDirectory(string name) { return ExcludedDirectories.Contains(name) || name.IndexOf("backup", StringComparison.OrdinalIgnoreCase) >= 0 || name.IndexOf("备份", StringComparison.OrdinalIgnoreCase) >= 0 || name.EndsWith(".bak", StringComparison.OrdinalIgnoreCase); }
        /// <summary>
        /// A missing key, a denied read, or a value that is not a string all give null.
        /// </summary>
        private static string ReadRegistryString(Microsoft.Win32.RegistryKey root, string keyName, string valueName) { try { using (Microsoft.Win32.RegistryKey key = root.OpenSubKey(keyName)) return key == null ? null : key.GetValue(valueName) as string; } catch (System.Security.SecurityException) { return null; } catch (UnauthorizedAccessException) { return null; } }
        /// <summary>
        /// Files over 2 MiB, missing files and read errors give null.
        /// </summary>
        private static string ReadSmallText(string path) { try { FileInfo info = new FileInfo(path); return info.Exists && info.Length <= 2L * 1024L * 1024L ? File.ReadAllText(path) : null; } catch (IOException) { return null; } catch (UnauthorizedAccessException) { return null; } }
        /// <summary>
        /// Matches the quoted key, whitespace, then a quoted value that may contain backslash
        /// escapes, ignoring the key's case: "path"  "D:\\Lib" yields D:\Lib.
        /// </summary>
        private static List<string> VdfValues(string text, string key) { List<string> values = new List<string>(); string pattern = "\"" + System.Text.RegularExpressions.Regex.Escape(key) + "\"\\s*\"((?:\\\\.|[^\"\\\\])*)\""; foreach (System.Text.RegularExpressions.Match match in System.Text.RegularExpressions.Regex.Matches(text, pattern, System.Text.RegularExpressions.RegexOptions.IgnoreCase)) values.Add(UnescapeVdf(match.Groups[1].Value)); return values; }
        private static string UnescapeVdf(string value) { return value.Replace("\\\\", "\\").Replace("\\\"", "\""); }
        private static string CombineKnown(string root, string child) { return String.IsNullOrEmpty(root) ? null : Path.Combine(root, child); }
        /// <summary>
        /// Only rooted paths are kept; forward slashes become backslashes, and the trailing
        /// separator is removed so duplicates collapse in the set; paths that cannot be parsed are
        /// ignored.
        /// </summary>
        private static void AddPath(HashSet<string> paths, string path) { if (String.IsNullOrWhiteSpace(path)) return; try { if (Path.IsPathRooted(path)) paths.Add(Path.GetFullPath(path.Replace('/', '\\')).TrimEnd(Path.DirectorySeparatorChar)); } catch (ArgumentException) { } catch (NotSupportedException) { } catch (PathTooLongException) { } }
        /// <summary>
        /// Returns null for a blank or rooted child, or one that resolves outside the root: with
        /// root C:\L\common and child ..\x the result C:\L\x does not start with "C:\L\common\", so
        /// null.
        /// </summary>
        private static string SafeChildPath(string root, string child) { if (String.IsNullOrWhiteSpace(child) || Path.IsPathRooted(child)) return null; try { string fullRoot = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar; string full = Path.GetFullPath(Path.Combine(root, child)); return full.StartsWith(fullRoot, StringComparison.OrdinalIgnoreCase) ? full : null; } catch (ArgumentException) { return null; } catch (NotSupportedException) { return null; } catch (PathTooLongException) { return null; } }
    }
}
