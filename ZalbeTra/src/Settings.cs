using System;
using System.IO;
namespace ZalbeTra {
/// <summary>
/// settings.json; the member names are also the page's config keys.
/// </summary>
public class Settings {
  /// <summary>
  /// Defaults to Downloads in the user profile.
  /// </summary>
  public string Folder=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),"Downloads");
  public string UiLanguage="auto", CloseAction="", Theme="system", ThemePreference="", OsThemeTint="";
  public bool AutoUpdate=true, AutoCategorize, ExtensionHintOff, FollowBrowser, ProxyReviewed;
  // Empty means direct, "system" follows the system proxy.
  public string Proxy="", ProxyMode="system", ProxyEndpoint="", Destination="";
  public int Connections=8, RateKiB, BtUploadKiB=64, VideoHeight=1080, MaxConcurrent=3;
  public string VideoKind="video";
  public bool AllowMetered, ResumeUnmatched, ShuffleBt, AutoRetry, Categorize, TrayEnabled, PlaylistCollect, PlaylistConfirm, ProxyReferences, ScanDownloads, ShowSeedList, UpdateMetered, UpdateBeta;
  public int MaxActiveFileDelete, RetryAttempts, AudioBitrate, BtPort, NotifyStallMinutes;
  public string QuarantineMode="", QuarantineProvider="", BtPortMode="";
  public bool TrayShowRunningCount, NotifyComplete, NotifyError, NotifyBatchDone, NotifyOnlyWhenInactive;
  /// <summary>
  /// CheckProxy runs before the assignment, so input it rejects by throwing leaves Proxy unchanged;
  /// null is stored as "".
  /// </summary>
  public void SetProxy(string text){Util.CheckProxy((text??"").Trim());Proxy=(text??"").Trim();}
}
}
