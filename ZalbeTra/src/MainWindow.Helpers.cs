/*
 * Helpers for the main window. The dialog handlers read their controls on the UI thread, pass the
 * request to the download manager on a worker thread, and close the dialog on success. They
 * disable their button while the work runs, re-enable it in finally, and report errors through
 * Alert. The plugin view is loaded from an assembly through reflection: BuildPluginView starts
 * BuildView, rethrows early faults, and LoadPlugin awaits the same task, replacing the view with a
 * message label if it fails. Small carrier classes bundle a request's values with the owner so the
 * work can run away from the form.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Windows.Forms.VisualStyles;
 
namespace ZalbeTra
{
    public partial class MainWindow : Form
    {
        sealed partial class AddDialog
        {
            /// <summary>
            /// Kind index maps to type as 0 file, 2 audio, 3 magnet, 4 torrent, and anything else
            /// video. Height text such as "1080p" loses its trailing p and parses to 1080. Text
            /// that is not numeric throws from int.Parse and ends in Alert.
            /// </summary>
            async void DialogStart()
            {
                // Disabling the button blocks a second submit while the add is pending.
                start.Enabled = false;
                try
                {
                    var request = new
                    {
                        source = url.Text.Trim(),
                        target = folder.Text,
                        category = categorize.Checked,
                        type = kind.SelectedIndex == 4 ? "torrent" : kind.SelectedIndex == 3 ? "magnet" : kind.SelectedIndex == 0 ? "file" : kind.SelectedIndex == 2 ? "audio" : "video",
                        h = int.Parse(height.Text.TrimEnd('p'))
                    };
                    // When the input is marked as tracks and kind index 1 is chosen, the type
                    // becomes "tracks" and the height comes from the input (default "1080")
                    // instead of the height box. Reassigning works because the new anonymous
                    // object has the same property names, types and order.
                    if (context.input != null && Util.Str(context.input, "kind", "") == "tracks" && kind.SelectedIndex == 1) request = new { request.source, request.target, request.category, type = "tracks", h = int.Parse(Util.Str(context.input, "height", "1080")) };
                    // The add runs on the thread pool so the dialog stays responsive, and its
                    // result is kept in created.
                    created = await Task.Run(() => context.main.manager.Add(request.source, request.type, "", request.h, request.target, null, request.category));
                    // The dialog may have been closed during the await, so a disposed form is left
                    // alone.
                    if (!dialog.form.IsDisposed) dialog.form.DialogResult = DialogResult.OK;
                }
                catch (Exception error) { context.main.Alert(error.Message); }
                finally { if (!start.IsDisposed) start.Enabled = true; }
            }
        }

        sealed class BatchForm
        {
            public Form form; public TextBox urls; public ComboBox kind, height; public TextBox folder; public CheckBox categorize; public Button start; public MainWindow owner;
            /// <summary>
            /// A height only matters for kind index 1, so the box is enabled just for that choice.
            /// </summary>
            public void KindChanged(object s, EventArgs e) { height.Enabled = kind.SelectedIndex == 1; }
            public void Browse(object s, EventArgs e) { string chosen = PickFolder(form, folder.Text); if (chosen != null) folder.Text = chosen; }
            public async void Start(object s, EventArgs e)
            {
                start.Enabled = false;
                try
                {
                    // This list has no torrent entry, so index 3 is magnet. Every control value is
                    // read here, before Task.Run, so the worker never touches a control.
                    string text = urls.Text, type = kind.SelectedIndex == 3 ? "magnet" : kind.SelectedIndex == 0 ? "file" : kind.SelectedIndex == 2 ? "audio" : "video", target = folder.Text;
                    int h = int.Parse(height.Text.TrimEnd('p')); bool category = categorize.Checked;
                    await Task.Run(delegate { return owner.manager.AddMany(text, type, target, h, category); });
                    if (!form.IsDisposed) form.DialogResult = DialogResult.OK;
                }
                catch (Exception error) { owner.Alert(error.Message); }
                finally { if (!start.IsDisposed) start.Enabled = true; }
            }
        }

        sealed class SettingsForm
        {
            public Form form; public TextBox folder, proxy; public NumericUpDown connections, rate, upload; public CheckBox categorize; public Button save; public MainWindow owner;
            public void Browse(object s, EventArgs e) { string chosen = PickFolder(form, folder.Text); if (chosen != null) folder.Text = chosen; }
            public async void Save(object s, EventArgs e)
            {
                save.Enabled = false;
                try {
                    // The proxy is checked before any config change, so a throw here leaves the
                    // settings untouched. GetFullPath turns a relative folder into an absolute one
                    // and throws on a malformed path.
                    string proxyValue = proxy.Text.Trim(); Util.CheckProxy(proxyValue); string path = Path.GetFullPath(folder.Text); int count = (int)connections.Value, limit = (int)rate.Value, btUpload = (int)upload.Value; bool category = categorize.Checked;
                    // All config fields are assigned and then saved together on a worker thread.
                    await Task.Run(delegate { owner.manager.Config.Folder = path; owner.manager.Config.Proxy = proxyValue; owner.manager.Config.Connections = count; owner.manager.Config.RateKiB = limit; owner.manager.Config.BtUploadKiB = btUpload; owner.manager.Config.AutoCategorize = category; owner.manager.SaveSettings(); });
                    if (!form.IsDisposed) form.Close();
                } catch (Exception error) { owner.Alert(error.Message); } finally { if (!save.IsDisposed) save.Enabled = true; }
            }
        }

        /// <summary>
        /// Calls made after the view exists return at once. The cache and library are stored so
        /// LoadPlugin can retry with the same values.
        /// </summary>
        async Task BuildView(string cache, string library)
        {
            if (pluginView != null) return;
            interfaceCache = cache;
            interfaceLibrary = library;
            // closeHooked keeps the close handler from being attached twice. On close, a live view
            // is sent a close message before it is disposed.
            if (!closeHooked) { closeHooked = true; FormClosed += delegate { if (pluginView != null && !pluginView.IsDisposed) { pluginView.GetType().GetMethod("Send").Invoke(pluginView, new object[] { "{\"type\":\"veldenorClose\"}" }); pluginView.GetType().GetMethod("Dispose").Invoke(pluginView, new object[0]); } }; }
            // A null library falls back to MilaLor.dll under the root. Passing true makes GetType
            // throw if the type is absent.
            Type viewType = Assembly.LoadFrom(library ?? Path.Combine(Util.Root, "MilaLor.dll")).GetType("MilaLor.PluginView", true);
            pluginView = (Control)Activator.CreateInstance(viewType);
            pluginView.Dock = DockStyle.Fill;
            // Sends are dropped once the view is disposed.
            sendPlugin = delegate(string json) { if (!pluginView.IsDisposed) viewType.GetMethod("Send").Invoke(pluginView, new object[] { json }); };
            viewType.GetEvent("Message").AddEventHandler(pluginView, new Action<string>(PluginMessage));
            // Both handlers are attached to the same event, so each message reaches PluginMessage
            // and then HandlePluginMessage.
            viewType.GetEvent("Message").AddEventHandler(pluginView, new Action<string>(HandlePluginMessage));
            viewType.GetEvent("FileDropped").AddEventHandler(pluginView, new Action<string>(PluginTorrentDrop));
            // The plugin view covers the window, and both native surfaces are hidden.
            Controls.Add(pluginView); pluginView.BringToFront(); mainSurface.Visible = miniSurface.Visible = false;
            // Initialize returns a Task, and it is awaited so failures from the browser engine
            // surface through this method.
            await (Task)viewType.GetMethod("Initialize").Invoke(pluginView, new object[] { cache });
        }

        /// <summary>
        /// Reached by name from InitializePlugin. A load that fails before the view is awaited
        /// throws here, so StartPlugin reports it.
        /// </summary>
        bool BuildPluginView(string cache, string library)
        {
            // An async method stores even its early exceptions in the returned task. A task that
            // has already faulted is unwrapped here, rethrowing the original exception to the
            // caller.
            Task build = BuildView(cache, library);
            if (build.IsFaulted) build.GetAwaiter().GetResult();
            // A failure after that (the browser engine itself) is reported when it comes, and
            // LoadPlugin's catch shows it in place of the empty view.
            build.ContinueWith(t => manager.ReportUI("WebView 加载", t.Exception.GetBaseException()), TaskContinuationOptions.OnlyOnFaulted);
            LoadPlugin(build);
            return true;
        }

        async void LoadPlugin(Task build = null)
        {
            try
            {
                // With no task given, the view is built again from the stored cache, or the
                // default data/interface-cache path, and the stored library.
                await (build ?? BuildView(interfaceCache ?? Path.Combine(Util.Root, "data", "interface-cache"), interfaceLibrary));
            }
            catch (Exception error) { if (IsDisposed) return; if (pluginView != null) pluginView.Visible = false; var failure = new Label { Dock = DockStyle.Fill, TextAlign = System.Drawing.ContentAlignment.MiddleCenter, Padding = new Padding(24), ForeColor = Muted, Text = "下载界面未能启动。\n请重新运行新版安装器，并确认已安装 Microsoft Edge WebView2。\n\n" + Util.SafeError(error.GetBaseException().Message) }; Controls.Add(failure); failure.BringToFront(); }
        }

        /// <summary>
        /// Matches compares a download's Id with the request's id.
        /// </summary>
        sealed class RequestScope { public string command, id; public bool Matches(Download item) { return item.Id == id; } } sealed class PlaylistToken { public string token, request; public CancellationTokenSource cancel; }
        sealed class PlaylistReader { public PlaylistToken playlistToken; public RequestScope editorRequest; public string source; public MainWindow owner;
            public PlaylistCatalog Read() { return Playlist.Read(owner.manager, source, Collection, playlistToken.cancel.Token); }
            /// <summary>
            /// Progress arrives off the UI thread and is marshalled through BeginInvoke. Status is
            /// sent only while this read's token and cancel source are still the current ones, so a
            /// replaced or cancelled read posts nothing.
            /// </summary>
            public void Collection(ComponentProgress p) { if (!owner.IsDisposed && owner.IsHandleCreated) owner.BeginInvoke((Action)delegate { if (owner.editorToken == playlistToken.token && owner.playlistCancel == playlistToken.cancel) owner.PluginSend(new { type = "collectionStatus", editorId = playlistToken.token, requestId = playlistToken.request, message = p.Message }); }); }
        }
        sealed class PlaylistAdder { public RequestScope request; public string kind, folder; public int height; public bool category; public PlaylistEntry[] chosen; public MainWindow owner; public int Add() { return owner.manager.AddPlaylist(chosen, kind, folder, height, category); } }

        /// <summary>
        /// Torrents go through ImportTorrent with url as the source. Other types take their title
        /// from original, or "" when original is null.
        /// </summary>
        sealed class DownloadAdder { public RequestScope request; public IDictionary<string, object> original; public string type, url, folder; public int height; public bool category; public MainWindow owner; public Download Add() { if (type == "torrent") return owner.manager.ImportTorrent(url, folder, category); return owner.manager.Add(url, type, original == null ? "" : Util.Str(original, "title", ""), height, folder, original, category); } }
        sealed class BatchAdder { public RequestScope request; public string urls, type, folder; public int height; public bool category; public MainWindow owner; public int Add() { return owner.manager.AddMany(urls, type, folder, height, category); } }
        sealed class BatchCommand { public RequestScope request; public bool deleteFiles; public string[] ids; public Download[] jobs; public MainWindow owner;
            /// <summary>
            /// A job is a target when its Id appears in ids.
            /// </summary>
            public bool Target(Download job) { return ids.Contains(job.Id); }
            public List<string> Apply() {
                var failures = new List<string>();
                // Each job has its own try, so one failure does not stop the rest. Failures are
                // collected as "title：message".
                foreach (Download job in jobs) try {
                    // Pause and resume apply only to jobs that pass CanPause or CanResume. Other
                    // jobs are skipped silently, while forget runs for every job.
                    if (request.command == "pause" && CanPause(job)) owner.manager.Pause(job.Id);
                    else if (request.command == "resume" && CanResume(job)) owner.manager.Resume(job.Id);
                    else if (request.command == "forget") owner.ForgetWhenPaused(job.Id, deleteFiles);
                } catch (Exception error) { failures.Add(job.Title + "：" + error.Message); }
                return failures; } }
        /// <summary>
        /// The download id used for file selection comes from the request scope.
        /// </summary>
        sealed class TorrentSelection { public RequestScope request; public int[] indices; public MainWindow owner; public void Select() { owner.manager.SelectBtFiles(request.id, indices); } }
    }
}
