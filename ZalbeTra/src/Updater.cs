/*
 * Checks a signed update manifest on a schedule, downloads and verifies the installer into an
 * update subfolder of the data folder, and launches it later. Check records the check time,
 * fetches and verifies the manifest, and streams the installer to a .partial file. Once the size
 * and SHA-256 match, it records pending.json. Pending revalidates that record on every read and
 * deletes stale state. Launch runs the installer after counting an unfinished earlier launch as a
 * failure, and marker files plus a named mutex carry state between this process and the installer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Diagnostics;
namespace ZalbeTra {
public class UpdateManifest { public string version,url,sha256,signature,notes; public long size; }
public class UpdatePending { public string version,file,sha256; }
public static class Updater{
 /// <summary>
 /// Verify rejects manifests that announce more than 80 MiB.
 /// </summary>
 const long MaxSize=80L*1024*1024;
 /// <summary>
 /// Pending drops an update once failed.json records this many attempts for its version.
 /// </summary>
 public const int MaxAttempts=3;
 /// <summary>
 /// Holds the manifest location, the prefix every download URL must start with, and the RSA public
 /// key in XML form that Verify checks each signature against.
 /// </summary>
 internal static string ManifestUrl="https://updates.example/update/ruxget.json", AllowedPrefix="https://updates.example/download/", PublicKey="<RSAKeyValue><Modulus>2YphrtOLG+TtkbGblAh5DhFp+Ymjn4jvfzqHzRoyQuhwImHTgE4afA3U50GOmBd16EDXFm748WrRSgQOewyci2bgFZPsVWrPf8kRiVnoq/X6eT/d/NsXkkXIgygiuzv90NFvip92MONuWzMGb2q5F/0l6d9ieo14Jnb7B1isMW/AsDX2HYw8AyB6Pg6NhCYwvoSjFt0XSbjBmpNDDAOqpefBJzk+7z2dZtgMKmprl+G/KG9xaSIJUoAmOL5RijLXcFzHLGW0EU8kKXHBjfXPWGofSvuPXWFe6Rh0LwBQu6j76UVXw5gMUhpxjRcO8w9um8guvDX2iH863/gxEyrZfrS4dNIgYjS/ubgqGA9wv8EUN76xC9XJaLdCB28evKsMyP1XmLGKFXCqlfy0Hcm0GduDcfQXs02tSfd2J7Xrta+joSq3u0GT3GkLnqccBN65y376nLhNtv8yWB+oEq+vnH+8Nqhs00DGXQvSbXhYEjV5QnJG6z3c3DxTdenPpLNJ</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
 /// <summary>
 /// The gate lock serializes Check calls within this process. CheckEvery is the minimum gap between
 /// unforced checks.
 /// </summary>
 internal static string CurrentVersion="0.4.108"; static readonly object gate=new object(); internal static TimeSpan CheckEvery=TimeSpan.FromHours(20);
 /// <summary>
 /// Adds TLS 1.2 to the enabled protocols before any member of this class makes a request.
 /// </summary>
 static Updater(){ System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Tls12; }
 static string Folder(string data){ return Path.Combine(data,"update"); }
 /// <summary>
 /// ReleaseMutex throws when the current thread does not own the mutex; that is ignored, and the
 /// handle is still disposed.
 /// </summary>
 public sealed class Lock:IDisposable{ readonly Mutex mutex; internal Lock(Mutex mutex){this.mutex=mutex;} public void Dispose(){try{mutex.ReleaseMutex();}catch{} mutex.Dispose();} }
 public const string LockName="Local\\Ruxget-Update";
 /// <summary>
 /// Waits up to two seconds, and an abandoned mutex counts as acquired. Returns null when another
 /// holder keeps the mutex; otherwise the caller owns the returned Lock and must dispose it.
 /// </summary>
 public static Lock TakeLock(){ var m=new Mutex(false,LockName); bool owned; try{owned=m.WaitOne(2000);}catch(AbandonedMutexException){owned=true;} if(owned)return new Lock(m); m.Dispose();return null;}
 /// <summary>
 /// True whenever a mutex with this name exists in the session, whether or not anyone holds it.
 /// </summary>
 public static bool Busy(){ Mutex m; if(!Mutex.TryOpenExisting(LockName,out m))return false;m.Dispose();return true;}
 public static void RequestStart(string data){ try{Directory.CreateDirectory(Folder(data));File.WriteAllText(Path.Combine(Folder(data),"start-requested"),DateTime.UtcNow.ToString("o"));}catch{} }
 /// <summary>
 /// The request file is deleted either way, and only one written within the last five minutes
 /// counts.
 /// </summary>
 public static bool TakeStartRequest(string data){ try{string path=Path.Combine(Folder(data),"start-requested"); if(!File.Exists(path))return false; bool fresh=DateTime.UtcNow-File.GetLastWriteTimeUtc(path)<TimeSpan.FromMinutes(5);File.Delete(path);return fresh;}catch{return false;} }
 /// <summary>
 /// Missing or unreadable settings default to updates being enabled.
 /// </summary>
 static bool Enabled(string data){ try{ string f=Path.Combine(data,"settings.json"); if(!File.Exists(f))return true; var s=Util.Json().Deserialize<Settings>(Util.SettingsText(File.ReadAllText(f,Encoding.UTF8))); return s==null || s.AutoUpdate; }catch{return true;} }
 /// <summary>
 /// Counts only when failed.json names the same version, and an entry without attempts counts as
 /// one.
 /// </summary>
 public static int Failures(string data,string version){ try{ string file=Path.Combine(Folder(data),"failed.json"); if(!File.Exists(file))return 0; var d=Util.Json().Deserialize<Dictionary<string,object>>(File.ReadAllText(file)); if(Util.Str(d,"version","")!=version)return 0; object n; return d.TryGetValue("attempts",out n)?Convert.ToInt32(n):1;}catch{return 0;} }
 /// <summary>
 /// Failures returns 0 for another version, so a record for a new version starts again at 1 and
 /// replaces the old one.
 /// </summary>
 public static void RecordFailure(string data,string version,string error){ try{Directory.CreateDirectory(Folder(data));int attempts=Failures(data,version)+1;File.WriteAllText(Path.Combine(Folder(data),"failed.json"),Util.Json().Serialize(new{version,attempts,error,at=DateTime.UtcNow.ToString("o")}));}catch{} }
 /// <summary>
 /// Removes the pending and failure records and every installer matching the name pattern. Any
 /// error silently stops the remaining cleanup.
 /// </summary>
 public static void Discard(string data){ try{ string folder=Folder(data); if(!Directory.Exists(folder)) return;
  foreach(var name in new[]{"pending.json","failed.json"}){ string path=Path.Combine(folder,name); if(File.Exists(path))File.Delete(path);}
  foreach(var installer in Directory.GetFiles(folder,"Ruxget-*-Setup.exe")) File.Delete(installer);}catch{} }
 /// <summary>
 /// Unparsable versions never count as newer. For example, 0.4.110 against 0.4.108 is true, and
 /// 0.4.108 against itself is false.
 /// </summary>
 public static bool Newer(string candidate,string current){ Version a; if(!Version.TryParse(candidate??"",out a)) return false; Version b; if(!Version.TryParse(current??"",out b)) return false; return a>b; }
 /// <summary>
 /// This is the exact text the signature covers: a fixed prefix, then the version, URL, size and
 /// lowercase hash on separate lines. Changing any of them invalidates the signature.
 /// </summary>
 public static string Signed(UpdateManifest m){ return "ruxget-update\n"+m.version+"\n"+m.url+"\n"+m.size+"\n"+(m.sha256??"").ToLowerInvariant(); }
 /// <summary>
 /// Before the signature is checked, the manifest is rejected if the signature is missing or the
 /// hash is not 64 hex digits. It is also rejected if the size is outside 1..MaxSize, or if the URL
 /// lacks the allowed prefix or contains CR, LF, a quote, a backslash or "..". Any exception,
 /// including bad base64, returns false.
 /// </summary>
 public static bool Verify(UpdateManifest m){ try{ if(m==null||string.IsNullOrEmpty(m.signature)||!Regex.IsMatch(m.sha256??"","^[0-9a-fA-F]{64}$")||m.size<=0||m.size>MaxSize) return false; if(!(m.url??"").StartsWith(AllowedPrefix,StringComparison.Ordinal)||m.url.IndexOfAny(new[]{'\r','\n','"','\\'})>=0||m.url.Contains("..")) return false; using(var key=new RSACryptoServiceProvider()){ key.PersistKeyInCsp=false; key.FromXmlString(PublicKey); return key.VerifyData(Encoding.UTF8.GetBytes(Signed(m)),"SHA256",Convert.FromBase64String(m.signature)); }}catch{return false;} }
 static string Sha256(string file){ using(var h=SHA256.Create()) using(var s=File.OpenRead(file)) return BitConverter.ToString(h.ComputeHash(s)).Replace("-","").ToLowerInvariant(); }
 /// <summary>
 /// Redirects are disabled, so only the requested URL answers. Loopback URLs bypass the proxy.
 /// </summary>
 static HttpWebRequest Request(string url,string proxy,int timeout){ var r=(HttpWebRequest)WebRequest.Create(url); r.Timeout=timeout; r.ReadWriteTimeout=timeout; r.AllowAutoRedirect=false; r.KeepAlive=false; r.UserAgent="Ruxget/"+CurrentVersion; r.Proxy=string.IsNullOrEmpty(proxy)||new Uri(url).IsLoopback?null:new WebProxy(proxy); return r; }
 /// <summary>
 /// Disabled updating clears any downloaded state. The check time is written before the fetch, so a
 /// failed fetch still waits CheckEvery before the next unforced attempt.
 /// </summary>
 public static string Check(string data,bool enabled,string proxy,bool force=false){ lock(gate){ if(!enabled){ Discard(data); return "off";} string folder=Folder(data); string checkedFile=Path.Combine(folder,"checked.txt"); Directory.CreateDirectory(folder); DateTime last; if(!force&&File.Exists(checkedFile)&&DateTime.TryParse(File.ReadAllText(checkedFile),null,System.Globalization.DateTimeStyles.RoundtripKind,out last)&&DateTime.UtcNow-last<CheckEvery)return "recent"; File.WriteAllText(checkedFile,DateTime.UtcNow.ToString("o"));
  // At most 16384 characters of the manifest are read, and anything longer is cut off before
  // parsing.
  UpdateManifest m; try{ using(var response=(HttpWebResponse)Request(ManifestUrl,proxy,15000).GetResponse()) using(var reader=new StreamReader(response.GetResponseStream(),Encoding.UTF8)){ if(response.StatusCode!=HttpStatusCode.OK)return "failed: "+(int)response.StatusCode; var buffer=new char[16384]; int count=reader.ReadBlock(buffer,0,buffer.Length); m=Util.Json().Deserialize<UpdateManifest>(new string(buffer,0,count));}}catch(Exception error){return "failed: "+error.Message;}
  // A still-valid pending installer for the same version skips the download.
  if(!Verify(m))return "invalid"; if(!Newer(m.version,CurrentVersion))return "current"; var old=Pending(data); if(old!=null&&old.version==m.version)return "ready";
  // The file name keeps only the digits and dots of the version, the characters that Pending's
  // name pattern allows. Bytes beyond the announced size abort the transfer. The partial file is
  // moved into place only after its length and hash match, and pending.json is written last. On
  // any failure the partial file is deleted.
  string file="Ruxget-"+Regex.Replace(m.version,"[^0-9.]","")+"-Setup.exe"; string target=Path.Combine(folder,file),partial=target+".partial"; try{ using(var response=(HttpWebResponse)Request(m.url,proxy,30000).GetResponse()){ if(response.StatusCode!=HttpStatusCode.OK)return "failed: "+(int)response.StatusCode; using(var source=response.GetResponseStream()) using(var output=File.Create(partial)){ var buffer=new byte[81920]; long total=0; int read; while((read=source.Read(buffer,0,buffer.Length))>0){ total+=read; if(total>m.size)throw new IOException("larger than announced"); output.Write(buffer,0,read);} } } if(new FileInfo(partial).Length!=m.size||Sha256(partial)!=m.sha256.ToLowerInvariant())throw new IOException("size or checksum differs"); if(File.Exists(target))File.Delete(target); File.Move(partial,target); File.WriteAllText(Path.Combine(folder,"pending.json"),Util.Json().Serialize(new UpdatePending{version=m.version,file=file,sha256=m.sha256.ToLowerInvariant()})); return "downloaded";}catch(Exception error){try{File.Delete(partial);}catch{} return "failed: "+error.Message;} } }
 /// <summary>
 /// A record survives only if its file name matches the pattern and its version is newer than this
 /// build, or equal to it with applying.json naming it. It also needs fewer than MaxAttempts
 /// recorded failures and a file whose hash still matches. Otherwise the record, the installer and
 /// the applying marker are deleted.
 /// </summary>
 public static UpdatePending Pending(string data){ try{ string folder=Folder(data),p=Path.Combine(folder,"pending.json"); if(!File.Exists(p))return null; var item=Util.Json().Deserialize<UpdatePending>(File.ReadAllText(p)); string target=(item!=null&&Regex.IsMatch(item.file??"","^Ruxget-[0-9.]+-Setup\\.exe$"))?Path.Combine(folder,item.file):null; string applyFile=Path.Combine(folder,"applying.json"); bool applying=item!=null&&item.version==CurrentVersion&&File.Exists(applyFile)&&File.ReadAllText(applyFile).Contains("\""+item.version+"\""); if(target!=null&&(Newer(item.version,CurrentVersion)||applying)&&Failures(data,item.version)<MaxAttempts&&File.Exists(target)&&Sha256(target)==item.sha256)return item; File.Delete(p); if(target!=null&&File.Exists(target))File.Delete(target); try{File.Delete(applyFile);}catch{} return null;}catch{return null;} }
 /// <summary>
 /// A launched marker older than 30 seconds is taken as an unfinished setup and recorded as a
 /// failure. When start is true, any earlier failure blocks the launch. The installer gets --update
 /// with this process id, plus --start and the original arguments when starting.
 /// </summary>
 public static bool Launch(string data,bool start,string[] startArgs){ if(Busy())return false; if(!Enabled(data)){Discard(data);return false;} string launchedFile=Path.Combine(Folder(data),"launched.json"); try{ if(File.Exists(launchedFile)&&DateTime.UtcNow-File.GetLastWriteTimeUtc(launchedFile)>TimeSpan.FromSeconds(30)){ var marker=Util.Json().Deserialize<Dictionary<string,object>>(File.ReadAllText(launchedFile)); File.Delete(launchedFile); RecordFailure(data,Util.Str(marker,"version",""),"the setup did not finish"); } }catch{} var p=Pending(data); if(p==null||(start&&Failures(data,p.version)>0))return false; try{ File.WriteAllText(launchedFile,Util.Json().Serialize(new{version=p.version,at=DateTime.UtcNow.ToString("o")})); var args=new List<string>{"--update",Process.GetCurrentProcess().Id.ToString()}; if(start){args.Add("--start");args.AddRange(startArgs??new string[0]);} using(var process=Process.Start(new ProcessStartInfo(Path.Combine(Folder(data),p.file),string.Join(" ",args.Select(Util.Quote).ToArray())){UseShellExecute=false,CreateNoWindow=true,WorkingDirectory=Folder(data)})) return true;}catch{ return false; } }
 /// <summary>
 /// Returns a notice only when done.json names this build's version. The marker and any leftover
 /// installers are deleted either way.
 /// </summary>
 public static string TakeDoneNotice(string data){ try{ string notice=Path.Combine(Folder(data),"done.json"); if(!File.Exists(notice))return null; var marker=Util.Json().Deserialize<Dictionary<string,object>>(File.ReadAllText(notice)); File.Delete(notice); foreach(var installer in Directory.GetFiles(Folder(data),"Ruxget-*-Setup.exe")) try{File.Delete(installer);}catch{} return Util.Str(marker,"version","")==CurrentVersion?"已更新到 "+CurrentVersion:null;}catch{return null;} }
}
}
