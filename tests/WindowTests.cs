/*
 * These tests drive MainForm end to end: they show it, pump the message loop and read or set its
 * private fields by reflection, because the tests reach its controls and state through those
 * fields. Loading is finished when the loaded field is set and busy is false, and every wait gives
 * up after 30 seconds. The tests cover startup on the newest save, the empty case, demo mode,
 * saving the backup root in settings, how the form behaves while the game runs, and refusing to
 * close while busy.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace PBZSaveTool.Tests
{
    /// <summary>
    /// Shows MainForm as Main does and reads its controls; needs a display (Xvfb).
    /// </summary>
    public class WindowTests
    {
        /// <summary>
        /// Reads a private instance field of MainForm by name; a wrong name gives a null FieldInfo
        /// and so throws.
        /// </summary>
        static object Get(MainForm form, string name) { return typeof(MainForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form); }
        static T Get<T>(MainForm form, string name) { return (T)Get(form, name); }
        static void PumpUntil(Func<bool> done)
        {
            DateTime end = DateTime.UtcNow.AddSeconds(30);
            // Application.DoEvents lets the form handle queued messages between polls; the
            // assertion ends the test once 30 seconds have passed.
            while (!done()) { Assert.True(DateTime.UtcNow < end, "The window did not get there in time."); Application.DoEvents(); Thread.Sleep(10); }
        }
        static void ShowAndWaitForSave(MainForm form)
        {
            form.Show();
            // Loading counts as done only when a save is loaded and no operation is still marked
            // busy; a reload sets busy again, so the same wait works after it.
            PumpUntil(() => Get(form, "loaded") != null && !Get<bool>(form, "busy"));
        }

        [Fact]
        public void Start_OpensTheNewestSaveOnItsContinueSlotAndReloadKeepsTheChosenSlot()
        {
            using (Sandbox box = new Sandbox())
            {
                string older = box.WriteSampleSave("data/ProjectPBZ/Saved/SaveGames/1/PBZSaveGame.sav");
                File.SetLastWriteTimeUtc(older, DateTime.UtcNow.AddHours(-1));
                string newer = box.WriteSampleSave("data/ProjectPBZ/Saved/SaveGames/2/PBZSaveGame.sav");
                BackupService.CreateBackup(newer, BackupService.DefaultBackupRoot, "手动备份");
                // Passing false makes the form work on the sandbox saves; the demo test passes
                // true.
                using (MainForm form = new MainForm(false))
                {
                    ShowAndWaitForSave(form);
                    // The game check timer is on when real saves are in use.
                    Assert.True(Get<System.Windows.Forms.Timer>(form, "gameTimer").Enabled);
                    Assert.Equal(2, Get<ComboBox>(form, "files").Items.Count);
                    Assert.Equal(newer, Get<TextBox>(form, "pathBox").Text);
                    ComboBox slots = Get<ComboBox>(form, "slots");
                    // The continue slot is chosen at start, and its entry is marked in the slot
                    // list.
                    Assert.Equal("自动存档 0  （继续游戏）", slots.SelectedItem.ToString());
                    Assert.Equal("缺少前置对话，可以补写", Get<Label>(form, "stateTitle").Text);
                    Assert.Equal("悲泣溪谷    2026.10.31-16.46.35", Get<Label>(form, "slotDetails").Text);
                    Assert.True(Get<Button>(form, "writeButton").Enabled);
                    ListView backups = Get<ListView>(form, "backups");
                    Assert.Equal("手动备份", backups.Items[0].SubItems[1].Text);

                    // Changing the selection updates the state title right away, with no pumping
                    // needed.
                    slots.SelectedIndex = 2;
                    Assert.Equal("前置已满足，可以回坟包交互", Get<Label>(form, "stateTitle").Text);
                    // Reload must keep the slot the user picked rather than going back to the
                    // continue slot, and writing stays off because that slot needs no repair.
                    Get<Button>(form, "reloadButton").PerformClick();
                    ShowAndWaitForSave(form);
                    Assert.Equal("自动存档 1", slots.SelectedItem.ToString());
                    Assert.False(Get<Button>(form, "writeButton").Enabled);
                }
            }
        }

        [Fact]
        public void Start_WithNoSaveSaysNoneWasFound()
        {
            using (Sandbox box = new Sandbox())
            using (MainForm form = new MainForm(false))
            {
                form.Show();
                // With no save to find, the form only changes its status text, so the wait checks
                // that text instead of the loaded field.
                PumpUntil(() => Get<Label>(form, "stateTitle").Text == "还没有找到存档");
                Assert.Empty(Get<ComboBox>(form, "files").Items);
            }
        }

        [Fact]
        public void Demo_ShowsSampleValuesAndReadsNoSettingsOrSaves()
        {
            using (Sandbox box = new Sandbox())
            {
                box.WriteSampleSave("data/ProjectPBZ/Saved/SaveGames/1/PBZSaveGame.sav");
                Directory.CreateDirectory(Path.Combine(box.Data, "PBZSaveTool"));
                // A settings file names a different backup root; demo mode must ignore it.
                File.WriteAllText(Path.Combine(box.Data, "PBZSaveTool", "settings.json"), "{\"backupRoot\":\"" + box.Backups + "\"}");
                using (MainForm form = new MainForm(true))
                {
                    form.Show();
                    PumpUntil(() => Get<ComboBox>(form, "files").Items.Count > 0);
                    Assert.Equal("最新主存档 · 2026-10-31 16:46:35", Get<ComboBox>(form, "files").Text);
                    Assert.Equal("缺少前置对话，可以补写", Get<Label>(form, "stateTitle").Text);
                    Assert.Equal(BackupService.DefaultBackupRoot, Get<string>(form, "backupRoot"));
                    // In demo mode sample values are shown without loading any save, the game
                    // timer stays off and no native folder is made under the data folder.
                    Assert.Null(Get(form, "loaded"));
                    Assert.False(Get<System.Windows.Forms.Timer>(form, "gameTimer").Enabled);
                    Assert.False(Directory.Exists(Path.Combine(box.Data, "PBZSaveTool", "native")));
                }
            }
        }

        [Fact]
        public void ChosenBackupFolder_IsKeptAndReadAtTheNextStart()
        {
            using (Sandbox box = new Sandbox())
            {
                using (MainForm first = new MainForm(false))
                {
                    // The backup root is set by reflection and SaveSettings is called directly,
                    // without showing the form.
                    typeof(MainForm).GetField("backupRoot", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(first, box.Backups);
                    typeof(MainForm).GetMethod("SaveSettings", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(first, null);
                }
                using (MainForm next = new MainForm(false))
                    Assert.Equal(box.Backups, Get<TextBox>(next, "backupPath").Text);
            }
        }

        [Fact]
        public void GameRunning_WindowSaysSoAndTurnsWriteAndRestoreOff()
        {
            using (Sandbox box = new Sandbox())
            {
                string path = box.WriteSampleSave("data/ProjectPBZ/Saved/SaveGames/1/PBZSaveGame.sav");
                BackupService.CreateBackup(path, BackupService.DefaultBackupRoot, "手动备份");
                using (Process game = Sandbox.StartGame())
                using (MainForm form = new MainForm(false))
                {
                    try
                    {
                        ShowAndWaitForSave(form);
                        // A backup is selected first, so the restore button is off only because
                        // the game is running.
                        Get<ListView>(form, "backups").Items[0].Selected = true;
                        Assert.Equal("游戏运行中 · 可查看和备份，请退出后写入", Get<Label>(form, "gameState").Text);
                        Assert.False(Get<Button>(form, "writeButton").Enabled);
                        Assert.False(Get<Button>(form, "restoreButton").Enabled);
                        // Backing up stays allowed while the game runs.
                        Assert.True(Get<Button>(form, "backupButton").Enabled);
                    }
                    finally { game.Kill(); game.WaitForExit(); }
                }
            }
        }

        [Fact]
        public void Closing_IsRefusedWhileAnOperationRuns()
        {
            using (Sandbox box = new Sandbox())
            using (MainForm form = new MainForm(true))
            {
                form.Show();
                FieldInfo busy = typeof(MainForm).GetField("busy", BindingFlags.NonPublic | BindingFlags.Instance);
                busy.SetValue(form, true);
                // Closing while busy is refused, so the form stays open and is not disposed; once
                // busy is cleared, the same call closes it.
                form.Close();
                Assert.False(form.IsDisposed);
                Assert.True(form.Visible);
                busy.SetValue(form, false);
                form.Close();
                Assert.False(form.Visible);
            }
        }
    }
}
