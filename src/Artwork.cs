/*
 * Paints the launcher's own controls in a dark-and-gold scheme: a translucent framed panel, a flat
 * button whose colours follow its Enabled and Primary state, and a bar that fills a share of its
 * width set by Value. Each control draws itself in OnPaint, and the setters call Invalidate so
 * that a change shows on the next paint.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Genesis
{
    /// <summary>
    /// Caption colours that read on the launcher's dark background.
    /// </summary>
    static class Artwork
    {
        public static readonly Color Gold = Color.FromArgb(214, 178, 106);
        public static readonly Color Muted = Color.FromArgb(150, 166, 184);
    }
    internal sealed class ArtworkPanel : Panel
    {
        public ArtworkPanel() { BackColor = Color.Transparent; DoubleBuffered = true; }
        protected override void OnPaint(PaintEventArgs e)
        {
            // Alpha 170 of 255 lets the parent's background show faintly through, since the panel
            // itself is transparent.
            using (SolidBrush fill = new SolidBrush(Color.FromArgb(170, 6, 14, 24))) e.Graphics.FillRectangle(fill, ClientRectangle);
            // The pen reaches one pixel past the given size, so Width - 1 and Height - 1 keep the
            // right and bottom edges of the frame visible.
            using (Pen border = new Pen(Color.FromArgb(150, Artwork.Gold))) e.Graphics.DrawRectangle(border, 0, 0, Width - 1, Height - 1);
            base.OnPaint(e);
        }
    }
    internal sealed class ArtworkButton : Button
    {
        private bool primary;
        public ArtworkButton() { SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true); Cursor = Cursors.Hand; }
        public bool Primary { get { return primary; } set { primary = value; Invalidate(); } }
        protected override void OnPaint(PaintEventArgs e)
        {
            // Enabled is tested first, so a disabled primary button looks like any other disabled
            // button.
            Color fill = !Enabled ? Color.FromArgb(52, 58, 66) : primary ? Artwork.Gold : Color.FromArgb(14, 32, 50);
            Color text = !Enabled ? Color.FromArgb(130, 136, 144) : primary ? Color.FromArgb(26, 20, 10) : Artwork.Gold;
            using (SolidBrush brush = new SolidBrush(fill)) e.Graphics.FillRectangle(brush, ClientRectangle);
            using (Pen border = new Pen(Enabled ? Artwork.Gold : text)) e.Graphics.DrawRectangle(border, 0, 0, Width - 1, Height - 1);
            TextRenderer.DrawText(e.Graphics, Text, Font, ClientRectangle, text, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }
    }
    internal sealed class ArtworkProgress : Control
    {
        private int value;
        public ArtworkProgress() { BackColor = Color.FromArgb(9, 26, 43); DoubleBuffered = true; }
        public int Value { get { return value; } set { this.value = value; Invalidate(); } }
        protected override void OnPaint(PaintEventArgs e)
        {
            // Multiplying before dividing keeps integer precision: Width 250 at Value 3 gives 750
            // / 100 = 7 pixels, not 0.
            using (SolidBrush fill = new SolidBrush(Artwork.Gold)) e.Graphics.FillRectangle(fill, 0, 0, Width * value / 100, Height);
        }
    }
}
