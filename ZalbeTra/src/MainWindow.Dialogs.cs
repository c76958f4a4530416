/*
 * Builds the task context menu, custom-paints each job row of the grid, and creates the modal
 * dialogs for single and batch downloads, settings, browser extension pairing and video
 * components. The dialogs share the Dialog and LabelAt layout helpers and take their defaults from
 * manager.Config. Their buttons call into manager, and the add dialogs call RefreshJobs once they
 * close with OK. Every dialog checks inspectDialog before showing: when it is set, the hook
 * receives the built form and the dialog is never displayed. CaptureWindow checks that no visible
 * control spills out of its parent, then saves an image of a form.
 */
namespace ZalbeTra;

using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

public partial class MainWindow : Form {
    void BuildTaskMenu() {
        // The menu is rebuilt from scratch on each call, so items reflect the current selection
        // and batchBusy state. With no focused job (Selection returns null) the menu stays empty.
        taskMenu.Items.Clear();
        var selected = SelectedJobs();
        var job = Selection();
        if (job == null) return;
        // Details, BT file choice, folder and full details act on a single job (job.Id), so they
        // appear only when exactly one row is selected.
        if (selected.Length == 1) {
            taskMenu.Items.Add(expandedId == job.Id ? "收起详情\u3000Enter" : "展开详情\u3000Enter", null, (s, e) => OpenDetails(job.Id));
            if (job.Status == "等待选文件") taskMenu.Items.Add("选择 BT 文件", null, (s, e) => ChooseBt(job.Id));
        }
        if (selected.Any(CanPause)) {
            // ForEachSelected applies the action only to selected jobs that pass the predicate, so
            // a mixed selection pauses just the pausable ones. Items are disabled while a batch add
            // is running.
            var pauseItem = taskMenu.Items.Add("暂停\u3000Space", null, (s, e) => ForEachSelected(j => manager.Pause(j.Id), CanPause));
            pauseItem.Enabled = !batchBusy;
        }
        if (selected.Any(CanResume)) {
            var resumeItem = taskMenu.Items.Add("继续 / 重试\u3000Space", null, (s, e) => ForEachSelected(j => manager.Resume(j.Id), CanResume));
            resumeItem.Enabled = !batchBusy;
        }
        if (selected.Length == 1) {
            taskMenu.Items.Add("打开文件夹", null, (s, e) => OpenFolder());
            taskMenu.Items.Add("完整详情 / BT 文件", null, (s, e) => OpenFullDetails(job.Id));
        }
        // The separator is added only together with the forget item, so it never trails at the end
        // of an otherwise empty section. Forget passes false, and the item text promises the files
        // are kept.
        if (selected.Any(CanForget)) {
            taskMenu.Items.Add(new ToolStripSeparator());
            var forgetItem = taskMenu.Items.Add("移除记录（保留文件）", null, (s, e) => ForEachSelected(j => manager.Forget(j.Id, false), CanForget));
            forgetItem.Enabled = !batchBusy;
        }
    }
    void PaintCell(object sender, DataGridViewCellPaintingEventArgs e) {
        // Only data rows of the first column are custom drawn. Header cells (RowIndex -1) and
        // other columns keep default painting.
        if (e.RowIndex < 0 || e.ColumnIndex != 0) return;
        var job = grid.Rows[e.RowIndex].Tag as Download;
        if (job == null) return;
        var g = e.Graphics;
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        var cell = e.CellBounds;
        using (var bg = new SolidBrush(Color.FromArgb(244, 240, 228))) g.FillRectangle(bg, cell);
        // The card is inset Ui(3) at the top and Ui(8) in total height, leaving a gap between
        // adjacent rows that shows the fill painted above.
        var rowRect = new Rectangle(cell.Left, cell.Top + Ui(3), cell.Width - 1, cell.Height - Ui(8));
        var selected = grid.Rows[e.RowIndex].Selected;
        Rounded(g, selected ? Color.FromArgb(251, 248, 239) : Wash, rowRect, Ui(12));
        if (selected) using (var line = new Pen(Color.FromArgb(198, 206, 170)))
        using (var path = new System.Drawing.Drawing2D.GraphicsPath()) {
            // AddArc takes the bounding box of a full ellipse, so a diameter of Ui(24) gives
            // corners of radius Ui(12), which matches the radius passed to Rounded for the card
            // fill.
            int r = Ui(24);
            path.AddArc(rowRect.Left, rowRect.Top, r, r, 180, 90);
            path.AddArc(rowRect.Right - r, rowRect.Top, r, r, 270, 90);
            path.AddArc(rowRect.Right - r, rowRect.Bottom - r, r, r, 0, 90);
            path.AddArc(rowRect.Left, rowRect.Bottom - r, r, r, 90, 90);
            path.CloseFigure();
            g.DrawPath(line, path);
        }
        bool audio = job.Kind == "audio", video = job.Kind == "video" || job.Kind == "tracks", bt = TorrentInfo.IsBt(job), done = job.Status == "已完成";
        var badge = new Rectangle(cell.Left + Ui(16), cell.Top + Ui(18), Ui(34), Ui(34));
        Rounded(g, Wash, badge, Ui(9));
        // The badge chooses BT first, then MP3, then video, else the title's extension. For
        // example, "a.tar.gz" gives "GZ", while "a.torrent" on a non-BT job gives "TORRENT".
        string tag = bt ? "BT" : audio ? "MP3" : video ? "视频" : Path.GetExtension(job.Title).TrimStart('.').ToUpperInvariant();
        // A missing extension (length 0) or one longer than four characters, such as "TORRENT",
        // falls back to the generic label so it fits the Ui(34) badge.
        if (tag.Length == 0 || tag.Length > 4) tag = "文件";
        using (var badgeFont = new Font(Font.FontFamily, 7.5f, FontStyle.Bold))
            TextRenderer.DrawText(g, tag, badgeFont, badge, Accent, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        Rectangle action = RowActionBounds(cell), more = RowMoreBounds(cell);
        // The title runs from textX up to Ui(12) left of the action button. Math.Max keeps the
        // width at least 1 when the cell is too narrow, because DrawText with a negative width
        // would misplace the text.
        int textX = cell.Left + Ui(62), textW = Math.Max(1, action.Left - textX - Ui(12));
        using (var titleFont = new Font(Font.FontFamily, 10))
            TextRenderer.DrawText(g, job.Title, titleFont, new Rectangle(textX, cell.Top + Ui(15), textW, Ui(25)), Ink, TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
        string site;
        // Any Url that Uri cannot parse, including null or a relative string, falls back to a
        // generic label instead of throwing during paint.
        try { site = new Uri(job.Url).Host; } catch { site = "下载任务"; }
        if (bt) site = job.Kind == "magnet" ? "磁力链接" : "BT 种子";
        // A job without transfer data is drawn from a fresh TransferInfo, so the size text below
        // falls back to its defaults.
        var transfer = job.Transfer ?? new TransferInfo();
        // Progress counts as known when the total size is known, the job is finished, or
        // components are being prepared. Otherwise the percent and bar fill are hidden, even if
        // Progress is nonzero.
        bool knownProgress = transfer.Total > 0 || done || job.Status == "准备组件";
        // A negative Completed means the size is unknown. With Completed known and Total negative,
        // only the completed amount is shown, with no " / total" part. "约 " marks an estimated
        // total.
        string amount = transfer.Completed >= 0 ? TransferData.Bytes(transfer.Completed) + (transfer.Total >= 0 ? " / " + (transfer.Estimated ? "约 " : "") + TransferData.Bytes(transfer.Total) : "") : "大小待确认";
        // Finished jobs show only the final size (when Total is known) and the site, dropping the
        // "done / total" form.
        string meta = done ? (transfer.Total >= 0 ? TransferData.Bytes(transfer.Total) + " · " : "") + site : amount + " · " + site;
        using (var metaFont = new Font(Font.FontFamily, 8))
            TextRenderer.DrawText(g, meta, metaFont, new Rectangle(textX, cell.Top + Ui(42), Math.Max(1, cell.Width - Ui(80)), Ui(18)), Muted, TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine);
        Rounded(g, Color.FromArgb(244, 240, 228), action, Ui(8));
        // The label mirrors the click action: file choice takes precedence, then resume, then
        // pause, and "详情" when neither applies. While a batch runs it is drawn muted.
        string btn = job.Status == "等待选文件" ? "选文件" : CanResume(job) ? "继续" : CanPause(job) ? "暂停" : "详情";
        TextRenderer.DrawText(g, btn, Font, action, batchBusy ? Muted : Accent, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        TextRenderer.DrawText(g, "···", Font, more, Muted, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        string stage = job.Status;
        // For the three active states, the more specific Stage text replaces the status when
        // present. Speed is appended only while downloading.
        if ((job.Status == "下载中" || job.Status == "准备组件" || job.Status == "等待节点") && !string.IsNullOrEmpty(job.Stage)) stage = job.Stage;
        if (job.Status == "下载中" && !string.IsNullOrEmpty(job.Speed)) stage += " · " + job.Speed;
        // Progress is clamped to 0–100 and printed with at most one decimal. For example, 37.5
        // gives "37.5%" and 100 gives "100%".
        string percent = knownProgress ? Math.Max(0, Math.Min(100, job.Progress)).ToString("0.#") + "%" : "";
        using (var small = new Font(Font.FontFamily, 8)) {
            TextRenderer.DrawText(g, stage, small, new Rectangle(textX, cell.Top + Ui(66), Math.Max(1, cell.Width - Ui(144)), Ui(18)), job.Status == "失败" ? Color.FromArgb(164, 80, 42) : Muted, TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine);
            TextRenderer.DrawText(g, percent, small, new Rectangle(cell.Right - Ui(70), cell.Top + Ui(66), Ui(52), Ui(18)), Muted, TextFormatFlags.Right | TextFormatFlags.SingleLine);
        }
        var barTrack = new Rectangle(textX, cell.Top + Ui(87), Math.Max(1, cell.Width - Ui(80)), Ui(4));
        Rounded(g, Line, barTrack, Math.Max(1, Ui(2)));
        if (knownProgress && job.Progress > 0) {
            var bar = barTrack;
            // The fill is proportional to progress, with a floor of Ui(4) so tiny progress stays
            // visible. For example, a 400-wide track at 25 gives 100, while at 0.5 it gives 2,
            // which is raised to Ui(4).
            bar.Width = Math.Max(Ui(4), (int)(barTrack.Width * Math.Min(100, job.Progress) / 100));
            Rounded(g, job.Status == "已暂停" ? Color.FromArgb(176, 170, 148) : Accent, bar, Math.Max(1, Ui(2)));
        }
        // Marking the event handled stops the grid from painting its default content over the
        // custom drawing.
        e.Handled = true;
    }
    /// <summary>
    /// Every dialog is a fixed-size, centred, non-resizable form. Sizes and positions are written
    /// for 96 DPI, and AutoScaleMode.Dpi scales them to the actual screen DPI.
    /// </summary>
    Form Dialog(string title, int width, int height) => new Form {
        Text = title, Icon = Icon, Font = Font, ClientSize = new Size(width, height),
        BackColor = Color.FromArgb(244, 240, 228), FormBorderStyle = FormBorderStyle.FixedDialog,
        MaximizeBox = false, MinimizeBox = false, StartPosition = FormStartPosition.CenterParent,
        AutoScaleDimensions = new SizeF(96, 96),
        AutoScaleMode = AutoScaleMode.Dpi
    };
    /// <summary>
    /// The label stretches from x to 24 pixels short of the dialog's right edge, with a floor of 1.
    /// Controls placed on the same row can therefore sit under it, which is why SettingsDialog
    /// brings its number boxes to the front.
    /// </summary>
    void LabelAt(Form f, string text, int x, int y) => f.Controls.Add(new Label {
        Text = text, Left = x, Top = y, Width = Math.Max(1, f.ClientSize.Width - x - 24),
        Height = 25, ForeColor = Muted, AutoEllipsis = true
    });
    static OpenFileDialog TorrentPicker() => new OpenFileDialog {
        Title = "选择 BT 种子文件", Filter = "BT 种子 (*.torrent)|*.torrent", CheckFileExists = true, Multiselect = false
    };
    public void NewDownload(IDictionary<string, object> input) {
        // Nothing is opened for a window that is closing or already disposed, so calls arriving
        // late from outside cannot show a dialog on a dead form.
        if (closingWindow || IsDisposed) return;
        EnsureInterface();
        // When pluginView exists, the input goes to PluginEditor and the classic dialog is not
        // built.
        if (pluginView != null) { PluginEditor(input); return; }
        using (var f = Dialog("新建下载", 590, 424)) {
            LabelAt(f, "下载链接或种子文件", 24, 22);
            var url = new TextBox { Left = 24, Top = 48, Width = 454, Text = input == null ? "" : Util.Str(input, "url", "") };
            f.Controls.Add(url);
            var torrent = Button("选种子", false);
            torrent.SetBounds(486, 45, 80, 30);
            f.Controls.Add(torrent);
            LabelAt(f, "下载类型", 24, 94);
            var kind = new ComboBox { Left = 24, Top = 122, Width = 252, DropDownStyle = ComboBoxStyle.DropDownList };
            kind.Items.AddRange(new object[] { "普通文件（分段下载）", "网页视频 / HLS / DASH", "仅声音 MP3", "磁力链接（BT）", "BT 种子文件" });
            // The input kind maps to list positions as torrent→4, magnet→3, file→0. Any other
            // value, including "tracks" or a missing kind, selects 1, the web video entry.
            kind.SelectedIndex = input == null ? 0 : (Util.Str(input, "kind", "") == "torrent" ? 4 : (Util.Str(input, "kind", "") == "magnet" ? 3 : (Util.Str(input, "kind", "") == "file" ? 0 : 1)));
            f.Controls.Add(kind);
            torrent.Click += (s, e) => {
                using (var dialog = TorrentPicker()) if (dialog.ShowDialog(f) == DialogResult.OK) { url.Text = dialog.FileName; kind.SelectedIndex = 4; }
            };
            url.TextChanged += (s, e) => {
                var value = url.Text.Trim();
                // Pasting a magnet link switches the kind to magnet. A value that Uri parses as a
                // local file ending in .torrent switches it to torrent. Parse failures on partial
                // or relative text are ignored, so typing never throws.
                if (value.StartsWith("magnet:", StringComparison.OrdinalIgnoreCase)) { kind.SelectedIndex = 3; return; }
                try { var u = new Uri(value); if (u.IsFile && Path.GetExtension(u.LocalPath).Equals(".torrent", StringComparison.OrdinalIgnoreCase)) kind.SelectedIndex = 4; } catch { }
            };
            LabelAt(f, "最高画质", 304, 94);
            var height = new ComboBox { Left = 304, Top = 122, Width = 262, DropDownStyle = ComboBoxStyle.DropDownList };
            height.Items.AddRange(new object[] { "720p", "1080p", "2160p", "4320p" }); height.SelectedIndex = 1;
            f.Controls.Add(height);
            // For a "tracks" request the URL, kind and quality are fixed. The quality list holds
            // only the requested height (default "1080"), and the kind stays at index 1.
            if (input != null && Util.Str(input, "kind", "") == "tracks") {
                height.Items.Clear();
                height.Items.Add(Util.Str(input, "height", "1080") + "p");
                height.SelectedIndex = 0;
                height.Enabled = false;
                url.ReadOnly = true;
                kind.Enabled = false;
                torrent.Enabled = false;
            } else {
                // Quality matters only for web video (index 1), so the box is enabled just for
                // that kind, now and on every later change.
                height.Enabled = kind.SelectedIndex == 1;
                kind.SelectedIndexChanged += (s, e) => height.Enabled = kind.SelectedIndex == 1;
            }
            LabelAt(f, "本次保存到", 24, 168);
            var folder = new TextBox { Left = 24, Top = 196, Width = 454, Text = manager.Config.Folder, AccessibleName = "本次下载保存文件夹" };
            f.Controls.Add(folder);
            var browse = Button("选文件夹", false); browse.SetBounds(486, 193, 80, 30); f.Controls.Add(browse);
            browse.Click += (s, e) => {
                using (var dialog = new FolderBrowserDialog { Description = "选择文件保存的位置", SelectedPath = folder.Text }) {
                    if (dialog.ShowDialog(f) == DialogResult.OK) folder.Text = dialog.SelectedPath;
                }
            };
            var categorize = new CheckBox { Left = 24, Top = 244, Width = 542, Height = 28, Text = "按类型放入子文件夹（视频、音乐、压缩包等）", Checked = manager.Config.AutoCategorize };
            f.Controls.Add(categorize);
            var note = new Label { Left = 24, Top = 284, Width = 542, Height = 48, ForeColor = Muted, Font = new Font(Font.FontFamily, 8.5f) };
            f.Controls.Add(note);
            Action explain = () => {
                bool magnet = kind.SelectedIndex == 3;
                bool bt = kind.SelectedIndex == 3 || kind.SelectedIndex == 4;
                note.Text = magnet ? "磁力链接会先解析文件列表；50 MB 以内和纯音频选择会自动开始。" : (bt ? "选择种子后会先读取文件列表，大小和速度来自节点，不保证固定。" : "任务将在新窗口打开，可继续使用输入框与菜单。");
            };
            // The note is set once immediately so it matches the preselected kind before any
            // change event fires.
            kind.SelectedIndexChanged += (s, e) => explain(); explain();
            var start = Button("开始下载", true); Download created = null;
            start.SetBounds(426, 362, 140, 38); f.Controls.Add(start); f.AcceptButton = start;
            start.Click += (s, e) => {
                short heightValue;
                // "1080p" has its trailing p stripped to give 1080. Anything that does not parse
                // as a short falls back to 1080.
                if (!short.TryParse(height.Text.TrimEnd('p'), out heightValue)) heightValue = 1080;
                // List positions map back to manager kinds as 4→torrent, 3→magnet, 1→empty string,
                // 2→audio, 0→file. If Add throws, the message is shown and the dialog stays open
                // with its input intact.
                try { created = manager.Add(url.Text, kind.SelectedIndex == 4 ? "torrent" : (kind.SelectedIndex == 3 ? "magnet" : (kind.SelectedIndex == 1 ? "" : (kind.SelectedIndex == 2 ? "audio" : "file"))), heightValue, folder.Text, null, categorize.Checked); }
                catch (Exception ex) { Alert(ex.Message); return; }
                f.DialogResult = DialogResult.OK; f.Close();
            };
            if (inspectDialog != null) { inspectDialog(f); return; }
            // created is set only by a successful Add. A job that still needs a BT file choice
            // gets the picker right after the list refresh.
            if (f.ShowDialog(this) == DialogResult.OK) { RefreshJobs(); if (created != null && created.Status == "等待选文件") ChooseBt(created.Id); }
        }
    }
    void BatchDialog() {
        using (var f = Dialog("批量添加下载", 640, 548)) {
            LabelAt(f, "每行一个文件链接或磁力链接，最多 100 条；重复地址只添加一次。", 24, 20);
            // MaxLength allows 2,097,152 characters, well above the TextBox single-line default.
            var urls = new TextBox { Left = 24, Top = 58, Width = 592, Height = 210, Multiline = true, AcceptsReturn = true, WordWrap = false, ScrollBars = ScrollBars.Both, MaxLength = 2097152 };
            f.Controls.Add(urls);
            LabelAt(f, "下载类型", 24, 282);
            var kind = new ComboBox { Left = 24, Top = 312, Width = 350, DropDownStyle = ComboBoxStyle.DropDownList };
            kind.Items.AddRange(new object[] { "普通文件 / 自动识别磁力", "网页视频 / HLS / DASH", "仅声音 MP3", "磁力链接（BT）" });
            kind.SelectedIndex = 0;
            f.Controls.Add(kind);
            var height = new ComboBox { Left = 398, Top = 312, Width = 218, DropDownStyle = ComboBoxStyle.DropDownList, Enabled = false };
            height.Items.AddRange(new object[] { "720p", "1080p", "2160p", "4320p" }); height.SelectedIndex = 1;
            f.Controls.Add(height);
            // The quality box starts disabled because index 0 is preselected, and it is enabled
            // only for web video.
            kind.SelectedIndexChanged += (s, e) => height.Enabled = kind.SelectedIndex == 1;
            LabelAt(f, "本次保存到", 24, 356);
            var folder = new TextBox { Left = 24, Top = 386, Width = 498, Text = manager.Config.Folder, AccessibleName = "本次批量下载保存文件夹" };
            f.Controls.Add(folder);
            var browse = Button("选文件夹", false); browse.SetBounds(532, 383, 84, 30); f.Controls.Add(browse);
            browse.Click += (s, e) => {
                using (var dialog = new FolderBrowserDialog { Description = "选择批量下载保存的位置", SelectedPath = folder.Text }) {
                    if (dialog.ShowDialog(f) == DialogResult.OK) folder.Text = dialog.SelectedPath;
                }
            };
            var categorize = new CheckBox { Left = 24, Top = 430, Width = 592, Height = 28, Text = "按类型放入子文件夹；已有完成文件不会覆盖", Checked = manager.Config.AutoCategorize };
            f.Controls.Add(categorize);
            var start = Button("添加到队列", true);
            start.SetBounds(476, 488, 140, 36);
            f.Controls.Add(start);
            start.Click += (s, e) => {
                // Empty input and input that SplitBatch reduces to nothing are both rejected
                // before any batch state changes.
                var links = Routes.SplitBatch(urls.Text);
                if (links.Count == 0) { Alert("请先粘贴至少一个文件链接或磁力链接。"); urls.Focus(); return; }
                int added = 0, skipped = 0;
                string firstError = null;
                short heightValue;
                if (!short.TryParse(height.Text.TrimEnd('p'), out heightValue)) heightValue = 1080;
                // EndBatch sits in finally so the busy state ends even if an exception escapes the
                // loop. While it is active, menu items and row buttons are shown disabled.
                BeginBatch(true);
                try {
                    foreach (var link in links) {
                        // Each link is added on its own, so one failing link is counted and
                        // skipped without stopping the rest. Only the first error message is kept.
                        try { manager.Add(link, kind.SelectedIndex == 3 ? "magnet" : (kind.SelectedIndex == 1 ? "" : (kind.SelectedIndex == 2 ? "audio" : "file")), heightValue, folder.Text, null, categorize.Checked); added++; }
                        catch (Exception ex) { skipped++; if (firstError == null) firstError = ex.Message; }
                    }
                } finally { EndBatch(); }
                // The error is shown only when nothing was added. With partial success the dialog
                // closes without reporting how many were skipped.
                if (added == 0 && firstError != null) { Alert(firstError); return; }
                f.DialogResult = DialogResult.OK; f.Close();
            };
            if (inspectDialog != null) { inspectDialog(f); return; }
            if (f.ShowDialog(this) == DialogResult.OK) RefreshJobs();
        }
    }
    void SettingsDialog() {
        using (var f = Dialog("下载设置", 570, 480)) {
            LabelAt(f, "默认保存文件夹", 24, 20);
            var folder = new TextBox { Left = 24, Top = 50, Width = 424, Text = manager.Config.Folder, AccessibleName = "新任务默认保存文件夹" };
            f.Controls.Add(folder);
            var browse = Button("选文件夹", false); browse.SetBounds(456, 47, 90, 30); f.Controls.Add(browse);
            browse.Click += (s, e) => {
                using (var dialog = new FolderBrowserDialog { Description = "选择新下载的默认保存位置", SelectedPath = folder.Text }) {
                    if (dialog.ShowDialog(f) == DialogResult.OK) folder.Text = dialog.SelectedPath;
                }
            };
            LabelAt(f, "网页 / HTTP Tracker 代理（填 system 跟随系统，留空直连）", 24, 92);
            var proxy = new TextBox { Left = 24, Top = 122, Width = 522, Text = manager.Config.Proxy };
            f.Controls.Add(proxy);
            LabelAt(f, "每个文件的最大连接数", 24, 166);
            // NumericUpDown throws when Value is set outside Minimum–Maximum, so stored config
            // values must already lie within these ranges for the dialog to open.
            var connections = new NumericUpDown { Left = 260, Top = 164, Width = 110, Minimum = 1, Maximum = 16, Value = manager.Config.Connections };
            f.Controls.Add(connections);
            LabelAt(f, "每任务限速 KiB/s（0 为不限）", 24, 210);
            var rate = new NumericUpDown { Left = 310, Top = 208, Width = 120, Minimum = 0, Maximum = 102400, Value = manager.Config.RateKiB };
            f.Controls.Add(rate);
            LabelAt(f, "BT 上传上限 KiB/s", 24, 254);
            var upload = new NumericUpDown { Left = 310, Top = 252, Width = 120, Minimum = 16, Maximum = 8192, Value = manager.Config.BtUploadKiB };
            f.Controls.Add(upload);
            // The labels on these rows stretch to the right edge; the number boxes stay in front.
            connections.BringToFront(); rate.BringToFront(); upload.BringToFront();
            var categorize = new CheckBox { Left = 24, Top = 302, Width = 522, Height = 28, Text = "新任务默认按类型放入子文件夹", Checked = manager.Config.AutoCategorize };
            f.Controls.Add(categorize);
            f.Controls.Add(new Label { Left = 24, Top = 342, Width = 522, Height = 62, ForeColor = Muted, Text = "BT 上传上限保存后生效；适当分享数据有助于节点互传。\n其他限速用于新开始或继续的任务，实际速度取决于资源与线路。" });
            var save = Button("保存", true); save.SetBounds(406, 420, 140, 36); f.Controls.Add(save);
            // Fields are written in order and SetProxy runs last. If it throws, the earlier values
            // are already in Config, the message is shown, and the dialog stays open without
            // manager.Refresh being called.
            save.Click += (s, e) => {
                try {
                    manager.Config.Folder = folder.Text.Trim();
                    manager.Config.AutoCategorize = categorize.Checked;
                    manager.Config.Connections = (int)connections.Value;
                    manager.Config.RateKiB = (int)rate.Value;
                    manager.Config.BtUploadKiB = (int)upload.Value;
                    manager.Config.SetProxy(proxy.Text);
                    manager.Refresh();
                    f.Close();
                } catch (Exception ex) { Alert(ex.Message); }
            };
            if (inspectDialog != null) { inspectDialog(f); return; }
            f.ShowDialog(this);
        }
    }
    void BrowserDialog() {
        using (var f = Dialog("连接 Ruxget 浏览器插件", 610, 270)) {
            LabelAt(f, "安装版会自动连接配套的 Ruxget 插件，无需复制扩展 ID。", 24, 24);
            f.Controls.Add(new Label { Left = 24, Top = 76, Width = 562, Height = 100, ForeColor = Muted, Text = "回到 Ruxget 插件的「桌面下载」页，点击「检查连接」。\n其他版本的扩展可点「一键重新配对」，在桌面确认连接。\n\n移动便携版后，可在这里修复本机连接。" });
            var repair = Button("修复连接", true); repair.SetBounds(446, 208, 140, 36); f.Controls.Add(repair);
            // The dialog closes only after RegisterKnown succeeds. On failure the error is shown
            // and the form stays open so the user can retry.
            repair.Click += (s, e) => { try { BrowserBridge.RegisterKnown(); f.Close(); Alert("已连接配套的 Ruxget 插件。回到浏览器检查连接即可。"); } catch (Exception ex) { Alert(ex.Message); } };
            if (inspectDialog != null) { inspectDialog(f); return; }
            f.ShowDialog(this);
        }
    }
    void ComponentDialog() {
        using (var f = Dialog("视频组件", 620, 380)) {
            LabelAt(f, "普通下载组件随安装器提供，视频组件在首次需要时下载并校验。", 24, 22);
            var text = new Label { Left = 24, Top = 68, Width = 572, Height = 180, ForeColor = Ink };
            f.Controls.Add(text);
            // Each component line shows its name, its version, and one of three states: ready,
            // bundled but needing repair, or prepared on first use. Any exception while listing is
            // shown in the label instead of the list.
            try { text.Text = string.Join("\n\n", manager.Components.Specs.Select(spec => spec.name + "   " + spec.version + "   " + (manager.Components.Ready(spec.name) ? "已就绪" : (spec.bundled ? "需要修复安装" : "首次使用时准备")))); }
            catch (Exception ex) { text.Text = ex.Message; }
            f.Controls.Add(new Label { Left = 24, Top = 258, Width = 572, Height = 48, ForeColor = Muted, Text = "准备过程可在任务列表暂停，继续时恢复组件下载。\n网络失败请检查代理设置；校验通过前不会运行下载到的组件。" });
            var network = Button("网络设置", false); network.SetBounds(24, 324, 120, 34); f.Controls.Add(network);
            // SettingsDialog runs from inside this click handler, so this dialog's ShowDialog call
            // returns only after the settings dialog has closed.
            network.Click += (s, e) => { f.Close(); SettingsDialog(); };
            if (inspectDialog != null) { inspectDialog(f); return; }
            f.ShowDialog(this);
        }
    }
    /// <summary>
    /// Recurses through all visible controls and fails on the first one that extends more than 2
    /// pixels past its parent's client area on any side. Hidden controls and their children are
    /// skipped.
    /// </summary>
    static void CheckBounds(Control parent) {
        foreach (Control child in parent.Controls) {
            if (!child.Visible) continue;
            if (child.Right > parent.ClientSize.Width + 2 || child.Bottom > parent.ClientSize.Height + 2 || child.Left < -2 || child.Top < -2) throw new Exception("Control outside parent: " + child.GetType().Name + " " + child.Text);
            CheckBounds(child);
        }
    }
    internal static void CaptureWindow(Form form, string file) {
        // Pending messages are processed first so layout and painting are up to date before bounds
        // are checked and the image is taken.
        Application.DoEvents();
        CheckBounds(form);
        using (var image = new Bitmap(form.Width, form.Height)) {
            // The whole window, including its frame, is drawn to the bitmap at its current size.
            // Mono's DrawToBitmap paints the form without its controls, so there the part of the
            // shown window that is on the screen is copied from it.
            Rectangle shown = Rectangle.Intersect(form.Bounds, Screen.FromControl(form).Bounds);
            // shown.IsEmpty means the window is entirely off screen, and the bitmap is then left
            // blank. The destination point makes the copy relative to the form. For example, a
            // form at X = -50 on a screen starting at 0 gives shown.X = 0, which is copied to
            // bitmap x = 50.
            if (Type.GetType("Mono.Runtime") != null) { if (!shown.IsEmpty) using (var g = Graphics.FromImage(image)) g.CopyFromScreen(shown.Location, new Point(shown.X - form.Left, shown.Y - form.Top), shown.Size); }
            else form.DrawToBitmap(image, new Rectangle(Point.Empty, image.Size));
            image.Save(file);
        }
    }
}
