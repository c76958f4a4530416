using System.Linq;
namespace ZalbeTra {
/// <summary>
/// One task as kept in tasks.json. Public fields only, so JavaScriptSerializer round-trips it.
/// </summary>
public class Download {
  public string Id, Status, Kind, Title, Url, Stage, Speed, File, Error, BtReason, BtAdvice;
  public TransferInfo Transfer;
  public double Progress;
  public TorrentFileInfo[] BtFiles;
  public bool HasMetadata, AutoName, Categorize, Audio, Subtitles;
  // -1 means the size is not known yet.
  public long ExpectedSize=-1;
  public string ETag, Modified, NetdiskCookie;
  // The folder chosen for the task; Util.OutputFolder adds the type subfolder.
  public string Destination;
  // Video height cap, aria2 gid, the .torrent or metadata path, and when it was added (ticks).
  public int Height;
  public string Gid, Torrent;
  public long Added;
  /// <summary>
  /// A snapshot copy: Transfer and BtFiles are copied too, so it never shares mutable state with
  /// the live task.
  /// </summary>
  public Download Copy(){
    var copy=(Download)MemberwiseClone();
    if(Transfer!=null){var t=Transfer;copy.Transfer=new TransferInfo{Total=t.Total,Completed=t.Completed,Speed=t.Speed,Eta=t.Eta,PieceLength=t.PieceLength,Connections=t.Connections,Pieces=t.Pieces,FragmentIndex=t.FragmentIndex,FragmentCount=t.FragmentCount,Resume=t.Resume,Bitfield=t.Bitfield,Scope=t.Scope,Estimated=t.Estimated};}
    if(BtFiles!=null)copy.BtFiles=BtFiles.Select(f=>f==null?null:new TorrentFileInfo{Index=f.Index,Path=f.Path,Length=f.Length,Completed=f.Completed,Selected=f.Selected}).ToArray();
    return copy;
  }
}
}
