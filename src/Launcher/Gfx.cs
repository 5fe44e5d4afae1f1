using System;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace PelnoVio.Launcher
{
    /// <summary>
    /// Примитивы отрисовки MainForm: скруглённые прямоугольники, свечения, текст.
    /// Все размеры — уже масштабированные пиксели (Theme.SF), кроме трекинга букв,
    /// который задаётся в логических px и масштабируется здесь.
    /// Текст рисуется и меряется через Graphics.DrawString / MeasureString, как и в самой форме.
    /// </summary>
    public static class Gfx
    {
        /// <summary>Контур скруглённого прямоугольника; вызывающий освобождает путь.</summary>
        public static GraphicsPath Round(RectangleF r, float radius)
        {
            GraphicsPath p = new GraphicsPath();
            // The arc diameter can't exceed the rectangle, so a thin bar gets fully round ends.
            float d = Math.Min(radius * 2f, Math.Min(r.Width, r.Height));
            if (d <= 0f)
            {
                p.AddRectangle(r);
                return p;
            }
            p.AddArc(r.X, r.Y, d, d, 180f, 90f);
            p.AddArc(r.Right - d, r.Y, d, d, 270f, 90f);
            p.AddArc(r.Right - d, r.Bottom - d, d, d, 0f, 90f);
            p.AddArc(r.X, r.Bottom - d, d, d, 90f, 90f);
            p.CloseFigure();
            return p;
        }

        public static void FillRound(Graphics g, RectangleF r, float radius, Color c)
        {
            using (SolidBrush b = new SolidBrush(c))
                FillRound(g, r, radius, b);
        }

        public static void FillRound(Graphics g, RectangleF r, float radius, Brush b)
        {
            using (GraphicsPath p = Round(r, radius))
                g.FillPath(b, p);
        }

        public static void StrokeRound(Graphics g, RectangleF r, float radius, Color c, float width)
        {
            using (GraphicsPath p = Round(r, radius))
            using (Pen pn = new Pen(c, width))
                g.DrawPath(pn, p);
        }

        /// <summary>
        /// Свечение вокруг скруглённого прямоугольника: layers колец наружу с шагом step,
        /// каждое следующее прозрачнее. Прозрачность берётся от альфы цвета.
        /// </summary>
        public static void GlowRound(Graphics g, RectangleF r, float radius, Color c, int layers, float step)
        {
            for (int i = 1; i <= layers; i++)
            {
                float grow = step * i;
                RectangleF rr = RectangleF.Inflate(r, grow, grow);
                // The innermost ring is the brightest; the alpha falls off linearly outwards.
                int a = (int)(c.A * 0.35f * (layers - i + 1) / layers);
                using (GraphicsPath p = Round(rr, radius + grow))
                using (Pen pn = new Pen(Color.FromArgb(a, c.R, c.G, c.B), step))
                    g.DrawPath(pn, p);
            }
        }

        /// <summary>Радиальное пятно света: alpha в центре, к краю круга — прозрачно.</summary>
        public static void RadialOrb(Graphics g, float cx, float cy, float radius, Color c, int alpha)
        {
            if (radius <= 0f) return;
            using (GraphicsPath p = new GraphicsPath())
            {
                p.AddEllipse(cx - radius, cy - radius, radius * 2f, radius * 2f);
                using (PathGradientBrush b = new PathGradientBrush(p))
                {
                    b.CenterPoint = new PointF(cx, cy);
                    b.CenterColor = Color.FromArgb(alpha, c.R, c.G, c.B);
                    b.SurroundColors = new Color[] { Color.FromArgb(0, c.R, c.G, c.B) };
                    g.FillPath(b, p);
                }
            }
        }

        /// <summary>Галочка внутри квадрата чекбокса.</summary>
        public static void CheckMark(Graphics g, RectangleF r, Color c, float width)
        {
            using (Pen pn = new Pen(c, width))
            {
                pn.StartCap = LineCap.Round;
                pn.EndCap = LineCap.Round;
                pn.LineJoin = LineJoin.Round;
                g.DrawLines(pn, new PointF[]
                {
                    new PointF(r.X + r.Width * 0.24f, r.Y + r.Height * 0.52f),
                    new PointF(r.X + r.Width * 0.43f, r.Y + r.Height * 0.70f),
                    new PointF(r.X + r.Width * 0.77f, r.Y + r.Height * 0.32f)
                });
            }
        }

        // ---- текст --------------------------------------------------------

        public static void Text(Graphics g, string s, Font font, Color c, float x, float y)
        {
            using (SolidBrush b = new SolidBrush(c))
                g.DrawString(s, font, b, x, y);
        }

        /// <summary>Текст, прижатый правым краем к right.</summary>
        public static void TextRight(Graphics g, string s, Font font, Color c, float right, float y)
        {
            using (SolidBrush b = new SolidBrush(c))
            using (StringFormat sf = new StringFormat())
            {
                // Far alignment at a point puts the end of the text at x.
                sf.Alignment = StringAlignment.Far;
                g.DrawString(s, font, b, right, y, sf);
            }
        }

        /// <summary>Текст по центру прямоугольника (по обеим осям).</summary>
        public static void TextCenter(Graphics g, string s, Font font, Color c, RectangleF r)
        {
            using (SolidBrush b = new SolidBrush(c))
            using (StringFormat sf = new StringFormat())
            {
                sf.Alignment = StringAlignment.Center;
                sf.LineAlignment = StringAlignment.Center;
                sf.FormatFlags = StringFormatFlags.NoWrap;
                g.DrawString(s, font, b, r, sf);
            }
        }

        public static SizeF Measure(Graphics g, string s, Font font)
        {
            return g.MeasureString(s, font);
        }

        /// <summary>Ширина пробела в шрифте.</summary>
        public static float SpaceW(Graphics g, Font font)
        {
            // A lone space measures as padding only, so the space is taken as the difference
            // between "a a" and "aa".
            return Measure(g, "a a", font).Width - Measure(g, "aa", font).Width;
        }

        /// <summary>
        /// Текст с разрядкой: буквы по одной, между ними tracking логических px.
        /// </summary>
        public static void TextTracked(Graphics g, string s, Font font, Color c, float x, float y, float tracking)
        {
            if (string.IsNullOrEmpty(s)) return;
            float gap = Theme.SF(tracking);
            using (SolidBrush b = new SolidBrush(c))
            using (StringFormat sf = (StringFormat)StringFormat.GenericTypographic.Clone())
            {
                // Typographic format measures without padding; trailing spaces are counted so a
                // space still advances the pen.
                sf.FormatFlags |= StringFormatFlags.MeasureTrailingSpaces;
                foreach (char ch in s)
                {
                    string one = ch.ToString();
                    g.DrawString(one, font, b, x, y, sf);
                    x += g.MeasureString(one, font, PointF.Empty, sf).Width + gap;
                }
            }
        }

        /// <summary>Ширина текста, нарисованного TextTracked, в пикселях.</summary>
        public static float TrackedWidth(Graphics g, string s, Font font, float tracking)
        {
            if (string.IsNullOrEmpty(s)) return 0f;
            float w = 0f;
            using (StringFormat sf = (StringFormat)StringFormat.GenericTypographic.Clone())
            {
                sf.FormatFlags |= StringFormatFlags.MeasureTrailingSpaces;
                foreach (char ch in s)
                    w += g.MeasureString(ch.ToString(), font, PointF.Empty, sf).Width;
            }
            // The gap goes only between letters, not after the last one.
            return w + Theme.SF(tracking) * (s.Length - 1);
        }

        /// <summary>Укорачивает строку до maxWidth, ставя «…» в конце.</summary>
        public static string Elide(Graphics g, string s, Font font, float maxWidth)
        {
            if (Measure(g, s, font).Width <= maxWidth) return s;
            // Cut from the end until the text with the ellipsis fits; trailing spaces are dropped
            // so the ellipsis sits right after a letter.
            int n = s.Length;
            while (n > 0)
            {
                n--;
                string cut = s.Substring(0, n).TrimEnd() + "…";
                if (Measure(g, cut, font).Width <= maxWidth) return cut;
            }
            return "…";
        }
    }
}
