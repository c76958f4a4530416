/*
 * Routes tray, mini-view and menu events to the window's own methods, runs a timer that advances
 * the download manager off the UI thread and refreshes the list, and controls closing. Closing
 * takes two passes: the first cancels the close, hides the window and disposes the manager in the
 * background, then sets closeReady and calls Close again. Flags such as closingWindow, closeReady
 * and ticking keep these async handlers from overlapping.
 */
using System;
using System.Drawing;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ZalbeTra
{
    public partial class MainWindow : Form
    {
        /// <summary>
        /// GetField returns null where the running framework has no member of that name.
        /// </summary>
        static readonly FieldInfo FormStateEx = typeof(Form).GetField("formStateEx", BindingFlags.Instance | BindingFlags.NonPublic);
        static readonly FieldInfo[] ClientSizeFlags = new[] { typeof(Form).GetField("FormStateExWindowBoundsWidthIsClientSize", BindingFlags.Static | BindingFlags.NonPublic), typeof(Form).GetField("FormStateExWindowBoundsHeightIsClientSize", BindingFlags.Static | BindingFlags.NonPublic) };
        static readonly Color Accent = Color.FromArgb(62, 90, 44), Ink = Color.FromArgb(42, 53, 32), Muted = Color.FromArgb(106, 108, 85), Wash = Color.FromArgb(237, 232, 217), Line = Color.FromArgb(226, 220, 201);
        internal static TimeSpan InterfaceReleaseAfter = TimeSpan.FromSeconds(60);

        async void MiniActionClicked(object s, EventArgs e) { await OperateMini(); }
        void MiniNextClicked(object s, EventArgs e) {
            var all = manager.Snapshot();
            // FindIndex returns -1 when miniId is absent, so the first job is picked; with 3 jobs
            // and the current one at index 2, (2+1)%3 wraps to 0.
            if (all.Count > 0) { miniId = all[(all.FindIndex((Download j) => j.Id == miniId) + 1) % all.Count].Id; UpdateMini(); }
        }
        void HideClicked(object s, EventArgs e) { HideToTray(); }
        void ShowClicked(object s, EventArgs e) { RestoreFromTray(); }
        void QuitClicked(object s, EventArgs e) { Quit(); }
        void TrayDoubleClicked(object s, EventArgs e) { RestoreFromTray(); }
        void EscapeDetail(object s, KeyEventArgs e) {
            if (e.KeyCode == Keys.Escape && !string.IsNullOrEmpty(expandedId) && !miniMode) {
                expandedId = ""; UpdateDetails(); e.Handled = true;
            }
        }

        async void WindowClosing(object s, FormClosingEventArgs e) {
            // A plain user close outside quit or preview is cancelled and handed to
            // CloseRequested, with the layout saved first.
            if (!quitRequested && !closeReady && !closingWindow && !preview && e.CloseReason == CloseReason.UserClosing) {
                e.Cancel = true;
                SaveWindowLayout();
                CloseRequested(); return;
            }
            // On shutdown or task-manager closing, the manager is disposed synchronously and the
            // close goes ahead.
            if (e.CloseReason == CloseReason.WindowsShutDown || e.CloseReason == CloseReason.TaskManagerClosing) { SessionEnding = true; timer.Stop(); if (!closingWindow) { closingWindow = true; try { manager.Dispose(); } catch { } } return; }
            timer.Stop();
            if (!closeReady && !closingWindow) SaveWindowLayout();
            if (preview || closeReady) return;
            // The second pass returns at the check above through closeReady; closingWindow turns
            // away repeated closes while disposal is awaited.
            e.Cancel = true;
            if (closingWindow) return;
            closingWindow = true; tray.Visible = false;
            foreach (var form in OwnedForms) form.Hide(); Hide(); status.Text = "正在保存任务…";
            try { await Task.Run(() => manager.Dispose()); }
            catch (Exception ex) { Alert(ex.Message); }
            closeReady = true; Close();
        }
        void PluginStart(object s, EventArgs e) { StartPlugin(); }
        void RestoreMode(object s, EventArgs e) { RestoreWindowMode(); }
        void ListenBrowser(object s, EventArgs e) { BrowserBridge.Listen(this); }

        /// <summary>
        /// ticking skips a tick while the previous manager.Tick is still awaited, but
        /// TrackHiddenInterface still runs on every tick.
        /// </summary>
        async void Tick(object s, EventArgs e) { TrackHiddenInterface(); if (ticking || closingWindow) return; ticking = true; try { await Task.Run(() => manager.Tick()); if (!IsDisposed && !closingWindow) RefreshJobs(); } catch (Exception ex) { if (!IsDisposed) status.Text = ex.Message; } finally { ticking = false; } }
        void StartupReports(object s, EventArgs e) { if (startingInBackground || hiddenToTray) status.Text = manager.RecoveryNotice; else Alert(manager.RecoveryNotice); }
        void StopPlaylist(object s, FormClosedEventArgs e) { if (playlistCancel != null) playlistCancel.Cancel(); }
    }
}
