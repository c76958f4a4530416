/*
 * Draws one thin bar per download segment, laid out in order across the control's width, with each
 * bar filled in proportion to its segment's percentage.
 */
namespace ZalbeTra
{
    internal class SegmentMap : System.Windows.Forms.Control
    {
        public DownloadSegment[] Segments = new DownloadSegment[0];

        public SegmentMap()
        {
            DoubleBuffered = true;
            AccessibleName = "按文件位置排列的分段进度";
        }

        protected override void OnPaint(System.Windows.Forms.PaintEventArgs e)
        {
            base.OnPaint(e);
            var n = Segments.Length;
            if (n == 0) return;
            for (var i = 0; i < n; i++)
            {
                // Integer division lets the slots tile the full width: width 100 with 3 segments
                // gives slots 0–33, 33–66 and 66–100. Each bar drops 3 pixels for a gap and keeps
                // at least 1 pixel.
                var left = i * Width / n;
                var right = (i + 1) * Width / n;
                var r = new System.Drawing.Rectangle(left, 7, System.Math.Max(1, right - left - 3), 8);
                // 整段按文件位置画，剩余部分置灰
                using (var back = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(226, 220, 201)))
                    e.Graphics.FillRectangle(back, r);
                // A segment at zero percent or below shows only the grey background.
                if (!(Segments[i].Percent > 0)) continue;
                // A 30-pixel bar at 50 percent fills 15 pixels. A complete segment is drawn in the
                // darker green.
                r.Width = System.Math.Max(1, (int)(r.Width * Segments[i].Percent / 100.0));
                using (var fore = new System.Drawing.SolidBrush(Segments[i].Percent >= 100
                    ? System.Drawing.Color.FromArgb(62, 90, 44) : System.Drawing.Color.FromArgb(154, 177, 89)))
                    e.Graphics.FillRectangle(fore, r);
            }
        }
    }
}
