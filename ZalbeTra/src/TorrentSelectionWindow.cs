/*
 * Shows a dialog where the user picks which files of a BitTorrent job to download. The constructor
 * takes a snapshot of the job from the manager and requires it to be a BT job with metadata. It
 * then fills a grid with one checkbox row per file and tags each row with its file info. Checkbox
 * edits are committed at once, so the summary line and the start button follow the selection.
 * Start hands the chosen file indexes to the manager on a worker thread and closes the dialog with
 * OK when that call returns.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ZalbeTra {
  public class TorrentSelectionWindow : Form {
    readonly Manager manager; readonly string jobId;
    readonly DataGridView files; readonly Label summary; readonly Button start;
    /// <summary>
    /// updating stops the summary from refreshing once per row during bulk edits; busy blocks a
    /// second start click while the selection call is still running.
    /// </summary>
    bool updating, busy;
    public TorrentSelectionWindow(Manager owner, string id) {
      summary = new Label(); start = new QuietButton();
      manager = owner; jobId = id;
      // First throws if no job with this id is in the snapshot, so the dialog can only be built
      // for a job the manager currently holds.
      Download d = manager.Snapshot().First(j => j.Id == id);
      // Throws before any control is built when the job is not BT or its file list is not yet
      // known.
      if (!TorrentInfo.IsBt(d) || !d.HasMetadata) throw new Exception("种子文件列表尚未准备好");
      Text = "选择 BT 下载文件 · Ruxget";
      Font = new Font("Microsoft YaHei UI", 9.5f);
      BackColor = Color.FromArgb(244, 240, 228);
      ForeColor = Color.FromArgb(42, 53, 32);
      ClientSize = new Size(820, 570); MinimumSize = new Size(760, 500);
      StartPosition = FormStartPosition.CenterParent;
      AutoScaleDimensions = new SizeF(96f, 96f);
      AutoScaleMode = AutoScaleMode.Dpi;
      HandleCreated += (sender, args) => MainWindow.ApplyLightFrame(this);
      Icon = MainWindow.AppIcon();
      var layout = new Panel { Dock = DockStyle.Top, Height = 110, Padding = new Padding(24, 16, 24, 6) };
      layout.Controls.Add(new Label { Text = d.Title, Dock = DockStyle.Top, Height = 36, AutoEllipsis = true, Font = new Font(Font.FontFamily, 13, FontStyle.Bold) });
      var tools = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 36, WrapContents = false };
      foreach (bool value in new[] { true, false }) {
        var btn = new QuietButton { Text = value ? "全选" : "清空选择", Width = 100, Height = 30, FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(244, 240, 228), Margin = new Padding(0, 0, 10, 0) };
        // Each button sets every checkbox to its own value (true selects all, false clears). While
        // updating is set, the CellValueChanged handler skips its refresh, so the summary is
        // recomputed once at the end instead of once per row.
        btn.Click += (s, e) => { updating = true; foreach (DataGridViewRow row in files.Rows) row.Cells[0].Value = value; updating = false; UpdateSummary(); };
        tools.Controls.Add(btn);
      }
      tools.Controls.Add(new Label { Text = "新任务默认不勾选，确认后才开始下载", AutoSize = true, ForeColor = Color.FromArgb(106,108,85), Margin = new Padding(10,7,0,0) });
      layout.Controls.Add(tools);
      files = new TaskGrid { Dock = DockStyle.Fill, BackgroundColor = Color.FromArgb(244,240,228), BorderStyle = BorderStyle.None, AllowUserToAddRows=false, AllowUserToDeleteRows=false, AllowUserToResizeRows=false, RowHeadersVisible=false, AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.Fill, ColumnHeadersHeight=36, RowTemplate={Height=32}, SelectionMode=DataGridViewSelectionMode.FullRowSelect, EnableHeadersVisualStyles=false, GridColor=Color.FromArgb(226,220,201), CellBorderStyle=DataGridViewCellBorderStyle.SingleHorizontal, ColumnHeadersDefaultCellStyle={ BackColor=Color.FromArgb(237,232,217), ForeColor=Color.FromArgb(106,108,85) }, DefaultCellStyle={ BackColor=Color.FromArgb(244,240,228), ForeColor=ForeColor, SelectionBackColor=Color.FromArgb(230,235,210), SelectionForeColor=ForeColor } };
      files.Columns.Add(new DataGridViewCheckBoxColumn { HeaderText = "下载", Name = "Selected", FillWeight = 9, MinimumWidth = 54 });
      foreach (string h in new[] { "文件", "文件大小", "已有数据" }) files.Columns.Add(h, h);
      files.Columns[1].FillWeight = 59; files.Columns[2].FillWeight = 16; files.Columns[3].FillWeight = 16;
      // Only column 0, the checkbox, stays editable; the name, size and completed columns are
      // read-only and no column can be sorted.
      for (int i = 0; i < files.Columns.Count; i++) { files.Columns[i].SortMode = DataGridViewColumnSortMode.NotSortable; if (i > 0) files.Columns[i].ReadOnly = true; }
      // A null file list gives an empty grid, and the start button stays disabled.
      foreach (var file in d.BtFiles ?? new TorrentFileInfo[0]) {
        int row = files.Rows.Add(file.Selected, file.Path, TransferData.Bytes(file.Length), TransferData.Bytes(file.Completed));
        // Chosen and UpdateSummary cast this Tag back to TorrentFileInfo, so every row must carry
        // one.
        files.Rows[row].Tag = file;
        files.Rows[row].Cells[1].ToolTipText = file.Path;
      }
      // A checkbox cell stays dirty until focus leaves it. Committing here makes CellValueChanged
      // fire on each click, so the summary updates at once.
      files.CurrentCellDirtyStateChanged += (s, e) => { if (files.IsCurrentCellDirty) files.CommitEdit(DataGridViewDataErrorContexts.Commit); };
      files.CellValueChanged += (s, e) => { if (!updating) UpdateSummary(); };
      var content = new Panel { Dock = DockStyle.Fill, Padding = new Padding(24,0,24,0) }; content.Controls.Add(files);
      var footer = new Panel { Dock = DockStyle.Bottom, Height = 118, Padding = new Padding(24,10,24,12), BackColor = Color.FromArgb(237, 232, 217) };
      summary.Dock = DockStyle.Top; summary.Height = 28; summary.Font = new Font(Font.FontFamily, 11, FontStyle.Bold);
      footer.Controls.Add(summary);
      // Sending the summary to the back makes it dock first, so it sits above the note in the
      // footer.
      footer.Controls.Add(new Label { Dock = DockStyle.Top, Height = 35, ForeColor=Color.FromArgb(106,108,85), Text="校验跨文件数据块时，可能留下少量未选文件的边界数据；已有文件不会自动删除。", AutoEllipsis=true }); summary.SendToBack();
      var actions = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 36, FlowDirection = FlowDirection.RightToLeft, WrapContents = false };
      start.Text = "下载所选文件"; start.Width = 150; start.Height = 34;
      start.FlatStyle = FlatStyle.Flat; start.FlatAppearance.BorderSize = 0;
      start.BackColor = Color.FromArgb(62, 90, 44);
      start.ForeColor = Color.FromArgb(247, 244, 234);
      var cancel = new QuietButton { Text = "稍后选择", Width = 110, Height = 34, FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(244, 240, 228), DialogResult = DialogResult.Cancel };
      actions.Controls.Add(start); actions.Controls.Add(cancel); footer.Controls.Add(actions); AcceptButton = start; CancelButton = cancel;
      start.Click += async (s, e) => {
        if (busy) return;
        int[] selected = Chosen();
        // The grid and the start button are disabled so the selection cannot change while the
        // manager call runs off the UI thread.
        busy = true; files.Enabled = start.Enabled = false;
        // Setting DialogResult closes the modal dialog only after SelectBtFiles returns without
        // throwing.
        try { await Task.Run(() => manager.SelectBtFiles(jobId, selected)); DialogResult = DialogResult.OK; }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, "选择下载文件", MessageBoxButtons.OK, MessageBoxIcon.Information); }
        finally { busy = false; if (!IsDisposed) { files.Enabled = true; UpdateSummary(); } }
      };
      // Docking is laid out from the last added control. The header panel therefore takes the top
      // and the footer takes the bottom, and the grid fills the space left between them.
      Controls.Add(content); Controls.Add(footer); Controls.Add(layout); UpdateSummary();
    }
    /// <summary>
    /// Returns each file's own Index, not its row position. A cell whose value is null or not a
    /// bool counts as unchecked.
    /// </summary>
    int[] Chosen() { return files.Rows.Cast<DataGridViewRow>().Where(r => r.Cells[0].Value is bool && (bool)r.Cells[0].Value).Select(r => ((TorrentFileInfo)r.Tag).Index).ToArray(); }
    void UpdateSummary() {
      var selected = new System.Collections.Generic.HashSet<int>(Chosen());
      var chosen = files.Rows.Cast<DataGridViewRow>().Select(r => (TorrentFileInfo)r.Tag).Where(f => selected.Contains(f.Index)).ToArray();
      long total = chosen.Sum(f => f.Length);
      summary.Text = "已选 " + chosen.Length + " / " + files.Rows.Count + " 个文件，共 " + TransferData.Bytes(total);
      // Start needs at least one chosen file and a non-zero byte total. For example, choosing only
      // two empty files gives a total of 0, so the button stays disabled.
      start.Enabled = !busy && chosen.Length > 0 && total > 0;
    }
  }
}
