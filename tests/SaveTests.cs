/*
 * These tests check how saves are found, opened, analysed, repaired, backed up and restored, using
 * the public services on files laid out in a throw-away Sandbox. Most tests write the shared
 * sample save, open it with ToolService.Open and then read slots back as plain text, so each
 * assertion compares decoded JSON text rather than raw bytes. The write tests all follow one
 * order: take the file's SHA-256 from a fresh snapshot, pass it to Apply or Restore, and then
 * check both the save file and the backup list. That shows what a refused call must leave
 * untouched.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using Xunit;

namespace PBZSaveTool.Tests
{
    public class SaveTests
    {
        /// <summary>
        /// Decrypts one named slot through the container and decodes it as UTF-8, so slots can be
        /// compared with each other and with the sample JSON files as strings.
        /// </summary>
        static string Slot(LoadedSave save, string name) { return ToolService.Utf8.GetString(save.Container.GetPlain(name)); }
        /// <summary>
        /// Loads the plain JSON of a sample slot by name from the stubs folder; the sample names
        /// match the RepairState names the samples are expected to give.
        /// </summary>
        static string Sample(string name) { return File.ReadAllText(Path.Combine(Sandbox.Stubs, "saves", name + ".json")); }

        [Fact]
        public void FindCandidates_ListsUserSavesNewestFirstAndSkipsBackupFolders()
        {
            using (Sandbox box = new Sandbox())
            {
                // Both the ProjectPBZ and the PBZ data folders are searched, so a save from each
                // root is expected in the result.
                string older = box.WriteSampleSave("data/ProjectPBZ/Saved/SaveGames/1/PBZSaveGame.sav");
                string newer = box.WriteSampleSave("data/PBZ/Saved/SaveGames/2/PBZSaveGame.sav");
                // A save under a Backups folder must not be listed.
                box.WriteSampleSave("data/ProjectPBZ/Saved/SaveGames/Backups/3/PBZSaveGame.sav");
                string copied = box.WriteSampleSave("data/ProjectPBZ/Saved/SaveGames/4/PBZSaveGame.sav");
                // A manifest.json beside a save also keeps that save out of the list.
                File.WriteAllText(Path.Combine(Path.GetDirectoryName(copied), "manifest.json"), "{}");
                // Setting the older file an hour back makes the newest-first order independent of
                // how quickly the files were written.
                File.SetLastWriteTimeUtc(older, DateTime.UtcNow.AddHours(-1));

                // Exact equality only holds if discovery sees nothing outside the sandbox.
                Assert.Equal(new[] { newer, older }, DiscoveryService.FindCandidates().Select(c => c.Path));
            }
        }

        [Fact]
        public void Open_ListsSlotsAndChoosesTheContinueSlot()
        {
            using (Sandbox box = new Sandbox())
            {
                string path = box.WriteSampleSave("save/PBZSaveGame.sav");
                LoadedSave save = ToolService.Open(path);
                Assert.Equal(new[] { "ManualSave0", "AutoSave0", "AutoSave1" }, save.Slots);
                Assert.Equal("AutoSave0", save.ContinueSlot);
                // The snapshot holds the whole raw file, so its length equals the file length.
                Assert.Equal(new FileInfo(path).Length, save.Snapshot.Length);
                Assert.Equal(Sample("AlreadyCollected"), Slot(save, "ManualSave0"));
            }
        }

        [Fact]
        public void Open_ContinuePointerToAMissingSlotGivesNone()
        {
            using (Sandbox box = new Sandbox())
                Assert.Null(ToolService.Open(box.WriteSave("save/PBZSaveGame.sav", "SaveGameInfo=SaveGameInfo", "ManualSave3=NeedsRepair")).ContinueSlot);
        }

        [Fact]
        public void ChangedByteInASealedRecord_IsRefusedAsAuthenticationFailure()
        {
            using (Sandbox box = new Sandbox())
            {
                string path = box.WriteSampleSave("save/PBZSaveGame.sav");
                byte[] bytes = File.ReadAllBytes(path);
                // Flipping the lowest bit of the final byte changes the last sealed record in the
                // file, which is AutoSave1's.
                bytes[bytes.Length - 1] ^= 1;
                File.WriteAllBytes(path, bytes);
                // Open still succeeds, because the record is only authenticated when that slot is
                // decrypted.
                LoadedSave save = ToolService.Open(path);
                InvalidDataException error = Assert.Throws<InvalidDataException>(() => save.Container.GetPlain("AutoSave1"));
                Assert.StartsWith("存档认证失败", error.Message);
            }
        }

        [Fact]
        public void Analyze_GivesEachSampleItsStateAndSummary()
        {
            // Only the NeedsRepair sample can be repaired; the other samples are refused but still
            // carry a message for the user.
            Assert.Equal(RepairState.NeedsRepair, RepairService.Analyze(Sample("NeedsRepair")).State);
            Assert.True(RepairService.Analyze(Sample("NeedsRepair")).CanRepair);
            foreach (string name in new[] { "AlreadyEligible", "AlreadyCollected" })
            {
                RepairAnalysis analysis = RepairService.Analyze(Sample(name));
                Assert.Equal(name, analysis.State.ToString());
                Assert.False(analysis.CanRepair);
                Assert.NotEmpty(analysis.Message);
            }
            SlotSummary summary = RepairService.GetSlotSummary(Sample("NeedsRepair"));
            Assert.Equal("PBZ_Xigu_WP", summary.Area);
            Assert.Equal("2026.10.31-16.46.35", summary.SaveTime);
        }

        [Theory]
        [InlineData("{\"PickedUpItems\":[\"Item_StoneBracer\"]}", RepairState.AlreadyCollected)]
        [InlineData("{\"FinishedDialogues\":[\"Dlg_Xigu_AxeBoss_Rumor\",\"Dlg_Xigu_BellDoor_Grave\"]}", RepairState.AlreadyEligible)]
        [InlineData("{\"FinishedDialogues\":[\"Dlg_Xigu_AxeBoss_Rumor\"]}", RepairState.Unsupported)]
        [InlineData("{\"FinishedDialogues\":\"Dlg_Xigu_AxeBoss_Rumor\",\"PickedUpItems\":[]}", RepairState.Unsupported)]
        [InlineData("[1,2]", RepairState.Unsupported)]
        [InlineData("{not json", RepairState.Unsupported)]
        public void Analyze_PickupFirstThenDialoguesThenStructure(string slot, RepairState expected)
        {
            RepairAnalysis analysis = RepairService.Analyze(slot);
            Assert.Equal(expected, analysis.State);
            Assert.NotEmpty(analysis.Message);
            // None of these slots has an area field, so the summary gives an empty area rather
            // than failing.
            Assert.Equal("", RepairService.GetSlotSummary(slot).Area);
        }

        [Fact]
        public void Apply_BacksUpThenWritesOnlyTheMissingDialoguesIntoThatSlot()
        {
            using (Sandbox box = new Sandbox())
            {
                string path = box.WriteSampleSave("save/PBZSaveGame.sav");
                byte[] original = File.ReadAllBytes(path);
                LoadedSave before = ToolService.Open(path);

                // The hash from the snapshot taken before the write is what lets Apply go ahead;
                // the result names the slot that was written.
                Assert.Equal("AutoSave0", ToolService.Apply(path, "AutoSave0", box.Backups, before.Snapshot.Sha256).Slot);

                BackupRecord backup = BackupService.ListBackups(box.Backups, path).Single();
                Assert.Equal("写入前自动备份", backup.Reason);
                // Exactly one backup is made, before the write, and it keeps the original bytes.
                Assert.Equal(original, File.ReadAllBytes(backup.BackupFilePath));
                LoadedSave after = ToolService.Open(path);
                Assert.Equal(RepairState.AlreadyEligible, RepairService.Analyze(Slot(after, "AutoSave0")).State);
                // Only AutoSave0 changes; every other slot must decrypt to the same text as
                // before.
                foreach (string name in new[] { "SaveGameInfo", "AutoSave1", "ManualSave0" }) Assert.Equal(Slot(before, name), Slot(after, name));
                JavaScriptSerializer json = new JavaScriptSerializer();
                Dictionary<string, object> expected = json.Deserialize<Dictionary<string, object>>(Slot(before, "AutoSave0"));
                // The expected dialogues are the existing entry followed by the two missing ones,
                // so entries already present are kept in their order. Comparing serialized strings
                // also checks that the other keys keep their order and formatting.
                expected["FinishedDialogues"] = new object[] { "Dlg_Xigu_Intro", "Dlg_Xigu_AxeBoss_Rumor", "Dlg_Xigu_BellDoor_Grave" };
                Assert.Equal(json.Serialize(expected), Slot(after, "AutoSave0"));
            }
        }

        [Fact]
        public void Apply_RefusesAChangedFileOrASlotThatNeedsNoRepair()
        {
            using (Sandbox box = new Sandbox())
            {
                string path = box.WriteSampleSave("save/PBZSaveGame.sav");
                byte[] original = File.ReadAllBytes(path);
                string sha = ToolService.Open(path).Snapshot.Sha256;

                // A hash made of 64 zeros never matches the file, so this stands for a save that
                // changed since it was opened; that gives an IOException.
                Assert.Throws<IOException>(() => ToolService.Apply(path, "AutoSave0", box.Backups, new string('0', 64)));
                // A slot that needs no repair is refused with the same message Analyze gives for
                // it.
                InvalidOperationException refused = Assert.Throws<InvalidOperationException>(() => ToolService.Apply(path, "AutoSave1", box.Backups, sha));
                Assert.Equal(RepairService.Analyze(Sample("AlreadyEligible")).Message, refused.Message);

                // Both refusals happen before any backup or write, so the file and the backup
                // folder stay unchanged.
                Assert.Equal(original, File.ReadAllBytes(path));
                Assert.Empty(BackupService.ListBackups(box.Backups, path));
            }
        }

        [Fact]
        public void GameRunning_WriteAndRestoreRefuse()
        {
            using (Sandbox box = new Sandbox())
            {
                string path = box.WriteSampleSave("save/PBZSaveGame.sav");
                string sha = ToolService.Open(path).Snapshot.Sha256;
                // The backup is made before the game starts, so it is the only backup there should
                // be at the end.
                BackupRecord backup = BackupService.CreateBackup(path, box.Backups, "手动备份");
                // StartGame launches a process that IsGameRunning detects; it is killed in finally
                // so it cannot outlive a failed assertion.
                using (Process game = Sandbox.StartGame())
                {
                    try
                    {
                        Assert.True(BackupService.IsGameRunning());
                        Assert.Throws<InvalidOperationException>(() => ToolService.Apply(path, "AutoSave0", box.Backups, sha));
                        Assert.Throws<InvalidOperationException>(() => ToolService.Restore(backup, path, box.Backups, sha));
                    }
                    finally { game.Kill(); game.WaitForExit(); }
                }
                // Still one backup, so neither refused call made its automatic backup.
                Assert.Single(BackupService.ListBackups(box.Backups, path));
            }
        }

        [Fact]
        public void BackupsByHand_AreListedNewestFirstAndNeverInsideTheSaveFolder()
        {
            using (Sandbox box = new Sandbox())
            {
                string path = box.WriteSampleSave("save/PBZSaveGame.sav");
                string other = box.WriteSampleSave("other/PBZSaveGame.sav");
                // A snapshot is read here and turned into a backup with a chosen reason, which
                // gives two backups of the same save with different reasons.
                BackupService.CreateBackupFromSnapshot(path, BackupService.ReadRawStableSnapshot(path), box.Backups, "手动备份", true);
                // The short pause gives the two backups different times, so newest-first order is
                // certain.
                System.Threading.Thread.Sleep(20);
                BackupService.CreateBackupFromSnapshot(path, BackupService.ReadRawStableSnapshot(path), box.Backups, "第二次", true);
                // A backup of a different save in the same root must not show up in the list for
                // this path.
                BackupService.CreateBackup(other, box.Backups, "手动备份");

                List<BackupRecord> listed = BackupService.ListBackups(box.Backups, path);
                Assert.Equal(new[] { "第二次", "手动备份" }, listed.Select(r => r.Reason));
                Assert.Equal(new FileInfo(path).Length, listed[0].Length);
                // A backup root inside the save's own folder is refused.
                Assert.Throws<InvalidOperationException>(() => BackupService.CreateBackup(path, Path.Combine(box.Root, "save", "Backups"), "手动备份"));
            }
        }

        [Fact]
        public void Restore_BacksUpTheCurrentFileThenPutsTheBackupBack()
        {
            using (Sandbox box = new Sandbox())
            {
                string path = box.WriteSampleSave("save/PBZSaveGame.sav");
                byte[] original = File.ReadAllBytes(path);
                // Apply leaves exactly one backup, which holds the file as it was before the
                // repair.
                ToolService.Apply(path, "AutoSave0", box.Backups, ToolService.Open(path).Snapshot.Sha256);
                byte[] repaired = File.ReadAllBytes(path);
                BackupRecord backup = BackupService.ListBackups(box.Backups, path).Single();

                // The hash of the repaired bytes matches the current file, so the restore is
                // allowed; it returns the safety backup it made of those bytes before overwriting
                // them.
                BackupRecord safety = ToolService.Restore(backup, path, box.Backups, BackupService.ComputeSha256(repaired));

                Assert.Equal(original, File.ReadAllBytes(path));
                Assert.Equal("恢复前自动备份", safety.Reason);
                Assert.Equal(repaired, File.ReadAllBytes(safety.BackupFilePath));
                // Restoring the original bytes brings AutoSave0 back to needing repair.
                Assert.Equal(RepairState.NeedsRepair, RepairService.Analyze(Slot(ToolService.Open(path), "AutoSave0")).State);
            }
        }
    }
}
