using System;
using System.Drawing;
using System.Windows.Forms;

namespace ZalbeTra {
  /// <summary>
  /// The task, segment and file lists: double buffered, so rows repainted every tick do not
  /// flicker, and flat in the window's paper colours.
  /// </summary>
  class TaskGrid : DataGridView {
    public TaskGrid() {
      DoubleBuffered = true;
      BackgroundColor = Color.FromArgb(244, 240, 228); BorderStyle = BorderStyle.None; GridColor = Color.FromArgb(226, 220, 201);
      RowHeadersVisible = false; EnableHeadersVisualStyles = false; SelectionMode = DataGridViewSelectionMode.FullRowSelect;
      AllowUserToAddRows = false; AllowUserToDeleteRows = false; AllowUserToResizeRows = false;
    }
    // A style replaced as a whole (new DataGridViewCellStyle{…}) has no font; cells then use the
    // grid's, which Mono does not do on its own.
    protected override void OnDefaultCellStyleChanged(EventArgs e) { if (DefaultCellStyle.Font == null) DefaultCellStyle.Font = Font; base.OnDefaultCellStyleChanged(e); }
    protected override void OnColumnHeadersDefaultCellStyleChanged(EventArgs e) { if (ColumnHeadersDefaultCellStyle.Font == null) ColumnHeadersDefaultCellStyle.Font = Font; base.OnColumnHeadersDefaultCellStyleChanged(e); }
  }

  /// <summary>
  /// A flat button that never draws the dotted focus rectangle over its flat face.
  /// </summary>
  class QuietButton : Button {
    protected override bool ShowFocusCues { get { return false; } }
  }

  /// <summary>
  /// window.json: the last normal client size in pixels at Dpi, and whether to come back
  /// maximized or compact.
  /// </summary>
  public class WindowLayout {
    public int Width, Height, Dpi;
    public bool Maximized, Mini;
  }
}
