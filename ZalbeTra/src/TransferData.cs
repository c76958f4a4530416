/*
 * Turns raw progress data into a shared TransferInfo on each Download, then derives display text,
 * piece-map segments and a progress bar from it. The data comes either as key/value dictionaries
 * (file and torrent jobs) or as JSON text (video jobs). FileStatus and VideoStatus overwrite the
 * job's TransferInfo, progress and speed on each update, and Complete pins the totals to the
 * finished file's size. Remaining, ResumeText, MissingStarts and Segments only read that state.
 * MissingStarts and Segments first require the total, piece length, piece count and bitfield
 * length to agree, and -1 stands for unknown throughout.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;
namespace ZalbeTra {
public class TransferInfo {
 /// <summary>
 /// A value of -1 marks a figure that was not reported or could not be computed, so readers test
 /// for negatives rather than zero.
 /// </summary>
 public long Total=-1,Completed=-1,Speed=-1,Eta=-1,PieceLength;
 public int Connections=-1,Pieces,FragmentIndex=-1,FragmentCount=-1;
 /// <summary>
 /// Null means resumability is not yet known, and ResumeText gives true, false and null separate
 /// texts.
 /// </summary>
 public bool? Resume;
 /// <summary>
 /// Bitfield is hex text with one character per four pieces, highest bit first, so piece p is bit
 /// 8&gt;&gt;(p%4) of character p/4.
 /// </summary>
 public string Bitfield="", Scope="";
 public bool Estimated;
}
public class DownloadSegment {
 public int Number; public long Start,End,Completed;
 public long Length{ get{return End-Start;} }
 public double Percent{ get{return Length<=0?0:100d*Completed/Length;} }
}
public static class TransferData {
 static readonly CultureInfo Invariant=CultureInfo.InvariantCulture;
 /// <summary>
 /// Accepts any non-bool value whose invariant text parses as a decimal in 0..long.MaxValue and
 /// truncates fractions, so "12.9" gives 12. A missing key, null, true, a negative number or "abc"
 /// gives -1.
 /// </summary>
 public static long Number(IDictionary<string,object> data,string key){ object raw; decimal value; return data.TryGetValue(key,out raw)&&raw!=null&&!(raw is bool)&&decimal.TryParse(Convert.ToString(raw,Invariant),NumberStyles.Float,Invariant,out value)&&value>=0&&value<=long.MaxValue?(long)value:-1;}
 /// <summary>
 /// Total falls back from the reported length to the metadata size, then to 0 only for a complete
 /// job with nothing downloaded, and otherwise -1. A total below Completed is discarded. Progress
 /// is capped at 100, and a complete job with an unknown total still shows 100. Connections and
 /// Pieces are clamped into int range.
 /// </summary>
 public static void FileStatus(Download job,IDictionary<string,object> data){ var status=job.Transfer??(job.Transfer=new TransferInfo()); long reported=Number(data,"totalLength"); status.Completed=Number(data,"completedLength"); status.Speed=Number(data,"downloadSpeed"); status.Total=reported>0?reported:job.HasMetadata&&job.ExpectedSize>=0?job.ExpectedSize:Util.Str(data,"status","")=="complete"&&status.Completed==0?0:-1; if(status.Total>=0&&status.Completed>status.Total)status.Total=-1; status.Estimated=false; status.Scope=""; status.Connections=(int)Math.Min(int.MaxValue,Number(data,"connections")); status.PieceLength=Number(data,"pieceLength"); status.Pieces=(int)Math.Min(int.MaxValue,Math.Max(0,Number(data,"numPieces"))); status.Bitfield=Util.Str(data,"bitfield",""); status.Eta=Estimate(status.Total,status.Completed,status.Speed); job.Progress=status.Total>0&&status.Completed>=0?Math.Min(100d,100d*status.Completed/status.Total):(Util.Str(data,"status","")=="complete"?100:0); job.Speed=status.Speed>=0?Bytes(status.Speed)+"/s":""; }
 /// <summary>
 /// Malformed JSON or a null result leaves the job untouched. When total_bytes is missing,
 /// total_bytes_estimate is used and Estimated is set. The piece fields are reset so that earlier
 /// piece data is not reused. Progress is capped at 99 here, so 50 of 50 bytes yields 99.
 /// </summary>
 public static void VideoStatus(Download job,string json){ Dictionary<string,object> info; try{info=Util.Json().Deserialize<Dictionary<string,object>>(json);}catch{return;} if(info==null)return; string title=Util.Str(info,"title",""); if(job.AutoName&&!string.IsNullOrEmpty(title))job.Title=Util.Name(title); var status=job.Transfer??(job.Transfer=new TransferInfo()); status.Scope=Util.Str(info,"vcodec","")=="none"?"当前声音轨":Util.Str(info,"acodec","")=="none"?"当前画面轨":"当前媒体"; status.Completed=Number(info,"downloaded_bytes"); status.Total=Number(info,"total_bytes"); status.Estimated=false; if(status.Total<0){status.Total=Number(info,"total_bytes_estimate"); status.Estimated=status.Total>=0;} if(status.Total>=0&&status.Completed>status.Total)status.Total=-1; status.Speed=Number(info,"speed"); status.Eta=Number(info,"eta"); status.FragmentIndex=(int)Math.Min(int.MaxValue,Number(info,"fragment_index")); status.FragmentCount=(int)Math.Min(int.MaxValue,Number(info,"fragment_count")); status.Bitfield=""; status.Pieces=0; status.PieceLength=0; status.Connections=-1; status.Resume=null; job.Progress=status.Total>0&&status.Completed>=0?Math.Min(99.0,100d*status.Completed/status.Total):0; job.Speed=status.Speed>=0?Bytes(status.Speed)+"/s":""; job.Stage=status.Scope=="当前声音轨"?"正在下载声音":status.Scope=="当前画面轨"?"正在下载画面":"正在下载内容"; }
 /// <summary>
 /// When the file exists, its length replaces both Total and Completed; an IOException leaves the
 /// earlier values. WebMark.File and the reset of Eta, speed and connections run either way.
 /// </summary>
 public static void Complete(Download job){ var status=job.Transfer??(job.Transfer=new TransferInfo()); try{if(File.Exists(job.File)){status.Total=status.Completed=new FileInfo(job.File).Length;status.Estimated=false;}}catch(IOException){} WebMark.File(job.File,job.Url); status.Eta=0; status.Speed=0; status.Connections=0; status.Scope=""; }
 /// <summary>
 /// Returns seconds rounded up: total 1000, done 400 and speed 250 gives ceil(2.4) = 3.
 /// Inconsistent input or a speed of zero returns -1.
 /// </summary>
 public static long Estimate(long total,long done,long speed){ if(total<0||done<0||done>total||speed<=0)return -1; double eta=Math.Ceiling((double)(total-done)/speed); return eta<long.MaxValue?(long)eta:-1; }
 /// <summary>
 /// Divides by 1024 until the number is below 1024 or the unit reaches PiB. Bytes print without
 /// decimals and larger units with up to two, so 1536 gives "1.5 KiB".
 /// </summary>
 public static string Bytes(long value){ if(value<0)return "未知"; string[] units={"B","KiB","MiB","GiB","TiB","PiB"}; double number=value; int unit=0; while(number>=1024&&unit<units.Length-1){number/=1024;unit++;} return number.ToString(unit==0?"0":"0.##",Invariant)+" "+units[unit]; }
 /// <summary>
 /// Status checks come before the stage and ETA checks, so only a downloading job can show an
 /// estimate. File and torrent jobs recompute the ETA from their totals, while video jobs use the
 /// reported Eta. For example, 3725 seconds prints as 1 hour 2 minutes.
 /// </summary>
 public static string Remaining(Download job){ if(TorrentInfo.IsBt(job)&&(job.Stage??"").Contains("正在保存"))return "正在收尾"; if(job.Status=="等待节点")return "等待节点重试"; if(job.Status=="等待选文件")return "等待选择文件"; if(job.Status=="已完成")return "已完成"; if(job.Status=="已暂停"||job.Status=="正在暂停")return "已暂停"; if(job.Status=="排队中"||job.Status=="等待下载")return "等待开始"; if(job.Status=="准备组件")return "准备组件中"; if(job.Status!="下载中")return "—"; if((job.Stage??"").Contains("合并")||(job.Stage??"").Contains("转换")||(job.Stage??"").Contains("整理"))return "正在整理"; var status=job.Transfer??new TransferInfo(); long eta=(job.Kind=="file"||TorrentInfo.IsBt(job))?Estimate(status.Total,status.Completed,status.Speed):status.Eta; if(eta<0||status.Speed<=0)return "计算中"; if(eta<60)return "约 "+eta+" 秒"; if(eta<3600)return "约 "+eta/60+" 分 "+eta%60+" 秒"; if(eta<86400)return "约 "+eta/3600+" 小时 "+(eta%3600)/60+" 分"; return "约 "+(eta/86400)+" 天"; }
 /// <summary>
 /// An ETag with the weak W/ prefix does not count, but a Modified value on its own does.
 /// </summary>
 public static bool HasVersion(Download job){ return !string.IsNullOrEmpty(job.ETag)&&!job.ETag.StartsWith("W/")||!string.IsNullOrEmpty(job.Modified); }
 /// <summary>
 /// Resume true is reported as fully supported only when HasVersion finds a strong ETag or a
 /// Modified value.
 /// </summary>
 public static string ResumeText(Download job){ if(TorrentInfo.IsBt(job))return job.HasMetadata?"支持（分块校验）":"获取信息后确认"; if(job.Kind!="file")return "取决于源站"; var status=job.Transfer??new TransferInfo(); return status.Resume==true&&HasVersion(job)?"支持":status.Resume==true?"无法安全续传":status.Resume==false?"不支持":"尚未确认"; }
 /// <summary>
 /// For each of up to groups equal sections of the piece list, returns the byte offset of that
 /// section's first missing piece; a fully present section adds nothing. Any mismatch among the
 /// total, piece length, piece count or bitfield length gives an empty array. For example, 10
 /// pieces in 2 groups with bitfield "F7C0" gives sections 0-4 and 5-9. Only piece 4 is unset, so
 /// the result is [4*PieceLength].
 /// </summary>
 public static long[] MissingStarts(TransferInfo status,int groups){ if(status==null||status.Total<=0||status.PieceLength<=0||status.Pieces<=0||status.Pieces>4000000||(status.Total-1)/status.PieceLength+1!=status.Pieces)return new long[0]; if(status.Bitfield==null||status.Bitfield.Length!=(status.Pieces+7)/8*2||status.Bitfield.Any(c=>!Uri.IsHexDigit(c)))return new long[0]; var starts=new List<long>(); int numberOfGroups=Math.Max(1,Math.Min(groups,status.Pieces)); for(int section=0;section<numberOfGroups;section++){int first=(int)((long)section*status.Pieces/numberOfGroups),last=(int)((long)(section+1)*status.Pieces/numberOfGroups); for(int piece=first;piece<last;piece++){int nibble=Convert.ToInt32(status.Bitfield[piece/4].ToString(),16),bit=8>>piece%4; if((nibble&bit)==0){starts.Add(piece*status.PieceLength);break;}}} return starts.ToArray(); }
 /// <summary>
 /// Splits the byte range into at most 16 segments by piece index and adds up the bytes of the set
 /// pieces in each; the last piece counts only the remainder. Torrents use ExpectedSize as their
 /// total. A completed job with every torrent file selected counts all pieces without needing a
 /// bitfield. For example, total 2500 with piece length 1000 gives 3 pieces and segments of 1000,
 /// 1000 and 500 bytes.
 /// </summary>
 public static DownloadSegment[] Segments(Download job){ var status=job.Transfer; long total=TorrentInfo.IsBt(job)?job.ExpectedSize:status==null?-1:status.Total; if((job.Kind!="file"&&!TorrentInfo.IsBt(job))||status==null||total<=0||status.PieceLength<=0||status.Pieces<=0||status.Pieces>4000000||(total-1)/status.PieceLength+1!=status.Pieces)return new DownloadSegment[0]; bool completed=job.Status=="已完成"&&status.Completed==status.Total&&(!TorrentInfo.IsBt(job)||(job.BtFiles??new TorrentFileInfo[0]).All(f=>f.Selected)); if(!completed&&(status.Bitfield==null||status.Bitfield.Length!=(status.Pieces+7)/8*2||status.Bitfield.Any(c=>!Uri.IsHexDigit(c))))return new DownloadSegment[0]; int groups=Math.Min(16,status.Pieces); var sections=new List<DownloadSegment>(); for(int group=0;group<groups;group++){int first=(int)((long)group*status.Pieces/groups),last=(int)((long)(group+1)*status.Pieces/groups); var part=new DownloadSegment{Number=group+1,Start=first*status.PieceLength,End=last==status.Pieces?total:last*status.PieceLength}; for(int piece=first;piece<last;piece++){if(!completed){int nibble=Convert.ToInt32(status.Bitfield[piece/4].ToString(),16),bit=8>>piece%4;if((nibble&bit)==0)continue;} part.Completed+=piece==status.Pieces-1?total-piece*status.PieceLength:status.PieceLength;} sections.Add(part);} return sections.ToArray(); }
}
class DownloadProgress : Control {
 /// <summary>
 /// Value is a percent, and the fill is drawn only when Known is set and Value is positive.
 /// Complete selects the darker fill colour.
 /// </summary>
 public double Value; public bool Complete; public bool Known;
 public DownloadProgress(){DoubleBuffered=true; BackColor=Color.FromArgb(244,240,228);AccessibleName="总下载进度";}
 /// <summary>
 /// The track is 4 pixels tall at y=8, and the fill is clamped to 0-100 percent with a width of at
 /// least one pixel. For example, a width of 200 and a Value of 37.5 give a fill 75 pixels wide.
 /// </summary>
 protected override void OnPaint(PaintEventArgs e){base.OnPaint(e);Rectangle bar=new Rectangle(0,8,Math.Max(1,Width),4);using(var gray=new SolidBrush(Color.FromArgb(226,220,201)))e.Graphics.FillRectangle(gray,bar);if(Known&&Value>0){bar.Width=Math.Max(1,(int)(bar.Width*Math.Min(100,Math.Max(0,Value))/100));using(var green=new SolidBrush(Complete?Color.FromArgb(62,90,44):Color.FromArgb(154,177,89)))e.Graphics.FillRectangle(green,bar);}}
}
}
