using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
namespace ZalbeTra {
static class Util {
  // Page messages reach 3 MiB and thumbs pushes carry up to 40 base64 covers, far above the
  // serializer's default limit.
  public static JavaScriptSerializer Json(){return new JavaScriptSerializer{MaxJsonLength=int.MaxValue};}
  public static string Str(IDictionary<string,object> d,string key,string fallback=null){object raw;return d.TryGetValue(key,out raw)&&raw!=null?Convert.ToString(raw,CultureInfo.InvariantCulture):fallback;}
  public static bool Bool(IDictionary<string,object> d,string key){object raw;return d.TryGetValue(key,out raw)&&(raw is bool?(bool)raw:"true".Equals(raw as string,StringComparison.OrdinalIgnoreCase));}
  /// <summary>
  /// The folder of the running program; tests point it elsewhere.
  /// </summary>
  public static string Root{get;internal set;}=AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar,Path.AltDirectorySeparatorChar);
  // One pipe per install folder and user, so two installs or two users never answer each other.
  public static string PipeName{get{using(var sha=SHA256.Create())return "ruxget-"+string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(Root.ToLowerInvariant()+"|"+Environment.UserName.ToLowerInvariant())).Take(6).Select(b=>b.ToString("x2")));}}
  /// <summary>
  /// Writes path+".tmp", then swaps it in; the previous file stays as path+".bak", which readers
  /// fall back to.
  /// </summary>
  public static void Atomic(string path,object value){
    string temp=path+".tmp";var bytes=new UTF8Encoding(false).GetBytes(Json().Serialize(value));
    Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
    using(var stream=new FileStream(temp,FileMode.Create,FileAccess.Write,FileShare.None)){stream.Write(bytes,0,bytes.Length);stream.Flush(true);}
    if(File.Exists(path))File.Replace(temp,path,path+".bak");else File.Move(temp,path);
  }
  // One line of at most 300 characters for status bars, notices and pipe replies.
  public static string SafeError(string message){
    string text=Regex.Replace(message??"",@"[\s\p{Cc}]+"," ").Trim();
    if(text.Length==0)return "操作失败";
    return text.Length>300?text.Substring(0,299)+"…":text;
  }
  /// <summary>
  /// The task's folder, plus a type subfolder when it is categorized.
  /// </summary>
  public static string OutputFolder(Download job,object unused){
    string folder=job.Destination??"";
    if(!job.Categorize)return folder;
    return Path.Combine(folder,Category(job));
  }
  static string Category(Download job){
    if(job.Kind=="video"||job.Kind=="tracks")return "视频";
    if(job.Kind=="audio")return "音乐";
    if(TorrentInfo.IsBt(job))return "BT 下载";
    // The title names the saved file and stays put, so the folder does not move once a file exists.
    string name=!string.IsNullOrEmpty(job.Title)?job.Title:!string.IsNullOrEmpty(job.File)?job.File:job.Url??"";
    Uri link;if(string.IsNullOrEmpty(job.Title)&&string.IsNullOrEmpty(job.File)&&Uri.TryCreate(name,UriKind.Absolute,out link))name=link.AbsolutePath;
    int dot=name.LastIndexOf('.');string ext=dot<0?"":name.Substring(dot).ToLowerInvariant();
    if(new[]{".zip",".rar",".7z",".tar",".gz",".tgz",".bz2",".xz"}.Contains(ext))return "压缩包";
    if(new[]{".exe",".msi"}.Contains(ext))return "程序";
    if(new[]{".pdf",".doc",".docx",".xls",".xlsx",".ppt",".pptx",".txt",".rtf",".epub",".csv",".md"}.Contains(ext))return "文档";
    if(new[]{".mp4",".mkv",".webm",".avi",".mov",".flv",".m4v"}.Contains(ext))return "视频";
    if(new[]{".mp3",".m4a",".flac",".wav",".ogg",".opus",".aac"}.Contains(ext))return "音乐";
    if(ext==".torrent")return "BT 下载";
    return "其他";
  }
  // Seconds as "m:ss" or "h:mm:ss"; anything that is not a number gives "".
  public static string Duration(object value){
    double seconds;
    if(value==null||value is bool||!double.TryParse(Convert.ToString(value,CultureInfo.InvariantCulture),NumberStyles.Float,CultureInfo.InvariantCulture,out seconds)||seconds<0||seconds>1e9)return "";
    long s=(long)Math.Round(seconds);
    return s>=3600?(s/3600)+":"+(s%3600/60).ToString("00")+":"+(s%60).ToString("00"):(s/60)+":"+(s%60).ToString("00");
  }
  /// <summary>
  /// Empty means direct and "system" follows the system; anything else must be a bare
  /// http/https address with a host (aria2 takes no other proxy).
  /// </summary>
  public static void CheckProxy(string proxy){
    string text=(proxy??"").Trim();
    if(text.Length==0||text.Equals("system",StringComparison.OrdinalIgnoreCase))return;
    Uri uri;
    if(!Uri.TryCreate(text,UriKind.Absolute,out uri)||!new[]{"http","https"}.Contains(uri.Scheme)||string.IsNullOrEmpty(uri.Host)||uri.AbsolutePath!="/"||uri.Query.Length>0||uri.Fragment.Length>0)
      throw new Exception("代理地址无效，请填写 http://主机:端口；填 system 跟随系统，留空直连");
  }
  public static string SettingsText(string fileText){
    string text=(fileText??"").TrimStart('\uFEFF');
    return text.Trim().Length==0?"{}":text;
  }
  /// <summary>
  /// A title that is also a valid Windows file name.
  /// </summary>
  public static string Name(string text){
    var chars=(text??"").Select(c=>char.IsControl(c)||"<>:\"/\\|?*".IndexOf(c)>=0?'_':c).ToArray();
    string name=new string(chars).Trim(' ','.');
    if(name.Length>180)name=name.Substring(0,char.IsHighSurrogate(name[179])?179:180).TrimEnd(' ','.');
    if(name.Length==0)return "下载";
    // Device names stay reserved on Windows even with an extension.
    return Regex.IsMatch(name,@"^(con|prn|aux|nul|com[1-9]|lpt[1-9])(\..*)?$",RegexOptions.IgnoreCase)?"_"+name:name;
  }
  /// <summary>
  /// Quotes one argument so CommandLineToArgvW reads it back unchanged.
  /// </summary>
  public static string Quote(string arg){
    arg=arg??"";
    // A single quote is quoted too: Mono's process start reads it as a shell quote.
    if(arg.Length>0&&arg.IndexOfAny(new[]{' ','\t','\n','\v','"','\''})<0)return arg;
    var b=new StringBuilder("\"");
    for(int i=0;i<arg.Length;i++){
      int slashes=0;while(i<arg.Length&&arg[i]=='\\'){slashes++;i++;}
      // Backslashes are doubled only before a quote or the closing quote.
      if(i==arg.Length){b.Append('\\',slashes*2);break;}
      if(arg[i]=='"')b.Append('\\',slashes*2+1).Append('"');else b.Append('\\',slashes).Append(arg[i]);
    }
    return b.Append('"').ToString();
  }
  public static bool InDirectory(string path,string root){
    char[] seps={Path.DirectorySeparatorChar,Path.AltDirectorySeparatorChar};
    string full=Path.GetFullPath(path).TrimEnd(seps),top=Path.GetFullPath(root).TrimEnd(seps);
    return full.Equals(top,StringComparison.OrdinalIgnoreCase)||full.StartsWith(top+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase);
  }
  /// <summary>
  /// A download link: absolute http, https or ftp without user info, or a magnet link.
  /// </summary>
  public static Uri Url(string text){
    string value=(text??"").Trim();Uri uri;
    if(value.Length==0||value.Length>16384||!Uri.TryCreate(value,UriKind.Absolute,out uri))throw new Exception("链接无效，请输入 http、https、ftp 下载地址或磁力链接");
    if(uri.Scheme=="magnet"){if(!value.StartsWith("magnet:?",StringComparison.OrdinalIgnoreCase))throw new Exception("链接无效，请输入完整的 magnet:? 磁力链接");return uri;}
    if(!new[]{"http","https","ftp"}.Contains(uri.Scheme)||string.IsNullOrEmpty(uri.Host))throw new Exception("链接无效，请输入 http、https、ftp 下载地址或磁力链接");
    if(uri.UserInfo.Length>0)throw new Exception("链接无效，不支持在链接中填写用户名和密码");
    return uri;
  }
}
}
