using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ZalbeTra {
  public partial class MainWindow : Form {
    // The list filters: navigation key, then the name kept in filter.
    static readonly string[][] Filters = { new[] { "all", "全部文件" }, new[] { "active", "下载中" }, new[] { "paused", "已暂停" }, new[] { "complete", "已完成" } };

    public MainWindow(Manager manager, bool preview) {
      this.manager = manager; this.preview = preview;
      Text = "Ruxget"; Icon = AppIcon();
      Font = new Font("Microsoft YaHei UI", 9.5f);
      BackColor = Color.FromArgb(244, 240, 228); ForeColor = Ink;
      Size = new Size(1120, 720); MinimumSize = new Size(900, 560); StartPosition = FormStartPosition.CenterScreen;
      AutoScaleDimensions = new SizeF(96, 96); AutoScaleMode = AutoScaleMode.Dpi;
      KeyPreview = true;
      taskMenu = new ContextMenuStrip();
      segmentTip = new ToolTip();
      detailWindows = new Dictionary<string, DownloadDetailsWindow>();

      // Left: the filters, then the dialogs that are not about one task.
      navigation = new Dictionary<string, Button>();
      var side = new Panel { Dock = DockStyle.Left, Width = 184, BackColor = Wash, Padding = new Padding(12, 0, 12, 12) };
      // Top-docked controls added later take the edge first, so the reversed order leaves 全部文件
      // directly under the title label that is added after them.
      foreach (string[] pair in Filters.Reverse()) {
        string name = pair[1];
        Button item = Button(name, false);
        item.Dock = DockStyle.Top; item.Height = 40; item.BackColor = Wash; item.FlatAppearance.BorderSize = 0; item.TextAlign = ContentAlignment.MiddleLeft;
        // name is a fresh local on each pass, so every button sets its own filter.
        item.Click += delegate { filter = name; RefreshJobs(); };
        navigation[pair[0]] = item; side.Controls.Add(item);
      }
      side.Controls.Add(new Label { Dock = DockStyle.Top, Height = 72, Text = "Ruxget", ForeColor = Accent, Font = new Font(Font.FontFamily, 15f, FontStyle.Bold), TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(8, 0, 0, 0) });
      // Bottom-docked too, so the last one added, 视频组件, ends at the very bottom.
      foreach (var tool in new (string, EventHandler)[] { ("下载设置", SettingsClicked), ("连接浏览器插件", BrowserClicked), ("视频组件", ComponentsClicked) }) {
        Button item = Button(tool.Item1, false);
        item.Dock = DockStyle.Bottom; item.Height = 34; item.BackColor = Wash; item.ForeColor = Muted; item.FlatAppearance.BorderSize = 0; item.TextAlign = ContentAlignment.MiddleLeft;
        item.Click += tool.Item2; side.Controls.Add(item);
      }

      var toolbar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 66, Padding = new Padding(0, 18, 0, 0), WrapContents = false };
      foreach (var tool in new (string, EventHandler)[] { ("新建下载", NewClicked), ("批量添加", BatchClicked), ("导入 BT 种子", TorrentClicked), ("迷你模式", MiniClicked), ("隐藏到托盘", TrayClicked) }) {
        Button item = Button(tool.Item1, tool.Item1 == "新建下载");
        // Labels over four characters get the wider button: "导入 BT 种子" has 8 and gets 112; "新建下载"
        // has 4 and gets 96.
        item.Size = new Size(tool.Item1.Length > 4 ? 112 : 96, 34); item.Margin = new Padding(0, 0, 8, 0);
        item.Click += tool.Item2; toolbar.Controls.Add(item);
      }

      quickEntry = new Panel { Dock = DockStyle.Top, Height = 56, Padding = new Padding(0, 12, 0, 12) };
      quickLink = new TextBox { Dock = DockStyle.Fill, AccessibleName = "下载链接或磁力链接" };
      // SuppressKeyPress keeps Return out of the single-line box; Return submits just like the
      // button does.
      quickLink.KeyDown += (s, e) => { if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; QuickLinkSubmit(s, e); } };
      Button submit = Button("添加", true); submit.Dock = DockStyle.Right; submit.Width = 88; submit.Click += QuickLinkSubmit;
      // The Fill box is added first, so it docks last and takes what the label, spacer and button
      // leave.
      quickEntry.Controls.Add(quickLink); quickEntry.Controls.Add(new Panel { Dock = DockStyle.Right, Width = 8 }); quickEntry.Controls.Add(submit);
      quickEntry.Controls.Add(new Label { Dock = DockStyle.Left, Width = 88, Text = "粘贴链接", ForeColor = Muted, TextAlign = ContentAlignment.MiddleLeft });

      // One custom painted column; every row carries its Download in Tag.
      grid = new TaskGrid { Dock = DockStyle.Fill, ColumnHeadersVisible = false, MultiSelect = true, ReadOnly = true, CellBorderStyle = DataGridViewCellBorderStyle.None, ScrollBars = ScrollBars.Vertical, StandardTab = true, ContextMenuStrip = taskMenu };
      // Rows scale with DPI: 100 px at 96 DPI, 150 px at 144 DPI.
      grid.RowTemplate.Height = Ui(100);
      // Selected rows use the normal colours, so the grid's own selection colouring never shows.
      grid.DefaultCellStyle.BackColor = grid.DefaultCellStyle.SelectionBackColor = BackColor; grid.DefaultCellStyle.ForeColor = grid.DefaultCellStyle.SelectionForeColor = Ink;
      grid.Columns.Add(new DataGridViewTextBoxColumn { AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill, SortMode = DataGridViewColumnSortMode.NotSortable });
      empty = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, ForeColor = Muted, Visible = false };
      var list = new Panel { Dock = DockStyle.Fill, Padding = new Padding(0, 0, 0, 4) };
      list.Controls.Add(grid); list.Controls.Add(empty);

      selectionTools = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 50, Padding = new Padding(0, 8, 0, 0), WrapContents = false };
      pause = Button("暂停", false); resume = Button("继续 / 重试", false); forget = Button("移除记录", false); show = Button("打开文件夹", false); detailToggle = Button("展开详情", false);
      Button full = Button("完整详情", false);
      pause.Click += PauseClicked; resume.Click += ResumeClicked; forget.Click += RemoveClicked; show.Click += FolderClicked; detailToggle.Click += DetailsClicked; full.Click += FullDetailsClicked;
      foreach (Button tool in new[] { resume, pause, forget, show, detailToggle, full }) { tool.Size = new Size(100, 34); tool.Margin = new Padding(0, 0, 8, 0); selectionTools.Controls.Add(tool); }

      // Inline details of expandedId, stacked from the top.
      details = new Panel { Dock = DockStyle.Bottom, Height = 168, BackColor = Wash, Padding = new Padding(16, 8, 16, 8), Visible = false };
      detailLocations = new TableLayoutPanel { Dock = DockStyle.Top, Height = 64, ColumnCount = 2, RowCount = 2, Visible = false };
      detailLocations.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 72)); detailLocations.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
      detailLocations.RowStyles.Add(new RowStyle(SizeType.Percent, 50)); detailLocations.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
      address = new TextBox(); destination = new TextBox();
      foreach (var item in new[] { ("下载地址", address), ("保存到", destination) }) {
        // The address row comes first, the destination second.
        int row = item.Item2 == address ? 0 : 1;
        detailLocations.Controls.Add(new Label { Text = item.Item1, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, ForeColor = Muted }, 0, row);
        item.Item2.ReadOnly = true; item.Item2.Dock = DockStyle.Fill; item.Item2.BackColor = BackColor; item.Item2.BorderStyle = BorderStyle.None; item.Item2.AccessibleName = item.Item1; item.Item2.Margin = new Padding(0, 6, 0, 4);
        detailLocations.Controls.Add(item.Item2, 1, row);
      }
      segmentHint = new Label { Dock = DockStyle.Top, Height = 20, ForeColor = Muted, Font = new Font(Font.FontFamily, 8f), AutoEllipsis = true };
      inlineMap = new SegmentMap { Dock = DockStyle.Top, Height = 22 };
      var values = new TableLayoutPanel { Dock = DockStyle.Top, Height = 46, ColumnCount = 6, RowCount = 1 };
      inlineValues = new Label[6];
      for (int i = 0; i < inlineValues.Length; i++) {
        values.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f / 6));
        inlineValues[i] = new Label { Dock = DockStyle.Fill, Font = new Font(Font.FontFamily, 8.5f), AutoEllipsis = true, Margin = Padding.Empty };
        values.Controls.Add(inlineValues[i], i, 0);
      }
      detailError = new Label { Dock = DockStyle.Top, Height = 22, ForeColor = Muted, AutoEllipsis = true };
      var head = new Panel { Dock = DockStyle.Top, Height = 30 };
      detailTitle = new Label { Dock = DockStyle.Fill, Font = new Font(Font.FontFamily, 10.5f, FontStyle.Bold), AutoEllipsis = true, TextAlign = ContentAlignment.MiddleLeft };
      Button places = Button("下载地址 / 位置", false), collapse = Button("收起", false);
      places.Dock = collapse.Dock = DockStyle.Right; places.Width = 128; collapse.Width = 64;
      places.Click += ToggleLocations; collapse.Click += CollapseDetails;
      head.Controls.Add(detailTitle); head.Controls.Add(places); head.Controls.Add(collapse);
      details.Controls.Add(detailLocations); details.Controls.Add(segmentHint); details.Controls.Add(inlineMap); details.Controls.Add(values); details.Controls.Add(detailError); details.Controls.Add(head);

      status = new Label { Dock = DockStyle.Fill, ForeColor = Muted, AutoEllipsis = true, TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(16, 0, 0, 0) };
      defaultFolder = new Label { Dock = DockStyle.Right, Width = 460, ForeColor = Accent, AutoEllipsis = true, TextAlign = ContentAlignment.MiddleRight, Padding = new Padding(0, 0, 16, 0), Cursor = Cursors.Hand };
      defaultFolder.Click += ChangeFolderClicked;
      segmentTip.SetToolTip(defaultFolder, "点击更改默认保存文件夹");
      var bar = new Panel { Dock = DockStyle.Bottom, Height = 30, BackColor = Wash };
      bar.Controls.Add(status); bar.Controls.Add(defaultFolder);

      var content = new Panel { Dock = DockStyle.Fill, Padding = new Padding(20, 0, 20, 0) };
      // Toolbar and quick entry stack at the top, the selection tools and details at the bottom,
      // and the list fills the rest.
      content.Controls.Add(list); content.Controls.Add(details); content.Controls.Add(selectionTools); content.Controls.Add(quickEntry); content.Controls.Add(toolbar);
      mainSurface = new Panel { Dock = DockStyle.Fill };
      // bar is added last, so it takes the full bottom width before side docks left.
      mainSurface.Controls.Add(content); mainSurface.Controls.Add(side); mainSurface.Controls.Add(bar);

      // The compact view: one task, its progress and three buttons.
      miniSurface = new Panel { Dock = DockStyle.Fill, Padding = new Padding(14, 10, 14, 8), Visible = false };
      miniTitle = new Label { Dock = DockStyle.Top, Height = 26, Font = new Font(Font.FontFamily, 10f, FontStyle.Bold), AutoEllipsis = true };
      miniMeta = new Label { Dock = DockStyle.Top, Height = 20, ForeColor = Muted, Font = new Font(Font.FontFamily, 8.5f), AutoEllipsis = true };
      miniProgress = new DownloadProgress { Dock = DockStyle.Top, Height = 22 };
      var miniTools = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 36, FlowDirection = FlowDirection.RightToLeft, WrapContents = false };
      Button exitMini = Button("完整窗口", false);
      miniAction = Button("暂停", true); miniNext = Button("下一个", false);
      exitMini.Click += ExitMiniClicked; miniAction.Click += MiniActionClicked; miniNext.Click += MiniNextClicked;
      // In a right-to-left flow the first control added sits rightmost: 完整窗口, then 下一个, then the
      // action button; miniCount ends up leftmost.
      foreach (Button tool in new[] { exitMini, miniNext, miniAction }) { tool.Size = new Size(tool == exitMini ? 84 : 72, 30); tool.Margin = new Padding(6, 0, 0, 0); miniTools.Controls.Add(tool); }
      miniCount = new Label { Width = 60, Height = 30, ForeColor = Muted, TextAlign = ContentAlignment.MiddleLeft, Margin = Padding.Empty };
      miniTools.Controls.Add(miniCount);
      miniSurface.Controls.Add(miniTools); miniSurface.Controls.Add(miniProgress); miniSurface.Controls.Add(miniMeta); miniSurface.Controls.Add(miniTitle);
      Controls.Add(mainSurface); Controls.Add(miniSurface);

      // Tray menu items 0 and 1 are Show and Quit (UpdateTrayText relies on it).
      tray = new NotifyIcon { Icon = Icon, ContextMenuStrip = new ContextMenuStrip() };
      tray.ContextMenuStrip.Items.Add("显示 Ruxget", null, ShowClicked);
      tray.ContextMenuStrip.Items.Add("退出 Ruxget", null, QuitClicked);
      // Appended after Show and Quit, so their indices 0 and 1 stay as they are.
      tray.ContextMenuStrip.Items.Add("隐藏窗口", null, HideClicked);
      tray.DoubleClick += TrayDoubleClicked;
      timer = new System.Windows.Forms.Timer { Interval = 1000 };

      grid.CellPainting += PaintCell; grid.SelectionChanged += GridSelectionChanged; grid.CellMouseDoubleClick += GridCellDoubleClick;
      grid.CellMouseDown += GridCellMouseDown; grid.CellMouseClick += GridCellMouseClick; grid.CellMouseMove += GridCellMouseMove;
      grid.MouseLeave += GridMouseLeave; grid.KeyDown += GridKeyDown;
      taskMenu.Opening += TaskMenuOpening;
      // Opening starts out cancelled while the menu is empty, so it is decided after the rebuild.
      taskMenu.Opening += (s, e) => e.Cancel = taskMenu.Items.Count == 0;
      inlineMap.MouseMove += SegmentMapMouseMove;
      timer.Tick += Tick;
      FormClosing += WindowClosing; FormClosed += StopPlaylist; KeyDown += EscapeDetail;
      FormClosed += delegate { tray.Dispose(); };
      // Shown handlers run in the order they are added here.
      Shown += RestoreMode; Shown += PluginStart;
      // Preview neither answers the browser nor runs the scheduler, so no download starts.
      if (!preview) Shown += ListenBrowser;
      if (!preview && manager.RecoveryNotice != null) Shown += StartupReports;
      // The page takes the update's done notice once it is ready; without the web interface's
      // library the native window takes it and shows it in the status text.
      if (!preview && !File.Exists(Path.Combine(Util.Root, "MilaLor.dll"))) Shown += delegate { status.Text = Updater.TakeDoneNotice(manager.DataDirectory) ?? status.Text; };
      // The timer drives refreshes only outside preview; update checks start in both modes.
      Shown += delegate { StartUpdateChecks(); if (!preview) timer.Start(); };
      UpdateTrayText();
      // Fills the list and the counts before the window is first shown.
      RefreshJobs();
    }

    static bool InFilter(string name, Download j) {
      // A task that is stopping ("正在暂停") still counts as running.
      bool running = CanPause(j) || j.Status == "正在暂停";
      // 已暂停 takes every task that is neither running nor done, so "失败" and "等待选文件" show there as
      // well.
      return name == "全部文件" || (name == "下载中" && running) || (name == "已完成" && j.Status == "已完成") || (name == "已暂停" && !running && j.Status != "已完成");
    }
    /// <summary>
    /// "等待节点" is in both CanPause and CanResume; callers that check CanResume first resume it.
    /// </summary>
    static bool CanPause(Download j) { return new[] { "下载中", "等待下载", "排队中", "准备组件", "等待节点" }.Contains(j.Status); }
    static bool CanResume(Download j) { return j.Status == "已暂停" || j.Status == "失败" || j.Status == "等待节点"; }
    // A running or stopping task is paused before it is forgotten (ForgetWhenPaused).
    bool CanForget(Download j) { return !CanPause(j) && j.Status != "正在暂停"; }
    // Tasks that hold a slot or start on the next tick; queued ones (排队中) wait for a slot.
    bool Active(Download j) { return j.Status == "下载中" || j.Status == "等待下载" || j.Status == "准备组件" || j.Status == "等待节点"; }

    void Alert(string text) { MessageBox.Show(this, text, "Ruxget", MessageBoxButtons.OK, MessageBoxIcon.Information); }
    bool Yes(string title, string text) { return MessageBox.Show(this, text, title, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes; }
    Button Button(string text, bool primary) {
      return new QuietButton { Text = text, FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand, BackColor = primary ? Accent : Color.FromArgb(244, 240, 228), ForeColor = primary ? Color.FromArgb(247, 244, 234) : Ink, FlatAppearance = { BorderColor = Line, BorderSize = primary ? 0 : 1 } };
    }
    /// <summary>
    /// Scales 96-DPI pixels to the current DPI: 52 at 120 DPI gives 65.
    /// </summary>
    int Ui(int px) { return (int)Math.Round(px * CurrentAutoScaleDimensions.Width / 96f); }
    static void Rounded(Graphics g, Color fill, Rectangle r, int radius) {
      // Skips empty or negative rectangles before a path is built from them.
      if (r.Width <= 0 || r.Height <= 0) return;
      using (var brush = new SolidBrush(fill)) using (var path = SetupWindow.Round(r, radius)) g.FillPath(brush, path);
    }
    // "···" sits on the title line at the right, where the percent below ends; the action button is left of it.
    Rectangle RowMoreBounds(Rectangle cell) { return new Rectangle(cell.Right - Ui(52), cell.Top + Ui(14), Ui(34), Ui(28)); }
    Rectangle RowActionBounds(Rectangle cell) { Rectangle more = RowMoreBounds(cell); return new Rectangle(more.Left - Ui(70), more.Top, Ui(64), more.Height); }

    // The row button: choose files, then resume, then pause, then details, as its label says.
    void RowAction(string id) {
      Download job = JobById(id);
      if (job == null) return;
      if (job.Status == "等待选文件") { ChooseBt(id); return; }
      if (!CanResume(job) && !CanPause(job)) { OpenDetails(id); return; }
      // While a batch runs, the row button neither pauses nor resumes.
      if (batchBusy) return;
      try { if (CanResume(job)) manager.Resume(id); else manager.Pause(id); }
      catch (Exception ex) { Alert(ex.Message); }
      // The task may leave the view while the grid is still in its click: refresh once it is done.
      BeginInvoke(new Action(RefreshJobs));
    }
    void ShowTaskMenu(string id, Point at) {
      // A right-click on a selected row keeps the multi-selection; on any other row it selects
      // just that row.
      if (!SelectedJobs().Any(j => j.Id == id)) SelectTask(id);
      taskMenu.Show(grid, at);
    }

    Download Selection() {
      // The current row is used only while it is selected; otherwise the first selected row is.
      DataGridViewRow row = grid.CurrentRow != null && grid.CurrentRow.Selected ? grid.CurrentRow : grid.SelectedRows.Cast<DataGridViewRow>().FirstOrDefault();
      return row == null ? null : row.Tag as Download;
    }
    Download[] SelectedJobs() { return grid.SelectedRows.Cast<DataGridViewRow>().Select(r => r.Tag as Download).Where(j => j != null).ToArray(); }
    void ForEachSelected(Action<Download> act, Func<Download, bool> accept) {
      // The first failing task stops the rest; the error is shown and the list still refreshes.
      try { foreach (Download job in SelectedJobs().Where(accept)) act(job); }
      catch (Exception ex) { Alert(ex.Message); }
      RefreshJobs();
    }
    void SelectTask(string id) {
      DataGridViewRow row = grid.Rows.Cast<DataGridViewRow>().FirstOrDefault(r => ((Download)r.Tag).Id == id);
      if (row == null) return;
      grid.ClearSelection();
      // The row is selected only after CurrentCell is set, because setting the current cell
      // changes the selection.
      grid.CurrentCell = row.Cells[0];
      row.Selected = true;
    }
    Download JobById(string id) { return manager.Snapshot().FirstOrDefault(j => j.Id == id); }

    void RefreshJobs() {
      // Also reached from BeginInvoke and the timer, which can fire after the window is closed.
      if (IsDisposed) return;
      List<Download> all = manager.Snapshot();
      // Newest first, as on the page.
      all.Reverse();
      Download[] rows = all.Where(j => InFilter(filter, j)).ToArray();
      Download current = Selection();
      var chosen = new HashSet<string>(SelectedJobs().Select(j => j.Id));
      // refreshing stays true for as long as rows and selection are being rewritten, and is reset
      // even if that throws.
      refreshing = true;
      try {
        // The same tasks in the same order only get their new state; otherwise the rows are
        // rebuilt and the selection is put back.
        if (grid.Rows.Count == rows.Length && rows.Select((j, i) => ((Download)grid.Rows[i].Tag).Id == j.Id).All(same => same)) {
          for (int i = 0; i < rows.Length; i++) grid.Rows[i].Tag = rows[i];
        } else {
          grid.Rows.Clear();
          foreach (Download job in rows) grid.Rows[grid.Rows.Add(job.Title)].Tag = job;
          grid.ClearSelection();
          // The current cell is restored before the selection, which it would otherwise reset.
          foreach (DataGridViewRow row in grid.Rows) if (current != null && ((Download)row.Tag).Id == current.Id) grid.CurrentCell = row.Cells[0];
          foreach (DataGridViewRow row in grid.Rows) row.Selected = chosen.Contains(((Download)row.Tag).Id);
        }
      } finally { refreshing = false; }
      foreach (string[] pair in Filters) {
        // Counts come from all tasks, not only the rows of the active filter.
        int count = all.Count(j => InFilter(pair[1], j));
        // For example "下载中  3"; a count of zero shows the bare name.
        navigation[pair[0]].Text = pair[1] + (count > 0 ? "  " + count : "");
        navigation[pair[0]].BackColor = pair[1] == filter ? Line : Wash;
      }
      // The settings dialogs change the folder too.
      defaultFolder.Text = "默认保存到：" + manager.Config.Folder;
      empty.Text = all.Count == 0 ? "还没有下载任务\n把链接粘贴到上方，或点击「新建下载」" : "这个分类里没有任务";
      empty.Visible = rows.Length == 0; grid.Visible = rows.Length > 0;
      UpdateButtons(); UpdateDetails(); UpdateMini();
      grid.Invalidate();
      PushPluginState();
    }
    void UpdateButtons() {
      Download[] jobs = SelectedJobs();
      // Folder and both details act on exactly one task.
      foreach (Control tool in selectionTools.Controls) tool.Enabled = jobs.Length == 1;
      pause.Enabled = !batchBusy && jobs.Any(CanPause);
      // Choosing files is reached through resume, but only when exactly that one task is selected.
      resume.Enabled = !batchBusy && (jobs.Any(CanResume) || (jobs.Length == 1 && jobs[0].Status == "等待选文件"));
      forget.Enabled = !batchBusy && jobs.Any(CanForget);
    }
    void UpdateDetails() {
      Download chosen = Selection();
      detailToggle.Text = chosen != null && chosen.Id == expandedId ? "收起详情" : "展开详情";
      // An empty expandedId, or a task that no longer exists, hides the panel.
      Download job = string.IsNullOrEmpty(expandedId) ? null : JobById(expandedId);
      details.Visible = job != null;
      if (job == null) return;
      // The same figures the page gets for the task.
      dynamic view = PluginJob(job);
      detailTitle.Text = job.Title;
      detailError.Text = view.Reason;
      detailError.ForeColor = view.Failed ? Color.FromArgb(164, 80, 42) : Muted;
      string[][] figures = view.Transfer;
      // Needs at least six label/value pairs in view.Transfer.
      for (int i = 0; i < inlineValues.Length; i++) inlineValues[i].Text = figures[i][0] + "\n" + figures[i][1];
      inlineMap.Segments = TransferData.Segments(job); inlineMap.Invalidate();
      segmentHint.Text = inlineMap.Segments.Length > 0 ? "分为 " + inlineMap.Segments.Length + " 个文件区间；指向色块查看该区间进度。" : view.ProgressMode;
      // Text is written only when it changed, so a selection made in the box survives the refresh.
      if (address.Text != job.Url) address.Text = job.Url;
      string target = view.Destination;
      if (destination.Text != target) destination.Text = target;
      detailLocations.Visible = locationsShown;
      // 232 px with the location rows, 168 px without, both at 96 DPI.
      details.Height = Ui(locationsShown ? 232 : 168);
    }
    void UpdateMini() {
      List<Download> all = manager.Snapshot();
      // The compact view shows miniId; without it the first running task, else the newest.
      Download job = all.FirstOrDefault(j => j.Id == miniId) ?? all.FirstOrDefault(CanPause) ?? all.LastOrDefault();
      miniId = job == null ? null : job.Id;
      miniNext.Enabled = all.Count > 1;
      // The position in oldest-first order, for example "2 / 5".
      miniCount.Text = job == null ? "" : (all.IndexOf(job) + 1) + " / " + all.Count;
      if (job == null) { miniTitle.Text = "没有下载任务"; miniMeta.Text = ""; miniProgress.Known = false; miniAction.Enabled = false; miniProgress.Invalidate(); return; }
      dynamic view = PluginJob(job);
      miniTitle.Text = job.Title; miniMeta.Text = view.Task + " · " + view.Size;
      miniProgress.Value = job.Progress; miniProgress.Complete = job.Status == "已完成"; miniProgress.Known = view.HasProgress; miniProgress.Invalidate();
      miniAction.Text = CanResume(job) ? "继续" : "暂停";
      miniAction.Enabled = !batchBusy && (CanPause(job) || CanResume(job));
    }

    /// <summary>
    /// Compact mode is a small topmost window at the bottom right of the screen; the full bounds,
    /// state and minimum size are kept and put back when it ends.
    /// </summary>
    void SetMini(bool on) {
      // A repeated call would otherwise save the compact bounds over the full ones.
      if (on == miniMode) return;
      if (on) {
        Download job = Selection();
        if (job != null) miniId = job.Id;
        // When maximized or minimized, RestoreBounds holds the normal bounds to return to.
        fullState = WindowState; fullBounds = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds; fullMinimum = MinimumSize;
        miniMode = true;
        // The window must be Normal, and its 900x560 minimum cleared, before the small size can
        // take effect.
        WindowState = FormWindowState.Normal; MinimumSize = Size.Empty;
        // A 360x140 client area at 96 DPI.
        Size = SizeFromClientSize(new Size(Ui(360), Ui(140)));
        Rectangle area = Screen.FromControl(this).WorkingArea;
        // 24 px in from the bottom right corner of the working area.
        Location = new Point(area.Right - Width - Ui(24), area.Bottom - Height - Ui(24));
        TopMost = true;
      } else {
        miniMode = false; TopMost = false;
        // The minimum comes back before the bounds, and the state is set last, so a maximized
        // window returns maximized over its old normal bounds.
        MinimumSize = fullMinimum; Bounds = fullBounds; WindowState = fullState;
      }
      // The web interface draws its own compact view.
      if (pluginView == null) { mainSurface.Visible = !on; miniSurface.Visible = on; }
      UpdateMini();
      PushPluginState();
    }
    async Task OperateMini() {
      Download job = JobById(miniId);
      if (job == null) return;
      // Re-enabled through RefreshJobs, which sets it again in UpdateMini.
      miniAction.Enabled = false;
      // Decided on the state read before the call; pause and resume run off the UI thread.
      try { await Task.Run(() => { if (CanResume(job)) manager.Resume(job.Id); else if (CanPause(job)) manager.Pause(job.Id); }); }
      catch (Exception ex) { Alert(ex.Message); }
      RefreshJobs();
    }

    void OpenDetails(string id) {
      // Clicking the task that is already expanded collapses it.
      expandedId = expandedId == id ? "" : id;
      UpdateDetails();
    }
    void OpenFullDetails(string id) {
      DownloadDetailsWindow window;
      // One window per task; an entry whose window is disposed gets replaced.
      if (detailWindows.TryGetValue(id, out window) && !window.IsDisposed) { window.Activate(); return; }
      window = new DownloadDetailsWindow(manager, id);
      detailWindows[id] = window;
      window.FormClosed += delegate { detailWindows.Remove(id); };
      window.Show(this);
    }
    void ChooseBt(string id) {
      try { using (var chooser = new TorrentSelectionWindow(manager, id)) chooser.ShowDialog(this); }
      catch (Exception ex) { Alert(ex.Message); }
      RefreshJobs();
    }
    void OpenFolder() {
      Download job = Selection();
      if (job != null) OpenJobFolder(job);
    }
    void OpenJobFolder(Download job) {
      try {
        // A finished file is shown in its folder; otherwise the folder the task writes to opens.
        if (!string.IsNullOrEmpty(job.File) && File.Exists(job.File)) {
          string error = SavedFile.Reveal(job.File);
          if (!string.IsNullOrEmpty(error)) Alert(error);
          return;
        }
        // Opens the task's output folder through the shell.
        using (Process.Start(new ProcessStartInfo(Util.OutputFolder(job, null)) { UseShellExecute = true })) { }
      } catch (Exception ex) { Alert(ex.Message); }
    }

    void HideToTray() {
      tray.Visible = true; hiddenToTray = true;
      Hide();
    }
    internal void RestoreFromTray() {
      // Does nothing while the window is closing or after it is disposed.
      if (closingWindow || IsDisposed) return;
      // During a background start OnShown hides the window first and then shows it.
      if (startingInBackground) { showWhenReady = true; return; }
      // A released web interface is rebuilt first; its timer shows the window once drawn.
      if (ShowWhenInterfaceDrawn()) return;
      hiddenToTray = false;
      Show();
      if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
      Activate();
    }

    void PickDefaultFolder(string start = null) {
      // With no start folder given, the dialog opens at the configured folder.
      string folder = PickFolder(this, start ?? manager.Config.Folder);
      if (folder == null) return;
      try { SetDefaultFolder(folder); }
      catch (Exception ex) { Alert(ex.Message); }
    }
    static string PickFolder(IWin32Window owner, string start) {
      using (var dialog = new FolderBrowserDialog { Description = "选择文件保存的位置", SelectedPath = start ?? "" })
        return dialog.ShowDialog(owner) == DialogResult.OK ? dialog.SelectedPath : null;
    }
    void SetDefaultFolder(string folder) {
      // The folder is created before the setting changes, so a failure leaves the config as it
      // was.
      Directory.CreateDirectory(folder);
      manager.Config.Folder = folder;
      manager.Save();
    }

    // The wait cursor shows while a batch add holds the UI thread.
    void BeginBatch(bool waitCursor) { batchBusy = true; UseWaitCursor = waitCursor; UpdateButtons(); grid.Invalidate(); }
    void EndBatch() { batchBusy = false; UseWaitCursor = false; UpdateButtons(); grid.Invalidate(); }
    void ForgetWhenPaused(string id, bool deleteFiles) {
      Download job = JobById(id);
      // A task already stopping ("正在暂停") is not paused again before it is forgotten.
      if (job != null && CanPause(job)) manager.Pause(id);
      manager.Forget(id, deleteFiles);
    }

    /// <summary>
    /// Only the fields that DialogStart (MainWindow.Helpers.cs) reads: nothing creates this class,
    /// as NewDownload (MainWindow.Dialogs.cs) is the new-download dialog.
    /// </summary>
    sealed partial class AddDialog {
      readonly Button start;
      readonly TextBox url, folder;
      readonly CheckBox categorize;
      readonly ComboBox kind, height;
      readonly (IDictionary<string, object> input, MainWindow main) context;
      readonly (Form form, MainWindow owner) dialog;
      Download created;
    }
  }
}
