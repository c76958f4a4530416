using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
namespace ZalbeTra {
/// <summary>
/// The editor's input as the web page left it: the link or file, its kind, height and folder.
/// </summary>
static class EditorInput {
  // A null input (an editor opened without one) has no values.
  public static string Value(IDictionary<string,object> input,string key){return input==null?null:Util.Str(input,key);}
  /// <summary>
  /// Picks a local file as the editor's input and reopens the editor with it; a .torrent becomes a
  /// torrent task, any other file keeps the editor's kind.
  /// </summary>
  public static void Pick(IDictionary<string,object> input,IWin32Window owner,string filter){
    using(var picker=new OpenFileDialog{Title="选择本地文件",Filter=filter??"所有文件 (*.*)|*.*",CheckFileExists=true,Multiselect=false}){
      if(picker.ShowDialog(owner)!=DialogResult.OK)return;
      var chosen=input??new Dictionary<string,object>();
      chosen["url"]=picker.FileName;
      if(picker.FileName.EndsWith(".torrent",StringComparison.OrdinalIgnoreCase))chosen["kind"]="torrent";
      var window=owner as MainWindow;if(window!=null)window.NewDownload(chosen);
    }
  }
}
static class Relocation {
  // The manager moves the task's files and keeps the new folder.
  public static void Relocate(Manager m,string id,string destination,bool b){m.Relocate(id,destination);}
}
static class Theme {
  public static string Normalize(string theme){return theme=="light"||theme=="dark"?theme:"system";}
}
/// <summary>
/// Proxy modes: "system" follows the system proxy, "direct" uses none, "manual" uses the
/// settings' own proxy.
/// </summary>
static class ProxyModes {
  public static string Normalize(string mode){return mode=="direct"||mode=="manual"?mode:"system";}
  /// <summary>
  /// System and direct have no endpoint of their own; a manual one is the proxy saved in
  /// settings.json (read as the native host reads it).
  /// </summary>
  public static string Endpoint(string mode){
    if(Normalize(mode)!="manual")return "";
    var file=Path.Combine(Util.Root,"data","settings.json");
    return File.Exists(file)?(Util.Json().Deserialize<Settings>(Util.SettingsText(File.ReadAllText(file)))??new Settings()).Proxy:"";
  }
}
static class FormVisual {
  /// <summary>
  /// The page has drawn its first frame: a window on screen is brought to the front; one hidden in
  /// the tray or minimized stays where it is.
  /// </summary>
  public static void Completed(Form f){if(f.Visible&&f.WindowState!=FormWindowState.Minimized)f.Activate();}
}
}
