/*
 * Connects the browser extension to the desktop app over Chrome native messaging, using 4-byte
 * length-prefixed JSON frames on both stdin/stdout and a named pipe. Native runs in a short-lived
 * host process: it checks the caller against the manifest's allowed origins, reads one frame and
 * writes one reply. Ping, netdisk sealing, open/reveal and status without a running app are
 * answered from files on disk. Other actions are relayed to the app's pipe, and the app is
 * launched first if the pipe does not answer. Listen runs inside the app and hands each pipe
 * request to MainWindow.
 */
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.IO.Pipes;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
namespace ZalbeTra {
static class BrowserBridge {
  public const string Host="org.veldenor.desktop";
  public static string ManifestPath{get{return Path.Combine(Util.Root,"native-host.json");}}
  /// <summary>
  /// Keeps only existing entries that are well-formed extension origins, appends the new ID's
  /// origin and removes duplicates, so a malformed entry such as "junk" is dropped on
  /// re-registration.
  /// </summary>
  public static string[] Origins(IEnumerable<string> current,string id){
    if(!Regex.IsMatch(id,"^[a-p]{32}$"))throw new Exception("请粘贴 Ruxget 插件显示的 32 位扩展 ID");
    return current.Where(value=>Regex.IsMatch(value,"^chrome-extension://[a-p]{32}/$")).Concat(new[]{"chrome-extension://"+id+"/"}).Distinct().ToArray();
  }
  public static void Register(string id){Installation.Register(Util.Root,id,Registry.CurrentUser);}
  public static void RegisterKnown(){Register(Installation.Identity(Util.Root));}
  /// <summary>
  /// The length uses the machine byte order via BitConverter. Sizes below 2 or above 65536 are
  /// rejected before allocating, so a negative or huge header never reaches new byte[]; 2 is the
  /// length of "{}".
  /// </summary>
  public static byte[] ReadFrame(Stream stream){
    var head=new byte[4];ReadExact(stream,head);int size=BitConverter.ToInt32(head,0);if(size<2||size>65536)throw new Exception("浏览器消息过大");var bytes=new byte[size];ReadExact(stream,bytes);return bytes;
  }
  /// <summary>
  /// Stream.Read may return fewer bytes than requested, especially on pipes, so it loops; a 0
  /// return means the peer closed mid-frame.
  /// </summary>
  static void ReadExact(Stream s,byte[] b){int at=0;while(at<b.Length){int n=s.Read(b,at,b.Length-at);if(n==0)throw new EndOfStreamException();at+=n;}}
  /// <summary>
  /// Flushing makes the whole frame visible to the peer's blocking ReadFrame at once.
  /// </summary>
  public static void WriteFrame(Stream stream,byte[] bytes){
    stream.Write(BitConverter.GetBytes(bytes.Length),0,4);stream.Write(bytes,0,bytes.Length);stream.Flush();
  }
  /// <summary>
  /// Always returns 0; failures reach the extension as {ok:false,error} in the reply frame, not as
  /// an exit code.
  /// </summary>
  public static int Native(string origin){
    object reply;
    try{
      var manifest=Util.Json().Deserialize<Dictionary<string,object>>(File.ReadAllText(ManifestPath));
      // The origin is checked before stdin is read. The raw bytes are kept so they can be
      // forwarded unchanged to the pipe later.
      if(!((System.Collections.IEnumerable)manifest["allowed_origins"]).Cast<object>().Select(Convert.ToString).Contains(origin))throw new Exception("这个扩展尚未连接桌面版");ExtensionPresence.MarkSeen();var bytes=ReadFrame(Console.OpenStandardInput());var input=Util.Json().Deserialize<Dictionary<string,object>>(Encoding.UTF8.GetString(bytes));
      if(Updater.Busy())throw new Exception("桌面版正在更新，请几秒后再试");
      if(Util.Str(input,"action","")=="ping"){
        // Settings read errors are swallowed so ping still answers, using default folder values.
        var settings=new Settings();try{var file=Path.Combine(Util.Root,"data","settings.json");if(File.Exists(file))settings=Util.Json().Deserialize<Settings>(Util.SettingsText(File.ReadAllText(file)))??settings;}catch{}
        WriteFrame(Console.OpenStandardOutput(),Encoding.UTF8.GetBytes(Util.Json().Serialize(new{ok=true,version=Updater.CurrentVersion,nativeMessaging=true,localOpen=true,maxFrameProtocol=2,folder=settings.Folder,followBrowser=settings.FollowBrowser})));return 0;
      }
      if(Util.Str(input,"action","")=="netdiskSeal"||Util.Str(input,"action","")=="netdiskOpen"){
        // Only the baidu provider is accepted, with 1 to 16384 characters and no control
        // characters.
        string value=Util.Str(input,"value","");if(Util.Str(input,"provider","")!="baidu"||value.Length<1||value.Length>16384||value.Any(char.IsControl))throw new Exception("网盘授权信息无效");
        bool seal=Util.Str(input,"action","")=="netdiskSeal";
        string output=seal?Netdisk.Protect(value):Netdisk.Cookie(new Download{NetdiskCookie=value});
        WriteFrame(Console.OpenStandardOutput(),Encoding.UTF8.GetBytes(Util.Json().Serialize(new{ok=true,value=output})));return 0;
      }
      string action=Util.Str(input,"action","");
      if(action=="open"||action=="reveal"){
        string taskId=Util.Str(input,"id","");if(!Regex.IsMatch(taskId,"^[a-f0-9]{16}$"))throw new Exception("任务标识无效");
        // A null list means tasks.json could not be read after retries, which is different from an
        // empty list meaning there are no tasks.
        var jobs=SavedJobs();if(jobs==null)throw new Exception("暂时读不到桌面版的任务列表，请稍后再试");var job=jobs.FirstOrDefault(item=>item.Id==taskId);if(job==null)throw new Exception("桌面版里已经没有这个下载了");
        if(job.Status!="已完成")throw new Exception("文件还没下载完成");string result=action=="open"?SavedFile.Open(job.File,job.Url,false):SavedFile.Reveal(job.File);
        WriteFrame(Console.OpenStandardOutput(),Encoding.UTF8.GetBytes(Util.Json().Serialize(new{ok=string.IsNullOrEmpty(result),error=result??""})));return 0;
      }
      // If the app's mutex is absent, status is built from disk with running=false; otherwise it
      // falls through to the pipe.
      if(action=="status"){Mutex instance;if(!Mutex.TryOpenExisting(@"Local\"+Util.PipeName,out instance)){WriteFrame(Console.OpenStandardOutput(),Encoding.UTF8.GetBytes(Util.Json().Serialize(StatusFromDisk(input))));return 0;}}
      if(!new[] { "add","takeover","netdisk","netdiskFolder","show","status","forget" }.Contains(action))throw new Exception("不支持的浏览器操作");
      // The URL goes through Util.Url before any pipe or process work.
      if(action=="add"||action=="takeover")Util.Url(Util.Str(input,"url",""));
      using(var pipe=new NamedPipeClientStream(".",Util.PipeName,PipeDirection.InOut)){
        Mutex instance;bool appRunning=Mutex.TryOpenExisting(@"Local\"+Util.PipeName,out instance);if(instance!=null)instance.Dispose();
        try{
          // Status waits 3 s and a running app gets 10 s. Otherwise 300 ms serves as a quick probe
          // before launching the app.
          pipe.Connect(action=="status"?3000:appRunning?10000:300);
        }catch(TimeoutException){
          if(appRunning&&action!="status")throw new Exception("桌面版正忙，请稍后");
          if(action=="status")throw new Exception("桌面版正忙，请稍后");
          // A new instance starts only when no app is running and the action is not status.
          // Netdisk, takeover, forget, and quiet adds of the file/video/audio/tracks kinds start
          // with --background; the rest start normally so a window can appear.
          var argsText=action=="netdisk"||action=="takeover"||action=="forget"||(action=="add"&&new[]{"file","video","audio","tracks"}.Contains(Util.Str(input,"kind",""))&&Util.Str(input,"quiet","").Equals("true",StringComparison.OrdinalIgnoreCase))?"--background":"";
          Process.Start(new ProcessStartInfo(Application.ExecutablePath,argsText){UseShellExecute=false,CreateNoWindow=true,WorkingDirectory=Util.Root});
          pipe.Connect(10000);
        }
        // The app's reply is parsed and re-serialized to stdout by the final WriteFrame.
        WriteFrame(pipe,bytes);
        reply=Util.Json().DeserializeObject(Encoding.UTF8.GetString(ReadFrame(pipe)));
      }
    }catch(Exception ex){reply=new{ok=false,error=Util.SafeError(ex.Message)};}
    WriteFrame(Console.OpenStandardOutput(),Encoding.UTF8.GetBytes(Util.Json().Serialize(reply)));return 0;
  }
  /// <summary>
  /// Active statuses map to "active" only while the app runs and to "paused" otherwise, so a disk
  /// read never reports active jobs. Unknown statuses also become "paused".
  /// </summary>
  static string State(Download j,bool running){return j.Status=="已完成"?"done":j.Status=="失败"?"failed":ActiveStatus.Contains(j.Status)?(running?"active":"paused"):"paused";}
  public static object StatusReply(List<Download> jobs,IDictionary<string,object> input,bool running){
    // Takes at most 50 IDs from an array-like "ids"; a string or missing value gives an empty set.
    object raw;var ids=new HashSet<string>(input.TryGetValue("ids",out raw)&&raw is System.Collections.IEnumerable&&!(raw is string)?((System.Collections.IEnumerable)raw).Cast<object>().Select(Convert.ToString).Take(50):new string[0]);
    // Returns the requested jobs plus every active one, while the active count covers all jobs.
    var selected=jobs.Where(j=>ids.Contains(j.Id)||State(j,running)=="active").ToList();
    // Progress is clamped and rounded, so 104.37 becomes 100 and 37.46 becomes 37.5. Speed is
    // blanked when not running, total/done are -1 without transfer data, and only the file name is
    // exposed.
    return new{ok=true,running,active=jobs.Count(j=>State(j,running)=="active"),jobs=selected.Select(j=>new{id=j.Id,title=j.Title??"",status=j.Status??"",state=State(j,running),progress=Math.Round(Math.Max(0d,Math.Min(100d,j.Progress)),1),speed=running?j.Speed??"":"",total=j.Transfer!=null?j.Transfer.Total:-1L,done=j.Transfer!=null?j.Transfer.Completed:-1L,error=j.Error??"",file=string.IsNullOrEmpty(j.File)?"":Path.GetFileName(j.File)}).ToArray()};
  }
  /// <summary>
  /// Tries tasks.json ten times, 50 ms apart, then the .bak twice. A missing main file with a .tmp
  /// or .bak present causes a wait and retry, while no files at all means an empty list. The share
  /// flags avoid blocking the app's writer.
  /// </summary>
  static List<Download> SavedJobs(){
    string dataPath=Path.Combine(Util.Root,"data","tasks.json");
    for(int i=0;i<12;i++){
      string candidate=i<10?dataPath:dataPath+".bak";
      try{
        if(!File.Exists(candidate)){if(i<10&&(File.Exists(dataPath+".tmp")||File.Exists(dataPath+".bak"))){Thread.Sleep(50);continue;}if(i<10)return new List<Download>();continue;}
        using(var stream=new FileStream(candidate,FileMode.Open,FileAccess.Read,FileShare.ReadWrite|FileShare.Delete))
        using(var reader=new StreamReader(stream,Encoding.UTF8))
        {var loaded=Util.Json().Deserialize<List<Download>>(reader.ReadToEnd());if(loaded!=null)return loaded;}
      }catch(Exception){}
      Thread.Sleep(50);
    }
    return null;
  }
  static object StatusFromDisk(IDictionary<string,object> input){
    // 工具条会短时间内连续询问下载状态；没有桌面进程时直接读取任务文件，
    // 避免每次刷新都启动主窗口，同时仍然走相同的状态整理规则。
    return StatusReply(SavedJobs()??new List<Download>(),input,false);
  }
  /// <summary>
  /// Each loop iteration creates a single-instance pipe that only the current user can access,
  /// serves one client and disposes it, until the window is disposed.
  /// </summary>
  public static void Listen(MainWindow window){
    Task.Run(()=>{while(!window.IsDisposed){try{
      var security=new PipeSecurity();security.AddAccessRule(new PipeAccessRule(WindowsIdentity.GetCurrent().User,PipeAccessRights.FullControl,AccessControlType.Allow));
      using(var server=new NamedPipeServerStream(Util.PipeName,PipeDirection.InOut,1,PipeTransmissionMode.Byte,PipeOptions.None,65536,65536,security)){
        server.WaitForConnection();server.ReadMode=PipeTransmissionMode.Byte;
        // A client that connects but sends nothing within 5 s gets a busy reply, so it cannot hold
        // the only pipe instance.
        var readTask=Task.Run(()=>ReadFrame(server));if(!readTask.Wait(5000)){try{WriteFrame(server,Encoding.UTF8.GetBytes("{\"ok\":false,\"error\":\"桌面版正忙，请稍后\"}"));}catch{}continue;}
        var input=Util.Json().Deserialize<Dictionary<string,object>>(Encoding.UTF8.GetString(readTask.Result));
        // Every request may carry chromeFolder; failures here never block the action.
        try{window.FollowBrowserFolder(Util.Str(input,"chromeFolder",""));}catch{}
        if(Util.Str(input,"action","")=="netdisk"){
          object reply;try{reply=window.AcceptNetdisk(input);}catch(Exception ex){reply=new{ok=false,error=Util.SafeError(ex.Message)};}
          WriteFrame(server,Encoding.UTF8.GetBytes(Util.Json().Serialize(reply)));continue;
        }
        if(Util.Str(input,"action","")=="status"||Util.Str(input,"action","")=="forget"){
          object reply;try{reply=Util.Str(input,"action","")=="status"?window.BrowserStatus(input):window.AcceptForget(input);}catch(Exception ex){reply=new{ok=false,error=Util.SafeError(ex.Message)};}
          WriteFrame(server,Encoding.UTF8.GetBytes(Util.Json().Serialize(reply)));continue;
        }
        if(Util.Str(input,"action","")=="takeover"){
          object reply;try{reply=window.AcceptTakeover(input);}catch(Exception ex){reply=new{ok=false,error=Util.SafeError(ex.Message)};}
          WriteFrame(server,Encoding.UTF8.GetBytes(Util.Json().Serialize(reply)));continue;
        }
        if(Util.Str(input,"action","")=="add"){
          // A null from AcceptAdd falls through to the generic path below, which opens the confirm
          // flow.
          object reply=null;try{reply=window.AcceptAdd(input);}catch(Exception ex){reply=new{ok=false,error=Util.SafeError(ex.Message)};}
          if(reply!=null){WriteFrame(server,Encoding.UTF8.GetBytes(Util.Json().Serialize(reply)));continue;}
        }
        if(Util.Str(input,"action","")=="netdiskFolder"){
          window.BeginInvoke(new Action(window.PickNetdiskFolder));WriteFrame(server,Encoding.UTF8.GetBytes("{\"ok\":true,\"stage\":\"folder\"}"));continue;
        }
        // Show and remaining adds run on the UI thread through BeginInvoke, and "confirm" is
        // replied without waiting for the UI.
        window.BeginInvoke(new Action(()=>{window.RestoreFromTray();if(Util.Str(input,"action","")!="show")window.NewDownload(input);}));WriteFrame(server,Encoding.UTF8.GetBytes("{\"ok\":true,\"stage\":\"confirm\"}"));
      }
    }catch{if(window.IsDisposed)break;Thread.Sleep(100);}}});
  }
  /// <summary>
  /// Statuses counted as active while the app is running; State reports them as paused otherwise.
  /// </summary>
  static readonly string[] ActiveStatus={"下载中","等待下载","排队中","准备组件","等待节点","正在暂停"};
}
}
