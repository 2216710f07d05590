/*
 * A Windows Forms window finds a game's main save file, lets the user choose one progress slot
 * inside it, reports whether a missing prerequisite dialogue can be written, writes it, and
 * creates, lists and restores whole-file backups. File and analysis work goes through Run, which
 * executes one job at a time on a BackgroundWorker and hands the result back to a completion
 * delegate on the UI thread. The busy flag blocks overlapping jobs and window closing, and the
 * binding flag mutes selection handlers while lists are filled by code. The normal order is
 * OpenSave, then ReadSelectedSlot to set analysis, then WriteDialogue; after a write or restore
 * the file is opened again. UpdateEnabled recomputes every button from this shared state, also on
 * a timer so the game-running check stays current.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace PBZSaveTool {
public sealed class MainForm : Form {
    readonly Color ink = Color.FromArgb(29, 45, 62);
    readonly Color muted = Color.FromArgb(97, 112, 128);
    readonly Color accent = Color.FromArgb(0, 113, 107);
    /// <summary>
    /// When true, the form loads no settings, never scans or starts the timer, and UpdateEnabled
    /// skips the running-game probe.
    /// </summary>
    readonly bool demo;
    ComboBox files, slots;
    TextBox pathBox, backupPath, log;
    Label fileDetails, gameState, stateTitle, stateDetail, slotDetails, footer;
    Button scanButton, browseButton, reloadButton, backupButton, writeButton, restoreButton, changeRootButton;
    ListView backups;
    /// <summary>
    /// loaded stays null until a file parses; selectedPath is set even when parsing fails, so
    /// backups can still be listed and restored for that path.
    /// </summary>
    LoadedSave loaded;
    /// <summary>
    /// selectedSha is the hash of the raw snapshot taken when the file was opened, and it is passed
    /// to ToolService.Restore; it stays null if that snapshot could not be read.
    /// </summary>
    string selectedPath, selectedSha;
    /// <summary>
    /// Result of analysing the selected slot; null whenever no slot has been read successfully,
    /// which keeps the write button disabled.
    /// </summary>
    RepairAnalysis analysis;
    string backupRoot = BackupService.DefaultBackupRoot;
    /// <summary>
    /// busy is true while Run has a job in flight; binding is true while code refills or selects
    /// combo items, so their SelectedIndexChanged handlers do not reopen or reread.
    /// </summary>
    bool busy, binding;
    /// <summary>
    /// This Windows Forms timer ticks on the UI thread, so its UpdateEnabled calls can touch
    /// controls directly.
    /// </summary>
    readonly Timer gameTimer = new Timer();
    readonly string settingsPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PBZSaveTool", "settings.json");

    /// <summary>
    /// BuildUi runs before LoadSettings, and backupPath is filled afterwards so it shows either the
    /// loaded root or the default. Scanning waits for Shown so the window is visible before the
    /// first background job starts.
    /// </summary>
    public MainForm(bool preview) {
        demo = preview;
        Text = "影之刃零 · 坚岩护腕补救工具";
        Font = new Font("Microsoft YaHei UI", 9f);
        BackColor = Color.FromArgb(241, 244, 248);
        ForeColor = ink;
        StartPosition = FormStartPosition.CenterScreen;
        AutoScaleMode = AutoScaleMode.Dpi;
        ClientSize = new Size(1000, 900);
        MinimumSize = new Size(900, 790);
        // If the icon cannot be extracted, the exception is swallowed and the default form icon
        // stays.
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch {}
        BuildUi();
        if (!demo) LoadSettings();
        backupPath.Text = backupRoot;
        gameTimer.Interval = 1500;
        gameTimer.Tick += delegate { UpdateEnabled(); };
        Shown += delegate { if (demo) ShowDemo(); else { gameTimer.Start(); ScanFiles(); } };
        FormClosed += delegate { gameTimer.Stop(); };
        // Closing is refused while a job runs, so a completion delegate never runs against a
        // closed form.
        FormClosing += delegate(object sender, FormClosingEventArgs e) { if (busy) { e.Cancel = true; Log("正在完成当前操作，请稍候再关闭窗口。"); } };
    }

    /// <summary>
    /// Builds a header, four stacked white cards (save choice, repair, backups, log) inside a
    /// scrolling body, and a footer.
    /// </summary>
    void BuildUi() {
        Panel hero = new Panel { Dock = DockStyle.Top, Height = 100, Width = 1000, BackColor = ink };
        Label mark = new Label { Text = "岩", Font = new Font("Microsoft YaHei UI", 26f, FontStyle.Bold), ForeColor = Color.White, BackColor = accent, TextAlign = ContentAlignment.MiddleCenter, Location = new Point(24, 22), Size = new Size(58, 58) };
        hero.Controls.Add(mark);
        hero.Controls.Add(LabelAt("坚岩护腕补救工具", 100, 17, 690, 37, 21f, Color.White, FontStyle.Bold));
        hero.Controls.Add(LabelAt("补齐错过的前置对话，回到坟包正常拾取。", 103, 59, 760, 26, 10f, Color.FromArgb(203, 218, 225), FontStyle.Regular));
        Button help = MakeButton("使用说明", 105, false);
        help.Location = new Point(870, 34); help.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        help.Click += delegate { ShowHelp(); };
        hero.Controls.Add(help);

        Panel body = new Panel { Dock = DockStyle.Fill, AutoScroll = true, Padding = new Padding(20, 16, 20, 12) };
        TableLayoutPanel content = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 1, RowCount = 4, BackColor = BackColor, Padding = new Padding(0) };
        content.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        Panel saveCard = Card(199);
        saveCard.Controls.Add(LabelAt("1  选择存档", 18, 13, 210, 28, 11f, ink, FontStyle.Bold));
        files = new ComboBox { Left = 18, Top = 48, Width = 636, Height = 30, Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right, DropDownStyle = ComboBoxStyle.DropDownList, DropDownWidth = 1000, IntegralHeight = false, MaxDropDownItems = 8 };
        // Only SaveCandidate items open a file; the plain strings added by ShowDemo are ignored
        // here.
        files.SelectedIndexChanged += delegate { if (!binding && files.SelectedItem is SaveCandidate) OpenSave(((SaveCandidate)files.SelectedItem).Path, null); };
        ConfigureCombo(files);
        saveCard.Controls.Add(files);
        scanButton = MakeButton("重新扫描", 112, false); scanButton.Left = 666; scanButton.Top = 46; scanButton.Anchor = AnchorStyles.Top | AnchorStyles.Right; scanButton.Click += delegate { ScanFiles(); }; saveCard.Controls.Add(scanButton);
        browseButton = MakeButton("手动选择…", 132, false); browseButton.Left = 788; browseButton.Top = 46; browseButton.Anchor = AnchorStyles.Top | AnchorStyles.Right; browseButton.Click += delegate { BrowseSave(); }; saveCard.Controls.Add(browseButton);
        pathBox = new TextBox { Left = 18, Top = 87, Width = 902, Height = 27, Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right, ReadOnly = true, BorderStyle = BorderStyle.None, BackColor = Color.White, ForeColor = muted, Text = "正在查找存档…" };
        saveCard.Controls.Add(pathBox);
        fileDetails = LabelAt("自动选择修改时间最新的主存档，也可手动指定。", 18, 115, 902, 25, 9f, muted, FontStyle.Regular);
        fileDetails.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right; saveCard.Controls.Add(fileDetails);
        saveCard.Controls.Add(LabelAt("游戏进度", 18, 153, 105, 27, 9f, ink, FontStyle.Regular));
        slots = new ComboBox { Left = 132, Top = 150, Width = 290, Height = 28, DropDownStyle = ComboBoxStyle.DropDownList };
        slots.SelectedIndexChanged += delegate { if (!binding) ReadSelectedSlot(); }; saveCard.Controls.Add(slots);
        ConfigureCombo(slots);
        slotDetails = LabelAt("", 438, 150, 482, 33, 9f, muted, FontStyle.Regular);
        slotDetails.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        saveCard.Controls.Add(slotDetails);
        content.Controls.Add(saveCard);
        // Anchoring is replaced by the manual layout below. With a client width of 940, browse
        // goes to 940-18-132=790, scan to 790-10-112=668, and the combo width becomes
        // 668-12-18=638, never less than 200.
        files.Anchor = scanButton.Anchor = browseButton.Anchor = AnchorStyles.Top | AnchorStyles.Left;
        EventHandler layoutSaveCard = delegate { browseButton.Left = saveCard.ClientSize.Width - 18 - browseButton.Width; scanButton.Left = browseButton.Left - 10 - scanButton.Width; files.Width = Math.Max(200, scanButton.Left - 12 - files.Left); };
        saveCard.SizeChanged += layoutSaveCard;
        // Called once directly so the initial positions are applied before any resize happens.
        layoutSaveCard(saveCard, EventArgs.Empty);

        Panel fixCard = Card(167);
        fixCard.Controls.Add(LabelAt("2  补写前置对话", 18, 12, 290, 26, 11f, ink, FontStyle.Bold));
        gameState = LabelAt("", 500, 13, 420, 25, 9f, muted, FontStyle.Regular);
        gameState.TextAlign = ContentAlignment.MiddleRight;
        gameState.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        fixCard.Controls.Add(gameState);
        stateTitle = LabelAt("请先选择存档", 18, 47, 680, 30, 15f, ink, FontStyle.Bold);
        fixCard.Controls.Add(stateTitle);
        stateDetail = LabelAt("本工具只补写坚岩护腕的前置情报，不发放物品。", 18, 82, 902, 30, 9.5f, muted, FontStyle.Regular);
        stateDetail.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right; fixCard.Controls.Add(stateDetail);
        backupButton = MakeButton("备份当前存档", 151, false); backupButton.Location = new Point(18, 119); backupButton.Click += delegate { MakeBackup(); }; fixCard.Controls.Add(backupButton);
        // Passing the current slot as the preferred one keeps the same slot selected after
        // rereading.
        reloadButton = MakeButton("重新读取", 124, false); reloadButton.Location = new Point(180, 119); reloadButton.Click += delegate { if (selectedPath != null) OpenSave(selectedPath, SelectedSlot()); }; fixCard.Controls.Add(reloadButton);
        writeButton = MakeButton("写入前置对话", 190, true); writeButton.Location = new Point(730, 119); writeButton.Anchor = AnchorStyles.Top | AnchorStyles.Right; writeButton.Click += delegate { WriteDialogue(); }; fixCard.Controls.Add(writeButton);
        content.Controls.Add(fixCard);
        gameState.Anchor = AnchorStyles.Top | AnchorStyles.Left;
        // Keeps the status label right-aligned. At width 940 its left edge is max(310,
        // 940-18-420)=502 and its width is max(200, 940-18-502)=420.
        fixCard.SizeChanged += delegate { gameState.Left = Math.Max(310, fixCard.ClientSize.Width - 18 - 420); gameState.Width = Math.Max(200, fixCard.ClientSize.Width - 18 - gameState.Left); };

        Panel backupCard = Card(241);
        backupCard.Controls.Add(LabelAt("3  备份与恢复", 18, 12, 280, 27, 11f, ink, FontStyle.Bold));
        backupPath = new TextBox { Left = 18, Top = 48, Width = 600, Height = 24, ReadOnly = true, BorderStyle = BorderStyle.None, BackColor = Color.White, ForeColor = muted, Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };
        backupCard.Controls.Add(backupPath);
        changeRootButton = MakeButton("更改目录…", 132, false); changeRootButton.Location = new Point(626, 42); changeRootButton.Anchor = AnchorStyles.Top | AnchorStyles.Right; changeRootButton.Click += delegate { ChangeBackupRoot(); }; backupCard.Controls.Add(changeRootButton);
        Button openRoot = MakeButton("打开目录", 151, false); openRoot.Location = new Point(769, 42); openRoot.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        // The folder is created first so the file explorer opens an existing directory, and the
        // path is quoted so spaces survive as one argument.
        openRoot.Click += delegate { try { Directory.CreateDirectory(backupRoot); Process.Start(new ProcessStartInfo("explorer.exe", "\"" + backupRoot + "\"") { UseShellExecute = true }); } catch (Exception ex) { ShowError(ex); } };
        backupCard.Controls.Add(openRoot);
        backups = new ListView { Left = 18, Top = 83, Width = 902, Height = 107, View = View.Details, FullRowSelect = true, HideSelection = false, MultiSelect = false, BorderStyle = BorderStyle.FixedSingle, Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };
        backups.Columns.Add("备份时间", 225); backups.Columns.Add("类型", 190); backups.Columns.Add("原存档", 320); backups.Columns.Add("大小", 120);
        backups.SelectedIndexChanged += delegate { UpdateEnabled(); };
        backupCard.Controls.Add(backups);
        Label restoreHint = LabelAt("写入和恢复前都会自动备份，手动备份也会保留。", 18, 201, 680, 27, 9f, muted, FontStyle.Regular);
        backupCard.Controls.Add(restoreHint);
        restoreButton = MakeButton("恢复选中备份", 190, false); restoreButton.Location = new Point(730, 197); restoreButton.Anchor = AnchorStyles.Top | AnchorStyles.Right; restoreButton.Click += delegate { RestoreSelected(); }; backupCard.Controls.Add(restoreButton);
        content.Controls.Add(backupCard);

        Panel logCard = Card(90);
        logCard.Controls.Add(LabelAt("操作记录", 18, 9, 200, 24, 9f, muted, FontStyle.Bold));
        log = new TextBox { Left = 18, Top = 35, Width = 902, Height = 43, ReadOnly = true, Multiline = true, ScrollBars = ScrollBars.Vertical, BorderStyle = BorderStyle.None, BackColor = Color.White, ForeColor = muted, Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };
        logCard.Controls.Add(log); content.Controls.Add(logCard);
        body.Controls.Add(content);
        footer = new Label { Dock = DockStyle.Bottom, Height = 31, Padding = new Padding(22, 4, 20, 3), ForeColor = muted, Font = new Font(Font.FontFamily, 8.5f), Text = "v1.0.0   ·   Windows x64   ·   坚岩护腕前置修复" };
        // body is added first and hero last, so WinForms docks hero and footer before body; the
        // Fill panel then takes only the space that is left.
        Controls.Add(body); Controls.Add(footer); Controls.Add(hero);
        // Sets the initial enabled state; at this point nothing is loaded, so the file actions
        // stay off.
        UpdateEnabled();
    }

    /// <summary>
    /// Cards have a fixed height and Dock Top, so each one stacks in its table row at the given
    /// size.
    /// </summary>
    Panel Card(int height) { return new Panel { Height = height, Width = 940, BackColor = Color.White, Dock = DockStyle.Top, Margin = new Padding(0, 0, 0, 12), Padding = new Padding(0) }; }
    /// <summary>
    /// AutoEllipsis truncates text that does not fit, since every label has a fixed size.
    /// </summary>
    Label LabelAt(string text, int x, int y, int w, int h, float size, Color color, FontStyle style) { return new Label { Text = text, Location = new Point(x, y), Size = new Size(w, h), Font = new Font("Microsoft YaHei UI", size, style), ForeColor = color, AutoEllipsis = true, TextAlign = ContentAlignment.MiddleLeft }; }
    Button MakeButton(string text, int width, bool primary) {
        Button button = new Button { Text = text, Width = width, Height = 34, FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand, BackColor = primary ? accent : Color.White, ForeColor = primary ? Color.White : ink, UseVisualStyleBackColor = false };
        button.FlatAppearance.BorderColor = primary ? accent : Color.FromArgb(207, 216, 225);
        button.FlatAppearance.MouseOverBackColor = primary ? Color.FromArgb(0, 95, 90) : Color.FromArgb(239, 245, 247);
        return button;
    }
    /// <summary>
    /// With owner drawing, a disabled combo draws its text in the muted colour, long paths end in
    /// an ellipsis, and NoPrefix shows an ampersand literally. For index -1 the combo's own text is
    /// drawn.
    /// </summary>
    void ConfigureCombo(ComboBox combo) {
        combo.DrawMode = DrawMode.OwnerDrawFixed;
        combo.ItemHeight = 25;
        combo.DrawItem += delegate(object sender, DrawItemEventArgs e) {
            e.DrawBackground();
            string text = e.Index >= 0 && e.Index < combo.Items.Count ? combo.Items[e.Index].ToString() : combo.Text;
            Color color = combo.Enabled ? e.ForeColor : muted;
            Rectangle bounds = e.Bounds; bounds.Inflate(-5, 0);
            TextRenderer.DrawText(e.Graphics, text, combo.Font, bounds, color, TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
            e.DrawFocusRectangle();
        };
    }

    /// <summary>
    /// Discovery runs on the worker. On completion the list is refilled under binding, so selecting
    /// index 0 does not open the file twice, and then the first candidate is opened explicitly. An
    /// empty result clears every piece of file state and all related text.
    /// </summary>
    void ScanFiles() { Run(delegate { return DiscoveryService.FindCandidates(); }, delegate(List<SaveCandidate> found) {
        binding = true; files.Items.Clear(); foreach (SaveCandidate item in found) files.Items.Add(item); if (files.Items.Count > 0) files.SelectedIndex = 0; binding = false;
        if (found.Count > 0) { Log("找到 " + found.Count + " 个主存档，已选择最新文件。"); OpenSave(found[0].Path, null); }
        else { loaded = null; selectedPath = selectedSha = null; analysis = null; slots.Items.Clear(); backups.Items.Clear(); pathBox.Text = "未找到主存档，请点“手动选择…”"; stateTitle.Text = "还没有找到存档"; stateDetail.Text = "选择 PBZSaveGame.sav 后即可检查前置状态。"; UpdateEnabled(); }
    }); }

    /// <summary>
    /// A manually chosen file goes to the top of the list and is selected under binding, then
    /// opened directly.
    /// </summary>
    void BrowseSave() {
        using (OpenFileDialog dialog = new OpenFileDialog()) {
            dialog.Title = "选择影之刃零主存档"; dialog.Filter = "游戏存档 (*.sav)|*.sav|所有文件 (*.*)|*.*"; dialog.FileName = "PBZSaveGame.sav";
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            FileInfo info = new FileInfo(dialog.FileName);
            SaveCandidate candidate = new SaveCandidate { Path = info.FullName, LastWriteTimeUtc = info.LastWriteTimeUtc, Length = info.Length, Origin = "手动选择" };
            binding = true; files.Items.Insert(0, candidate); files.SelectedIndex = 0; binding = false;
            OpenSave(info.FullName, null);
        }
    }

    /// <summary>
    /// State is cleared synchronously before the asynchronous read, so a stale analysis or loaded
    /// save cannot be written while a new file is loading.
    /// </summary>
    void OpenSave(string path, string preferSlot) {
        selectedPath = Path.GetFullPath(path); selectedSha = null; loaded = null; analysis = null; pathBox.Text = selectedPath;
        binding = true; slots.Items.Clear(); binding = false; backups.Items.Clear(); slotDetails.Text = "";
        stateTitle.Text = "正在读取存档…"; stateTitle.ForeColor = ink;
        // The raw snapshot is read before parsing, so its hash survives even when parsing throws.
        // Errors are stored in the attempt instead of thrown, so the completion can still list
        // backups for a file that will not open.
        Run(delegate { OpenAttempt attempt = new OpenAttempt(); try { attempt.Snapshot = BackupService.ReadRawStableSnapshot(path); attempt.Save = ToolService.Open(path); } catch (Exception x) { attempt.Error = x; } return attempt; }, delegate(OpenAttempt attempt) {
        if (attempt.Snapshot != null) selectedSha = attempt.Snapshot.Sha256;
        if (attempt.Error != null) {
            stateTitle.Text = "当前存档无法读取，可从备份恢复"; stateTitle.ForeColor = Color.FromArgb(165, 58, 59);
            stateDetail.Text = attempt.Error.Message; fileDetails.Text = "已保留目标路径；可在下方选择此前创建的备份进行恢复。";
            RefreshBackups(); Log("读取未完成：" + attempt.Error.Message); UpdateEnabled(); return;
        }
        LoadedSave save = attempt.Save; loaded = save; pathBox.Text = save.Path;
        fileDetails.Text = "修改时间：" + save.Snapshot.LastWriteTimeUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss") + "    文件大小：" + FormatSize(save.Snapshot.Length) + "    可选进度：" + save.Slots.Count;
        binding = true; slots.Items.Clear();
        // The preferred slot wins only if the file still contains it; otherwise the continue slot
        // is used. If neither matches any name, nothing is selected and the branch below asks the
        // user to choose.
        string target = !string.IsNullOrEmpty(preferSlot) && save.Slots.Contains(preferSlot) ? preferSlot : save.ContinueSlot;
        foreach (string name in save.Slots) { SlotChoice choice = new SlotChoice { Name = name, Continuing = name == save.ContinueSlot }; slots.Items.Add(choice); if (name == target) slots.SelectedItem = choice; }
        binding = false;
        if (slots.SelectedIndex < 0) { stateTitle.Text = "请选择要处理的游戏进度"; stateTitle.ForeColor = Color.FromArgb(164, 100, 22); stateDetail.Text = "无法确认“继续游戏”的进度，请在上方下拉框手动选择，不会自动修改历史进度。"; Log("未找到有效的继续游戏指向，等待手动选择进度。"); }
        else { ReadSelectedSlot(); Log("已读取存档，选中 " + SlotLabel(SelectedSlot()) + "。"); }
        RefreshBackups(); UpdateEnabled();
    }); }

    /// <summary>
    /// Returns null when nothing is selected or the item is not a SlotChoice.
    /// </summary>
    string SelectedSlot() { return slots.SelectedItem is SlotChoice ? ((SlotChoice)slots.SelectedItem).Name : null; }
    /// <summary>
    /// Runs synchronously on the UI thread, outside Run. The slot's plain bytes are decoded as
    /// UTF-8 and analysed, and the analysis state picks the title and colour. Any exception clears
    /// analysis, so writing becomes impossible until a successful read.
    /// </summary>
    void ReadSelectedSlot() {
        if (loaded == null || SelectedSlot() == null) return;
        try {
            string slotJson = ToolService.Utf8.GetString(loaded.Container.GetPlain(SelectedSlot()));
            analysis = RepairService.Analyze(slotJson); SlotSummary summary = RepairService.GetSlotSummary(slotJson);
            slotDetails.Text = AreaName(summary.Area) + "    " + summary.SaveTime;
            switch (analysis.State) {
                case RepairState.NeedsRepair: stateTitle.Text = "缺少前置对话，可以补写"; stateTitle.ForeColor = Color.FromArgb(164, 100, 22); break;
                case RepairState.AlreadyEligible: stateTitle.Text = "前置已满足，可以回坟包交互"; stateTitle.ForeColor = accent; break;
                case RepairState.AlreadyCollected: stateTitle.Text = "已领取坚岩护腕，无需修复"; stateTitle.ForeColor = accent; break;
                default: stateTitle.Text = "当前存档结构暂不支持"; stateTitle.ForeColor = Color.FromArgb(165, 58, 59); break;
            }
            // When repair is impossible, the analysis message explains why in place of the
            // instructions.
            stateDetail.Text = analysis.CanRepair ? "点击写入后，启动游戏并载入此进度，再到坟包选择“仔细查探坟墓”。" : analysis.Message;
            UpdateEnabled();
        } catch (Exception x) { analysis = null; stateTitle.Text = "读取未完成"; stateDetail.Text = x.Message; UpdateEnabled(); Log(x.Message); }
    }

    void MakeBackup() {
        if (selectedPath == null) return;
        // Fields are copied into locals so the worker uses the values from the moment of the click
        // and never reads form state off the UI thread.
        string path = selectedPath; string root = backupRoot;
        // The stable raw snapshot is taken first and then passed to CreateBackupFromSnapshot.
        Run(delegate { SaveSnapshot snapshot = BackupService.ReadRawStableSnapshot(path); return BackupService.CreateBackupFromSnapshot(path, snapshot, root, "手动备份", true); }, delegate(BackupRecord record) { Log("手动备份完成：" + record.CreatedUtc.ToLocalTime().ToString("HH:mm:ss")); RefreshBackups(); });
    }

    void WriteDialogue() {
        if (loaded == null || analysis == null || !analysis.CanRepair) return;
        // The hash of the snapshot taken at open is passed to ToolService.Apply along with the
        // path, slot and backup root.
        string path = loaded.Path; string slot = SelectedSlot(); string root = backupRoot; string hash = loaded.Snapshot.Sha256;
        Run(delegate { return ToolService.Apply(path, slot, root, hash); }, delegate(RepairOutcome result) {
            Log("前置对话已写入 " + SlotLabel(result.Slot) + "，已自动备份并通过回读校验。");
            MessageBox.Show(this, "前置对话已补齐。\n\n启动游戏并载入“" + SlotLabel(result.Slot) + "”，回到斧老大关押处铃铛旁小门内，调查坟包，选择“仔细查探坟墓”。\n\n物品与领取记录由游戏中的正常交互产生。", "写入完成", MessageBoxButtons.OK, MessageBoxIcon.Information);
            // The file is reopened with the same slot preferred, so the displayed state reflects
            // what was just written.
            OpenSave(path, slot);
        });
    }

    /// <summary>
    /// Runs on the UI thread. Each row keeps its BackupRecord in Tag for RestoreSelected. If
    /// listing throws, the error is logged and the rows added before the failure remain.
    /// </summary>
    void RefreshBackups() { backups.Items.Clear(); if (selectedPath == null) return; try { foreach (BackupRecord record in BackupService.ListBackups(backupRoot, selectedPath)) { ListViewItem item = new ListViewItem(record.CreatedUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss")); item.SubItems.Add(record.Reason); item.SubItems.Add(Path.GetFileName(record.SourcePath)); item.SubItems.Add(FormatSize(record.Length)); item.Tag = record; backups.Items.Add(item); } UpdateEnabled(); } catch (Exception x) { Log("无法读取备份列表：" + x.Message); } }
    void RestoreSelected() {
        if (selectedPath == null || backups.SelectedItems.Count == 0) return;
        BackupRecord record = (BackupRecord)backups.SelectedItems[0].Tag;
        // Anything but OK in the confirmation stops the restore before any work starts.
        if (MessageBox.Show(this, "恢复到 " + record.CreatedUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss") + " 的完整存档？\n\n当前进度会先自动备份。恢复会还原该文件内所有自动与手动进度。", "恢复选中备份", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK) return;
        string path = selectedPath; string root = backupRoot; string hash = selectedSha;
        // After a restore the file is reopened without a preferred slot, so the continue slot is
        // chosen again.
        Run(delegate { return ToolService.Restore(record, path, root, hash); }, delegate(BackupRecord before) { Log("备份已恢复。恢复前的进度也已另存备份。"); OpenSave(path, null); });
    }

    /// <summary>
    /// A new root is saved to settings at once, and the backup list is reloaded from the new
    /// location.
    /// </summary>
    void ChangeBackupRoot() {
        using (FolderBrowserDialog dialog = new FolderBrowserDialog { Description = "选择备份目录（不要放在原存档目录里）", SelectedPath = backupRoot, ShowNewFolderButton = true }) {
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            backupRoot = dialog.SelectedPath; backupPath.Text = backupRoot; SaveSettings(); RefreshBackups();
        }
    }

    /// <summary>
    /// If a job is already running, the call returns without doing anything. work runs on a pool
    /// thread and must not touch controls. busy is cleared before complete runs, so a completion
    /// that calls OpenSave can start the next job. Exceptions from work arrive in e.Error;
    /// exceptions from complete are caught and shown.
    /// </summary>
    void Run<T>(Func<T> work, Action<T> complete) {
        if (busy) return; busy = true; UseWaitCursor = true; UpdateEnabled();
        BackgroundWorker worker = new BackgroundWorker();
        worker.DoWork += delegate(object sender, DoWorkEventArgs e) { e.Result = work(); };
        worker.RunWorkerCompleted += delegate(object sender, RunWorkerCompletedEventArgs e) { busy = false; UseWaitCursor = false; if (e.Error != null) ShowError(e.Error); else { try { complete((T)e.Result); } catch (Exception x) { ShowError(x); } } UpdateEnabled(); worker.Dispose(); };
        worker.RunWorkerAsync();
    }

    /// <summary>
    /// Returns until BuildUi has created the buttons. A failing running-game probe counts as
    /// running, so write and restore stay disabled. Viewing and backing up remain possible while
    /// the game runs.
    /// </summary>
    void UpdateEnabled() {
        if (scanButton == null) return;
        bool gameRunning = false;
        if (!demo) { try { gameRunning = BackupService.IsGameRunning(); } catch { gameRunning = true; } }
        gameState.Text = busy ? "正在处理…" : (gameRunning ? "游戏运行中 · 可查看和备份，请退出后写入" : "游戏未运行 · 可以写入或恢复");
        gameState.ForeColor = gameRunning ? Color.FromArgb(164, 100, 22) : muted;
        scanButton.Enabled = browseButton.Enabled = files.Enabled = !busy;
        slots.Enabled = !busy && loaded != null;
        reloadButton.Enabled = backupButton.Enabled = !busy && selectedPath != null;
        writeButton.Enabled = !busy && !gameRunning && loaded != null && analysis != null && analysis.CanRepair;
        restoreButton.Enabled = !busy && !gameRunning && selectedPath != null && backups.SelectedItems.Count > 0;
        changeRootButton.Enabled = !busy;
    }
    void ShowError(Exception error) { Log("操作未完成：" + error.Message); MessageBox.Show(this, error.Message, "操作未完成", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
    /// <summary>
    /// Each line is stamped with local time and appended, so the box scrolls to the newest entry.
    /// </summary>
    void Log(string message) { log.AppendText(DateTime.Now.ToString("HH:mm:ss") + "  " + message + Environment.NewLine); }
    void ShowHelp() { MessageBox.Show(this, "1. 在游戏内保存并完全退出游戏。\n2. 工具会查找最新主存档，默认选中“继续游戏”的进度。\n3. 可先手动备份，再点击“写入前置对话”。\n4. 启动游戏，载入选中的进度，回斧老大关押处铃铛旁小门，调查坟包，选择“仔细查探坟墓”。\n\n本版仅修复坚岩护腕的前置情报。已满足前置或已经领取时不会重复写入。备份保留整个主存档，恢复会还原其中所有进度。", "使用说明", MessageBoxButtons.OK, MessageBoxIcon.Information); }

    /// <summary>
    /// A missing file or one over 65,536 bytes is ignored. Only a rooted string value is accepted
    /// and then normalised, and any failure keeps the default root.
    /// </summary>
    void LoadSettings() { try { if (!File.Exists(settingsPath) || new FileInfo(settingsPath).Length > 64 * 1024) return; Dictionary<string, object> values = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(settingsPath)); object value; if (values.TryGetValue("backupRoot", out value) && value is string && Path.IsPathRooted((string)value)) backupRoot = Path.GetFullPath((string)value); } catch {} }
    /// <summary>
    /// Writes UTF-8 without a byte order mark; a failure is only logged, and the new root stays in
    /// use for this session.
    /// </summary>
    void SaveSettings() { try { Directory.CreateDirectory(Path.GetDirectoryName(settingsPath)); File.WriteAllText(settingsPath, new JavaScriptSerializer().Serialize(new Dictionary<string, object> { { "backupRoot", backupRoot } }), new UTF8Encoding(false)); } catch (Exception x) { Log("备份目录设置未保存：" + x.Message); } }
    /// <summary>
    /// Below 1,048,576 bytes the size is shown in KB: 512,000 bytes gives 500.0 KB. Otherwise it is
    /// shown in MB: 1,583,000 bytes gives 1.51 MB.
    /// </summary>
    static string FormatSize(long bytes) { if (bytes < 1024L * 1024L) return (bytes / 1024D).ToString("0.0") + " KB"; return (bytes / 1048576D).ToString("0.00") + " MB"; }
    /// <summary>
    /// Prefixes match case-insensitively and the remaining suffix is kept: "AutoSave3" drops 8
    /// characters and keeps "3", and "ManualSave12" drops 10 and keeps "12". Other names pass
    /// through unchanged.
    /// </summary>
    static string SlotLabel(string name) { if (name.StartsWith("AutoSave", StringComparison.OrdinalIgnoreCase)) return "自动存档 " + name.Substring(8); if (name.StartsWith("ManualSave", StringComparison.OrdinalIgnoreCase)) return "手动存档 " + name.Substring(10); return name; }
    /// <summary>
    /// Unknown area keys are returned as they are, and the lookup ignores case.
    /// </summary>
    static string AreaName(string raw) {
        Dictionary<string, string> names = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { { "PBZ_Xigu_WP", "悲泣溪谷" }, { "PBZ_Fujizhilin_WP", "血色森林" }, { "PBZ_Zhengdaodaying_WP", "陆家村 / 正道大营" }, { "PBZ_Pangzhen_WP", "庞镇" }, { "PBZ_Houjie_WP", "后街" }, { "PBZ_Ximeng_WP", "息梦" }, { "PBZ_Duanhun_WP", "断魂崖" } };
        string value; return names.TryGetValue(raw, out value) ? value : raw;
    }

    /// <summary>
    /// Fills every control with fixed sample text and reads no file. Buttons are enabled directly,
    /// bypassing UpdateEnabled. Write, backup and reload return at once because loaded and
    /// selectedPath stay null.
    /// </summary>
    void ShowDemo() {
        binding = true; files.Items.Add("最新主存档 · 2026-10-31 16:46:35"); files.SelectedIndex = 0;
        slots.Items.Add(new SlotChoice { Name = "AutoSave0", Continuing = true }); slots.SelectedIndex = 0; binding = false;
        pathBox.Text = "D:\\SteamLibrary\\steamapps\\common\\PBZ\\ProjectPBZ\\Saved\\SaveGames\\Steam\\<Steam ID>\\PBZSaveGame.sav";
        fileDetails.Text = "修改时间：2026-10-31 16:46:35    文件大小：1.51 MB    可选进度：23"; slotDetails.Text = "悲泣溪谷    2026.10.31-16.46.35";
        stateTitle.Text = "缺少前置对话，可以补写"; stateTitle.ForeColor = Color.FromArgb(164, 100, 22); stateDetail.Text = "点击写入后，启动游戏并载入此进度，再到坟包选择“仔细查探坟墓”。";
        backupPath.Text = "%LOCALAPPDATA%\\PBZSaveTool\\Backups"; ListViewItem manual = new ListViewItem("2026-10-31 16:50:12"); manual.SubItems.Add("手动备份"); manual.SubItems.Add("PBZSaveGame.sav"); manual.SubItems.Add("1.51 MB"); backups.Items.Add(manual);
        Log("找到主存档，已选中“继续游戏”的进度。"); Log("前置情报缺失，物品尚未领取。"); scanButton.Enabled = browseButton.Enabled = reloadButton.Enabled = backupButton.Enabled = writeButton.Enabled = true; files.Enabled = slots.Enabled = true;
    }

    /// <summary>
    /// Carries the worker's result back to the UI thread, with either the save or the error filled
    /// in.
    /// </summary>
    sealed class OpenAttempt { public LoadedSave Save; public SaveSnapshot Snapshot; public Exception Error; }
    /// <summary>
    /// The combo's owner drawing shows this ToString text, which adds a marker for the continue
    /// slot.
    /// </summary>
    sealed class SlotChoice { public string Name; public bool Continuing; public override string ToString() { return SlotLabel(Name) + (Continuing ? "  （继续游戏）" : ""); } }
}

/// <summary>
/// The demo flag is set only when an argument equals "--demo" exactly. STAThread gives the UI
/// thread the single-threaded apartment that Windows Forms dialogs require.
/// </summary>
static class Program {
    /// <summary>
    /// --demo opens the preview, which reads no settings and touches no file.
    /// </summary>
    [STAThread]
    static void Main(string[] args) { Application.EnableVisualStyles(); Application.Run(new MainForm(Array.IndexOf(args, "--demo") >= 0)); }
}
}
