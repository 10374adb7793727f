/*
 * Builds ribbon icons as frozen WPF DrawingImages. Get picks the ink from the theme flag and
 * routes Mark to Fill, a filled path on a 256-unit grid, and every other kind to Stroke, which
 * draws rounded strokes on a 24-unit grid. Both routes end in Compose, which scales the art to the
 * requested pixel size on a transparent square.
 */
using System.Windows;
using System.Windows.Media;

namespace Lintel.Plugin
{
    /// <summary>
    /// Ribbon icons: the library mark and two UI glyphs, rendered as WPF drawings in a
    /// light or dark ink to match the current theme.
    /// </summary>
    internal static class RibbonIcons
    {
        /// <summary>
        /// Get treats any value other than Mark and Float as Reload.
        /// </summary>
        internal enum Kind { Mark, Float, Reload }

        /// <summary>The library mark, drawn on a 256-unit grid.</summary>
        private const string MarkPath =
            "M113 16.6604C122.282 11.3015 133.718 11.3015 143 16.6604L216.923 59.3401C226.205 64.6991 231.923 74.6028 231.923 85.3206V170.68L231.919 171.182C231.743 181.706 226.06 191.385 216.923 196.66L143 239.34L142.563 239.587C133.507 244.617 122.493 244.617 113.437 239.587L113 239.34L39.0771 196.66C29.9403 191.385 24.2567 181.706 24.0811 171.182L24.0771 170.68V85.3206C24.0772 74.7703 29.6179 65.0092 38.6445 59.595L39.0771 59.3401L113 16.6604ZM130 39.1771C128.762 38.4626 127.238 38.4626 126 39.1771L52.0771 81.8567C50.8398 82.5712 50.0773 83.8918 50.0771 85.3206V170.68C50.0774 172.109 50.8398 173.429 52.0771 174.144L126 216.824C127.237 217.538 128.763 217.538 130 216.824L203.923 174.144C205.16 173.429 205.923 172.109 205.923 170.68V144.528L206 142.422L180.471 127.684L203.923 114.145C205.16 113.431 205.922 112.109 205.923 110.681V85.3206C205.923 83.8918 205.16 82.5712 203.923 81.8567L130 39.1771ZM126 156.824C127.237 157.538 128.763 157.538 130 156.824L154.362 142.756L179.923 157.514V157.978L128 187.955L76.0771 157.978V128L126 156.824ZM179.018 97.4993L128 126.954L76.9814 97.4993L128 68.0442L179.018 97.4993Z";

        // Stroked glyphs on a 24-unit grid.
        private static readonly string[] FloatPaths =
        {
            "M21 9V6a2 2 0 0 0-2-2H4a2 2 0 0 0-2 2v10c0 1.1 .9 2 2 2h4",
            "M14 13h6a2 2 0 0 1 2 2v3a2 2 0 0 1-2 2h-6a2 2 0 0 1-2-2v-3a2 2 0 0 1 2-2z"
        };
        /// <summary>
        /// The four subpaths are drawn together as one GeometryGroup with a single pen.
        /// </summary>
        private static readonly string[] ReloadPaths =
        {
            "M3 12a9 9 0 0 1 9-9 9.75 9.75 0 0 1 6.74 2.74L21 8",
            "M21 3v5h-5",
            "M21 12a9 9 0 0 1-9 9 9.75 9.75 0 0 1-6.74-2.74L3 16",
            "M8 16H3v5"
        };

        private static readonly Color LightInk = Color.FromRgb(0x29, 0x25, 0x24); // light theme
        private static readonly Color DarkInk = Color.FromRgb(0xE7, 0xE5, 0xE4);  // dark theme

        /// <summary>
        /// px is both the output size and the scaling target; App asks for 32 for large images and
        /// 16 for small ones.
        /// </summary>
        internal static ImageSource Get(Kind kind, int px, bool dark)
        {
            Color ink = dark ? DarkInk : LightInk;
            switch (kind)
            {
                // Scaling from the 256-unit grid to 32 px multiplies coordinates by 0.125.
                case Kind.Mark: return Fill(MarkPath, 256, px, ink);
                case Kind.Float: return Stroke(FloatPaths, px, ink);
                default: return Stroke(ReloadPaths, px, ink);
            }
        }

        private static ImageSource Fill(string path, double grid, int px, Color ink) =>
            Compose(new GeometryDrawing(new SolidColorBrush(ink), null, Geometry.Parse(path)), grid, px);

        private static ImageSource Stroke(string[] paths, int px, Color ink)
        {
            var collection = new GeometryGroup();
            foreach (string p in paths) collection.Children.Add(Geometry.Parse(p));
            // The pen width is in grid units and scales with the art: at 16 px it ends up 2.25 ×
            // 16 / 24 = 1.5 px wide.
            var pen = new Pen(new SolidColorBrush(ink), 2.25)
            {
                StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round, LineJoin = PenLineJoin.Round
            };
            return Compose(new GeometryDrawing(null, pen, collection), 24, px);
        }

        // The art is scaled from its 24- or 256-unit grid onto a transparent px-sized frame.
        private static ImageSource Compose(System.Windows.Media.Drawing art, double grid, int px)
        {
            var group = new DrawingGroup();
            // The transparent square fixes the drawing bounds at px by px; without it the
            // DrawingImage would take the art's own bounds and the icon would lose its padding.
            group.Children.Add(new GeometryDrawing(Brushes.Transparent, null,
                new RectangleGeometry(new Rect(0, 0, px, px))));
            var scaled = new DrawingGroup { Transform = new ScaleTransform(px / grid, px / grid) };
            scaled.Children.Add(art);
            group.Children.Add(scaled);
            var image = new DrawingImage(group);
            // Freezing makes the image immutable so it can be shared and used across threads.
            image.Freeze();
            return image;
        }
    }
}
