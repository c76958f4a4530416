using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace ZalbeTra {
  /// <summary>
  /// The task list and its engines: plain files and BT run in aria2c (Root\bin\aria2c.exe) over
  /// JSON-RPC on loopback; video, audio and tracks run in yt-dlp (Manager.Media.cs).
  /// </summary>
  public partial class Manager : IDisposable {
    public string Root { get; private set; }
    public string DataDirectory { get; private set; }
    public Settings Config { get; private set; }
    public ComponentStore Components { get; private set; }
    public string RecoveryNotice { get; private set; }
    readonly object gate = new object();
    readonly List<Download> jobs;
    // Engine work (starting, polling, stopping) runs one call at a time; gate only guards the list.
    readonly object work = new object(), fileGate = new object();
    Process aria; int ariaPort; string ariaSecret; bool disposed;
    // BT progress seen last and since when, for the wait-for-peers rule.
    readonly Dictionary<string, Tuple<long, DateTime>> btSeen = new Dictionary<string, Tuple<long, DateTime>>();
    // File tasks that started again from a partial file.
    readonly HashSet<string> continued = new HashSet<string>();
    static readonly string[] Pausable = { "下载中", "等待下载", "排队中", "准备组件", "等待节点" };
    static readonly string[] Running = { "下载中", "准备组件", "等待节点", "正在暂停" };

    public Manager(string root) {
      Root = Path.GetFullPath(root); DataDirectory = Path.Combine(Root, "data"); Directory.CreateDirectory(DataDirectory);
      var notices = new List<string>();
      string settings = Path.Combine(DataDirectory, "settings.json"), tasks = Path.Combine(DataDirectory, "tasks.json");
      Config = Read<Settings>(settings, "设置已从备份恢复", "设置文件无法读取，已使用默认设置", notices) ?? new Settings();
      jobs = (Read<List<Download>>(tasks, "任务列表已从备份恢复", "任务列表无法读取，已从空列表开始", notices) ?? new List<Download>()).Where(j => j != null).ToList();
      // aria2 gids die with the process; a task still running here means the last run did not
      // exit normally, so it is stopped and keeps its partial data for 继续.
      int stopped = 0;
      foreach (var job in jobs) { job.Gid = null; if (Running.Contains(job.Status)) { job.Status = "已暂停"; job.Speed = ""; job.Stage = ""; stopped++; } }
      if (stopped > 0) notices.Add("上次没有正常退出，" + stopped + " 个进行中的任务已暂停，点击「继续」即可接着下载");
      RecoveryNotice = notices.Count == 0 ? null : string.Join("；", notices) + "。";
      Components = new ComponentStore(Root);
    }
    // The file, else its .bak; a file that cannot be read is reported, and when neither can be
    // read the default is used.
    static T Read<T>(string path, string recovered, string lost, List<string> notices) where T : class {
      foreach (var file in new[] { path, path + ".bak" }) {
        try {
          if (!File.Exists(file)) continue;
          var value = Util.Json().Deserialize<T>(Util.SettingsText(File.ReadAllText(file, Encoding.UTF8)));
          if (value == null) continue;
          if (file != path) notices.Add(recovered);
          return value;
        } catch (Exception) { }
      }
      if (File.Exists(path) || File.Exists(path + ".bak")) notices.Add(lost);
      return null;
    }

    /// <summary>
    /// "" is direct, "system" follows the system's http proxy (direct when it has none).
    /// </summary>
    public string ProxyUrl {
      get {
        string proxy = (Config.Proxy ?? "").Trim();
        if (!proxy.Equals("system", StringComparison.OrdinalIgnoreCase)) return proxy;
        try { var probe = new Uri("http://example.com/"); var address = WebRequest.GetSystemWebProxy().GetProxy(probe); return address == null || address == probe ? "" : address.GetLeftPart(UriPartial.Authority); } catch (Exception) { return ""; }
      }
    }

    internal static string NewId() { var bytes = new byte[8]; using (var random = RandomNumberGenerator.Create()) random.GetBytes(bytes); return BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant(); }
    internal Download Queue(Download job) {
      lock (gate) {
        if (string.IsNullOrEmpty(job.Id)) job.Id = NewId();
        // Added orders the queue, so each new task goes after every other one.
        job.Added = Math.Max(DateTime.UtcNow.Ticks, jobs.Count == 0 ? 0 : jobs.Max(j => j.Added) + 1);
        jobs.Add(job);
      }
      SaveTasks();
      return job;
    }
    internal void SaveTasks() { lock (gate) Util.Atomic(Path.Combine(DataDirectory, "tasks.json"), jobs); }
    public List<Download> Snapshot() { lock (gate) return jobs.Select(j => j.Copy()).ToList(); }
    Download FindJob(string id) { lock (gate) { var job = jobs.FirstOrDefault(j => j.Id == id); if (job == null) throw new Exception("任务不存在，可能已被移除"); return job; } }
    static bool IsMedia(Download job) { return job.Kind == "video" || job.Kind == "audio" || job.Kind == "tracks"; }
    static bool IsMagnet(string url) { return (url ?? "").Trim().StartsWith("magnet:", StringComparison.OrdinalIgnoreCase); }

    // Adding
    public Download Add(string url, string folder, bool categorize) { return Add(url, "file", "", 0, folder, null, categorize); }
    public Download Add(string url, string kind, int height, string folder, IDictionary<string, object> original, bool categorize) { return Add(url, kind, "", height, folder, original, categorize); }
    public Download Add(string url, string kind, string title, int height, string folder, IDictionary<string, object> original, bool categorize) {
      // A magnet link pasted as a plain file is still a magnet ("自动识别磁力").
      if (kind == "file" && IsMagnet(url)) kind = "magnet";
      if (kind == "torrent") return AddTorrentFile(url, folder, categorize);
      if (kind == "magnet") return AddMagnet(url, folder, categorize);
      if (kind == "video" || kind == "") return AddVideo(url, folder, height, categorize);
      if (kind == "audio") return AddAudio(url, folder, categorize);
      if (kind == "tracks") return AddMediaTracks(url, original == null || Util.Bool(original, "audio"), original == null || Util.Bool(original, "subtitles"), folder, categorize, title);
      if (kind == "file") return AddFile(url, title, folder, categorize, null);
      throw new Exception("下载类型无效");
    }
    public int AddBatch(string urls, string kind, string folder, int height, bool categorize) { return AddMany(urls, kind, folder, height, categorize); }
    public int AddMany(string text, string kind, string folder, int height, bool categorize) {
      var links = Routes.SplitBatch(text);
      if (links.Count == 0) throw new Exception("请先粘贴至少一个文件链接或磁力链接。");
      int added = 0; Exception first = null;
      foreach (var link in links) {
        try { Add(link, IsMagnet(link) ? "magnet" : kind, "", height, folder, null, categorize); added++; } catch (Exception ex) { if (first == null) first = ex; }
      }
      // Nothing added means every link was refused: the first reason is the answer.
      if (added == 0) throw first;
      return added;
    }
    public object AddNetdisk(IDictionary<string, object> input) {
      var job = AddFile(Util.Str(input, "url", ""), Util.Str(input, "title", ""), Config.Folder, Config.AutoCategorize, Util.Str(input, "value", ""));
      return new { ok = true, id = job.Id };
    }
    Download AddFile(string url, string title, string folder, bool categorize, string cookie) {
      var link = Util.Url(url);
      if (link.Scheme == "magnet") throw new Exception("磁力链接请按 BT 任务添加");
      string name = link.AbsolutePath.Substring(link.AbsolutePath.LastIndexOf('/') + 1);
      // The title is also the saved file's name: the one given, else the link's last segment.
      title = Util.Name(!string.IsNullOrWhiteSpace(title) ? title : name.Length > 0 ? Uri.UnescapeDataString(name) : link.Host);
      return Queue(new Download { Id = NewId(), Kind = "file", Url = url.Trim(), Title = title, Status = "等待下载", Stage = "", Speed = "", Destination = string.IsNullOrWhiteSpace(folder) ? Config.Folder : folder, Categorize = categorize, NetdiskCookie = string.IsNullOrEmpty(cookie) ? null : cookie });
    }
    public Download AddMagnet(string url, string folder, bool categorize) {
      string hash, name; string link = TorrentInfo.Magnet((url ?? "").Trim(), out hash, out name);
      return Queue(new Download { Id = NewId(), Kind = "magnet", Url = link, Title = name, Status = "等待下载", Stage = "", Speed = "", Destination = string.IsNullOrWhiteSpace(folder) ? Config.Folder : folder, Categorize = categorize });
    }
    public Download ImportTorrent(string path, string folder, bool categorize) { return AddTorrentFile(path, folder, categorize); }
    public Download AddTorrentFile(string path, string folder, bool categorize) {
      var bytes = TorrentInfo.Load(path); var info = TorrentInfo.Read(bytes);
      string copy = Path.Combine(DataDirectory, "torrents", info.Hash + ".torrent");
      Directory.CreateDirectory(Path.GetDirectoryName(copy)); File.WriteAllBytes(copy, bytes);
      var job = new Download { Id = NewId(), Kind = "torrent", Url = path, Stage = "", Speed = "", Destination = string.IsNullOrWhiteSpace(folder) ? Config.Folder : folder, Categorize = categorize };
      Attach(job, copy, info);
      return Queue(job);
    }
    // The file list is known: small or audio-only torrents start with every file, the rest wait
    // for the user's choice ("50 MB 以内和纯音频选择会自动开始").
    static void Attach(Download job, string torrent, TorrentInfo info) {
      string[] audio = { ".mp3", ".flac", ".m4a", ".aac", ".ogg", ".opus", ".wav", ".wma", ".ape" };
      bool all = info.Total <= 50L * 1024 * 1024 || info.Files.All(f => audio.Contains(Path.GetExtension(f.Path).ToLowerInvariant()));
      foreach (var file in info.Files) file.Selected = all;
      job.Torrent = torrent; job.HasMetadata = true; job.BtFiles = info.Files; job.ExpectedSize = info.Total; job.Title = info.Name;
      job.Status = all ? "等待下载" : "等待选文件"; job.Stage = ""; job.Speed = ""; job.Progress = 0;
    }

    // File choice; indices are TorrentFileInfo.Index values (1-based).
    public void SelectFiles(string id, int[] indices) { SelectBtFiles(id, indices); }
    public void ConfirmTorrent(string id, string[] paths) {
      var job = FindJob(id); int[] indices;
      lock (gate) indices = (job.BtFiles ?? new TorrentFileInfo[0]).Where(f => (paths ?? new string[0]).Contains(f.Path)).Select(f => f.Index).ToArray();
      SelectBtFiles(id, indices);
    }
    public void SelectBtFiles(string id, int[] indices) {
      lock (work) {
        var job = FindJob(id); var chosen = new HashSet<int>(indices ?? new int[0]);
        lock (gate) {
          if (!TorrentInfo.IsBt(job) || !job.HasMetadata || job.BtFiles == null) throw new Exception("种子文件列表尚未准备好");
          if (chosen.Count == 0) throw new Exception("请至少选择一个文件");
          if (chosen.Any(i => i < 1 || i > job.BtFiles.Length)) throw new Exception("所选文件不在种子文件列表中");
        }
        // A running task stops first; aria2 starts again with the new choice and checks the data
        // already on disk.
        Halt(job);
        lock (gate) { foreach (var file in job.BtFiles) file.Selected = chosen.Contains(file.Index); job.Status = "等待下载"; job.Error = null; job.Stage = ""; job.Speed = ""; }
        SaveTasks();
      }
    }

    // Pause, resume, forget
    public void Pause(string id) {
      lock (work) {
        var job = FindJob(id);
        lock (gate) { if (!Pausable.Contains(job.Status)) throw new Exception("这个任务现在不能暂停"); if (Running.Contains(job.Status)) job.Status = "正在暂停"; }
        Halt(job);
        // A run that ended while it was being stopped keeps its result.
        lock (gate) if (job.Status != "已完成" && job.Status != "失败") { job.Status = "已暂停"; job.Speed = ""; job.Stage = ""; }
        SaveTasks();
      }
    }
    public void Resume(string id) {
      lock (work) {
        var job = FindJob(id); bool waiting;
        lock (gate) { if (job.Status != "已暂停" && job.Status != "失败" && job.Status != "等待节点") throw new Exception("这个任务现在不能继续"); waiting = job.Status == "等待节点"; }
        // Waiting for peers: retry now rather than at aria2's next attempt.
        if (waiting) Halt(job);
        lock (gate) { job.Error = null; job.Stage = ""; job.Speed = ""; job.Status = TorrentInfo.IsBt(job) && job.HasMetadata && !(job.BtFiles ?? new TorrentFileInfo[0]).Any(f => f.Selected) ? "等待选文件" : "等待下载"; }
        SaveTasks();
      }
    }
    public void Forget(string id, bool deleteFiles) {
      lock (work) {
        var job = FindJob(id);
        Halt(job);
        string[] files;
        lock (gate) { jobs.Remove(job); files = TaskFiles(job); }
        SaveTasks();
        // The metadata copy goes with the last task that uses it.
        bool shared; lock (gate) shared = jobs.Any(j => j.Torrent == job.Torrent);
        if (!string.IsNullOrEmpty(job.Torrent) && !shared && Util.InDirectory(job.Torrent, DataDirectory)) File.Delete(job.Torrent);
        if (!deleteFiles) return;
        string folder = Util.OutputFolder(job, null), failed = null;
        foreach (var file in files) try { if (File.Exists(file)) File.Delete(file); } catch (Exception) { failed = failed ?? Path.GetFileName(file); }
        // Folders the task made are removed once empty, deepest first, never the download folder.
        foreach (var dir in files.Select(Path.GetDirectoryName).Distinct().OrderByDescending(d => d.Length))
          for (var at = dir; at != null && Util.InDirectory(at, folder) && !Util.InDirectory(folder, at); at = Path.GetDirectoryName(at))
            try { if (Directory.Exists(at) && !Directory.EnumerateFileSystemEntries(at).Any()) Directory.Delete(at); else break; } catch (Exception) { break; }
        if (failed != null) throw new Exception("任务已移除，但文件无法删除：" + failed);
      }
    }
    // The task's files with aria2's .aria2 control files (and yt-dlp's .part for media).
    static string[] TaskFiles(Download job) {
      string folder = Util.OutputFolder(job, null);
      if (TorrentInfo.IsBt(job)) {
        // Only chosen files: a file the task never chose may be the user's own.
        var files = (job.BtFiles ?? new TorrentFileInfo[0]).Where(f => f.Selected).Select(f => Path.Combine(folder, f.Path.Replace('/', Path.DirectorySeparatorChar))).ToList();
        if (job.BtFiles != null && job.BtFiles.Length > 0) files.Add(Path.Combine(folder, job.BtFiles[0].Path.Split('/')[0]) + ".aria2");
        return files.ToArray();
      }
      // Until the engine names its file, a file of that name in the folder may be the user's own.
      if (string.IsNullOrEmpty(job.File)) return new string[0];
      return new[] { job.File, job.File + (IsMedia(job) ? ".part" : ".aria2") };
    }
    // A finished or paused task moves with its files; its folder keeps the type subfolder.
    public void Relocate(string id, string destination) {
      lock (work) {
        var job = FindJob(id); string[] files; string from, to;
        lock (gate) {
          if (job.Status != "已完成" && job.Status != "已暂停") throw new Exception("只能移动已完成或已暂停的任务");
          if (string.IsNullOrWhiteSpace(destination)) throw new Exception("请选择新的保存位置");
          files = TaskFiles(job); from = Util.OutputFolder(job, null);
          var moved = job.Copy(); moved.Destination = destination; to = Util.OutputFolder(moved, null);
        }
        Func<string, string> target = file => Path.Combine(to, file.Substring(from.Length).TrimStart(Path.DirectorySeparatorChar));
        foreach (var file in files.Where(File.Exists)) { Directory.CreateDirectory(Path.GetDirectoryName(target(file))); File.Move(file, target(file)); }
        lock (gate) { job.Destination = destination; if (!string.IsNullOrEmpty(job.File)) job.File = target(job.File); }
        SaveTasks();
      }
    }
    public List<string> Pause(Download[] list) { return Each(list, Pause); }
    public List<string> Resume(Download[] list) { return Each(list, Resume); }
    public List<string> Forget(Download[] list, bool deleteFiles) { return Each(list, id => Forget(id, deleteFiles)); }
    static List<string> Each(Download[] list, Action<string> act) {
      var failures = new List<string>();
      foreach (var job in list) try { act(job.Id); } catch (Exception ex) { failures.Add(job.Title + "：" + ex.Message); }
      return failures;
    }
    public void QueuePriority(string id, bool high) {
      var job = FindJob(id);
      lock (gate) job.Added = high ? jobs.Min(j => j.Added) - 1 : jobs.Max(j => j.Added) + 1;
      SaveTasks();
    }
    // Stops whatever runs the task; aria2 keeps the partial file and its .aria2 control file.
    void Halt(Download job) {
      string gid; lock (gate) { gid = job.Gid; job.Gid = null; }
      if (IsMedia(job)) StopMedia(job);
      if (gid == null || aria == null || aria.HasExited) return;
      try { AriaCall("aria2.forceRemove", gid); } catch (Exception) { }
      // forceRemove returns at once; the task is gone once aria2 reports it stopped.
      for (int i = 0; i < 50; i++) {
        try { var state = Util.Str((Dictionary<string, object>)AriaCall("aria2.tellStatus", gid, new[] { "status" }), "status", ""); if (state != "active" && state != "waiting" && state != "paused") break; } catch (Exception) { break; }
        Thread.Sleep(100);
      }
      try { AriaCall("aria2.removeDownloadResult", gid); } catch (Exception) { }
    }

    // The scheduler: polls aria2, then starts queued tasks up to MaxConcurrent.
    public void Tick() {
      lock (work) {
        if (disposed) return;
        bool changed = false;
        List<Download> live;
        // aria2 that died takes its tasks with it; they start again.
        if (aria != null && aria.HasExited) { aria.Dispose(); aria = null; lock (gate) foreach (var job in jobs.Where(j => j.Gid != null)) { job.Gid = null; job.Status = "等待下载"; changed = true; } }
        lock (gate) live = jobs.Where(j => j.Gid != null).ToList();
        foreach (var job in live) changed |= Poll(job);
        List<Download> start;
        lock (gate) {
          int busy = jobs.Count(j => j.Status == "下载中" || j.Status == "准备组件" || j.Status == "等待节点");
          var waiting = jobs.Where(j => j.Status == "等待下载" || j.Status == "排队中").OrderBy(j => j.Added).ToList();
          int free = Math.Max(0, Math.Max(1, Config.MaxConcurrent) - busy);
          start = waiting.Take(free).ToList();
          foreach (var job in waiting.Skip(free)) if (job.Status != "排队中" || job.Stage != "等前面的任务完成") { job.Status = "排队中"; job.Stage = "等前面的任务完成"; changed = true; }
        }
        foreach (var job in start) {
          changed = true;
          try { Begin(job); } catch (Exception ex) { lock (gate) { job.Status = "失败"; job.Error = ex.Message; job.Stage = ""; job.Speed = ""; } }
        }
        if (changed) SaveTasks();
      }
    }
    void Begin(Download job) {
      if (IsMedia(job)) { StartMedia(job); return; }
      if (!Components.Ready("aria2c.exe")) throw new Exception("核心下载组件损坏，请重新运行 Ruxget 安装器");
      StartAria();
      var options = new Dictionary<string, object> { { "max-download-limit", Config.RateKiB > 0 ? Config.RateKiB + "K" : "0" } };
      string proxy = ProxyUrl; if (proxy.Length > 0) options["all-proxy"] = proxy;
      string gid, stage;
      if (TorrentInfo.IsBt(job) && !job.HasMetadata) {
        // Metadata first: aria2 saves <hash>.torrent into data\torrents and stops there.
        options["dir"] = Directory.CreateDirectory(Path.Combine(DataDirectory, "torrents")).FullName; options["bt-metadata-only"] = "true"; options["bt-save-metadata"] = "true";
        gid = (string)AriaCall("aria2.addUri", new[] { job.Url }, options); stage = "正在获取文件列表";
      } else if (TorrentInfo.IsBt(job)) {
        if (!File.Exists(job.Torrent)) throw new Exception("种子文件已丢失，请重新添加任务");
        options["dir"] = Util.OutputFolder(job, null); options["select-file"] = string.Join(",", job.BtFiles.Where(f => f.Selected).Select(f => f.Index));
        // Seeding stops once the chosen files are complete; existing data is checked first.
        options["seed-time"] = "0"; options["check-integrity"] = "true"; options["max-upload-limit"] = Config.BtUploadKiB + "K";
        gid = (string)AriaCall("aria2.addTorrent", Convert.ToBase64String(File.ReadAllBytes(job.Torrent)), new string[0], options); stage = "正在寻找节点";
      } else {
        // aria2 may have renamed the file (name.1.ext) when it first started.
        string dir = Util.OutputFolder(job, null), name = string.IsNullOrEmpty(job.File) ? job.Title : Path.GetFileName(job.File);
        options["dir"] = dir; options["out"] = name;
        options["split"] = options["max-connection-per-server"] = Math.Max(1, Math.Min(16, Config.Connections)).ToString();
        if (!string.IsNullOrEmpty(job.NetdiskCookie)) options["header"] = new[] { "Cookie: " + Netdisk.Cookie(job) };
        // Only the task's own partial file is continued; another file of that name is kept and
        // the download gets a new name.
        string path = Path.Combine(dir, name);
        bool own = File.Exists(path + ".aria2") || job.Transfer != null && job.Transfer.Completed > 0;
        // aria2 does not report response headers, so the file's version is asked for here; data of
        // another version is not continued, and a version that cannot be read keeps the data.
        string etag, modified; bool known = Version(job, proxy, out etag, out modified);
        bool changed = known && TransferData.HasVersion(job) && (etag != job.ETag || modified != job.Modified);
        if (known) lock (gate) { job.ETag = etag; job.Modified = modified; }
        // A server known to refuse ranges makes the retry start over ("可能需要重新下载").
        if (own && (changed || job.Transfer != null && job.Transfer.Resume == false)) { File.Delete(path); File.Delete(path + ".aria2"); own = false; }
        if (own) options["continue"] = "true";
        lock (gate) { if (own) continued.Add(job.Id); else continued.Remove(job.Id); }
        gid = (string)AriaCall("aria2.addUri", new[] { job.Url }, options); stage = "正在连接";
      }
      lock (gate) { job.Gid = gid; job.Status = "下载中"; job.Stage = stage; job.Error = null; job.Speed = ""; btSeen.Remove(job.Id); }
    }
    static bool Version(Download job, string proxy, out string etag, out string modified) {
      etag = modified = null;
      try {
        var request = (HttpWebRequest)WebRequest.Create(job.Url);
        request.Method = "HEAD"; request.Timeout = 5000; request.Proxy = proxy.Length > 0 ? new WebProxy(proxy) : null;
        if (!string.IsNullOrEmpty(job.NetdiskCookie)) request.Headers["Cookie"] = Netdisk.Cookie(job);
        using (var response = request.GetResponse()) { etag = response.Headers["ETag"]; modified = response.Headers["Last-Modified"]; }
        return true;
      } catch (Exception) { return false; }
    }
    // Reads one aria2 task; true when its status changed.
    bool Poll(Download job) {
      string gid; lock (gate) gid = job.Gid;
      Dictionary<string, object> s;
      try { s = (Dictionary<string, object>)AriaCall("aria2.tellStatus", gid); } catch (Exception ex) {
        // aria2 no longer knows the gid: the task starts again.
        if (!ex.Message.Contains("not found")) return false;
        lock (gate) { if (job.Gid == gid) { job.Gid = null; job.Status = "等待下载"; } }
        return true;
      }
      string state = Util.Str(s, "status", "");
      var files = ((s.ContainsKey("files") ? s["files"] as IEnumerable : null) ?? new object[0]).OfType<Dictionary<string, object>>().ToList();
      bool ended = state == "complete" || state == "error" || state == "removed", changed = ended;
      lock (gate) {
        if (job.Gid != gid) return false;
        if (ended) { job.Gid = null; job.Speed = ""; job.Stage = ""; }
        if (state == "error") { job.Status = "失败"; job.Error = AriaError(s); if (Util.Str(s, "errorCode", "") == "8") (job.Transfer ?? (job.Transfer = new TransferInfo())).Resume = false; }
        else if (state == "removed") job.Status = "等待下载";
        else if (TorrentInfo.IsBt(job) && !job.HasMetadata) changed |= PollMetadata(job, s, state);
        else if (TorrentInfo.IsBt(job)) changed |= PollBt(job, s, state, files);
        else {
          TransferData.FileStatus(job, s);
          string path = files.Count > 0 ? Util.Str(files[0], "path", "") : "";
          if (path.Length > 0) job.File = path;
          var transfer = job.Transfer;
          // Several connections mean ranged requests work; so does a partial file that was
          // continued to the end.
          if (transfer.Connections > 1 || state == "complete" && continued.Contains(job.Id)) transfer.Resume = true;
          if (state == "complete") { job.Status = "已完成"; job.Progress = 100; TransferData.Complete(job); continued.Remove(job.Id); }
          else job.Stage = "正在下载";
        }
      }
      if (ended) try { AriaCall("aria2.removeDownloadResult", gid); } catch (Exception) { }
      return changed;
    }
    bool PollMetadata(Download job, Dictionary<string, object> s, string state) {
      job.Speed = TransferData.Bytes(Math.Max(0, TransferData.Number(s, "downloadSpeed"))) + "/s";
      if (state != "complete") return Waiting(job, s);
      string hash, name; TorrentInfo.Magnet(job.Url, out hash, out name);
      string file = Path.Combine(DataDirectory, "torrents", hash + ".torrent");
      try {
        var info = TorrentInfo.Read(TorrentInfo.Load(file));
        if (info.Hash != hash) throw new Exception("获取到的种子信息与磁力链接不符");
        Attach(job, file, info);
      } catch (Exception ex) { job.Status = "失败"; job.Error = ex.Message; }
      return true;
    }
    bool PollBt(Download job, Dictionary<string, object> s, string state, List<Dictionary<string, object>> files) {
      TransferData.FileStatus(job, s);
      foreach (var entry in files) {
        int index; if (!int.TryParse(Util.Str(entry, "index", ""), out index)) continue;
        var file = job.BtFiles.FirstOrDefault(f => f.Index == index); if (file == null) continue;
        file.Selected = Util.Str(entry, "selected", "") == "true"; file.Completed = Math.Max(0, TransferData.Number(entry, "completedLength"));
      }
      if (state != "complete") return Waiting(job, s);
      // aria2 counts file bytes by whole pieces; complete means every chosen file is verified.
      foreach (var file in job.BtFiles.Where(f => f.Selected)) file.Completed = file.Length;
      job.Status = "已完成"; job.Progress = 100; job.Speed = "";
      job.File = Path.Combine(Util.OutputFolder(job, null), job.BtFiles[0].Path.Split('/')[0]);
      job.BtReason = "所选文件已校验完成，已停止做种。"; job.BtAdvice = "";
      if (File.Exists(job.File)) TransferData.Complete(job);
      return true;
    }
    // No seeder and no progress for a minute: 等待节点 while aria2 keeps retrying.
    bool Waiting(Download job, Dictionary<string, object> s) {
      long done = Math.Max(0, TransferData.Number(s, "completedLength")), seeders = Math.Max(0, TransferData.Number(s, "numSeeders")), peers = Math.Max(0, TransferData.Number(s, "connections"));
      Tuple<long, DateTime> seen;
      if (!btSeen.TryGetValue(job.Id, out seen) || done > seen.Item1 || seeders > 0) btSeen[job.Id] = seen = Tuple.Create(done, DateTime.UtcNow);
      long total = TransferData.Number(s, "totalLength");
      // All chosen data is in: aria2 is writing and checking the last pieces before it stops.
      bool saving = job.HasMetadata && total > 0 && done >= total, stalled = !saving && DateTime.UtcNow - seen.Item2 > TimeSpan.FromSeconds(60), metadata = !job.HasMetadata;
      string status = stalled ? "等待节点" : "下载中";
      job.Stage = saving ? "正在保存文件" : stalled ? "等待可用节点" : metadata ? "正在获取文件列表" : peers > 0 ? "正在下载" : "正在寻找节点";
      if (saving) { job.BtReason = "所选文件已下载完成，正在保存"; job.BtAdvice = "完成后会自动停止做种。"; }
      else if (stalled) { job.BtReason = "长时间没有找到可用节点"; job.BtAdvice = "会自动继续重试；也可以暂停，稍后再继续，或换用做种更多的资源。"; }
      else if (peers > 0) { job.BtReason = "已连接 " + peers + " 个节点，其中 " + seeders + " 个做种"; job.BtAdvice = "速度取决于节点数量和对方上传，保持程序运行即可。"; }
      else { job.BtReason = metadata ? "正在从节点获取种子信息" : "正在寻找节点"; job.BtAdvice = "连接 Tracker 和 DHT 网络需要一些时间。"; }
      if (status == job.Status) return false;
      job.Status = status; return true;
    }
    static string AriaError(Dictionary<string, object> s) {
      string code = Util.Str(s, "errorCode", ""), message = Util.Str(s, "errorMessage", "");
      var http = System.Text.RegularExpressions.Regex.Match(message, @"status=(\d{3})");
      if (http.Success) return http.Groups[1].Value == "404" ? "文件不存在（HTTP 404）" : "服务器返回错误（HTTP " + http.Groups[1].Value + "）";
      var known = new Dictionary<string, string> { { "2", "连接超时" }, { "3", "文件不存在" }, { "5", "下载速度过慢，已中止" }, { "6", "网络连接出错" }, { "8", "服务器不支持断点续传，无法接着已有数据下载" }, { "9", "磁盘空间不足" },
        { "13", "同名文件已存在" }, { "16", "无法创建文件，请检查保存位置" }, { "17", "读写文件出错" }, { "18", "无法创建保存文件夹" }, { "19", "域名解析失败，请检查网络或链接" }, { "23", "重定向次数过多" },
        { "24", "服务器要求登录或授权" }, { "25", "种子文件损坏" }, { "26", "种子文件损坏或缺少信息" }, { "27", "磁力链接无效" }, { "29", "服务器暂时繁忙，请稍后重试" } };
      string text; if (known.TryGetValue(code, out text)) return text;
      if (message.Contains("establish connection")) return "无法连接到服务器";
      return "下载失败（aria2 错误 " + code + "）" + (message.Length > 0 ? "：" + message : "");
    }

    // aria2c runs for the manager's lifetime once a task needs it.
    void StartAria() {
      if (aria != null && !aria.HasExited) return;
      var listener = new TcpListener(IPAddress.Loopback, 0); listener.Start(); ariaPort = ((IPEndPoint)listener.LocalEndpoint).Port; listener.Stop();
      ariaSecret = NewId() + NewId();
      string args = "--enable-rpc --rpc-listen-port=" + ariaPort + " --rpc-secret=" + ariaSecret + " --rpc-listen-all=false --rpc-save-upload-metadata=false --quiet=true" +
        " --max-concurrent-downloads=1000 --max-overall-upload-limit=" + Config.BtUploadKiB + "K --stop-with-process=" + Process.GetCurrentProcess().Id;
      DownloadService.MakeRunnable(Path.Combine(Root, "bin", "aria2c.exe"));
      aria = Process.Start(new ProcessStartInfo(Path.Combine(Root, "bin", "aria2c.exe"), args) { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = DataDirectory });
      for (int i = 0; ; i++) {
        try { AriaCall("aria2.getVersion"); return; } catch (Exception) {
          if (aria.HasExited || i >= 100) { try { if (!aria.HasExited) aria.Kill(); } catch (Exception) { } aria = null; throw new Exception("核心下载组件无法启动，请重新运行 Ruxget 安装器"); }
          Thread.Sleep(100);
        }
      }
    }
    object AriaCall(string method, params object[] args) {
      var body = Encoding.UTF8.GetBytes(Util.Json().Serialize(new { jsonrpc = "2.0", id = "ruxget", method = method, @params = new object[] { "token:" + ariaSecret }.Concat(args).ToArray() }));
      var request = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + ariaPort + "/jsonrpc");
      request.Method = "POST"; request.ContentType = "application/json"; request.Proxy = null; request.Timeout = request.ReadWriteTimeout = 10000;
      using (var stream = request.GetRequestStream()) stream.Write(body, 0, body.Length);
      string text;
      // aria2 answers RPC errors with HTTP 400 and the error in the body.
      try { using (var response = request.GetResponse()) using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8)) text = reader.ReadToEnd(); }
      catch (WebException ex) { if (ex.Response == null) throw; using (var reader = new StreamReader(ex.Response.GetResponseStream(), Encoding.UTF8)) text = reader.ReadToEnd(); }
      var reply = Util.Json().Deserialize<Dictionary<string, object>>(text);
      var error = reply.ContainsKey("error") ? reply["error"] as Dictionary<string, object> : null;
      if (error != null) throw new Exception("aria2：" + Util.Str(error, "message", ""));
      return reply["result"];
    }

    // Settings
    public void Save() { lock (fileGate) Util.Atomic(Path.Combine(DataDirectory, "settings.json"), Config); }
    // The settings form sends the BT upload cap too, so it applies like Refresh.
    public void SaveSettings() { Refresh(); }
    /// <summary>
    /// theme.set sends these fields (the current values, with the new Theme); the others stay.
    /// </summary>
    public void SaveConfig(Settings s) {
      Config.Destination = s.Destination; Config.Folder = s.Folder; Config.VideoKind = s.VideoKind; Config.VideoHeight = s.VideoHeight; Config.AutoCategorize = s.AutoCategorize;
      Config.ProxyMode = s.ProxyMode; Config.ProxyEndpoint = s.ProxyEndpoint; Config.ProxyReviewed = s.ProxyReviewed; Config.Theme = Theme.Normalize(s.Theme);
      Save();
    }
    /// <summary>
    /// Saves, and applies the BT upload cap to running tasks at once; the other limits apply to
    /// tasks that start or continue later.
    /// </summary>
    public void Refresh() {
      Save();
      lock (work) {
        if (aria == null || aria.HasExited) return;
        string upload = Config.BtUploadKiB + "K";
        try { AriaCall("aria2.changeGlobalOption", new Dictionary<string, object> { { "max-overall-upload-limit", upload } }); } catch (Exception) { }
        List<string> gids; lock (gate) gids = jobs.Where(j => j.Gid != null && TorrentInfo.IsBt(j) && j.HasMetadata).Select(j => j.Gid).ToList();
        foreach (var gid in gids) try { AriaCall("aria2.changeOption", gid, new Dictionary<string, object> { { "max-upload-limit", upload } }); } catch (Exception) { }
      }
    }
    public void ReportUI(string source, Exception error, string message = null) {
      string text = string.Join(" ", new[] { message, error == null ? null : error.GetType().Name + "：" + error.Message }.Where(t => !string.IsNullOrEmpty(t)));
      try { lock (fileGate) File.AppendAllText(Path.Combine(DataDirectory, "ui-errors.log"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " [" + source + "] " + Util.SafeError(text) + Environment.NewLine, new UTF8Encoding(false)); } catch (Exception) { }
    }

    /// <summary>
    /// Stops the engines and saves; running tasks go back to 等待下载 and continue at next start.
    /// </summary>
    public void Dispose() {
      lock (work) {
        if (disposed) return; disposed = true;
        List<Download> all; lock (gate) all = jobs.ToList();
        foreach (var job in all.Where(IsMedia)) try { StopMedia(job); } catch (Exception) { }
        if (aria != null) {
          // forceShutdown writes the .aria2 control files, so partial data is kept.
          try { if (!aria.HasExited) { try { AriaCall("aria2.forceShutdown"); } catch (Exception) { } if (!aria.WaitForExit(5000)) aria.Kill(); } } catch (Exception) { }
          aria.Dispose(); aria = null;
        }
        lock (gate) foreach (var job in jobs) { job.Gid = null; if (Running.Contains(job.Status)) { job.Status = "等待下载"; job.Speed = ""; job.Stage = ""; } }
        SaveTasks();
      }
    }
  }
}
