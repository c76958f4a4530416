/*
 * Draws one lane per entry in Segments across the control's width, filling each lane in proportion
 * to that entry's Percent; the array is read afresh on every paint.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ZalbeTra {
    internal class SegmentMap : Control {
        public DownloadSegment[] Segments = new DownloadSegment[0];

        public SegmentMap() {
            DoubleBuffered = true;
            AccessibleName = "按文件位置排列的分段进度";
        }

        protected override void OnPaint(PaintEventArgs e) {
            base.OnPaint(e);
            int count = Segments.Length;
            if (count == 0) return;
            for (int index = 0; index < count; index++) {
                // Integer math lets lane edges absorb the remainder; with Width 100 and three
                // segments, lanes start at 0, 33 and 66.
                int left = index * Width / count;
                int right = (index + 1) * Width / count;
                // Three pixels are trimmed as a gap between lanes, with width kept at least 1.
                Rectangle lane = new Rectangle(left, 7, Math.Max(1, right - left - 3), 8);
                using (SolidBrush back = new SolidBrush(Color.FromArgb(226, 220, 201))) {
                    e.Graphics.FillRectangle(back, lane);
                }
                if (!(Segments[index].Percent > 0)) {
                    continue;
                }
                // A 30-pixel lane at 50 percent gets a 15-pixel fill.
                lane.Width = Math.Max(1, (int)(lane.Width * Segments[index].Percent / 100.0));
                Color color = Segments[index].Percent >= 100 ? Color.FromArgb(62, 90, 44) : Color.FromArgb(154, 177, 89);
                using (SolidBrush fill = new SolidBrush(color)) {
                    e.Graphics.FillRectangle(fill, lane);
                }
            }
        }
    }
}
