using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
namespace ZalbeTra {
/// <summary>
/// Opens a finished file or its folder with the system shell. Returns the error text, or null
/// when it worked.
/// </summary>
static class SavedFile {
  static bool Windows{get{return Environment.OSVersion.Platform==PlatformID.Win32NT;}}
  // Programs and scripts that a browser request may not start; the desktop window can.
  static readonly string[] Programs={".exe",".msi",".bat",".cmd",".com",".scr",".pif",".ps1",".vbs",".vbe",".js",".jse",".wsf",".hta",".lnk",".reg",".cpl",".jar"};
  public static string Open(string file,string url,bool fromUi){
    string missing=Missing(file);if(missing!=null)return missing;
    if(!fromUi&&Programs.Contains(Path.GetExtension(file).ToLowerInvariant()))return "程序文件请在 Ruxget 桌面版中打开";
    // The mark is written again first, so the shell still checks a file whose mark was lost.
    WebMark.File(file,url);
    return Shell(file,null);
  }
  public static string Reveal(string file){
    string missing=Missing(file);if(missing!=null)return missing;
    return Windows?Shell("explorer.exe","/select,"+Util.Quote(Path.GetFullPath(file))):Shell(Path.GetDirectoryName(Path.GetFullPath(file)),null);
  }
  static string Missing(string file){
    if(string.IsNullOrEmpty(file))return "还没有可打开的文件";
    // A torrent of several files is saved as a folder.
    return File.Exists(file)||Directory.Exists(file)?null:"文件已不存在，可能已被移动或删除";
  }
  static string Shell(string target,string arguments){
    try{
      if(Windows)Process.Start(new ProcessStartInfo(target,arguments??""){UseShellExecute=true})?.Dispose();
      else{
        // Other systems have no shell verb; xdg-open picks the desktop's default program.
        string opener=(Environment.GetEnvironmentVariable("PATH")??"").Split(Path.PathSeparator).Select(d=>Path.Combine(d,"xdg-open")).FirstOrDefault(File.Exists);
        if(opener==null)return "系统里没有可以打开文件的程序";
        Process.Start(new ProcessStartInfo(opener,Util.Quote(target)){UseShellExecute=false})?.Dispose();
      }
      return null;
    }catch(Exception ex){return "无法打开："+Util.SafeError(ex.Message);}
  }
}
static class WebMark {
  /// <summary>
  /// Marks a downloaded file as coming from the internet, as Windows does (the Zone.Identifier
  /// stream). File systems without streams, and other systems, are left alone.
  /// </summary>
  public static void File(string file,string url){
    if(string.IsNullOrEmpty(file)||Environment.OSVersion.Platform!=PlatformID.Win32NT)return;
    try{
      if(!System.IO.File.Exists(file))return;
      // The \\?\ form lets .NET Framework open a named stream.
      string stream=@"\\?\"+Path.GetFullPath(file)+":Zone.Identifier";
      string text="[ZoneTransfer]\r\nZoneId=3\r\n"+(string.IsNullOrEmpty(url)?"":"HostUrl="+url+"\r\n");
      System.IO.File.WriteAllText(stream,text,Encoding.ASCII);
    }catch(Exception){}
  }
}
static class Netdisk {
  static readonly byte[] Purpose=Encoding.UTF8.GetBytes("Ruxget.Netdisk");
  /// <summary>
  /// Sealed for the current user only (DPAPI on Windows; Mono keeps a per-user key pair under
  /// ~/.config/.mono/keypairs, checked to work here).
  /// </summary>
  public static string Protect(string value){
    return Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(value),Purpose,DataProtectionScope.CurrentUser));
  }
  public static string Cookie(Download job){
    try{return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(job.NetdiskCookie??""),Purpose,DataProtectionScope.CurrentUser));}
    catch(Exception){throw new Exception("网盘授权信息已失效，请重新授权");}
  }
}
static class Routes {
  /// <summary>
  /// One link a line: blank lines are skipped and a repeated link is kept once. Only the first 100
  /// links are taken, as the batch dialog says.
  /// </summary>
  public static List<string> SplitBatch(string text){
    return (text??"").Split(new[]{"\r\n","\n","\r"},StringSplitOptions.None).Select(l=>l.Trim()).Where(l=>l.Length>0).Distinct(StringComparer.Ordinal).Take(100).ToList();
  }
}
}
