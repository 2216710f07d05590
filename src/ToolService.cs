using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using PBZSaveTool.Codec;

namespace PBZSaveTool
{
    public sealed class LoadedSave
    {
        public string Path { get; set; }
        public SaveSnapshot Snapshot { get; set; }
        public PBZSave Container { get; set; }
        public IList<string> Slots { get; set; }
        public string ContinueSlot { get; set; }
    }

    public sealed class RepairOutcome
    {
        public string Slot { get; set; }
    }

    /// <summary>
    /// One record of a save, SaveGameInfo, names the slot that "continue" loads; every other record
    /// is a progress slot.
    /// </summary>
    public static class ToolService
    {
        public const string InfoRecordName = "SaveGameInfo";
        public const string ContinueSlotKey = "ContinueSlot";
        public static readonly Encoding Utf8 = new UTF8Encoding(false, true);

        public static LoadedSave Open(string path)
        {
            string fullPath = System.IO.Path.GetFullPath(path);
            SaveSnapshot snapshot = BackupService.ReadStableSnapshot(fullPath);
            PBZSave container = PBZSave.Load(snapshot.Bytes);
            List<string> slots = new List<string>();
            foreach (string name in container.RecordNames) if (name != InfoRecordName) slots.Add(name);
            string continueSlot = null;
            if (container.RecordNames.Contains(InfoRecordName))
            {
                Dictionary<string, object> info = RepairService.ParseObject(Utf8.GetString(container.GetPlain(InfoRecordName)));
                object value;
                // A pointer to a slot that does not exist counts as none, so the user picks one.
                if (info != null && info.TryGetValue(ContinueSlotKey, out value) && value is string && slots.Contains((string)value)) continueSlot = (string)value;
            }
            return new LoadedSave { Path = fullPath, Snapshot = snapshot, Container = container, Slots = slots.AsReadOnly(), ContinueSlot = continueSlot };
        }

        /// <summary>
        /// Writes the missing prerequisite dialogues into one slot. The current bytes are backed up
        /// first, the file is replaced only while its hash is still expectedSha256, and the slot
        /// is read back from disk.
        /// </summary>
        public static RepairOutcome Apply(string path, string slot, string backupRoot, string expectedSha256)
        {
            BackupService.EnsureGameClosed();
            SaveSnapshot snapshot = BackupService.ReadStableSnapshot(path);
            if (!String.Equals(snapshot.Sha256, expectedSha256, StringComparison.OrdinalIgnoreCase)) throw new IOException("存档在读取后已发生变化，请重新读取后再写入。未修改任何数据。");
            PBZSave container = PBZSave.Load(snapshot.Bytes);
            if (slot == null || slot == InfoRecordName || !container.RecordNames.Contains(slot)) throw new InvalidOperationException("存档中没有所选的游戏进度，请重新读取。");
            string slotJson = Utf8.GetString(container.GetPlain(slot));
            RepairAnalysis analysis = RepairService.Analyze(slotJson);
            if (!analysis.CanRepair) throw new InvalidOperationException(analysis.Message);
            byte[] rebuilt = container.Build(new Dictionary<string, byte[]> { { slot, Utf8.GetBytes(RepairService.Repair(slotJson)) } });
            BackupService.CreateBackupFromSnapshot(path, snapshot, backupRoot, "写入前自动备份");
            BackupService.AtomicReplace(path, rebuilt, snapshot.Sha256);
            PBZSave written = PBZSave.Load(BackupService.ReadStableSnapshot(path).Bytes);
            if (RepairService.Analyze(Utf8.GetString(written.GetPlain(slot))).State != RepairState.AlreadyEligible) throw new InvalidDataException("写入后回读校验未通过，请从备份恢复。");
            return new RepairOutcome { Slot = slot };
        }

        public static BackupRecord Restore(BackupRecord record, string path, string backupRoot, string expectedSha256)
        {
            return BackupService.RestoreBackup(record, path, backupRoot, expectedSha256);
        }
    }
}
