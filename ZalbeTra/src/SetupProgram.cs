/*
 * Entry point for a Windows setup executable that picks a mode from its first argument: review,
 * quiet update, uninstall, a cleanup stage, or the interactive setup window when no mode matches.
 * Uninstall runs in two processes. The installed executable copies itself to the temp folder and
 * starts that copy with --cleanup, passing the install id and its own process id. Quiet update
 * takes the updater lock, waits for the app to close, applies the embedded payload and may then
 * relaunch the app. Any exception is shown in a message box and the process exits with code 1.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

namespace ZalbeTra {
 public static class SetupProgram {
  [STAThread] public static int Main(string[] args){
   Application.EnableVisualStyles();Application.SetCompatibleTextRenderingDefault(false);
   try{
    // A third argument selects the language: any value other than "en" turns Chinese on.
    if(args.Length>1&&args[0]=="--review"){if(args.Length>2)SetupText.Chinese=args[2]!="en";using(var w=new SetupWindow(Installation.DefaultRoot,true))w.Review(args[1]);return 0;}
    if(args.Length>=2&&args[0]=="--update")return QuietUpdate(args);
    if(args.Length>0&&args[0]=="--uninstall"){
     var installed=Util.Json().Deserialize<InstallReceipt>(File.ReadAllText(Path.Combine(Installation.DefaultRoot,"installation.json")));
     if(Installation.Running(Installation.DefaultRoot))throw new Exception(SetupText.L("请先关闭 Ruxget，再卸载；任务和成品文件会保留。","Close Ruxget before uninstalling. Your tasks and downloaded files are kept."));
     if(MessageBox.Show(SetupText.L("卸载 Ruxget 程序和组件？\n\n任务记录、未完成数据和已下载文件会保留。","Uninstall Ruxget and its components?\n\nTask history, unfinished data and downloaded files are kept."),SetupText.L("卸载 Ruxget","Uninstall Ruxget"),MessageBoxButtons.YesNo,MessageBoxIcon.Question)!=DialogResult.Yes)return 0;
     // A uniquely named temp copy does the removal, so the executable being deleted is not the one
     // running.
     string copy=Path.Combine(Path.GetTempPath(),"Veldenor-Uninstall-"+Guid.NewGuid().ToString("N")+".exe");File.Copy(Application.ExecutablePath,copy);
     Process.Start(new ProcessStartInfo(copy,"--cleanup "+Util.Quote(installed.Id)+" "+Process.GetCurrentProcess().Id){UseShellExecute=false,CreateNoWindow=true});
     return 0;
    }
    // The id must be exactly 32 lowercase hex characters. An ArgumentException from GetProcessById
    // means the parent has already exited, so cleanup goes ahead. A parent still alive after 15
    // seconds aborts the cleanup.
    if(args.Length==3&&args[0]=="--cleanup"){int parent;if(!int.TryParse(args[2],out parent)||!Regex.IsMatch(args[1],"^[a-f0-9]{32}$"))throw new Exception(SetupText.L("卸载参数无效","Invalid uninstall arguments"));try{using(var p=Process.GetProcessById(parent))if(!p.WaitForExit(15000))throw new Exception(SetupText.L("请关闭原卸载窗口后重试","Close the other uninstall window and try again"));}catch(ArgumentException){}Installation.Uninstall(Installation.DefaultRoot,Registry.CurrentUser,args[1]);MessageBox.Show(SetupText.L("已卸载 Ruxget。下载记录和未完成数据保留在：\n","Ruxget was uninstalled. Download history and unfinished data are kept in:\n")+Path.Combine(Installation.DefaultRoot,"data"),"Ruxget");return 0;}
    using(var app=new SetupWindow(Installation.DefaultRoot,false))Application.Run(app);return 0;
   }catch(Exception e){MessageBox.Show(e.Message,SetupText.L("Ruxget 安装","Ruxget Setup"),MessageBoxButtons.OK,MessageBoxIcon.Information);return 1;}
  }
  static int QuietUpdate(string[] args){
   string root=Installation.DefaultRoot;string reg=null;int parent;
   // A non-numeric process id leaves parent at 0, which skips the parent wait below.
   int.TryParse(args[1],out parent);var rest=args.Skip(2).ToList();
   int startAt=rest.IndexOf("--start"),rootAt=rest.IndexOf("--root"),regAt=rest.IndexOf("--registry");
   // Arguments after --start are meant for the relaunched app, so --root and --registry are only
   // looked for before it. For example, "--update 42 --root D:\R --start --tab x" gives root D:\R
   // and startArgs ["--tab","x"].
   var updateArgs=startAt<0?rest:rest.Take(startAt).ToList();
   if(rootAt>=0&&rootAt+1<updateArgs.Count)root=Path.GetFullPath(updateArgs[rootAt+1]);
   if(regAt>=0&&regAt+1<updateArgs.Count)reg=updateArgs[regAt+1];
   // --after-update is stripped here because TryStart appends it again.
   bool start=startAt>=0;string[] startArgs=start?rest.Skip(startAt+1).Where(a=>a!="--after-update").ToArray():new string[0];
   string data=Path.Combine(root,"data"),staging=Path.Combine(data,"update"),mark=Path.Combine(staging,"applying.json");
   // If another updater already holds the lock, a pending start is passed on with RequestStart and
   // this process exits with 0.
   var acquired=Updater.TakeLock();if(acquired==null){if(start)Updater.RequestStart(data);return 0;}
   int exit=0;
   try{
    if(parent>0)try{using(var p=Process.GetProcessById(parent))p.WaitForExit(60000);}catch(ArgumentException){}
    // Polls every 500 ms for at most 90 seconds.
    var watch=System.Diagnostics.Stopwatch.StartNew();while(Installation.Running(root)&&watch.Elapsed.TotalSeconds<90)Thread.Sleep(500);
    if(Installation.Running(root))throw new Exception("Ruxget is still running");
    // Kill aria2c belonging to this install (identified by full path)
    foreach(var a in Process.GetProcessesByName("aria2c"))using(a)try{if(string.Equals(a.MainModule.FileName,Path.Combine(root,"bin","aria2c.exe"),StringComparison.OrdinalIgnoreCase)){a.Kill();a.WaitForExit(5000);}}catch{}
    // applying.json marks an update in progress. It is deleted on success and on failure.
    Directory.CreateDirectory(staging);File.WriteAllText(mark,Util.Json().Serialize(new{version=Updater.CurrentVersion,at=DateTime.UtcNow.ToString("o")}));
    // A --registry value names a subkey of HKCU, created if absent. Only that subkey is disposed,
    // not HKCU itself.
    using(var payload=typeof(SetupProgram).Assembly.GetManifestResourceStream("VeldenorPayload")){if(payload==null)throw new Exception("setup payload missing");var baseKey=reg==null?Registry.CurrentUser:Registry.CurrentUser.CreateSubKey(reg);try{Installation.Apply(root,baseKey,payload,Application.ExecutablePath,false);}finally{if(reg!=null)baseKey.Dispose();}}
    foreach(var file in new[]{"pending.json","failed.json","applying.json","launched.json"})try{File.Delete(Path.Combine(staging,file));}catch{}
    try{File.WriteAllText(Path.Combine(staging,"done.json"),Util.Json().Serialize(new{version=Updater.CurrentVersion,ok=true,at=DateTime.UtcNow.ToString("o")}));}catch{}
   }catch(Exception e){
    Updater.RecordFailure(data,Updater.CurrentVersion,e.Message);
    foreach(var f in new[]{mark,Path.Combine(staging,"launched.json")})try{File.Delete(f);}catch{}
    exit=1;
   }finally{acquired.Dispose();}
   // Runs after the lock is released, whether the update succeeded or failed.
   if(start||Updater.TakeStartRequest(data))TryStart(root,startArgs);
   return exit;
  }
  /// <summary>
  /// Starts the app with each argument quoted and --after-update appended. A missing exe or any
  /// launch failure is silently ignored.
  /// </summary>
  static void TryStart(string root,string[] args){
   try{string exe=Path.Combine(root,"Ruxget.exe");if(!File.Exists(exe))return;
    Process.Start(new ProcessStartInfo(exe,string.Join(" ",args.Concat(new[]{"--after-update"}).Select(Util.Quote))){UseShellExecute=false,WorkingDirectory=root}).Dispose();}
   catch{}
  }
 }
}
