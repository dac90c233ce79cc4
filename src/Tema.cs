/*
 * Holds the shared dark palette and draws named line icons inside a given rectangle, using a
 * round-capped pen of the given color and thickness. Only the name "ok" draws anything; any other
 * name leaves the surface unchanged.
 */
using System.Drawing;
using System.Drawing.Drawing2D;

namespace Tachan
{
    // Los colores oscuros del menú, la ventana de vincular y el aviso, y los
    // íconos de línea que se dibujan con ellos.
    static class Tema
    {
        public static readonly Color Suelo = Color.FromArgb(24, 24, 28);
        public static readonly Color Fondo = Color.FromArgb(36, 36, 42);
        public static readonly Color Fondo2 = Color.FromArgb(58, 58, 66);
        public static readonly Color Texto = Color.FromArgb(236, 236, 240);
        public static readonly Color Tenue = Color.FromArgb(150, 150, 160);
        public static readonly Color Acento = Color.FromArgb(255, 176, 32);

        public static void Icono(Graphics g, string nombre, Rectangle r, Color color, float grosor)
        {
            // The pen is disposed after drawing. Round caps and joins soften the stroke ends and
            // the corner of the tick.
            using (Pen lapiz = new Pen(color, grosor) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round })
                switch (nombre)
                {
                    case "ok": // la tilde
                        // The points are fractions of the rectangle, so the tick scales with it.
                        // In a 20x20 box at the origin they fall at (4, 10.4), (8.4, 14.8) and
                        // (16, 5.6).
                        g.DrawLines(lapiz, new[] {
                            new PointF(r.X + r.Width * 0.2f, r.Y + r.Height * 0.52f),
                            new PointF(r.X + r.Width * 0.42f, r.Y + r.Height * 0.74f),
                            new PointF(r.X + r.Width * 0.8f, r.Y + r.Height * 0.28f) });
                        break;
                }
        }
    }
}
