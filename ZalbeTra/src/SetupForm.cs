/*
 * Two custom WinForms controls draw themselves as rounded shapes: a gradient button and a plain
 * card panel. Both build their outlines with SetupWindow.Round and scale corner radii and insets
 * by the screen DPI relative to 96. The button keeps hover and pressed flags that its mouse
 * handlers update, and each update calls Invalidate so OnPaint redraws with colours chosen from
 * that state.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Windows.Forms;
using System.Web.Script.Serialization;

namespace ZalbeTra {
  internal class SetupButton:Button {
    private bool hover;
    private bool pressed;
    public SetupButton() {
      this.SetStyle(ControlStyles.UserPaint | ControlStyles.SupportsTransparentBackColor | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer,true);
      this.BackColor = Color.Transparent;
      this.Cursor = Cursors.Hand;
      this.FlatStyle = FlatStyle.Flat;
      this.FlatAppearance.BorderSize = 0;
      this.MouseEnter += delegate { hover = true; this.Invalidate(); };
      // Leaving also clears pressed, so dragging off the button while held does not leave it drawn
      // pressed.
      this.MouseLeave += delegate { hover = false; pressed = false; this.Invalidate(); };
      this.MouseDown += delegate { pressed = true; this.Invalidate(); };
      this.MouseUp += delegate { pressed = false; this.Invalidate(); };
    }

    protected override void OnPaint(PaintEventArgs e) {
      // The parent background is drawn first so the corners outside the rounded path show the
      // parent through the transparent control.
      ButtonRenderer.DrawParentBackground(e.Graphics,this.ClientRectangle,this);
      Graphics g = e.Graphics;
      g.SmoothingMode = SmoothingMode.AntiAlias;
      // At 144 DPI the scale is 1.5, so the 14-pixel radius becomes 21.
      float scale = g.DpiX / 96.0F;
      // One pixel is taken off the width and height so the right and bottom edges stay inside the
      // client area.
      Rectangle r = new Rectangle(0,0,this.Width - 1,this.Height - 1);
      // Disabled wins over pressed, pressed over hover, and hover over the normal colour.
      Color top = !this.Enabled ? Color.FromArgb(226,220,201) : pressed ? Color.FromArgb(52,77,37) : hover ? Color.FromArgb(82,113,61) : Color.FromArgb(70,100,50);
      Color bottom = !this.Enabled ? Color.FromArgb(226,220,201) : pressed ? Color.FromArgb(46,68,33) : hover ? Color.FromArgb(76,107,55) : Color.FromArgb(62,90,44);
      using(GraphicsPath path = SetupWindow.Round(r,(int)(14.0F * scale)))
      using(LinearGradientBrush b = new LinearGradientBrush(r,top,bottom,LinearGradientMode.Vertical))
        g.FillPath(b,path);
      if(this.Focused && this.ShowFocusCues)
      using(Pen p = new Pen(Color.FromArgb(220,247,244,234),1.5F * scale))
      using(GraphicsPath path = SetupWindow.Round(Rectangle.Inflate(r,-(int)(3.0F * scale),-(int)(3.0F * scale)),(int)(11.0F * scale)))
        g.DrawPath(p,path);
      TextRenderer.DrawText(g,this.Text,this.Font,r,this.Enabled ? Color.FromArgb(247,244,234) : Color.FromArgb(138,136,117),TextFormatFlags.SingleLine | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
    }
  }

  internal class SetupCard:Panel {
    public SetupCard() {
      // ResizeRedraw repaints the whole card on resize, so the rounded border is redrawn at the
      // new size.
      this.SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer,true);
      this.BackColor = Color.Transparent;
    }

    protected override void OnPaint(PaintEventArgs e) {
      Graphics g = e.Graphics;
      g.SmoothingMode = SmoothingMode.AntiAlias;
      float scale = g.DpiX / 96.0F;
      Rectangle outer = new Rectangle(0,0,this.Width - 1,this.Height - 1);
      using(GraphicsPath path = SetupWindow.Round(outer,(int)(14.0F * scale)))
      using(SolidBrush b = new SolidBrush(Color.FromArgb(251,248,239)))
        g.FillPath(b,path);
      using(Pen border = new Pen(Color.FromArgb(226,220,201)))
      using(GraphicsPath borderPath = SetupWindow.Round(outer,(int)(14.0F * scale)))
        g.DrawPath(border,borderPath);
    }
  }
}
