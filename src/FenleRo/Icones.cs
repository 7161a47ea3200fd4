/*
 * Draws the program icon, an orange shield with a white tick, as a bitmap at any size, and hands
 * that drawing to DorteTro.Apparence.Ico to build icon file bytes for the requested sizes.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;

namespace FenleRo {
    // Icône du programme : le bouclier de l'interface, écrit en .ico multi-tailles par l'écrivain du coffre.
    internal static class Icones {
        public static byte[] Ico(params int[] tailles) { return DorteTro.Apparence.Ico(Dessiner, tailles); }

        /// <summary>
        /// Builds a single-size icon file in memory and loads it at that same size.
        /// </summary>
        public static Icon Icone(int taille) { return new Icon(new MemoryStream(Ico(taille)), taille, taille); }

        // Le tracé de Fenetre.IcBouclier (grille de 24) rempli de la couleur d'accent, coché en blanc (IcVerif).
        private static Bitmap Dessiner(int taille) {
            var b = new Bitmap(taille, taille);
            using (Graphics g = Graphics.FromImage(b)) {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                // The shape is drawn on a 24-unit grid; at size 48 the factor is 2, so the top
                // point (12, 2.5) lands at (24, 5).
                g.ScaleTransform(taille / 24f, taille / 24f);
                using (var bouclier = new GraphicsPath())
                using (var fond = new SolidBrush(Color.FromArgb(0xFF, 0x7A, 0x1A)))
                using (var trait = new Pen(Color.White, 2.2f) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round }) {
                    bouclier.AddLine(12f, 2.5f, 19.5f, 5.5f);
                    bouclier.AddLine(19.5f, 5.5f, 19.5f, 11f);
                    bouclier.AddBezier(19.5f, 11f, 19.5f, 16f, 16.2f, 20f, 12f, 21.5f);
                    bouclier.AddBezier(12f, 21.5f, 7.8f, 20f, 4.5f, 16f, 4.5f, 11f);
                    // Closing the figure adds the upper left edge, from (4.5, 11) back to the top
                    // point.
                    bouclier.CloseFigure();
                    g.FillPath(fond, bouclier);
                    g.DrawLines(trait, new[] { new PointF(8.5f, 12f), new PointF(11f, 14.5f), new PointF(15.5f, 9.5f) });
                }
            }
            return b;
        }
    }
}
