/*
 * Takes one JSON message from the embedded page, reads its "command" field and runs the matching
 * window, editor, queue or settings action, answering through PluginSend, PluginNotice and
 * PushPluginState. Commands before the pluginBusy gate run at any time, while the later ones that
 * change the queue or settings run one at a time. Editor state (editorToken, editorInput,
 * editorFolder), the playlist read (playlistCancel, playlistCatalog, playlistSource) and
 * batchFolder are shared across messages, so results are checked against the current token after
 * each await. Any exception becomes a notice for the page.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Drawing = System.Drawing;

namespace ZalbeTra {
  public partial class MainWindow : Form {
    /// <summary>
    /// Being async void, nothing here reaches the caller, so the outer catch turns every failure,
    /// including validation throws below, into a notice. Each await can let other messages run
    /// first, which is why editor state is re-checked after awaiting.
    /// </summary>
    async void HandlePluginMessage(string json) {
      try {
      string command, id;
      // The limit is 3*1024*1024 = 3,145,728 characters and is checked before deserializing; the
      // throw ends up as a notice.
      if(json.Length>3*1024*1024) throw new Exception("操作内容过长");
      // A payload that deserializes to null, such as the literal null, is dropped silently.
      var raw = Util.Json().Deserialize<Dictionary<string, object>>(json); if(raw==null) return;
      command=Util.Str(raw,"command","");
      // The page's "action" messages reach PluginMessage through the same event.
      if(command.Length==0) return;
      // Most commands read id; an absent id becomes "" and matches no download.
      id=Util.Str(raw,"id","");
      if(command=="ready") {
        // "ready" is handled before the closingWindow check. It clears thumbsSent and sets
        // thumbsVersion to -1 so thumbnails are sent again to a freshly loaded page. If an editor
        // was open (non-empty editorToken), it is reopened with the same input.
        pluginReady=true; readyAt=DateTime.UtcNow; thumbsSent.Clear(); thumbsVersion=-1; PushPluginState();
        string doneNotice=Updater.TakeDoneNotice(manager.DataDirectory);
        if(doneNotice!=null) PluginNotice(doneNotice,null);
        if(editorToken.Length>0) PluginEditor(editorInput);
        return;
      }
      // Once the window is closing, every command other than "ready" is ignored.
      if(closingWindow) return;
      if(command=="cancelEditor") {
        // A cancel carrying an old token is ignored, so a stale editor cannot close the current
        // one. A matching cancel also stops any playlist read in progress.
        if(Util.Str(raw,"token","")==editorToken){editorToken="";editorInput=null;playlistCatalog=null;if(playlistCancel!=null)playlistCancel.Cancel();}
        return;
      }
      if(command=="cancelBatch") {
        batchFolder="";
        return;
      }
      if(command=="mini"||command=="expand") {
        if(command=="mini"&&!string.IsNullOrEmpty(id))SelectTask(id);
        SetMini(command=="mini");
        return;
      }
      if(command=="window") { string windowAction=Util.Str(raw,"action",""); if(windowAction=="close") CloseRequested(); else if(windowAction=="quit") Quit(); else if(windowAction=="minimize") WindowState=FormWindowState.Minimized; else if(windowAction=="maximize"){ToggleMaximize();PushPluginState();} return; }
      // A non-numeric hit value is ignored.
      if(command=="resize") { int hit; if(int.TryParse(Util.Str(raw,"hit",""),out hit))BeginNativeResize(hit); return; }
      if(command=="hide") { HideToTray(); return; }
      if(command=="closeChoice") {
        // Any action other than "quit", including a missing one, is treated as hiding to the tray.
        string closeAction=Util.Str(raw,"action","")=="quit"?"quit":"tray";
        // Only a JSON boolean true counts; a string such as "true" does not remember the choice.
        bool rememberAction=raw.ContainsKey("remember")&&raw["remember"] is bool&&(bool)raw["remember"];
        if(rememberAction) manager.Config.CloseAction=closeAction;
        // Save failures are swallowed so the window still quits or hides.
        try { await System.Threading.Tasks.Task.Run(delegate { manager.Save(); }); } catch {}
        if(closeAction=="quit") Quit(); else HideToTray();
        return;
      }
      // FindIndex returns -1 when miniId is not found, so (−1+1)%Count picks the first download.
      // With 3 downloads and miniId at index 2, (2+1)%3 = 0 wraps to the first.
      if(command=="next") { var downloadsForNext=manager.Snapshot(); if(downloadsForNext.Count>0) { int index=downloadsForNext.FindIndex(delegate(Download d){return d.Id==miniId;}); miniId=downloadsForNext[(index+1)%downloadsForNext.Count].Id; UpdateMini(); PushPluginState(); } return; }
      if(command=="dropRejected") { PluginNotice("未能读取拖入的种子，请重试或使用“导入 BT 种子”",null);return; }
      if(command=="new" || command=="dropLink") {
        // A dropped link must be at most 16384 characters, absolute, and use http, https or
        // magnet. If PrepareDrop returns false, nothing opens.
        if(command=="dropLink") { string dropped=Util.Str(raw,"url","").Trim(); Uri droppedUri; if(dropped.Length>16384||!Uri.TryCreate(dropped,UriKind.Absolute,out droppedUri)||!new[]{"http","https","magnet"}.Contains(droppedUri.Scheme))throw new Exception("请拖入网页、文件下载链接或磁力链接"); if(!PrepareDrop())return; }
        string url=Util.Str(raw,"url","").Trim();
        // Only "new" falls back to the clipboard when no url is given.
        if(command=="new" && url.Length==0)url=ClipboardLink();
        // The magnet prefix test ignores case, so "MAGNET:?xt=..." is a magnet. Other absolute
        // URLs become "video" when VideoLink accepts them, and everything else stays "file".
        string kind=url.StartsWith("magnet:", StringComparison.OrdinalIgnoreCase)?"magnet":"file"; Uri parsed; if(Uri.TryCreate(url,UriKind.Absolute,out parsed)&&kind!="magnet"&&VideoLink(parsed))kind="video";
        PluginEditor(new Dictionary<string, object>{{"url",url},{"kind",kind}}); return;
      }
      // In preview no dialog is shown; the chosen torrent path is passed to the editor as its url.
      if(command=="torrent") { if(preview)return; using(var picker=TorrentPicker()) { if(picker.ShowDialog(this)==DialogResult.OK)PluginEditor(new Dictionary<string, object>{{"url",picker.FileName},{"kind","torrent"}}); } return; }
      if(command=="pickFolder") {
        // Targets outside default, editor and batch are ignored.
        string target=Util.Str(raw,"target",""); if(Array.IndexOf(new[]{"default","editor","batch"},target)<0)return; if(preview)return;
        // The dialog starts in the editor's folder, in the batch folder or else the configured
        // folder, or in the configured folder. A null result means no folder was chosen.
        string selected=PickFolder(this,target=="editor"?editorFolder:target=="batch"?(string.IsNullOrEmpty(batchFolder)?manager.Config.Folder:batchFolder):manager.Config.Folder); if(selected==null)return;
        // A default folder goes through SetDefaultFolder. Editor and batch choices are stored
        // locally and echoed to the page as a "folder" event.
        if(target=="default")SetDefaultFolder(selected); else { if(target=="editor")editorFolder=selected;else batchFolder=selected; PluginSend(new{@event="folder",target=target,folder=selected}); }
        PushPluginState(); return;
      }
      if(command=="folder") { if(!preview){SelectTask(id);OpenFolder();} return; }
      if(command=="open") {
        // Only an existing job whose Status equals the completed text is opened, and never in
        // preview.
        var job=manager.Snapshot().FirstOrDefault(delegate(Download d){return d.Id==id;}); if(job==null||job.Status!="已完成"||preview)return;
        string openError=SavedFile.Open(job.File,job.Url,true); if(!string.IsNullOrEmpty(openError))PluginNotice(openError,null);
        return;
      }
      if(command=="copy") { var job=manager.Snapshot().FirstOrDefault(delegate(Download d){return d.Id==id;}); if(job!=null&&!preview){Clipboard.SetText(job.Url);PluginNotice("已复制下载链接",null);} return; }
      // The chooser opens only for a BT job with metadata whose status is one of the four listed;
      // otherwise the thrown text is shown as a notice.
      if(command=="choose") { var job=manager.Snapshot().FirstOrDefault(delegate(Download d){return d.Id==id;}); if(job==null||!TorrentInfo.IsBt(job)||!job.HasMetadata)throw new Exception("正在获取种子文件列表，请稍后再试"); if(new[]{"等待选文件","已暂停","失败","已完成"}.Contains(job.Status)==false)throw new Exception("请先暂停任务，再调整下载文件");PluginSend(new{@event="bt",job=PluginJob(job)});return; }
      if(command=="components") {
        // The component check runs on a worker task, and a fixed line is appended to its result
        // lines.
        string[] componentInfo=await System.Threading.Tasks.Task.Run(delegate{return VideoTools.Check(manager.DataDirectory);});
        PluginSend(new{@event="info",title="视频组件",lines=componentInfo.Concat(new[]{"准备过程可暂停和继续；校验通过后才会使用组件。"}),action=new{label="网络设置",action="settings"}}); return;
      }
      if(command=="extensionHint") {
        // Any action other than "open" turns the hint off and saves the config.
        if(preview)return; if(Util.Str(raw,"action","")=="open"){ExtensionPresence.Open();}
        else { manager.Config.ExtensionHintOff=true;await System.Threading.Tasks.Task.Run(delegate{manager.Save();}); } PushPluginState(); return;
      }
      if(command=="about") { PluginSend(new{@event="info",title="关于 Ruxget",lines=new[]{"版本 0.4.108","免费，无广告。"}}); return; }
      if(command=="connection") { PluginSend(new{@event="info",title="连接 Chrome 插件",lines=new[]{"安装时会自动登记配套插件连接。回到 Chrome 的 Ruxget 插件，点击“检查连接”即可。","如果移动了便携版或更换了插件，可点击下方修复连接。"},action=new{label="修复连接",action="repair"}}); return; }
      if(command=="repair") { if(preview)return; BrowserBridge.RegisterKnown(); PluginNotice("已修复连接，回到 Chrome 插件检查即可。","info");return; }
      if(command=="settings") { PluginSend(new{@event="info",title="下载设置",lines=new[]{"请从右上角菜单打开“下载设置”。"}}); return; }
      if(command=="cancelCollection") {
        // Unlike cancelEditor, this stops only the list read and drops the catalog, leaving the
        // editor open.
        if(Util.Str(raw,"token","")==editorToken){if(playlistCancel!=null)playlistCancel.Cancel();playlistCatalog=null;}
        return;
      }
      if(command=="readCollection") {
        string token=Util.Str(raw,"token",""), request=Util.Str(raw,"request",""), url=Util.Str(raw,"url","");
        // A read is accepted only for the live editor token; an empty token rejects all reads.
        if(token!=editorToken || editorToken.Length==0) return;
        if(playlistCancel!=null) playlistCancel.Cancel();
        // Starting a read cancels the previous one and clears playlistCatalog, so addCollection
        // cannot use a stale list. The finally clears playlistCancel only if it still holds this
        // read's source, then disposes it.
        var readCancel=new System.Threading.CancellationTokenSource(); playlistCancel=readCancel; playlistCatalog=null;
        try {
          // A URL that Playlist.Source rejects goes to the general catch and is reported as
          // collectionError.
          var source=Playlist.Source(url);
          PluginSend(new{@event="collectionStatus",token=token,request=request,message="正在读取列表，不会开始下载…"});
          var catalog=await System.Threading.Tasks.Task.Run(delegate{return Playlist.Read(manager, source.ToString(), null, readCancel.Token);});
          // The catalog is kept only if the editor is unchanged, this read is still the current
          // one and it was not cancelled. playlistSource is stored so addCollection can confirm
          // the URL has not changed.
          if(token==editorToken && ReferenceEquals(playlistCancel,readCancel) && !readCancel.IsCancellationRequested){playlistCatalog=catalog;playlistSource=source;PluginSend(new{@event="collection",token=token,request=request,catalog=catalog});}
        } catch(OperationCanceledException) {
        } catch(Exception ex) { if(token==editorToken && ReferenceEquals(playlistCancel,readCancel))PluginSend(new{@event="collectionError",token=token,request=request,error=Util.SafeError(ex.GetBaseException().Message)}); }
        finally { if(ReferenceEquals(playlistCancel,readCancel))playlistCancel=null; readCancel.Dispose(); }
        return;
      }
      // While a command below runs, any further message reaching this point is dropped without a
      // reply. The finally clears the flag and refreshes the job list even when a command throws.
      if(pluginBusy)return; pluginBusy=true; PushPluginState();
      try {
        if(command=="addCollection") {
          string token=Util.Str(raw,"token",""), type=Util.Str(raw,"kind","");
          // The editor token, a loaded catalog and the source of the posted URL must all match
          // what readCollection stored.
          if(token!=editorToken || editorToken.Length==0 || playlistCatalog==null || Playlist.Source(Util.Str(raw,"url",""))!=playlistSource)throw new Exception("列表已更改，请重新读取");
          object indexArray; if(!raw.TryGetValue("indices",out indexArray) || !(indexArray is IEnumerable))throw new Exception("请勾选要下载的条目");
          // Each index goes through Convert.ToInt32, so a non-numeric entry throws and becomes a
          // notice.
          int[] indices=((IEnumerable)indexArray).Cast<object>().Select(Convert.ToInt32).ToArray();
          // Between 1 and 100 distinct indices are required, each in range and selectable. For
          // example, [2,2] fails the distinct check.
          if(indices.Length<1||indices.Length>100||indices.Distinct().Count()!=indices.Length||indices.Any(delegate(int index){return index<0||index>=playlistCatalog.Entries.Count||!playlistCatalog.Entries[index].selectable;}))throw new Exception("请勾选可下载的条目");
          // A missing height or categorize key throws. The folder and catalog are copied into
          // locals before the awaits, so later editor changes do not affect this add.
          int collectionHeight=Convert.ToInt32(raw["height"]); bool collectionCategory=Convert.ToBoolean(raw["categorize"]); string collectionFolder=editorFolder; var collectionCatalog=playlistCatalog;
          var collectionChosen=indices.Select(delegate(int index){return playlistCatalog.Entries[index].Clone();}).ToArray();
          // The chosen height and kind are saved as preferences before any item is added.
          manager.Config.VideoHeight=collectionHeight;manager.Config.VideoKind=type;await System.Threading.Tasks.Task.Run(delegate{manager.Save();});
          int added=await System.Threading.Tasks.Task.Run(delegate{return manager.AddCollection(collectionCatalog, collectionChosen, collectionFolder, type, collectionCategory, false).Count;});
          // The editor closes only if no other editor replaced it during the awaits.
          if(token==editorToken){editorToken="";editorInput=null;playlistCatalog=null;}
          PluginNotice("已添加 "+added+" 项任务","editor"); return;
        }
        if(command=="add") {
          if(string.IsNullOrEmpty(editorToken) || Util.Str(raw,"token","")!=editorToken)throw new Exception("这个确认窗口已过期，请重新添加");
          // The input and token are captured because the awaits below may let another editor take
          // their place.
          Dictionary<string, object> original=editorInput; string expectedToken=editorToken;
          // For "tracks", the type, height (parsed from text, default "1080") and later the url
          // come from the stored editor input rather than from the message.
          string url, type=original!=null&&Util.Str(original,"kind","")=="tracks"?"tracks":Util.Str(raw,"kind",""), folder=editorFolder; int height=type=="tracks"?int.Parse(Util.Str(original,"height","1080")):Convert.ToInt32(raw["height"]); bool category=Convert.ToBoolean(raw["categorize"]);
          url=type=="tracks"?Util.Str(original,"url",""):Util.Str(raw,"url","").Trim();
          if(!new[]{"file","video","audio","tracks","magnet","torrent"}.Contains(type))throw new Exception("下载类型无效");
          // Playlist URLs must go through readCollection and addCollection instead.
          if(type=="video"||type=="audio") { if(url.Contains("/playlist?"))throw new Exception("请先读取播放列表并勾选条目"); }
          if(type=="video"||type=="audio") { manager.Config.VideoHeight=height;manager.Config.VideoKind=type;await System.Threading.Tasks.Task.Run(delegate{manager.Save();}); }
          // Every type not matched earlier, that is "file", falls through to manager.Add.
          Download job=await System.Threading.Tasks.Task.Run(delegate{ return type=="video"?manager.AddVideo(url,folder,height,category):type=="audio"?manager.AddAudio(url,folder,category):type=="tracks"?manager.AddMediaTracks(url,Convert.ToBoolean(original["audio"]),Convert.ToBoolean(original["subtitles"]),folder,category,Util.Str(original,"title","")):type=="magnet"?manager.AddMagnet(url,folder,category):type=="torrent"?manager.AddTorrentFile(url,folder,category):manager.Add(url,folder,category); });
          if(editorToken==expectedToken) { editorToken="";editorInput=null; }
          // A job left awaiting file choice immediately gets a "bt" event so the page can open the
          // chooser.
          PluginNotice("已添加到下载队列","editor"); if(job.Status=="等待选文件")PluginSend(new{@event="bt",job=PluginJob(job)});
          return;
        }
        if(command=="batchAdd") {
          // With no batch folder chosen, the configured folder is used.
          string urls=Util.Str(raw,"urls",""), type=Util.Str(raw,"kind",""), folder=string.IsNullOrEmpty(batchFolder)?manager.Config.Folder:batchFolder; int height=Convert.ToInt32(raw["height"]); bool category=Convert.ToBoolean(raw["categorize"]);
          if(!new[]{"file","video","audio"}.Contains(type))throw new Exception("下载类型无效");
          int added=await System.Threading.Tasks.Task.Run(delegate{return manager.AddBatch(urls,type,folder,height,category);});
          // batchFolder is reset only after a successful add, because a throw skips this line.
          PluginNotice("已添加 "+added+" 项任务","batchEditor"); batchFolder=""; return;
        }
        if(command=="pause"||command=="resume"||command=="forget") {
          bool deleteFiles=false;
          // Forget needs an explicit boolean deleteFiles; absence throws rather than guessing.
          if(command=="forget"){object deleteValue;if(!raw.TryGetValue("deleteFiles",out deleteValue) || !(deleteValue is bool))throw new Exception("请先确认是否删除文件");deleteFiles=(bool)deleteValue;}
          string[] ids=PluginIds(raw);
          // Ids that match no current download are dropped.
          var jobs=manager.Snapshot().Where(delegate(Download d){return Array.IndexOf(ids,d.Id)>=0;}).ToArray();
          List<string> failures=await System.Threading.Tasks.Task.Run(delegate{ if(command=="pause")return manager.Pause(jobs); if(command=="resume")return manager.Resume(jobs); return manager.Forget(jobs,deleteFiles); });
          // At most the first five failures are shown, one per line. Forget notices target the
          // delete dialog.
          if(failures.Count>0) PluginNotice(string.Join("\n",failures.Take(5)),command=="forget"?"deleteDialog":null); else if(command=="forget")PluginNotice(deleteFiles?"已删除任务及其文件":"已删除任务，文件已保留","deleteDialog");
          return;
        }
        if(command=="selectFiles") {
          // Missing or non-list indices pass an empty array to SelectFiles.
          object indexValue; int[] indices=raw.TryGetValue("indices",out indexValue)&&indexValue is IEnumerable?((IEnumerable)indexValue).Cast<object>().Select(Convert.ToInt32).ToArray():new int[0]; await System.Threading.Tasks.Task.Run(delegate{manager.SelectFiles(id,indices);}); PluginNotice("已保存所选文件，加入下载队列","btChooser"); return;
        }
        if(command=="uiLanguage") {
          // Any value other than auto, en or zh_CN falls back to auto.
          string language=Util.Str(raw,"value","auto"); if(language!="auto"&&language!="en"&&language!="zh_CN")language="auto"; manager.Config.UiLanguage=language; await System.Threading.Tasks.Task.Run(delegate{manager.Save();}); PushPluginState(); return;
        }
        if(command=="settingsSave") {
          var config=raw["config"] as Dictionary<string, object>; if(config==null)throw new Exception("设置内容无效");
          string proxy=Util.Str(config,"Proxy","").Trim(); Util.CheckProxy(proxy);
          // The posted dictionary is round-tripped through the serializer into Settings. The proxy
          // is trimmed and checked first, and Folder and FollowBrowser are always kept from the
          // current config.
          var next=Util.Json().Deserialize<Settings>(Util.Json().Serialize(config)); next.Proxy=proxy; next.Folder=manager.Config.Folder; next.FollowBrowser=manager.Config.FollowBrowser;
          // The same round trip makes a separate copy of the current settings for rollback.
          var previous=Util.Json().Deserialize<Settings>(Util.Json().Serialize(manager.Config));
          // Only the fields assigned here are changed; others on manager.Config stay as they are.
          // Theme is normalized on the way in.
          Action<Settings> applyConfig=delegate(Settings value){
            manager.Config.MaxConcurrent=value.MaxConcurrent; manager.Config.AllowMetered=value.AllowMetered; manager.Config.Proxy=value.Proxy; manager.Config.ResumeUnmatched=value.ResumeUnmatched; manager.Config.MaxActiveFileDelete=value.MaxActiveFileDelete; manager.Config.ShuffleBt=value.ShuffleBt; manager.Config.AutoRetry=value.AutoRetry; manager.Config.RetryAttempts=value.RetryAttempts; manager.Config.Categorize=value.Categorize; manager.Config.TrayEnabled=value.TrayEnabled; manager.Config.VideoHeight=value.VideoHeight; manager.Config.VideoKind=value.VideoKind; manager.Config.PlaylistCollect=value.PlaylistCollect; manager.Config.PlaylistConfirm=value.PlaylistConfirm; manager.Config.ProxyReferences=value.ProxyReferences; manager.Config.AudioBitrate=value.AudioBitrate; manager.Config.ScanDownloads=value.ScanDownloads; manager.Config.ShowSeedList=value.ShowSeedList; manager.Config.UpdateMetered=value.UpdateMetered; manager.Config.UpdateBeta=value.UpdateBeta; manager.Config.QuarantineMode=value.QuarantineMode; manager.Config.QuarantineProvider=value.QuarantineProvider; manager.Config.ThemePreference=value.ThemePreference; manager.Config.CloseAction=value.CloseAction;
            manager.Config.BtPortMode=value.BtPortMode; manager.Config.BtPort=value.BtPort; manager.Config.Theme=Theme.Normalize(value.Theme); manager.Config.OsThemeTint=value.OsThemeTint; manager.Config.TrayShowRunningCount=value.TrayShowRunningCount; manager.Config.NotifyComplete=value.NotifyComplete; manager.Config.NotifyError=value.NotifyError; manager.Config.NotifyBatchDone=value.NotifyBatchDone; manager.Config.NotifyStallMinutes=value.NotifyStallMinutes; manager.Config.NotifyOnlyWhenInactive=value.NotifyOnlyWhenInactive;
          };
          // If applying or saving fails, the previous values are applied again and the exception
          // is rethrown to the outer catch as a notice.
          try { applyConfig(next); await System.Threading.Tasks.Task.Run(delegate{manager.Save();}); } catch { applyConfig(previous); throw; }
          UpdateTrayText(); PluginNotice("设置已保存","settings"); return;
        }
      } finally { pluginBusy=false;RefreshJobs(); }
      } catch(Exception outer) { PluginNotice(Util.SafeError(outer.GetBaseException().Message),null); }
    }
  }
}
