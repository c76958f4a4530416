/*
 * Shows a live details window for one download job, found by its id in the manager. The
 * constructor builds a fixed stack of docked panels: title, source and destination, six
 * statistics, a progress bar, a segment map and a shared grid. A 700 ms timer calls RefreshInfo,
 * which takes a fresh snapshot from the manager and rewrites every label, the bar, the map and the
 * grid rows. Operate runs pause or resume on a worker thread. The busy flag it sets keeps the
 * action buttons disabled across any refreshes that happen meanwhile. For BT jobs a toggle
 * switches the same six grid columns between a per-file view and a per-segment view.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ZalbeTra {
  /// <summary>
  /// Holds no copy of the job, only its id. Each refresh looks the job up again, so when it
  /// disappears the window can keep showing its last values.
  /// </summary>
  public class DownloadDetailsWindow : Form {
    private readonly Manager manager;
    private readonly string jobId;
    private readonly Label name = new Label();
    private readonly Label state = new Label();
    private readonly Label percent = new Label();
    private readonly Label scope = new Label();
    private readonly Label segmentNote = new Label();
    private readonly Label notice = new Label();
    private readonly Label empty = new Label();
    private readonly TextBox source = new TextBox();
    private readonly TextBox destination = new TextBox();
    /// <summary>
    /// Six statistic labels in display order: size, downloaded, speed, remaining, resumability and
    /// connections. RefreshInfo writes them by index 0 to 5.
    /// </summary>
    private readonly Label[] values = new Label[6];
    /// <summary>
    /// One grid serves both the segment view and the BT file view. RefreshInfo relabels the headers
    /// each time to match the active view.
    /// </summary>
    private readonly DataGridView grid = new TaskGrid();
    private readonly DownloadProgress progress = new DownloadProgress();
    private readonly SegmentMap map = new SegmentMap();
    private readonly Button pause;
    private readonly Button resume;
    private readonly Button choose;
    private readonly Button viewToggle = new QuietButton();
    private readonly Timer timer = new Timer();
    /// <summary>
    /// True while a pause or resume call is in flight. It stops a second call from starting and
    /// keeps pause, resume and choose disabled during refreshes until the call finishes.
    /// </summary>
    private bool busy;
    /// <summary>
    /// Only matters for BT jobs. It starts true, so a BT job opens on its file list.
    /// </summary>
    private bool showFiles = true;
    private static readonly Color Accent = Color.FromArgb(62, 90, 44), Ink = Color.FromArgb(42, 53, 32), Muted = Color.FromArgb(106, 108, 85), Wash = Color.FromArgb(237, 232, 217), Line = Color.FromArgb(226, 220, 201);

    public DownloadDetailsWindow(Manager owner, string id) {
      manager = owner; jobId = id;
      Text = "下载详情 · Ruxget";
      Font = new Font("Microsoft YaHei UI", 9.5f);
      BackColor = Color.FromArgb(244,240,228); ForeColor = Ink; Icon = MainWindow.AppIcon();
      ClientSize = new Size(900, 760); MinimumSize = new Size(800, 680); AutoScaleDimensions = new SizeF(96,96); AutoScaleMode=AutoScaleMode.Dpi;
      HandleCreated += delegate { MainWindow.ApplyLightFrame(this); };
      StartPosition = FormStartPosition.CenterParent;

      var top = new Panel { Dock = DockStyle.Top, Height = 88, Padding = new Padding(26,20,26,8) };
      name.Dock=DockStyle.Top; name.Height=34; name.Font = new Font(Font.FontFamily, 13f, FontStyle.Bold); name.AutoEllipsis=true; top.Controls.Add(name);
      state.Dock=DockStyle.Bottom; state.Height=25; state.ForeColor=Accent; state.AutoEllipsis=true; top.Controls.Add(state);
      var meta = new TableLayoutPanel { Dock=DockStyle.Top, Height=72, Padding=new Padding(26,2,26,6), ColumnCount=3, RowCount=2 };
      meta.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 64)); meta.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100)); meta.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 66));
      meta.RowStyles.Add(new RowStyle(SizeType.Percent, 50)); meta.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
      // The row comes from which box this is: source goes in row 0, destination in row 1, with its
      // caption in column 0 and the box in column 1.
      foreach (var item in new[] { new { Label="下载地址", Box=source }, new { Label="保存到", Box=destination } }) {
        int row=item.Box==source?0:1;
        meta.Controls.Add(new Label { Text=item.Label, Dock=DockStyle.Fill, TextAlign=ContentAlignment.MiddleLeft, ForeColor=Muted }, 0, row);
        item.Box.ReadOnly=true; item.Box.Dock=DockStyle.Fill; item.Box.BackColor=Wash; item.Box.BorderStyle=BorderStyle.None; item.Box.AccessibleName=item.Label; item.Box.Margin=new Padding(0,3,0,4); meta.Controls.Add(item.Box, 1, row);
      }
      // Clipboard.SetText can throw, for example when another process holds the clipboard, so the
      // failure is shown in a message box instead of escaping the click handler.
      var copy = ActionButton("复制", false); copy.Dock=DockStyle.Fill; copy.Margin=new Padding(8,2,0,3); copy.Click += delegate { try { Clipboard.SetText(source.Text); } catch(Exception ex){ ShowError(ex); } };
      meta.Controls.Add(copy,2,0);

      var stats = new TableLayoutPanel { Dock=DockStyle.Top, Height=132, ColumnCount=3, RowCount=2, Padding=new Padding(26,10,26,4) };
      for(int i=0;i<3;i++) stats.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,33.333f));
      for(int i=0;i<2;i++) stats.RowStyles.Add(new RowStyle(SizeType.Percent,50));
      string[] titles={"文件大小","已经下载","传输速度","预计剩余","能否续传","活动连接"};
      // Cell i goes to column i%3, row i/3. For example, i=4 (resumability) lands in column 1 of
      // the second row.
      for(int i=0;i<6;i++){ var cell=new Panel{Dock=DockStyle.Fill,Margin=Padding.Empty}; cell.Controls.Add(new Label{Text=titles[i],Dock=DockStyle.Top,Height=23,ForeColor=Muted,Font=new Font(Font.FontFamily,8.5f)}); values[i]=new Label{Dock=DockStyle.Bottom,Height=36,Font=new Font(Font.FontFamily,12f),AutoEllipsis=true,Text="未知"}; cell.Controls.Add(values[i]); stats.Controls.Add(cell,i%3,i/3); }

      var progressPanel=new Panel{Dock=DockStyle.Top,Height=62,Padding=new Padding(26,3,26,0)};
      percent.Dock=DockStyle.Top; percent.Height=23; percent.ForeColor=Accent; percent.Font=new Font(Font.FontFamily,10f,FontStyle.Bold); progressPanel.Controls.Add(percent);
      progress.Dock=DockStyle.Bottom; progress.Height=28; progressPanel.Controls.Add(progress);
      scope.Dock=DockStyle.Bottom; scope.Height=17; scope.ForeColor=Muted; scope.Font=new Font(Font.FontFamily,8f); scope.AutoEllipsis=true; progressPanel.Controls.Add(scope);
      var segmentHeader=new Panel{Dock=DockStyle.Top,Height=58,Padding=new Padding(26,6,26,0)}; segmentHeader.Controls.Add(new Label{Text="分段进度",Font=new Font(Font.FontFamily,11f,FontStyle.Bold),Dock=DockStyle.Top,Height=26});
      segmentNote.Dock=DockStyle.Bottom; segmentNote.Height=28; segmentNote.ForeColor=Muted; segmentNote.Font=new Font(Font.FontFamily,8.5f); segmentNote.AutoEllipsis=true; segmentHeader.Controls.Add(segmentNote);
      viewToggle.Text="查看分段"; viewToggle.SetBounds(26,4,110,26); viewToggle.FlatStyle=FlatStyle.Flat; viewToggle.FlatAppearance.BorderColor=Line;
      // Keeps the toggle 136 px from the header's right edge, but never left of the 26 px padding
      // on narrow widths.
      segmentHeader.SizeChanged += delegate { viewToggle.Left=Math.Max(26,segmentHeader.ClientSize.Width-136); };
      // Refreshes right away so the view switch doesn't wait up to 700 ms for the next tick.
      viewToggle.Click += delegate { showFiles=!showFiles; RefreshInfo(); };
      segmentHeader.Controls.Add(viewToggle);
      // Raised above the docked title and note labels, which would otherwise cover it.
      viewToggle.BringToFront();
      var mapPanel=new Panel{Dock=DockStyle.Top,Height=30,Padding=new Padding(26,0,26,0)}; map.Dock=DockStyle.Fill; mapPanel.Controls.Add(map);
      var gridPanel=new Panel{Dock=DockStyle.Fill,Padding=new Padding(26,0,26,0)};
      grid.Dock=DockStyle.Fill; grid.ReadOnly=true; grid.AllowUserToAddRows=false; grid.AllowUserToDeleteRows=false; grid.AllowUserToResizeRows=false; grid.RowHeadersVisible=false; grid.MultiSelect=false; grid.SelectionMode=DataGridViewSelectionMode.FullRowSelect; grid.BorderStyle=BorderStyle.None; grid.BackgroundColor=Color.FromArgb(244,240,228); grid.CellBorderStyle=DataGridViewCellBorderStyle.SingleHorizontal; grid.GridColor=Line; grid.EnableHeadersVisualStyles=false; grid.ColumnHeadersHeight=34; grid.ColumnHeadersHeightSizeMode=DataGridViewColumnHeadersHeightSizeMode.DisableResizing; grid.RowTemplate.Height=32; grid.AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.Fill; grid.ColumnHeadersDefaultCellStyle=new DataGridViewCellStyle{BackColor=Wash,ForeColor=Muted,SelectionBackColor=Wash,Padding=new Padding(8,0,0,0)}; grid.DefaultCellStyle=new DataGridViewCellStyle{BackColor=Color.FromArgb(244,240,228),ForeColor=Ink,Padding=new Padding(8,0,0,0),SelectionBackColor=Color.FromArgb(230,235,210),SelectionForeColor=Ink};
      foreach(string column in new[]{"分段","文件位置","已完成","分段大小","进度","状态"}) grid.Columns.Add(column,column);
      float[] widths={7,26,17,17,13,20}; for(int i=0;i<widths.Length;i++){grid.Columns[i].FillWeight=widths[i]; grid.Columns[i].SortMode=DataGridViewColumnSortMode.NotSortable;} grid.Columns[0].MinimumWidth=46;
      empty.Dock=DockStyle.Fill; empty.TextAlign=ContentAlignment.MiddleCenter; empty.ForeColor=Muted;
      // Grid and placeholder share the fill area. RefreshInfo shows exactly one of them depending
      // on whether there are rows.
      gridPanel.Controls.Add(grid); gridPanel.Controls.Add(empty);

      var controls=new Panel{Dock=DockStyle.Bottom,Height=90,Padding=new Padding(26,8,26,12),BackColor=Wash};
      notice.Dock=DockStyle.Top; notice.Height=34; notice.AutoEllipsis=true; notice.ForeColor=Muted; notice.Font=new Font(Font.FontFamily,8.5f); controls.Controls.Add(notice);
      var actions=new FlowLayoutPanel{Dock=DockStyle.Bottom,Height=38,FlowDirection=FlowDirection.RightToLeft,WrapContents=false};
      var close=ActionButton("关闭详情", false); pause=ActionButton("暂停"); resume=ActionButton("继续 / 重试",true); choose=ActionButton("选择文件", false);
      // The selection dialog is modal. The refresh after it closes shows the new file choice at
      // once.
      choose.Click += delegate { using(var chooser=new TorrentSelectionWindow(manager, jobId)) chooser.ShowDialog(this); RefreshInfo(); };
      close.Click += delegate { Close(); };
      pause.Click += async delegate { await Operate(false); };
      resume.Click += async delegate { await Operate(true); };
      // With right-to-left flow the first control added sits rightmost: close, then resume, pause
      // and choose toward the left.
      actions.Controls.AddRange(new Control[]{close,resume,pause,choose}); controls.Controls.Add(actions);
      CancelButton=close;

      // Added in reverse visual order, because WinForms lays out the last-added docked control
      // first. That puts top at the very top. gridPanel is added first so its Fill takes whatever
      // space the top and bottom panels leave.
      Controls.Add(gridPanel); Controls.Add(controls); Controls.Add(mapPanel); Controls.Add(segmentHeader); Controls.Add(progressPanel); Controls.Add(stats); Controls.Add(meta); Controls.Add(top);
      timer.Interval=700; timer.Tick += delegate { RefreshInfo(); };
      // Disposing the timer on close stops ticks from touching the manager or controls after the
      // window is gone.
      FormClosed += delegate { timer.Dispose(); };
      // The first refresh runs before the timer starts, so the window opens filled instead of
      // showing placeholders for 700 ms.
      RefreshInfo(); timer.Start();
    }

    /// <summary>
    /// Primary buttons get the accent fill and no border. The others get the page color with a
    /// one-pixel border.
    /// </summary>
    private Button ActionButton(string text, bool primary=false){ return new QuietButton{Text=text,Width=112,Height=34,Margin=new Padding(8,0,0,0),FlatStyle=FlatStyle.Flat,BackColor=primary?Accent:Color.FromArgb(244,240,228),ForeColor=primary?Color.FromArgb(247,244,234):Ink,FlatAppearance={BorderColor=Line,BorderSize=primary?0:1}}; }
    /// <summary>
    /// Operate can finish after the window has closed, so the message is skipped once the form is
    /// disposed.
    /// </summary>
    private void ShowError(Exception ex){ if(!IsDisposed) MessageBox.Show(this, ex.Message, "Ruxget", MessageBoxButtons.OK, MessageBoxIcon.Information); }
    private async Task Operate(bool start){
      if(busy) return; busy = true; pause.Enabled=resume.Enabled=false;
      // Task.Run keeps the manager call off the UI thread. The await returns to the UI thread, so
      // ShowError and RefreshInfo can touch controls directly.
      try { await Task.Run(delegate { if(start) manager.Resume(jobId); else manager.Pause(jobId); }); } catch(Exception ex){ ShowError(ex); }
      finally { busy = false; if(!IsDisposed) RefreshInfo(); }
    }
    /// <summary>
    /// Takes the whole snapshot and scans it linearly for jobId on every tick.
    /// </summary>
    public void RefreshInfo(){
      var job = manager.Snapshot().FirstOrDefault(delegate(Download j){ return j.Id==jobId; });
      // Once the job is gone, the actions are disabled, the timer stops, and every other field
      // keeps its last value.
      if(job==null) { pause.Enabled=resume.Enabled=choose.Enabled=false; notice.Text="任务记录已移除，窗口保留最后一次信息。"; timer.Stop(); return; }
      // A missing Transfer is replaced by a default instance, so the reads below need no null
      // checks.
      var t = job.Transfer ?? new TransferInfo();
      bool active=job.Status=="下载中"; bool bt=TorrentInfo.IsBt(job);
      viewToggle.Visible=bt; viewToggle.Text=showFiles?"查看分段":"查看文件";
      // Choosing files needs a BT job with metadata, no operation in flight, and one of four
      // listed statuses.
      choose.Visible=bt; choose.Enabled = !busy && bt && job.HasMetadata && new[]{"等待选文件","已暂停","失败","已完成"}.Contains(job.Status);
      // The stage suffix is only appended while downloading or preparing components, and only if a
      // stage is set.
      name.Text=job.Title; state.Text=job.Status+((active || job.Status=="准备组件") && !string.IsNullOrEmpty(job.Stage) ? " · "+job.Stage : "");
      state.ForeColor=job.Status=="失败" ? Color.FromArgb(164,80,42) : job.Status=="已完成" ? Color.FromArgb(78,97,20) : Accent;
      // Assigning only on change keeps a user's text selection in the box from being reset on
      // every tick.
      if(source.Text!=job.Url) source.Text=job.Url;
      // Falls back to the output folder until the job reports a concrete file path.
      string target=string.IsNullOrEmpty(job.File)?Util.OutputFolder(job, null):job.File;
      if(destination.Text!=target) destination.Text=target;

      // The approximate prefix appears only for an estimated, non-negative total.
      values[0].Text=(t.Estimated && t.Total>=0 ? "约 " : "")+TransferData.Bytes(t.Total);
      values[1].Text=TransferData.Bytes(t.Completed);
      // Speed is shown only while downloading and when it is non-negative; otherwise a dash.
      values[2].Text=active && t.Speed>=0 ? TransferData.Bytes(t.Speed)+"/s" : "—";
      values[3].Text=TransferData.Remaining(job);
      values[4].Text=TransferData.ResumeText(job);
      // Connections are shown only for file or BT jobs that are actively downloading with a
      // non-negative count.
      values[5].Text=(job.Kind=="file" || bt) && active && t.Connections>=0 ? t.Connections+" 个" : "—";
      // The bar counts as known when the total is positive, the job is complete, or components are
      // being prepared. For example, a running download with total 0 gets an indeterminate bar.
      progress.Value=job.Progress; progress.Complete=job.Status=="已完成"; progress.Known=t.Total>0 || progress.Complete || job.Status=="准备组件"; progress.Invalidate();
      // The invariant culture always gives a dot: Progress 42.36 prints "42.4%". When progress is
      // unknown, a non-negative completed count selects the receiving text, otherwise the waiting
      // text.
      percent.Text=(progress.Known ? job.Progress.ToString("0.#",CultureInfo.InvariantCulture)+"%"+(job.Status=="准备组件" ? " · 组件准备" : "") : t.Completed>=0 ? "正在接收，大小尚未确定" : "等待下载信息");
      scope.Text=bt ? "总进度只统计所选文件；下方分段图保留整个种子的物理位置。" : job.Kind!="file" && job.Status!="已完成" ? (string.IsNullOrEmpty(t.Scope) ? "视频大小由源站提供" : t.Scope+"；大小和进度仅针对当前轨")+(t.Estimated?"（估计）":"") : "深绿：已完成　浅绿：部分完成　灰色：尚未完成";
      // The map always shows physical segments, even while a BT job's grid shows files.
      var segments=TransferData.Segments(job); map.Segments=segments; map.Invalidate();
      // These visibility and note values hold for the segment view. The BT file branch below
      // overwrites them.
      grid.Visible = segments.Length>0; empty.Visible = segments.Length==0;
      segmentNote.Text = segments.Length>0 ? "分为 "+segments.Length+" 个文件区间；按已完成的数据块统计，写入中的块暂不计入。" : job.Kind!="file" ? (t.FragmentCount>0 ? "当前分片 "+Math.Max(0,t.FragmentIndex)+" / "+t.FragmentCount+"；内核暂不提供各分片独立字节进度。" : "视频内核暂不提供分片独立字节进度。") : "收到分段信息后显示；此图表示文件区间，不是固定线程。";
      empty.Text = job.Kind!="file" ? "暂时无法显示独立分片进度\n总进度和当前媒体轨信息见上方。" : "暂未收到可显示的数据块信息\n未知大小、尚未开始或旧任务可能没有分段记录。";
      // Segment rows are written only outside the BT file view. Rows are rebuilt only when the
      // count changes, so selection survives most ticks.
      if(!bt || !showFiles) {
      if(grid.Rows.Count!=segments.Length){ grid.Rows.Clear(); foreach(var unused in segments) grid.Rows.Add(); }
      for(int i=0;i<segments.Length;i++){
        // A fully completed segment reads as finished whatever the job status. Otherwise a paused
        // job overrides the partial or not-started label.
        var s=segments[i]; var cells=new object[]{s.Number, TransferData.Bytes(s.Start)+" – "+TransferData.Bytes(s.End), TransferData.Bytes(s.Completed), TransferData.Bytes(s.Length), s.Percent.ToString("0.#",CultureInfo.InvariantCulture)+"%", s.Completed==s.Length ? "已完成" : job.Status=="已暂停" ? "已暂停" : (s.Completed>0 ? "部分完成" : "尚未完成")};
        // A cell is written only when its value differs, compared with object.Equals on the boxed
        // values. This avoids needless repaints each tick.
        for(int c=0;c<cells.Length;c++) if(!object.Equals(grid.Rows[i].Cells[c].Value,cells[c])) grid.Rows[i].Cells[c].Value=cells[c];
        // End is exclusive, so the tooltip prints End-1. For example, Start 0 and End 1048576
        // gives "0 – 1,048,575".
        grid.Rows[i].Cells[1].ToolTipText=s.Start.ToString("N0")+" – "+(s.End-1).ToString("N0")+" 字节（包含端点）";
      }
      }
      if(bt && showFiles) {
        // A missing file list is treated as empty. Headers are relabelled because both views share
        // these six columns.
        var files=job.BtFiles ?? new TorrentFileInfo[0]; string[] headers=new[]{"序号","文件","已完成","文件大小","进度","状态"}; for(int c=0;c<headers.Length;c++) grid.Columns[c].HeaderText=headers[c];
        if(grid.Rows.Count!=files.Length){ grid.Rows.Clear(); foreach(var unused in files) grid.Rows.Add(); }
        for(int i=0;i<files.Length;i++) {
          // Unselected files show dashes. A zero-length selected file counts as 100%. Completed
          // 512 of 2048 gives (100.0*512/2048) = 25%.
          var f=files[i]; var cells=new object[]{f.Index,f.Path,TransferData.Bytes(f.Completed),TransferData.Bytes(f.Length),!f.Selected ? "—" : f.Length<=0 ? "100%" : (100.0*f.Completed/f.Length).ToString("0.#", CultureInfo.InvariantCulture)+"%",!f.Selected ? "未选择" : f.Completed==f.Length ? "已完成" : job.Status=="已暂停" ? "已暂停" : "未完成"};
          for(int c=0;c<cells.Length;c++) if(!object.Equals(grid.Rows[i].Cells[c].Value,cells[c])) grid.Rows[i].Cells[c].Value=cells[c];
          grid.Rows[i].Cells[1].ToolTipText=f.Path;
        }
        // Overrides the segment-based visibility, placeholder text and note set earlier in this
        // refresh.
        grid.Visible=files.Length>0; empty.Visible=files.Length==0; empty.Text="等待从 BT 节点获取种子文件列表。\n无可用节点时可暂停，稍后继续。"; segmentNote.Text="已选 "+files.Count(delegate(TorrentFileInfo f){return f.Selected;})+" / "+files.Length+" 个文件；可暂停后重新选择。";
      } else {
        // Restores the segment headers after switching back from the file view.
        string[] headers=new[]{"分段","文件位置","已完成","分段大小","进度","状态"}; for(int c=0;c<headers.Length;c++) grid.Columns[c].HeaderText=headers[c];
      }
      // A job error always wins. Otherwise the text follows status and kind, and for file jobs it
      // follows whether Resume is true, false or unset.
      notice.Text=string.IsNullOrEmpty(job.Error) ? (job.Status=="准备组件" ? "这里显示组件准备进度；视频大小将在开始读取媒体后显示。" : (job.Kind=="file" ? (t.Resume==true && t.Resume.HasValue ? (TransferData.HasVersion(job) ? "服务器已响应分段请求；续传前仍会核对源文件版本，无法核对时保留原数据。" : "服务器支持分段，但缺少可核对的文件版本；不能安全续传，原数据会保留。") : (t.Resume==false && t.Resume.HasValue ? "服务器未响应分段请求，暂停后重试可能需要重新下载。" : "开始下载后确认服务器是否支持续传；无法确认的数据保持未知。")) : "视频可能分别下载画面与声音，随后合并；最终大小以完成文件为准。")) : job.Error;
      // For BT jobs without an error, the status-specific guidance replaces the text chosen above.
      // Unlisted statuses fall back to the job's reason and advice when a reason exists.
      if(bt && string.IsNullOrEmpty(job.Error)) notice.Text=job.Status=="等待选文件" ? "文件列表已就绪，点击「选择文件」勾选后才会下载内容。" : job.Status=="等待节点" ? "正在等待可用节点，会自动重试；点击暂停可停止自动重试。" : job.Status=="已暂停" || job.Status=="正在暂停" ? "已暂停，已有数据会保留；继续后先核对已有文件。" : job.Status=="排队中" ? "正在等待下载名额，前面的任务完成或暂停后会自动开始。" : job.Status=="已完成" ? "所选文件已校验完成，已停止做种。" : (!string.IsNullOrEmpty(job.BtReason) ? job.BtReason+"\r\n"+job.BtAdvice : "正在读取下载状态，稍后显示原因和处理建议。");
      notice.ForeColor=string.IsNullOrEmpty(job.Error) ? Muted : Color.FromArgb(164,80,42);
      // Pause and resume depend on the listed statuses and on busy being false. The colors below
      // mirror each button's enabled state, because the flat buttons don't restyle themselves when
      // disabled.
      pause.Enabled=!busy && new[]{"下载中","等待下载","排队中","准备组件","等待节点"}.Contains(job.Status);
      resume.Enabled=!busy && (job.Status=="已暂停" || job.Status=="失败" || job.Status=="等待节点");
      pause.BackColor=pause.Enabled?Accent:Color.FromArgb(244,240,228); pause.ForeColor=pause.Enabled?Color.FromArgb(247,244,234):Muted;
      resume.BackColor=resume.Enabled?Accent:Color.FromArgb(244,240,228); resume.ForeColor=resume.Enabled?Color.FromArgb(247,244,234):Muted;
    }
  }
}
