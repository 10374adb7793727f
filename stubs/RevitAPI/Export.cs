// Stand-in for Revit's API (Autodesk.Revit.DB), used only to build and test Lintel here: not Autodesk's code.
// A plain renderer (each element a view shows, drawn as its box outline, black on white) and a DWG
// round trip that carries those boxes.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Drawing = System.Drawing;

namespace Autodesk.Revit.DB
{
    public class ImageExportOptions
    {
        internal IList<ElementId> views = new List<ElementId>();
        public ExportRange ExportRange { get; set; }
        public string FilePath { get; set; }
        public ImageFileType HLRandWFViewsFileType { get; set; }
        public ImageFileType ShadowViewsFileType { get; set; }
        public ImageResolution ImageResolution { get; set; }
        public int PixelSize { get; set; } = 512;
        public FitDirectionType FitDirection { get; set; }
        public ZoomFitType ZoomType { get; set; }
        public int Zoom { get; set; } = 100;
        public void SetViewsAndSheets(IList<ElementId> viewsAndSheets) => views = viewsAndSheets;
    }

    public class DWGExportOptions { }

    public class DWGImportOptions
    {
        public bool ThisViewOnly { get; set; }
        public ImportPlacement Placement { get; set; }
    }

    public partial class Document
    {
        // Writes "<FilePath> - <view type> - <view name>.png" per view, fitted to PixelSize (scaled by Zoom).
        public void ExportImage(ImageExportOptions options)
        {
            foreach (View view in options.views.Select(GetElement).OfType<View>())
            {
                double[] ext = view.Extent();
                double w = Math.Max(ext[2] - ext[0], 1e-6), h = Math.Max(ext[3] - ext[1], 1e-6);
                double size = options.ZoomType == ZoomFitType.Zoom ? options.PixelSize * options.Zoom / 100.0 : options.PixelSize;
                double k = size / (options.FitDirection == FitDirectionType.Horizontal ? w : h);
                using (var bmp = new Drawing.Bitmap(Pixels(w * k), Pixels(h * k)))
                using (var g = Drawing.Graphics.FromImage(bmp))
                using (var pen = new Drawing.Pen(Drawing.Color.Black, 2))
                {
                    g.Clear(Drawing.Color.White);
                    foreach (Element e in new FilteredElementCollector(this, view.Id))
                    {
                        BoundingBoxXYZ b = e.get_BoundingBox(view);
                        if (b == null) continue;
                        float x0 = (float)((b.Min.X - ext[0]) * k), y0 = (float)((ext[3] - b.Max.Y) * k);
                        g.DrawRectangle(pen, x0, y0, Inside((b.Max.X - ext[0]) * k, bmp.Width) - x0, Inside((ext[3] - b.Min.Y) * k, bmp.Height) - y0);
                    }
                    bmp.Save(options.FilePath + " - " + view.ViewType + " - " + view.Name + ".png", Drawing.Imaging.ImageFormat.Png);
                }
            }
        }

        // An edge on the image's far border is drawn just inside it: the view's extent stays in the image.
        private static float Inside(double v, int size) => (float)(Math.Abs(v - size) < 1 ? size - 1 : v);

        private static int Pixels(double v) => Math.Max(1, Math.Min(10000, (int)Math.Round(v)));

        // "<folder>/<name>.dwg": one line per box the views show.
        public bool Export(string folder, string name, ICollection<ElementId> views, DWGExportOptions options)
        {
            var lines = new List<string>();
            foreach (View view in views.Select(GetElement).OfType<View>())
                foreach (Element e in new FilteredElementCollector(this, view.Id))
                    if (e.get_BoundingBox(view) is BoundingBoxXYZ b)
                        lines.Add(string.Join(" ", new[] { b.Min.X, b.Min.Y, b.Min.Z, b.Max.X, b.Max.Y, b.Max.Z }
                            .Select(d => d.ToString("R", CultureInfo.InvariantCulture))));
            File.WriteAllLines(Path.Combine(folder, name + ".dwg"), lines);
            return true;
        }

        // The import is one element covering what the file holds.
        public bool Import(string file, DWGImportOptions options, View view, out ElementId elementId)
        {
            var boxes = File.ReadAllLines(file).Where(l => l.Trim() != "")
                .Select(l => l.Split(' ').Select(s => double.Parse(s, CultureInfo.InvariantCulture)).ToArray())
                .Select(a => new BoundingBoxXYZ { Min = new XYZ(a[0], a[1], a[2]), Max = new XYZ(a[3], a[4], a[5]) }).ToList();
            var import = new ImportInstance
            {
                name = Path.GetFileName(file),
                view = options.ThisViewOnly ? view.Id : ElementId.InvalidElementId,
                box = boxes.Count == 0 ? null : View.Union(boxes),
            };
            elementId = Add(import).id;
            return true;
        }
    }
}
