/*
 * Connects the WinForms window to a web page hosted in a WebView (pluginView). It serializes task
 * state, thumbnails and editor prompts into JSON messages sent through sendPlugin, and dispatches
 * the JSON actions the page sends back in PluginMessage. Sending stays off until the page reports
 * "ui.ready". A single editorToken decides which editor replies are still current and blocks row
 * actions while an editor is open. After the window has sat hidden in the tray long enough, the
 * view is released, and it is rebuilt on demand before the window is shown again. The rest sets up
 * scripted screenshot reviews and background start, and holds the classic grid and toolbar event
 * handlers.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Drawing;
using DrawSystemIcons = System.Drawing.SystemIcons;
using System.Linq;
using ZalbeTra;

namespace ZalbeTra {
public partial class MainWindow : Form {
    /// <summary>
    /// Installs an inspectDialog hook for the next dialog. The hook shows the dialog modelessly,
    /// captures it, records its control state in confirmation.json, closes it, and then closes the
    /// main window one second later. The dialog must have at least one TextBox and two ComboBoxes
    /// in its Controls, in that order, or the array indexing throws. The Shown handler writes
    /// ready.json with the process id, so an outside process can tell when the window is up.
    /// </summary>
    public void PrepareNativeReview(string folder) {
        inspectDialog = delegate (Form form) {
            form.Show(this);
            Application.DoEvents();
            TextBox[] textBoxes = form.Controls.OfType<TextBox>().ToArray();
            ComboBox[] combos = form.Controls.OfType<ComboBox>().ToArray();
            CaptureWindow(form, Path.Combine(folder, "native-confirmation.png"));
            Util.Atomic(Path.Combine(folder, "confirmation.json"), new {
                named = true,
                path = textBoxes[0].Text,
                path_readonly = textBoxes[0].ReadOnly,
                kind = combos[1].Text,
                kind_disabled = !combos[1].Enabled,
                selected_kind = combos[0].Text,
                tasks_added = manager.Snapshot().Count
            });
            form.Close();
            // The timer stops and disposes itself on its first tick, so the main window is closed
            // exactly once, about 1000 ms after the dialog closes.
            System.Windows.Forms.Timer finish = new System.Windows.Forms.Timer();
            finish.Interval = 1000;
            finish.Tick += delegate {
                finish.Stop();
                finish.Dispose();
                Close();
            };
            finish.Start();
        };
        Shown += delegate { Util.Atomic(Path.Combine(folder, "ready.json"), new { pid = Process.GetCurrentProcess().Id }); };
    }

    /// <summary>
    /// Produces a fixed set of screenshots. It captures the main window at its starting width and
    /// at 960, and with the completed filter. It then captures each dialog through the
    /// inspectDialog hook at three scales, and the grid with every row selected, at 125 and 150
    /// percent. The hook is cleared before the grid captures, so later dialogs open normally.
    /// </summary>
    public void Review(string folder) {
        Directory.CreateDirectory(folder);
        Show();
        Application.DoEvents();
        CaptureWindow(this, Path.Combine(folder, "desktop-1120.png"));
        Width = 960;
        CaptureWindow(this, Path.Combine(folder, "desktop-960.png"));
        navigation["complete"].PerformClick();
        CaptureWindow(this, Path.Combine(folder, "completed-filter.png"));
        navigation["all"].PerformClick();
        inspectDialog = delegate (Form form) {
            form.Show(this);
            // Empty boxes are filled with a URL padded by 1600 'a' characters, so the captures
            // show how very long input lays out.
            foreach (var box in form.Controls.OfType<TextBox>()) if (box.Text.Length == 0) box.Text = "https://example.test/" + new string('a', 1600);
            CaptureWindow(form, Path.Combine(folder, form.Text + "-100.png"));
            // Form.Scale works relative to the current size, so the second call compounds: 1.25 ×
            // 1.2 = 1.5, which matches the "-150" file name.
            form.Scale(new SizeF(1.25f, 1.25f));
            CaptureWindow(form, Path.Combine(folder, form.Text + "-125.png"));
            form.Scale(new SizeF(1.2f, 1.2f));
            CaptureWindow(form, Path.Combine(folder, form.Text + "-150.png"));
            form.Close();
        };
        NewDownload(null);
        BatchDialog();
        SettingsDialog();
        BrowserDialog();
        ComponentDialog();
        inspectDialog = null;
        foreach (DataGridViewRow row in grid.Rows) row.Selected = true;
        CaptureWindow(this, Path.Combine(folder, "batch-selection.png"));
        Scale(new SizeF(1.25f, 1.25f));
        CaptureWindow(this, Path.Combine(folder, "desktop-125.png"));
        // Same compounding as in the dialog hook: 1.25 × 1.2 gives the 150 percent layout.
        Scale(new SizeF(1.2f, 1.2f));
        CaptureWindow(this, Path.Combine(folder, "desktop-150.png"));
        // The summary is written with File.WriteAllText rather than Util.Atomic, just before the
        // window closes.
        File.WriteAllText(Path.Combine(folder, "ui-summary.json"), "{\"ok\":true,\"method\":\"real WinForms with explicit fixture tasks and simulated 100/125/150 percent layout scaling; no downloads, no registry writes\"}");
        Close();
    }

    public void PreparePluginLayout() {
        // Must run before a handle exists; otherwise it throws, so callers configure the frame
        // before the first Show.
        if (IsHandleCreated) throw new InvalidOperationException("Prepare the desktop layout before creating a window handle");
        // 新版界面的最小宽度要容纳左侧筛选、底部操作其右侧信息栏；
        // 否则窗口虽然可滚动，底栏内部的信息栏会被裁切。
        MinimumSize = new Size(720, 520);
        FormBorderStyle = FormBorderStyle.Sizable;
        MaximizeBox = true;
        SizeGripStyle = SizeGripStyle.Hide;
        resizeFrameEnabled = true;
        // Restores the saved window size first, then applies the resize-frame state that
        // resizeFrameEnabled turns on.
        RestoreWindowSize();
        UpdateResizeFrame();
    }

    /// <summary>
    /// Tracks how long the window has been hidden to the tray. Any condition that should keep the
    /// view resets hiddenSince to the DateTime.MaxValue sentinel: preview, closing, disposed, no
    /// view, visible, or not hidden to tray. The first call while hidden stamps the current time. A
    /// later call releases the view only after InterfaceReleaseAfter has passed, and only while the
    /// page is ready, not busy, and no editor token is open.
    /// </summary>
    void TrackHiddenInterface() {
        if (preview || closingWindow || IsDisposed || pluginView == null || Visible || !hiddenToTray) {
            hiddenSince = DateTime.MaxValue;
            return;
        }
        if (hiddenSince == DateTime.MaxValue) hiddenSince = DateTime.UtcNow;
        else if (DateTime.UtcNow - hiddenSince >= InterfaceReleaseAfter && pluginReady && !pluginBusy && editorToken.Length == 0) ReleaseInterface();
    }

    /// <summary>
    /// Clearing pluginReady and sendPlugin before removing the view makes PluginSend a no-op from
    /// here on. interfaceReleased = true is the flag EnsureInterface checks before rebuilding.
    /// Exceptions from Dispose are swallowed, so the release always completes.
    /// </summary>
    internal void ReleaseInterface() {
        var oldView = pluginView;
        if (oldView == null) return;
        pluginReady = false;
        sendPlugin = null;
        pluginView = null;
        interfaceReleased = true;
        hiddenSince = DateTime.MaxValue;
        // 重新创建 WebView 后必须重新发送封面，不能只依赖旧进程中的缓存状态。
        thumbsSent.Clear();
        // Setting -1 makes the next PushThumbs see a version mismatch, unless ThumbVersion itself
        // is -1, so covers are resent to the new page.
        thumbsVersion = -1;
        Controls.Remove(oldView);
        try { oldView.Dispose(); } catch { }
    }

    /// <summary>
    /// Returns true when a deferred show is pending, so the caller should not show the window
    /// itself. Returns false when the view was never released or no view exists after
    /// EnsureInterface. In the deferred case, a 40 ms timer restores from the tray once the page is
    /// ready and 150 ms have passed since readyAt. If that never happens, it restores after 3
    /// seconds.
    /// </summary>
    bool ShowWhenInterfaceDrawn() {
        if (waitingToShow) return true;
        bool hadReleasedInterface = !preview && interfaceReleased && pluginView == null;
        EnsureInterface();
        if (!hadReleasedInterface || pluginView == null) return false;
        waitingToShow = true;
        waitStarted = DateTime.UtcNow;
        // While readyAt stays at MaxValue, now - readyAt is negative, so the 150 ms branch can
        // only fire once readyAt is assigned; until then only the 3 second fallback restores the
        // window.
        readyAt = DateTime.MaxValue;
        // The timer and its Tick handler are created once and reused by later calls; only the
        // timestamps are reset each time.
        if (showTimer == null) {
            showTimer = new System.Windows.Forms.Timer();
            showTimer.Interval = 40;
            showTimer.Tick += delegate {
                if (IsDisposed || closingWindow) { showTimer.Stop(); waitingToShow = false; return; }
                DateTime now = DateTime.UtcNow;
                // 页面首次就绪后再稳定一小段，减少从托盘呼出时的白屏感。
                if (pluginReady && now - readyAt >= TimeSpan.FromMilliseconds(150)) {
                    showTimer.Stop(); waitingToShow = false; RestoreFromTray(); return;
                }
                if (now - waitStarted >= TimeSpan.FromSeconds(3)) { showTimer.Stop(); waitingToShow = false; RestoreFromTray(); }
            };
        }
        showTimer.Start();
        return true;
    }

    internal void EnsureInterface() {
        // Rebuilds only after a release. The flag is cleared before StartPlugin, so repeated calls
        // do not start a second build.
        if (pluginView != null || !interfaceReleased || closingWindow || IsDisposed) return;
        interfaceReleased = false;
        StartPlugin();
    }

    /// <summary>
    /// Marshals to the UI thread with Invoke and calls the private BuildPluginView by reflection,
    /// passing cache and library. There is no await, so the method completes synchronously. An
    /// exception from the reflected call reaches the caller wrapped in TargetInvocationException.
    /// </summary>
    public async Task InitializePlugin(string cache, string library = null) {
        if (closingWindow || IsDisposed) return;
        Invoke((Func<bool>)delegate {
            return (bool)GetType().GetMethod("BuildPluginView", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(this, new object[] { cache, library });
        });
    }

    async void StartPlugin() {
        // An empty folder, which happens when closing, stops the method. Task.Delay(30) makes the
        // build run as a later continuation instead of inside the caller.
        string cacheFolder = closingWindow ? "" : Path.Combine(Util.Root, "data", "interface-cache");
        if (cacheFolder.Length == 0) return;
        await Task.Delay(30);
        // On failure the error is reported and EnsureInterface is called again. That call starts
        // another attempt only if interfaceReleased has been set true again in the meantime.
        try { await InitializePlugin(cacheFolder); }
        catch (Exception ex) { manager.ReportUI("WebView 加载", ex); if (!closingWindow) EnsureInterface(); }
    }

    void PluginSend(object value) {
        // Messages are silently dropped until the page has reported ready and a sender exists.
        if (!pluginReady || sendPlugin == null || IsDisposed) return;
        sendPlugin(Util.Json().Serialize(value));
    }

    /// <summary>
    /// Builds the anonymous row object the page renders for one Download. A missing Transfer is
    /// replaced by an empty TransferInfo, so every field below can be read.
    /// </summary>
    object PluginJob(Download job) {
        TransferInfo transfer = job.Transfer ?? new TransferInfo();
        bool bt = TorrentInfo.IsBt(job);
        bool active = job.Status == "下载中";
        string taskStatus = job.Status;
        // For active, preparing, waiting-for-node, or queued-behind-others states, a non-empty
        // Stage replaces the raw Status. For example, Stage "连接中" with Speed "1.2 MB/s" while
        // downloading gives "连接中 · 1.2 MB/s".
        if (active || job.Status == "准备组件" || job.Status == "等待节点" || (job.Status == "排队中" && (job.Stage ?? "").StartsWith("等前面的", StringComparison.Ordinal))) {
            if (!String.IsNullOrEmpty(job.Stage)) taskStatus = job.Stage;
        }
        if (active && !String.IsNullOrEmpty(job.Speed)) taskStatus = taskStatus + " · " + job.Speed;
        // A negative Completed means the size is unknown. Otherwise the text is the completed
        // bytes plus " / total" when Total is known, with "约 " before estimated totals. Finished
        // jobs show only the total.
        string size = transfer.Completed < 0 ? "大小待确认" : TransferData.Bytes(transfer.Completed) + (transfer.Total >= 0 ? " / " + (transfer.Estimated ? "约 " : "") + TransferData.Bytes(transfer.Total) : "");
        if (job.Status == "已完成" && transfer.Total >= 0) size = TransferData.Bytes(transfer.Total);
        // A paused BT job explains how to continue and appends the last BtReason; other jobs join
        // BtReason and BtAdvice with a space.
        string reason = job.Status == "已暂停" ? "任务已暂停；点击“继续”后才会重新寻找节点。" + (String.IsNullOrEmpty(job.BtReason) ? "" : " 上次状态：" + job.BtReason) : ((job.BtReason ?? "") + " " + (job.BtAdvice ?? ""));
        var values = new List<string[]> {
            new [] { "文件大小", (transfer.Estimated && transfer.Total >= 0 ? "约 " : "") + TransferData.Bytes(transfer.Total) },
            new [] { "已下载", TransferData.Bytes(transfer.Completed) },
            new [] { "传输速度", active && transfer.Speed >= 0 ? TransferData.Bytes(transfer.Speed) + "/s" : "—" },
            new [] { "预计剩余", TransferData.Remaining(job) },
            new [] { "能否续传", TransferData.ResumeText(job) },
            new [] { "活动连接", active && transfer.Connections >= 0 ? transfer.Connections + " 个" : "—" }
        };
        var segments = TransferData.Segments(job).Select(delegate (DownloadSegment piece) {
            return new { Percent = piece.Percent, Detail = "区间 " + piece.Number + " · " + TransferData.Bytes(piece.Completed) + " / " + TransferData.Bytes(piece.Length) };
        }).ToArray();
        // Reason takes the job error first, then the BT reason. For unfinished media that is not a
        // plain file, it falls back to a track-scope note. CanForget is also offered while a job
        // can be paused or is pausing. HasTracks requires BT metadata and one of four statuses.
        return new {
            Id = job.Id, Title = job.Title, Url = job.Url, Kind = job.Kind, Status = job.Status, Task = taskStatus,
            Size = size, Progress = job.Progress, ProgressText = job.Progress.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture), HasProgress = transfer.Total > 0 || job.Status == "已完成" || job.Status == "准备组件",
            Active = Active(job), IsBt = bt, Media = bt ? "BT" : (job.Kind == "audio" ? "MP3" : job.Kind == "file" ? "文件" : "视频"),
            CanPause = CanPause(job), CanResume = CanResume(job), CanForget = CanForget(job) || CanPause(job) || job.Status == "正在暂停",
            OpenReady = job.Status == "已完成" && !String.IsNullOrEmpty(job.File),
            NeedsTracks = job.Status == "等待选文件", HasTracks = bt && job.HasMetadata && new [] { "等待选文件", "已暂停", "失败", "已完成" }.Contains(job.Status), Destination = String.IsNullOrEmpty(job.File) ? Util.OutputFolder(job, null) : job.File, Transfer = values.ToArray(), Segments = segments,
            ProgressMode = job.Kind == "file" || bt ? "收到分段信息后显示，未知数据不会推算为已完成。" : "当前媒体轨进度；内核暂不提供独立分片的字节进度。",
            Reason = !String.IsNullOrEmpty(job.Error) ? job.Error : (bt ? reason : (job.Kind != "file" && job.Status != "已完成" ? ((String.IsNullOrEmpty(transfer.Scope) ? "视频可能分轨下载" : transfer.Scope) + "；最终大小以合并后的文件为准") : "")),
            Failed = !String.IsNullOrEmpty(job.Error),
            Files = (job.BtFiles ?? new TorrentFileInfo[0]).Select(delegate (TorrentFileInfo file) { return new { Index = file.Index, Path = file.Path, Length = file.Length, Size = TransferData.Bytes(file.Length), Completed = TransferData.Bytes(file.Completed), Selected = file.Selected }; }).ToArray()
        };
    }

    object PluginSnapshot() {
        // Rows are sent in the reverse of manager.Snapshot order. busy combines the page, batch
        // and closing flags.
        var rows = manager.Snapshot().AsEnumerable().Reverse().Select(PluginJob).ToArray();
        return new { type="state", version=Updater.CurrentVersion, rows=rows, config=manager.Config, mini=miniMode, maximized=WindowState==FormWindowState.Maximized, miniId=miniId, busy=pluginBusy || batchBusy || closingWindow,
            hint = ExtensionHint() };
    }

    object ExtensionHint() {
        // Null hides the hint. Preview mode follows PreviewExtensionHint, and otherwise the hint
        // appears only when no extension is detected, naming the detected browser or "Chrome".
        if (manager.Config.ExtensionHintOff) return null;
        if (preview) return PreviewExtensionHint ? new { Name = "Chrome" } : null;
        if (ExtensionPresence.Present()) return null;
        return new { Name = ExtensionPresence.Browser() ?? "Chrome" };
    }

    /// <summary>
    /// State goes first and thumbnails second, and both are skipped until the page is ready.
    /// </summary>
    void PushPluginState() { if (pluginReady) { PluginSend(PluginSnapshot()); PushThumbs(); } }

    // 把新出现的视频封面推送给前端，并记住已发送过的 ID，
    // 避免每个刷新周期重复传输整包 base64。一次最多发送 40 张，
    // 剩余的下一个周期继续发送，避免刚打开时的瞬时数据过大。
    void PushThumbs() {
        int version = manager.ThumbVersion;
        if (version == thumbsVersion) return;
        string[] current = manager.ThumbIds();
        // Dropping ids no longer listed keeps the set small, and lets an id that comes back later
        // be sent again.
        thumbsSent.IntersectWith(current);
        var batch = new Dictionary<string, string>();
        bool deferred = false;
        foreach (string id in current) {
            if (thumbsSent.Contains(id)) continue;
            // With 95 unsent ids, the first call sends 40 and leaves the version unrecorded. The
            // next calls send 40, then 15, and only the last one records the version.
            if (batch.Count >= 40) { deferred = true; break; }
            string data = manager.ThumbData(id);
            // Missing data is reported and not marked as sent, so the id is tried again on the
            // next call that passes the version check.
            if (data == null) { manager.ThumbMissing(id); continue; }
            thumbsSent.Add(id);
            batch[id] = data;
        }
        // 超出本次上限时不要记录版本号；否则之后的数据变化会让剩余封面永久缺失。
        if (!deferred) thumbsVersion = version;
        if (batch.Count > 0) PluginSend(new { type = "thumbs", thumbs = batch });
    }
    /// <summary>
    /// close is an optional second text the page can show with the notice.
    /// </summary>
    void PluginNotice(string text, string close = null) { PluginSend(new { type="notice", text=text, close=close }); }
    // 读取剪贴板里的任务链接；读取失败时返回空链接。
    static string ClipboardLink() {
        try { return Clipboard.ContainsText() ? LinkFromText(Clipboard.GetText()) : ""; }
        catch (Exception) { return ""; }
    }

    // 只采用一条完整的可下载链接；剪贴板中混有说明文字时留空，避免误建任务。
    internal static string LinkFromText(string value) {
        // Strips surrounding whitespace and zero-width characters, then trailing Chinese and ASCII
        // punctuation, so a link copied from the end of a sentence still passes.
        string text = (value ?? "").Trim().Trim('\u200B', '\u200C', '\u200D', '\uFEFF').Trim();
        string candidate = text.TrimEnd('。', '，', '、', '；', '：', '！', '？', '）', '」', '』', '】', '》', '.', ',', ';', '!', '?');
        Uri uri;
        // Rejects empty text, anything longer than 16 × 1024 = 16384 characters, any remaining
        // whitespace or control character, and text that is not an absolute URI. Prose mixed with
        // a link always fails the whitespace check.
        if (candidate.Length == 0 || candidate.Length > 16 * 1024 ||
            candidate.Any(c => Char.IsWhiteSpace(c) || Char.IsControl(c) || c == '\u200B' || c == '\uFEFF') ||
            !Uri.TryCreate(candidate, UriKind.Absolute, out uri)) return "";
        if (uri.Scheme == "magnet") {
            // A magnet must carry an xt=urn:btih or urn:btmh parameter followed by alphanumerics,
            // in any letter case.
            return System.Text.RegularExpressions.Regex.IsMatch(candidate, @"^magnet:\?(.*&)?xt=urn:bt(ih|mh):[0-9a-z]+", System.Text.RegularExpressions.RegexOptions.IgnoreCase) ? candidate : "";
        }
        // Only http and https links without user info are accepted; every other scheme returns an
        // empty link.
        return (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps) && String.IsNullOrEmpty(uri.UserInfo) ? candidate : "";
    }

    // 只有常见视频站点或流媒体索引才算视频链接，普通文件链接不会被打断。
    internal static bool VideoLink(Uri uri) {
        if (uri == null) return false;
        // Hosts are matched exactly or by dot suffix, so subdomains count; stream index paths
        // ending in .m3u8 or .mpd count on any host.
        string host = uri.Host.ToLowerInvariant(), path = uri.AbsolutePath.ToLowerInvariant();
        return host == "youtu.be" || host == "youtube.com" || host.EndsWith(".youtube.com", StringComparison.Ordinal) ||
            host == "bilibili.com" || host.EndsWith(".bilibili.com", StringComparison.Ordinal) ||
            path.EndsWith(".m3u8", StringComparison.Ordinal) || path.EndsWith(".mpd", StringComparison.Ordinal);
    }

    /// <summary>
    /// Opens the page editor. It cancels any running playlist probe and issues a fresh token, which
    /// makes earlier editor.link results stale. The token is stored even when the page is not
    /// ready, but the editor message is sent only once it is.
    /// </summary>
    void PluginEditor(IDictionary<string, object> input) {
        if (playlistCancel != null) playlistCancel.Cancel();
        playlistCatalog = null; playlistSource = "";
        editorInput = input == null ? null : new Dictionary<string, object>(input);
        editorToken = Guid.NewGuid().ToString("N");
        editorFolder = manager.Config.Folder;
        if (!pluginReady) return;
        string kind = input == null ? "file" : Util.Str(input, "kind", "file");
        string url = input == null ? "" : Util.Str(input, "url", "");
        // A video request becomes audio when the configured VideoKind is audio.
        if (kind == "video" && manager.Config.VideoKind == "audio") kind = "audio";
        // A non-numeric height in the input makes int.Parse throw.
        int height = input == null ? manager.Config.VideoHeight : int.Parse(Util.Str(input, "height", manager.Config.VideoHeight.ToString()));
        PluginSend(new { type = "editor", editor = new { token = editorToken, url = url, kind = kind, height = height,
            audioEnabled = kind == "tracks", folder = editorFolder, autoCategory = manager.Config.AutoCategorize } });
    }

    // 拖入操作需要用户先确认；确认/设置打开时不能悄悄替换或进入迷你模式。
    bool PrepareDrop() {
        if (closingWindow) return false;
        if (pluginBusy || batchBusy || editorToken.Length > 0) {
            PluginNotice("请先确认或取消当前操作，再拖入新任务");
            return false;
        }
        if (miniMode) SetMini(false);
        return true;
    }

    // 拖入 BT 时先回到完整确认弹窗。
    void PluginTorrentDrop(string path) {
        try {
            // The path is normalized first. It must end in .torrent, exist, and not exceed
            // TorrentInfo.MaxBytes; any failure, including from GetFullPath, becomes a notice.
            path = Path.GetFullPath(path);
            if (!path.EndsWith(".torrent", StringComparison.OrdinalIgnoreCase) || !File.Exists(path) || new FileInfo(path).Length > TorrentInfo.MaxBytes)
                throw new Exception("请选择不超过 4 MiB 的 .torrent 文件");
            if (PrepareDrop()) PluginEditor(new Dictionary<string, object> { { "url", path }, { "kind", "torrent" } });
        } catch (Exception ex) { PluginNotice(Util.SafeError(ex.Message)); }
    }

    string[] PluginIds(IDictionary<string, object> data) {
        // A missing or non-enumerable ids entry yields an empty array. Otherwise ids are converted
        // to strings, deduplicated and capped at 2000.
        object raw; if (!data.TryGetValue("ids", out raw) || !(raw is System.Collections.IEnumerable)) return new string[0];
        return ((System.Collections.IEnumerable)raw).Cast<object>().Select(Convert.ToString).Distinct().Take(2000).ToArray();
    }

    /// <summary>
    /// Handles one JSON message from the page. Unparseable JSON is reported and ignored. Each
    /// recognized action returns early, and job actions at the end run only when no editor is open
    /// and no batch is busy.
    /// </summary>
    async void PluginMessage(string json) {
        if (closingWindow) return;
        IDictionary<string, object> data;
        string action;
        try { data = Util.Json().Deserialize<IDictionary<string, object>>(json); action = Util.Str(data, "action"); }
        catch (Exception ex) { manager.ReportUI("界面消息", ex); return; }
        if (action == "render.report") {
            try {
                if (!(data["report"] is IDictionary<string, object>)) throw new Exception("性能报告格式无效");
                ReportRenderingPerformance((IDictionary<string, object>)data["report"]);
            } catch (Exception ex) { manager.ReportUI("性能检查", ex); }
            return;
        }
        if (action == "ui.ready") {
            // Marks the page ready and sends the full state. When no editor is open it turns the
            // drop zone off, and opens an empty editor if the clipboard holds a usable link.
            pluginReady=true;
            PushPluginState();
            if (editorToken.Length == 0) PluginSend(new { type = "dropzone", on = false });
            if (editorToken.Length == 0 && !preview && ClipboardLink().Length > 0)
                PluginEditor(null);
            return;
        }
        if (action == "ui.error") {
            manager.ReportUI(Util.Str(data, "source"), null, Util.Str(data, "message"));
            return;
        }
        if (action == "window.resize") {
            // The requested width is kept between 720 and MaxInterfaceWidth, then the window is
            // centred in the working area.
            int width=Math.Max(720, Math.Min(MaxInterfaceWidth, Convert.ToInt32(data["width"])));
            // For example, with a 1920 px working area and width 1000, Left becomes 460. When
            // maximized or minimized, the width is kept in savedWidth instead.
            if (WindowState == FormWindowState.Normal) { Width=width; Left=Math.Max(0,(SystemInformation.WorkingArea.Width-Width)/2); }
            else savedWidth=width;
            PushPluginState();
            return;
        }
        if (action == "ui.close") { Quit(); return; }
        if (action == "ui.minimize") { HideToTray(); return; }
        if (action == "ui.maximize") { SetWindowState(WindowState==FormWindowState.Maximized ? FormWindowState.Normal : FormWindowState.Maximized); return; }
        if (action == "caption.menu") { ShowCaptionMenu(new Point((int)Number(data["x"]), (int)Number(data["y"]))); return; }
        // Acts only while the left button is still down, so a late message after release does
        // nothing.
        if (action == "window.drag") { if (Control.MouseButtons == MouseButtons.Left) { ReleaseCapture(); SendMessage(Handle,0xA1,new IntPtr(2),IntPtr.Zero); Activate(); } return; }
        if (action == "theme.set") {
            string theme=Util.Str(data,"theme","system");
            // Every setting that SaveConfig reads is copied unchanged except Theme, because it takes
            // a whole Settings object; the ones it does not read stay as they are.
            manager.SaveConfig(new Settings { Destination=manager.Config.Destination, Folder=manager.Config.Folder, VideoKind=manager.Config.VideoKind, VideoHeight=manager.Config.VideoHeight, AutoCategorize=manager.Config.AutoCategorize,
                ProxyMode=ProxyModes.Normalize(manager.Config.ProxyMode), ProxyEndpoint=ProxyModes.Endpoint(manager.Config.ProxyMode), ProxyReviewed=manager.Config.ProxyReviewed, Theme=theme });
            SetTheme(theme); PushPluginState(); return;
        }
        if (action == "mini.enter") { SetMini(true); return; }
        if (action == "mini.exit") { SetMini(false); return; }
        if (action == "browser.choose") {
            // Sends the picker's choice back; BrowserPicker receives the current value and the
            // browser label from the page.
            PluginSend(new { type = "browser.chosen", choice = BrowserPicker(this, Util.Str(data,"current",""), Util.Str(data,"browser","browser")) });
            return;
        }
        // Sets the task to show before leaving mini mode.
        if (action == "detail.open") { miniId=Util.Str(data,"id",""); SetMini(false); return; }
        if (action == "drop.torrent") { PluginTorrentDrop(Util.Str(data,"path","")); return; }
        if (action == "visual.complete") {
            FormVisual.Completed(this);
            PluginSend(new { type = "visual.completed" });
            return;
        }
        // Clearing the token makes any probe still running drop its result.
        if (action == "editor.dismiss") { playlistCatalog=null; editorToken=""; PluginSend(new { type="dropzone", on=false }); return; }
        if (action == "editor.link") {
            playlistCatalog=null;
            string url = Util.Str(data, "url", "");
            if (editorToken.Length == 0 || url.Length == 0) throw new Exception("请先选择链接");
            // The token is captured before the await. After the probe, the result is discarded if
            // a new editor was opened, the editor was dismissed, or the configured folder no
            // longer equals editorFolder.
            string token = editorToken;
            playlistSource = url;
            PluginSend(new { type = "editor.status", source = url, playlist = false, state = "checking" });
            try {
                // Only links that VideoLink accepts are probed for a playlist; any other link
                // skips the probe, and the link itself becomes the pending URL.
                PlaylistCatalog catalog = VideoLink(new Uri(url)) ? await Task.Run(() => DownloadService.ProbePlaylist(url, manager.ProxyUrl)) : null;
                if (editorToken != token || manager.Config.Folder != editorFolder) return;
                playlistCatalog = catalog;
                playlistSource = url;
                string pending = catalog == null ? url : catalog.PlaylistTarget;
                PluginSend(new { type = "editor.status", source = url, url = pending, title = pending.Length > 0 ? DownloadService.FileName(pending) : null, playlist = catalog != null, state = "checked" });
                if (catalog != null) {
                    // At most 200 entries are listed with 1-based indexes, while total still
                    // reports the full entry count.
                    var items = catalog.Entries.Take(200).Select((entry, index) =>
                        new { index = index + 1, title = entry.Title, duration = Util.Duration(entry.Duration) }).ToArray();
                    PluginSend(new { type = "editor.playlist", source = url, title = catalog.Title, total = catalog.Entries.Count, items = items });
                }
            }
            catch (OperationCanceledException) { return; }
            catch (Exception ex) {
                if (editorToken != token || manager.Config.Folder != editorFolder) return;
                // NotSupportedException is shown as "no downloadable video"; other errors go
                // through SafeError.
                string reason = ex is NotSupportedException ? "没有找到可下载的视频" : Util.SafeError(ex.Message);
                PluginSend(new { type = "editor.status", source = url, playlist = false, state = "failed", message = "解析失败：" + reason });
            }
            return;
        }
        if (action == "editor.track") {
            // The token must match the open editor. It is cleared before the work starts, so a
            // repeated confirmation fails this check.
            if (editorToken.Length == 0 || Util.Str(data, "token", "") != editorToken || data["values"] == null) throw new Exception("选文件确认格式无效");
            editorToken = ""; PluginSend(new { type = "dropzone", on = false });
            PluginSaveDestination(Convert.ToString(((IDictionary<string, object>)data["values"])["destination"]));
            var paths = ((System.Collections.IEnumerable)((IDictionary<string, object>)data["values"])["paths"]).Cast<object>().Select(Convert.ToString).ToArray();
            manager.ConfirmTorrent(Util.Str(data, "id", ""), paths);
            return;
        }
        // Local picks are probed without the VideoLink filter, and staleness is checked against
        // the token carried by the message.
        if (action == "editor.picked") {
            if (editorToken.Length == 0 || Util.Str(data, "token", "") != editorToken || data["path"] == null) throw new Exception("本地文件选择格式无效");
            string target = Convert.ToString(data["path"]);
            PluginSend(new { type = "editor.status", source = target, url = target, title = DownloadService.FileName(target), playlist = false, state = "checking" });
            try {
                PlaylistCatalog catalog = await Task.Run(() => DownloadService.ProbePlaylist(target, manager.ProxyUrl));
                if (editorToken != Util.Str(data, "token", "")) return;
                playlistCatalog = catalog;
                PluginSend(new { type = "editor.status", source = target, url = catalog == null ? target : catalog.PlaylistTarget, title = catalog == null ? DownloadService.FileName(target) : DownloadService.FileName(catalog.PlaylistTarget), playlist = catalog != null, state = "checked" });
            }
            catch (OperationCanceledException) { return; }
            catch (Exception ex) {
                if (editorToken != Util.Str(data, "token", "")) return;
                PluginSend(new { type = "editor.status", source = target, url = target, title = DownloadService.FileName(target), playlist = false, state = "failed", message = "解析失败：" + Util.SafeError(ex.Message) });
            }
            return;
        }
        if (action == "editor.browse") {
            // "input" picks a source into editorInput. Otherwise an open editor gets a folder
            // picker starting at its destination, and with no editor the default folder is
            // changed.
            if (Util.Str(data, "target", "") == "input") EditorInput.Pick(editorInput, this, null);
            else if (editorToken.Length > 0) PickEditorFolder(EditorInput.Value(editorInput, "destination") ?? manager.Config.Folder);
            else PickDefaultFolder(null);
            return;
        }
        if (action == "editor.destination") {
            // Only editorFolder changes here; the page is told the new path.
            if (editorToken.Length == 0 || Util.Str(data, "token", "") != editorToken || data["path"] == null) throw new Exception("保存位置格式无效");
            editorFolder = Convert.ToString(data["path"]);
            PluginSend(new { type = "editor.destination", path = editorFolder });
            return;
        }
        if (action == "folder.set") { PickDefaultFolder(); return; }
        if (action == "folder.open") { OpenFolder(); return; }
        if (action == "batch.prepare") {
            // Without ids the page gets empty groups, so it can still render the batch bar.
            if (data["ids"] == null) { PluginSend(new { type="batch.actions", ids=new string[0], groups=new Dictionary<string,string[]>(), counts=new Dictionary<string,int>() }); return; }
            // Ids are capped at 200. Pause excludes resumable jobs and forget excludes pausable
            // ones, so a job never lands in both resume and pause, or in both pause and forget.
            string[] ids = ((System.Collections.IEnumerable)data["ids"]).Cast<object>().Select(Convert.ToString).Distinct().Take(200).ToArray();
            string[] resumeIds = manager.Snapshot().Where(j => ids.Contains(j.Id) && CanResume(j)).Select(j => j.Id).ToArray();
            string[] pauseIds = manager.Snapshot().Where(j => ids.Contains(j.Id) && CanPause(j) && !CanResume(j)).Select(j => j.Id).ToArray();
            string[] forgetIds = manager.Snapshot().Where(j => ids.Contains(j.Id) && CanForget(j) && !CanPause(j)).Select(j => j.Id).ToArray();
            string[] relocateIds = manager.Snapshot().Where(j => ids.Contains(j.Id) && RelocationChanges(j, j.Destination)).Select(j => j.Id).ToArray();
            var groups = new Dictionary<string,string[]>() { { "resume", resumeIds }, { "pause", pauseIds }, { "forget", forgetIds }, { "relocate", relocateIds } };
            var counts = new Dictionary<string,int>() { { "resume", resumeIds.Length }, { "pause", pauseIds.Length }, { "forget", forgetIds.Length }, { "relocate", relocateIds.Length } };
            PluginSend(new { type="batch.actions", ids=ids, groups=groups, counts=counts }); return;
        }
        if (action == "completion.action") {
            PluginCompletionAction(Util.Str(data, "id", ""), data["choice"]); return;
        }
        if (action == "append.massive") { BatchDialog(); return; }
        // Row actions below are ignored while an editor is open or a batch is running.
        if (editorToken.Length>0||batchBusy) return;
        string id=Util.Str(data,"id","");
        if(action=="job.pause") manager.Pause(id);
        else if(action=="job.resume") manager.Resume(id);
        else if(action=="job.remove"){ bool keep=Util.Bool(data,"keep"); if(keep||Yes("从列表删除","舰队将保留已下载的文件。中止并删除的文件不能恢复。"))manager.Forget(id,!keep); }
        else if(action=="job.open"){ Download job=JobById(id); if(job!=null && Util.Str(data,"target","file")=="folder")OpenJobFolder(job); else PluginOpenFile(id); }
        else if(action=="job.actions"){
            Download job=JobById(id);
            if(job!=null)PluginSend(new{type="job.actions",id=id,pause=CanPause(job),resume=CanResume(job),forget=CanForget(job) || CanPause(job) || job.Status=="正在暂停",open=File.Exists(job.File),menu=true});
        }
        else if(action=="job.relocate") {
            // ForEachSelected acts on the grid's selection, so the task the page names is selected
            // first.
            SelectTask(id);
            ForEachSelected(delegate(Download job){ Relocation.Relocate(manager,job.Id,Util.Str(data,"destination",""),false); },CanRelocate);
        }
        else if(action=="job.priority") {
            SelectTask(id);
            // Priority changes apply only to active or queued jobs.
            ForEachSelected(delegate(Download job){ manager.QueuePriority(job.Id,Util.Bool(data,"high")); },j=>Active(j)||j.Status=="排队中");
        }
    }

    /// <summary>
    /// Keeps the first Show of a background start from taking focus.
    /// </summary>
    protected override bool ShowWithoutActivation { get { return startingInBackground || base.ShowWithoutActivation; } }
    /// <summary>
    /// Opacity 0 and no taskbar button make the first Show invisible; OnShown restores both.
    /// </summary>
    public void PrepareBackgroundStart() { startingInBackground = true; Opacity = 0; ShowInTaskbar = false; }
    protected override void OnShown(EventArgs e) {
        bool silent = startingInBackground;
        // In a silent start the window is hidden straight away and put in the tray with its
        // opacity and taskbar button restored.
        if (silent) { Hide(); Opacity=1; ShowInTaskbar=true; hiddenToTray=true; tray.Visible=true; }
        base.OnShown(e);
        if (!silent) return;
        startingInBackground = false;
        if (!showWhenReady) return;
        showWhenReady = false;
        // A show requested during the silent start runs after the current message through
        // BeginInvoke.
        BeginInvoke(new Action(RestoreFromTray));
    }

    internal object AcceptNetdisk(IDictionary<string, object> input) {
        // Throws while closing so the caller gets an error instead of a task added during
        // shutdown.
        if (closingWindow || IsDisposed) throw new Exception("Ruxget 正在退出，请稍后重试");
        return manager.AddNetdisk(input);
    }
    internal void PickNetdiskFolder() {
        if (closingWindow || IsDisposed) return;
        // The window is restored first so the folder picker has a visible owner; a cancelled
        // picker returns null and nothing changes.
        RestoreFromTray();
        string folder = PickFolder(this,manager.Config.Folder);
        if (folder!=null) SetDefaultFolder(folder);
    }

    void NewClicked(object sender, EventArgs e) { NewDownload(null); }
    void MiniClicked(object sender, EventArgs e) { SetMini(!miniMode); }
    void BatchClicked(object sender, EventArgs e) { BatchDialog(); }
    void TorrentClicked(object sender, EventArgs e) {
        // The using block disposes the picker whether or not a file was chosen.
        using (OpenFileDialog picker = TorrentPicker()) {
            if (picker.ShowDialog(this) == DialogResult.OK) NewDownload(new Dictionary<string, object> { { "url", picker.FileName }, { "kind", "torrent" } });
        }
    }
    void FullDetailsClicked(object sender, EventArgs e) {
        Download job = Selection();
        if (job != null) OpenFullDetails(job.Id);
    }
    void SettingsClicked(object sender, EventArgs e) { SettingsDialog(); }
    void BrowserClicked(object sender, EventArgs e) { BrowserDialog(); }
    void ComponentsClicked(object sender, EventArgs e) { ComponentDialog(); }
    void TrayClicked(object sender, EventArgs e) { HideToTray(); }
    void PauseClicked(object sender, EventArgs e) {
        ForEachSelected(delegate (Download job) { manager.Pause(job.Id); }, CanPause);
    }
    void ResumeClicked(object sender, EventArgs e) {
        Download[] jobs = SelectedJobs();
        // A single task waiting for file choice opens the BT file chooser instead of resuming.
        if (jobs.Length == 1 && jobs[0].Status == "等待选文件") { ChooseBt(jobs[0].Id); return; }
        ForEachSelected(delegate (Download job) { manager.Resume(job.Id); }, CanResume);
    }
    void RemoveClicked(object sender, EventArgs e) {
        ForEachSelected(delegate (Download job) { manager.Forget(job.Id, false); }, CanForget);
    }
    void FolderClicked(object sender, EventArgs e) { OpenFolder(); }
    void DetailsClicked(object sender, EventArgs e) {
        Download job = Selection();
        if (job != null) OpenDetails(job.Id);
    }
    void GridSelectionChanged(object sender, EventArgs e) {
        if (refreshing) return;
        UpdateButtons();
        UpdateDetails();
        grid.Invalidate();
    }
    void GridCellDoubleClick(object sender, DataGridViewCellMouseEventArgs e) {
        if (e.RowIndex < 0 || e.Button != MouseButtons.Left) return;
        Rectangle cell = grid.GetCellDisplayRectangle(0, e.RowIndex, false);
        // e.X and e.Y are relative to the cell, so the cell origin is added to get grid
        // coordinates. A double-click on the action or more buttons does not open details.
        Point point = new Point(cell.Left + e.X, cell.Top + e.Y);
        if (RowActionBounds(cell).Contains(point) || RowMoreBounds(cell).Contains(point)) return;
        Download job = grid.Rows[e.RowIndex].Tag as Download;
        if (job != null) OpenDetails(job.Id);
    }
    void GridCellMouseDown(object sender, DataGridViewCellMouseEventArgs e) {
        // A right-click on an unselected row selects it first, so the menu acts on that task.
        if (e.Button == MouseButtons.Right && e.RowIndex >= 0 && !grid.Rows[e.RowIndex].Selected) SelectTask(((Download)grid.Rows[e.RowIndex].Tag).Id);
    }
    void GridCellMouseClick(object sender, DataGridViewCellMouseEventArgs e) {
        // Only single clicks act, so the second click of a double-click does not trigger a row
        // action.
        if (e.RowIndex < 0 || e.Clicks != 1) return;
        DataGridViewRow row = grid.Rows[e.RowIndex];
        Download job = row.Tag as Download;
        if (job == null) return;
        Rectangle cell = grid.GetCellDisplayRectangle(0, e.RowIndex, false);
        Point point = new Point(cell.Left + e.X, cell.Top + e.Y);
        if (e.Button == MouseButtons.Left && RowActionBounds(cell).Contains(point)) { RowAction(job.Id); return; }
        // The menu opens at the click's x, 12 px above the cell bottom.
        if (e.Button == MouseButtons.Left && RowMoreBounds(cell).Contains(point)) ShowTaskMenu(job.Id, new Point(point.X, cell.Bottom - 12));
    }
    void GridCellMouseMove(object sender, DataGridViewCellMouseEventArgs e) {
        if (e.RowIndex < 0) return;
        Rectangle cell = grid.GetCellDisplayRectangle(0, e.RowIndex, false);
        Point point = new Point(cell.Left + e.X, cell.Top + e.Y);
        grid.Cursor = RowActionBounds(cell).Contains(point) || RowMoreBounds(cell).Contains(point) ? Cursors.Hand : Cursors.Default;
    }
    void GridMouseLeave(object sender, EventArgs e) { grid.Cursor = Cursors.Default; }
    void TaskMenuOpening(object sender, System.ComponentModel.CancelEventArgs e) { BuildTaskMenu(); }
    /// <summary>
    /// Enter opens details and Space runs the row action. SuppressKeyPress stops the grid from also
    /// handling the key.
    /// </summary>
    void GridKeyDown(object sender, KeyEventArgs e) {
        Download job = Selection();
        if (job == null) return;
        if (e.KeyCode == Keys.Return) {
            OpenDetails(job.Id);
            e.Handled = true;
            e.SuppressKeyPress = true;
            return;
        }
        if (e.KeyCode == Keys.Space) {
            RowAction(job.Id);
            e.Handled = true;
            e.SuppressKeyPress = true;
        }
    }
    void QuickLinkSubmit(object sender, EventArgs e) {
        if (String.IsNullOrWhiteSpace(quickLink.Text)) { quickLink.Focus(); return; }
        string link = quickLink.Text.Trim();
        // A magnet prefix, in any letter case, selects the magnet kind; any other text is sent as
        // a file link.
        NewDownload(new Dictionary<string, object> { { "url", link }, { "kind", link.StartsWith("magnet:", StringComparison.OrdinalIgnoreCase) ? "magnet" : "file" } });
    }
    void CollapseDetails(object sender, EventArgs e) {
        expandedId = "";
        UpdateDetails();
    }
    void ToggleLocations(object sender, EventArgs e) {
        locationsShown = !locationsShown;
        UpdateDetails();
    }
    void SegmentMapMouseMove(object sender, MouseEventArgs e) {
        DownloadSegment[] segments = inlineMap.Segments;
        if (segments.Length == 0) return;
        // The segment index is e.X × count / width, clamped to the valid range. For example, width
        // 300, 10 segments and X 145 give 1450 / 300 = 4, the fifth segment. Max(1, Width)
        // prevents division by zero.
        int index = Math.Min(segments.Length - 1, Math.Max(0, e.X * segments.Length / Math.Max(1, inlineMap.Width)));
        DownloadSegment piece = segments[index];
        segmentTip.SetToolTip(inlineMap, "区间 " + piece.Number + " · " + TransferData.Bytes(piece.Completed) + " / " + TransferData.Bytes(piece.Length) + " · " + piece.Percent.ToString("0.#") + "%");
    }
    void ChangeFolderClicked(object sender, EventArgs e) {
        string folder = PickFolder(this, manager.Config.Folder);
        // Null means the picker was cancelled; a failure to set the folder is shown as an alert.
        if (folder == null) return;
        try { SetDefaultFolder(folder); }
        catch (Exception ex) { Alert(ex.Message); }
    }
    void ExitMiniClicked(object sender, EventArgs e) { SetMini(false); }
}
}
