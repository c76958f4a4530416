using System.Drawing;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Windows.Forms;
using Microsoft.Win32;

namespace ZalbeTra {
  public partial class MainWindow : Form {
    /// <summary>
    /// Field order must match the native margins structure exactly; sequential layout keeps it when
    /// marshalled.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] struct GlassMargins { public int Left, Right, Top, Bottom; }
    [StructLayout(LayoutKind.Sequential)] struct WindowLimits {
      public Point Reserved, MaxSize, MaxPosition, MinTrack, MaxTrack;
    }
  }
}
