using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace HBLauncher
{
    // Área de NOVEDADES: líneas de color (negrita opcional) dibujadas directo
    // sobre el fondo del form, con ajuste de línea y scroll con la rueda.
    public class TransparentRichPanel : Control
    {
        private readonly List<Tuple<string, Color, bool>> _lines = new List<Tuple<string, Color, bool>>();
        private int _scroll;

        public TransparentRichPanel()
        {
            SetStyle(ControlStyles.SupportsTransparentBackColor | ControlStyles.UserPaint |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer |
                     ControlStyles.ResizeRedraw, true);
            BackColor = Color.Transparent;
            Font      = new Font("Consolas", 9.5f);
        }

        public void Clear()
        {
            _lines.Clear();
            _scroll = 0;
            Invalidate();
        }

        public void AppendLine(string text, Color color, bool bold)
        {
            _lines.Add(Tuple.Create(text, color, bold));
            Invalidate();
        }

        protected override void OnMouseEnter(EventArgs e)
        {
            base.OnMouseEnter(e);
            Focus();
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            base.OnMouseWheel(e);
            int max;
            using (var g = CreateGraphics())
                max = Math.Max(0, LayoutLines(g, null) - Height);
            _scroll = Math.Max(0, Math.Min(max, _scroll - e.Delta / 4));
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            LayoutLines(e.Graphics, e.Graphics);
        }

        // Mide (y dibuja, si draw no es null) las líneas; devuelve el alto total.
        private int LayoutLines(Graphics measure, Graphics draw)
        {
            int y = 0;
            foreach (var line in _lines)
            {
                using (var font = new Font(Font, line.Item3 ? FontStyle.Bold : FontStyle.Regular))
                {
                    int h = (int)Math.Ceiling(measure.MeasureString(line.Item1, font, Width).Height);
                    if (draw != null)
                        using (var brush = new SolidBrush(line.Item2))
                            draw.DrawString(line.Item1, font, brush, new RectangleF(0, y - _scroll, Width, h));
                    y += h;
                }
            }
            return y;
        }
    }
}
