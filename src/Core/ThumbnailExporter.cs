/*
 * Turns Revit views, sheets and schedules into PNG thumbnails in a given folder and returns their
 * paths, or null. For a view, ExportOnce renders the image, and with square output MeasureInk
 * finds the drawn footprint. TryCropViewToInk may then tighten the crop box, a larger re-export
 * raises pixel density, and TryNormalizeSquare pads the result to a square. For a sheet, the width
 * comes from element extents through SheetPixels, and content above the title block is captured by
 * a second export with the block temporarily moved inside a rolled-back transaction group; the two
 * images are then stitched. Schedules are not exported: their headings and first body rows are
 * drawn directly with GDI+.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;
using Rectangle = System.Drawing.Rectangle;

namespace Lintel.Plugin.Core
{
    /// <summary>
    /// Produces the small, square thumbnail shown on browse cards.
    ///
    /// Views are exported through ImageExport and trimmed to their drawn content.
    /// Sheets are sized by their drawing width, and content drawn above the title
    /// block is stitched on. Schedules are drawn as tables of their cell values.
    /// </summary>
    internal static class ThumbnailExporter
    {
        // Supersampled: render bigger than the card, then the Graphics downscale
        // high-quality bicubic - reads sharper than a direct render for free.
        private const int RenderPixels = 1600;
        /// <summary>
        /// Ink size, in pixels, that a square view thumbnail aims for; an ink footprint smaller
        /// than this triggers the recrop and re-render passes in ExportViewPng.
        /// </summary>
        private const int SupersampleTarget = 1280;
        /// <summary>
        /// Upper bound on the re-render pixel size, however small the ink is.
        /// </summary>
        private const int MaxRenderPixels = 8000;
        /// <summary>
        /// Largest side of the final square; TryNormalizeSquare shrinks to this but does not
        /// enlarge smaller content.
        /// </summary>
        private const int MaxSquareSide = 640;

        // Sheets are sized by their content width in inches at SheetPixelsPerInch,
        // never below RenderPixels and capped at MaxSheetPixels.
        private const int SheetPixelsPerInch = 120;
        private const int MaxSheetPixels = 5000;

        /// <summary>
        /// Converts a sheet content box into an export width in pixels; a null box, a NaN width or
        /// a non-positive width falls back to RenderPixels.
        /// </summary>
        private static int SheetPixels(BoundingBoxXYZ content)
        {
            if (content == null) return RenderPixels;
            // Box coordinates are in feet, Revit's internal length unit, hence the factor of 12 to
            // get inches.
            double wIn = (content.Max.X - content.Min.X) * 12.0;
            if (double.IsNaN(wIn) || wIn <= 0) return RenderPixels;
            int target = (int)Math.Round(wIn * SheetPixelsPerInch);
            // Example: 2.75 ft gives 33 in and 3960 px; 1 ft gives 1440, raised to 1600; 4 ft
            // gives 5760, capped to 5000.
            return Math.Max(RenderPixels, Math.Min(MaxSheetPixels, target));
        }

        /// <summary>PNG path of an exported view image, or null when nothing landed.
        /// With <paramref name="square"/>, the content is measured, recropped and
        /// re-rendered as needed, then padded to a square.</summary>
        internal static string ExportViewPng(Document doc, View view, string dir, string baseName,
                                             bool square = false)
        {
            // With horizontal fit, PixelSize sets the image width, so every pass below controls
            // width.
            const FitDirectionType Fit = FitDirectionType.Horizontal;
            // First export at the base budget; null means no PNG matching the name was found after
            // ExportImage ran.
            string path = ExportOnce(doc, view, dir, baseName, RenderPixels, Fit);
            if (path == null) return null;

            // Without square, the raw export is returned as is, untrimmed and unpadded.
            if (!square) return path;

            // MeasureInk returns null when the PNG cannot be decoded, which skips both refinement
            // passes and goes straight to squaring.
            InkMeasure measure = MeasureInk(path);
            // CROP-TO-INK: when the drawn content fills only part of the export,
            // recrop the view's crop box to the ink and re-export once.
            if (measure != null && measure.Side > 0
                && measure.Side < SupersampleTarget
                && TryCropViewToInk(doc, view, measure))
            {
                // The old PNG is deleted first so ExportOnce's file scan picks up the new export
                // rather than this one.
                File.Delete(path);
                path = ExportOnce(doc, view, dir, baseName, RenderPixels, Fit);
                if (path == null) return null;
                // Measured again because the new crop changes how much of the image the ink fills.
                measure = MeasureInk(path);
            }
            // Ground-sample density: when the ink is still smaller than the target,
            // re-render with the pixel budget scaled by the inverse of the ink's size,
            // bounded by MaxRenderPixels so the temp PNG and memory stay small.
            if (measure != null && measure.Side > 0 && measure.Side < SupersampleTarget)
            {
                // Example: ink Side 400 gives 1600 × 1280 / 400 = 5120 px; Side 200 gives 10240,
                // capped to 8000.
                long wanted = (long)RenderPixels * SupersampleTarget / measure.Side;
                int pixels = (int)Math.Min(wanted, MaxRenderPixels);
                if (pixels > RenderPixels)
                {
                    File.Delete(path);
                    path = ExportOnce(doc, view, dir, baseName, pixels, Fit);
                    if (path == null) return null;
                }
            }
            // Squaring swallows its own errors, so the returned path may still hold the unsquared
            // export.
            TryNormalizeSquare(path);
            return path;
        }

        /// <summary>Recrop the view to the measured ink footprint, padded by 8%, keeping
        /// the crop box's depth extents. 3D views are left alone.</summary>
        private static bool TryCropViewToInk(Document doc, View view, InkMeasure m)
        {
            // For a 3D view this returns false, so ExportViewPng keeps the first export and moves
            // on to the density pass.
            if (view is View3D) return false;
            try
            {
                // crop space: crop box when active, else the drawn outline
                double cx0, cx1, cy0, cy1;
                double z0 = -1.0, z1 = 1.0;     // depth used when no crop box is active
                Transform frame = view.CropBox.Transform;   // crop coordinates are in the crop box's own frame
                if (view.CropBoxActive)
                {
                    BoundingBoxXYZ cb = view.CropBox;
                    cx0 = cb.Min.X; cx1 = cb.Max.X; cy0 = cb.Min.Y; cy1 = cb.Max.Y;
                    z0 = cb.Min.Z; z1 = cb.Max.Z;
                }
                else
                {
                    // Without an active crop box, the view outline in UV serves as the crop space,
                    // and the default depth of -1..1 is used.
                    BoundingBoxUV ol = view.Outline;
                    cx0 = ol.Min.U; cx1 = ol.Max.U; cy0 = ol.Min.V; cy1 = ol.Max.V;
                }
                double sw = cx1 - cx0, sh = cy1 - cy0;
                // Guard: a zero-size crop space or image would divide by zero or build an inverted
                // box.
                if (sw <= 0 || sh <= 0 || m.Width <= 0 || m.Height <= 0) return false;

                // ink columns/rows -> crop space (screen x right, screen y down)
                double nx0 = cx0 + sw * m.Ink.Left / m.Width;
                // The +1 turns the inclusive last ink column into its right edge. Example: crop
                // width 10, image 1000 px, ink columns 100..599 gives nx0 = cx0+1 and nx1 = cx0+6.
                // The mapping treats the image as spanning exactly the crop space.
                double nx1 = cx0 + sw * (m.Ink.Right + 1) / m.Width;
                // Pixel rows count downward, so y is measured down from cy1; ny0 is therefore the
                // upper edge and ny1 the lower.
                double ny0 = cy1 - sh * m.Ink.Top / m.Height;
                double ny1 = cy1 - sh * (m.Ink.Bottom + 1) / m.Height;
                // The pad is 8% of the larger ink extent, applied equally on all four sides.
                // Example: ink 5 × 3 units gives a pad of 0.4.
                double pad = Math.Max(nx1 - nx0, ny0 - ny1) * 0.08;

                // The transaction is committed, so the tightened crop box stays in the document
                // after the export.
                using (Transaction tr = new Transaction(doc, "calrerix: thumbnail ink crop"))
                {
                    tr.Start();
                    DetailTransferUtils.SuppressWarnings(tr);
                    // Min takes ny1 and Max takes ny0 because ny0 is the top edge. The original
                    // frame and depth are kept so only the in-plane extents change.
                    view.CropBox = new BoundingBoxXYZ
                    {
                        Transform = frame,
                        Min = new XYZ(nx0 - pad, ny1 - pad, z0),
                        Max = new XYZ(nx1 + pad, ny0 + pad, z1)
                    };
                    // Activation makes the next export respect the new bounds even when the view
                    // had no active crop before.
                    view.CropBoxActive = true;
                    tr.Commit();
                }
                return true;
            }
            catch (Exception) { return false; }
        }

        /// <summary>Content footprint and pixel size of a rendered PNG.</summary>
        private class InkMeasure
        {
            /// <summary>
            /// Pixel rectangle of the ink, or Empty when the image is all background.
            /// </summary>
            public Rectangle Ink;
            /// <summary>
            /// Full image size, used as the divisor when ink pixels are mapped back to crop space.
            /// </summary>
            public int Width;
            public int Height;
            /// <summary>
            /// Larger ink dimension, compared against SupersampleTarget; 0 when Ink is Empty.
            /// </summary>
            public int Side { get { return Math.Max(Ink.Width, Ink.Height); } }
        }
        private static InkMeasure MeasureInk(string path)
        {
            try
            {
                // Bytes are read first and decoded from memory, so the Bitmap does not keep the
                // file open and callers can delete it right afterwards.
                byte[] bytes = File.ReadAllBytes(path);
                using (MemoryStream ms = new MemoryStream(bytes))
                using (System.Drawing.Bitmap bmp = new System.Drawing.Bitmap(ms))
                {
                    return new InkMeasure
                    {
                        Ink = ContentBounds(bmp),
                        Width = bmp.Width,
                        Height = bmp.Height
                    };
                }
            }
            catch (Exception) { return null; }
        }

        /// <summary>Exports one view to &lt;baseName&gt;-thumb.png. ExportImage adds its own
        /// suffix to the chosen name, so the PNG is found by scan and renamed.</summary>
        private static string ExportOnce(Document doc, View view, string dir, string baseName, int pixelSize,
                                         FitDirectionType fit = FitDirectionType.Horizontal)
        {
            // ExportImage writes under this stem with a suffix of its own; the file it produced is
            // then moved to exactly <stem>.png.
            string target = Path.Combine(dir, baseName + "-thumb");
            ImageExportOptions options = new ImageExportOptions
            {
                ExportRange = ExportRange.SetOfViews,
                FilePath = target,
                HLRandWFViewsFileType = ImageFileType.PNG,
                ShadowViewsFileType = ImageFileType.PNG,
                ImageResolution = ImageResolution.DPI_300,
                ZoomType = ZoomFitType.FitToPage,
                PixelSize = pixelSize,
                FitDirection = fit
            };
            // Only this one view or sheet goes into the export set.
            options.SetViewsAndSheets(new List<ElementId> { view.Id });
            doc.ExportImage(options);

            // The pattern matches the stem plus any suffix, and the first match is taken. For this
            // reason, callers delete an earlier PNG before exporting again.
            string found = Directory.GetFiles(dir, baseName + "-thumb*.png").FirstOrDefault();
            if (found == null) return null;
            string path = target + ".png";
            if (found != path)
            {
                // An existing target is removed first because File.Move does not overwrite.
                if (File.Exists(path)) File.Delete(path);
                File.Move(found, path);
            }
            return path;
        }

        /// <summary>PNG path of an exported sheet image, or null. <paramref name="paper"/>
        /// receives where the title block sits in the image, as fractions of its size,
        /// when that is known. Each call appends one line to sheet-thumb-debug.log.</summary>
        internal static string ExportSheetPng(Document doc, ViewSheet sheet, string dir, string baseName,
                                              out PaperRect paper)
        {
            // The log line starts with a timestamp and the sheet number; the helper appends tokens
            // such as px=, single-pass, composited or fallback=.
            StringBuilder log = new StringBuilder();
            log.Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")).Append("  ").Append(sheet.SheetNumber).Append(" ");
            // The one-element array lets the helper set the paper rectangle zero, one or two
            // times; it stays null when the extents are unknown.
            PaperRect[] paperOut = new PaperRect[1];
            string path;
            try
            {
                path = ExportSheetPngLogged(doc, sheet, dir, baseName, log, paperOut);
            }
            finally
            {
                // A failed log write is ignored so it cannot change the result. This block runs
                // even when the helper throws, and that exception still propagates.
                try
                {
                    File.AppendAllText(Path.Combine(dir, "sheet-thumb-debug.log"), log.ToString() + Environment.NewLine);
                }
                catch (Exception) { }
            }
            paper = paperOut[0];
            return path;
        }

        /// <summary>Exports the sheet once. When content is drawn above the title block,
        /// the title block is raised inside a transaction group that is rolled back, a
        /// second export captures the upper content, and that strip is stitched on top
        /// of the first image. Any failure keeps the first image.</summary>
        private static string ExportSheetPngLogged(Document doc, ViewSheet sheet, string dir, string baseName,
                                                   StringBuilder log, PaperRect[] paperOut)
        {
            // block is the union of title block boxes and other is the union of every other
            // element box on the sheet, both in sheet coordinates.
            BoundingBoxXYZ block = null;
            BoundingBoxXYZ other = null;
            var blockIds = new List<ElementId>();
            var blockSet = new HashSet<ElementId>();
            try
            {
                // The collector is scoped to elements owned by the sheet view.
                var titleBlocks = new FilteredElementCollector(doc, sheet.Id)
                    .OfCategory(BuiltInCategory.OST_TitleBlocks)
                    .WhereElementIsNotElementType();
                foreach (Element tb in titleBlocks)
                {
                    BoundingBoxXYZ box;
                    // An element whose box cannot be read, or is null, is skipped rather than
                    // failing the whole scan.
                    try { box = tb.get_BoundingBox(sheet); }
                    catch (Exception) { continue; }
                    if (box == null) continue;
                    block = Union(block, box);
                    blockIds.Add(tb.Id);
                    blockSet.Add(tb.Id);
                }

                // The second argument inverts the category filter, so elements of every category
                // except the one cast here are kept.
                var rest = new FilteredElementCollector(doc, sheet.Id)
                    .WhereElementIsNotElementType()
                    .WherePasses(new ElementCategoryFilter((BuiltInCategory)(-2000107), true));
                foreach (Element el in rest)
                {
                    // Title blocks already went into block and are skipped, so other holds only
                    // non-title-block content.
                    if (blockSet.Contains(el.Id)) continue;
                    BoundingBoxXYZ box;
                    try { box = el.get_BoundingBox(sheet); }
                    catch (Exception) { continue; }
                    if (box == null) continue;
                    other = Union(other, box);
                }
            }
            catch (Exception ex)
            {
                // After an extents failure, whatever was already collected is still used; with
                // nothing collected, SheetPixels falls back to RenderPixels.
                log.Append("extents-error=").Append(ex.GetType().Name).Append(" ");
            }

            // Null only when no element yielded a box.
            BoundingBoxXYZ content = Union(other, block);
            log.Append("content=").Append(Describe(content)).Append(" block=").Append(Describe(block)).Append(" ");
            int pixels = SheetPixels(content);
            log.Append("px=").Append(pixels).Append(" ");
            // The first pass exports the sheet as it stands; this path is what every fallback
            // returns.
            string basePath = ExportOnce(doc, sheet, dir, baseName, pixels, FitDirectionType.Horizontal);

            if (block != null && content != null)
            {
                double x0 = Math.Min(content.Min.X, block.Min.X);
                double spanX = Math.Max(content.Max.X, block.Max.X) - x0;
                double y0 = Math.Min(content.Min.Y, block.Min.Y);
                // The vertical span ends at the title block top, the same extent expectBase
                // assumes for the single-pass image.
                double spanY = block.Max.Y - y0;
                if (spanX > 0 && spanY > 0)
                {
                    // Example: content x -0.1..2.9 and block x 0..2.75, y 0..1.75 with bottom 0
                    // gives X ≈ 0.033, W ≈ 0.917 and H = 1, with the block flush to the image top.
                    paperOut[0] = new PaperRect
                    {
                        X = (block.Min.X - x0) / spanX,
                        Y = 0,
                        W = (block.Max.X - block.Min.X) / spanX,
                        H = (block.Max.Y - block.Min.Y) / spanY
                    };
                }
            }

            // A second pass runs only when there is a base image, title blocks and other content,
            // and that content rises more than 0.05 ft above the block top.
            if (basePath == null || block == null || other == null || blockIds.Count == 0
                || content.Max.Y <= block.Max.Y + 0.05)
            {
                log.Append("single-pass");
                return basePath;
            }

            double left = Math.Min(content.Min.X, block.Min.X);
            double right = Math.Max(content.Max.X, block.Max.X);
            double bottom = Math.Min(content.Min.Y, block.Min.Y);
            double span = right - left;
            double blockTop = block.Max.Y;
            if (span <= 0)
            {
                log.Append("degenerate");
                return basePath;
            }
            // Pixels per foot across the horizontal span, since the export fixes the image width
            // at pixels.
            double scale = pixels / span;
            // Lifts the block so its bottom sits 0.25 ft above the highest content. Example:
            // content top 2.25 and block 0..1.75 give raise 2.5, moving the block to 2.5..4.25.
            double raise = content.Max.Y - block.Min.Y + 0.25;

            string upperPath = null;
            try
            {
                // The group is never committed. Its rollback in finally undoes the move, so the
                // document ends unchanged, while the second export still sees the raised block.
                using (TransactionGroup group = new TransactionGroup(doc, "calrerix: sheet thumbnail"))
                {
                    group.Start();
                    try
                    {
                        bool moved = false;
                        using (Transaction tr = new Transaction(doc, "calrerix: raise title block"))
                        {
                            tr.Start();
                            DetailTransferUtils.SuppressWarnings(tr);
                            try
                            {
                                ElementTransformUtils.MoveElements(doc, blockIds, new XYZ(0, raise, 0));
                                // moved is true only for a committed move; a throwing move rolls
                                // back and the second export is skipped.
                                moved = tr.Commit() == TransactionStatus.Committed;
                            }
                            catch (Exception ex)
                            {
                                log.Append("move-failed=").Append(ex.GetType().Name).Append(" ");
                                if (tr.GetStatus() == TransactionStatus.Started) tr.RollBack();
                            }
                        }
                        // The upper pass uses a -u stem so its PNG cannot collide with the base
                        // image.
                        if (moved)
                            upperPath = ExportOnce(doc, sheet, dir, baseName + "-u", pixels, FitDirectionType.Horizontal);
                    }
                    finally
                    {
                        // Rolls back only while the group is still open.
                        if (group.GetStatus() == TransactionStatus.Started) group.RollBack();
                    }
                }
            }
            catch (Exception ex)
            {
                // A second-pass error falls through to keeping the base image.
                log.Append("pass2-error=").Append(ex.GetType().Name).Append(" ");
            }

            if (upperPath == null)
            {
                log.Append("kept-base");
                return basePath;
            }

            try
            {
                byte[] baseBytes = File.ReadAllBytes(basePath);
                byte[] upperBytes = File.ReadAllBytes(upperPath);
                using (MemoryStream baseStream = new MemoryStream(baseBytes))
                using (MemoryStream upperStream = new MemoryStream(upperBytes))
                using (System.Drawing.Bitmap baseBmp = new System.Drawing.Bitmap(baseStream))
                using (System.Drawing.Bitmap upperBmp = new System.Drawing.Bitmap(upperStream))
                {
                    // The upper image is taken to span from the lower of the other content's
                    // bottom and the raised block's bottom up to the raised block top.
                    double upperTop = blockTop + raise;
                    double upperBottom = Math.Min(other.Min.Y, block.Min.Y + raise);
                    // Example: at 1440 px/ft, a base spanning 0..1.75 ft is expected to be 2520 px
                    // tall.
                    double expectBase = scale * (blockTop - bottom);
                    double expectUpper = scale * (upperTop - upperBottom);
                    log.Append("gotBase=").Append(baseBmp.Width).Append("x").Append(baseBmp.Height)
                       .Append(" expectBase=").Append(pixels).Append("x").Append((int)expectBase)
                       .Append(" gotUpper=").Append(upperBmp.Width).Append("x").Append(upperBmp.Height)
                       .Append(" expectUpper=").Append(pixels).Append("x").Append((int)expectUpper)
                       .Append(" ");
                    // Widths must agree and heights must be within the SizeMatches tolerance,
                    // since the strip offsets depend on that geometry. A mismatch throws into the
                    // fallback that keeps the base image.
                    if (baseBmp.Width != upperBmp.Width
                        || !SizeMatches(baseBmp.Height, expectBase)
                        || !SizeMatches(upperBmp.Height, expectUpper))
                        throw new InvalidOperationException("unexpected export extents");

                    int width = baseBmp.Width;
                    // strip covers the rows between the original block top and the content top;
                    // skip covers the rows above the content top in the upper image. Example:
                    // scale 1440, content top 2.25, block top 1.75 and raised top 4.25 give strip
                    // 720 and skip 2880.
                    int strip = (int)Math.Round(scale * (content.Max.Y - blockTop));
                    int skip = (int)Math.Round(scale * (upperTop - content.Max.Y));
                    // Clamps the strip so the source rectangle stays inside the upper image; an
                    // empty strip throws into the fallback.
                    if (skip + strip > upperBmp.Height) strip = Math.Max(0, upperBmp.Height - skip);
                    if (strip <= 0) throw new InvalidOperationException("empty strip");

                    // The strip goes on top of the full, unscaled base image.
                    using (System.Drawing.Bitmap merged = new System.Drawing.Bitmap(width, strip + baseBmp.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb))
                    {
                        using (System.Drawing.Graphics g = System.Drawing.Graphics.FromImage(merged))
                        {
                            g.Clear(System.Drawing.Color.White);
                            // Copies upper rows skip..skip+strip into the top band at 1:1 scale.
                            g.DrawImage(upperBmp, new Rectangle(0, 0, width, strip), new Rectangle(0, skip, width, strip), System.Drawing.GraphicsUnit.Pixel);
                            g.DrawImage(baseBmp, 0, strip, baseBmp.Width, baseBmp.Height);
                        }
                        // Overwrites the base PNG in place; both bitmaps were decoded from memory,
                        // so the file is not held open.
                        merged.Save(basePath, System.Drawing.Imaging.ImageFormat.Png);
                        // The rectangle is recomputed in merged pixels; the block now begins strip
                        // rows below the top.
                        paperOut[0] = new PaperRect
                        {
                            X = (block.Min.X - left) * scale / merged.Width,
                            Y = (double)strip / merged.Height,
                            W = (block.Max.X - block.Min.X) * scale / merged.Width,
                            H = (block.Max.Y - block.Min.Y) * scale / merged.Height
                        };
                    }
                }
                log.Append("composited");
                return basePath;
            }
            catch (Exception ex)
            {
                // Any failure in stitching returns the base path with the failure message logged.
                log.Append("fallback=").Append(ex.Message);
                return basePath;
            }
            finally
            {
                try
                {
                    // The upper PNG is removed whatever the stitching outcome.
                    if (File.Exists(upperPath)) File.Delete(upperPath);
                }
                catch (Exception) { }
            }
        }

        private static bool SizeMatches(int actual, double expected)
        {
            // The tolerance is 2% plus 4 px. Example: an expected height of 2520 allows ±54.4 px.
            return Math.Abs(actual - expected) <= expected * 0.02 + 4.0;
        }

        private static string Describe(BoundingBoxXYZ box)
        {
            // Formats the X/Y extents for the debug log.
            if (box == null) return "null";
            return string.Format("[{0:0.###},{1:0.###}..{2:0.###},{3:0.###}]",
                                 box.Min.X, box.Min.Y, box.Max.X, box.Max.Y);
        }

        private static BoundingBoxXYZ Union(BoundingBoxXYZ a, BoundingBoxXYZ b)
        {
            // Null acts as an empty box, so Union(null, null) is null.
            if (a == null) return b;
            if (b == null) return a;
            // The result carries the default transform, so both inputs are taken to be in the same
            // coordinates.
            return new BoundingBoxXYZ
            {
                Min = new XYZ(Math.Min(a.Min.X, b.Min.X), Math.Min(a.Min.Y, b.Min.Y), Math.Min(a.Min.Z, b.Min.Z)),
                Max = new XYZ(Math.Max(a.Max.X, b.Max.X), Math.Max(a.Max.Y, b.Max.Y), Math.Max(a.Max.Z, b.Max.Z))
            };
        }

        /// <summary>A schedule is a table, not a model: it ships its real cell values
        /// (body rows read with TableView.GetCellText) drawn as a table image.
        /// Null when it has no visible fields or the image could not be written.</summary>
        internal static string RenderScheduleTablePng(ViewSchedule schedule, string dir, string baseName)
        {
            try
            {
                string name;
                // If the name cannot be read it stays empty, and DrawScheduleTable then draws no
                // title row.
                try { name = schedule.Name ?? ""; } catch (Exception) { name = ""; }

                var headers = new List<string>();
                ScheduleDefinition def = schedule.Definition;
                for (int f = 0; f < def.GetFieldCount(); f++)
                {
                    ScheduleField fld = def.GetField(f);
                    // A hidden field contributes no column.
                    if (fld.IsHidden) continue;
                    string head = fld.ColumnHeading;
                    // A blank heading falls back to the field name.
                    if (string.IsNullOrWhiteSpace(head)) head = fld.GetName();
                    headers.Add(CleanCell(head));
                }
                // With no visible field, no image is written.
                if (headers.Count == 0) return null;
                int cols = headers.Count;

                var rows = new List<string[]>();
                try
                {
                    // Only the Body section is read.
                    TableSectionData data = schedule.GetTableData().GetSectionData(SectionType.Body);
                    if (data != null)
                    {
                        // Body columns beyond the visible field count are ignored.
                        int readCols = Math.Min(cols, data.NumberOfColumns);
                        // ScheduleMaxRows: cap the drawn table (and its row drawing cost)
                        // at this many body rows, regardless of how many the schedule has.
                        int readRows = Math.Min(data.NumberOfRows, ScheduleMaxRows);
                        for (int r = 0; r < readRows; r++)
                        {
                            // Columns past readCols are filled with "" so every row has exactly
                            // cols cells, which the drawing code indexes without checks.
                            var cells = new string[cols];
                            for (int c = 0; c < cols; c++)
                                cells[c] = c < readCols ? SafeCellText(schedule, r, c) : "";
                            rows.Add(cells);
                        }
                    }
                }
                catch (Exception) { }

                // After a table-read failure the headers are still drawn, with whatever rows were
                // read before it.
                string path = Path.Combine(dir, baseName + "-thumb.png");
                DrawScheduleTable(path, name, headers, rows);
                // File.Exists confirms that DrawScheduleTable actually wrote the image.
                return File.Exists(path) ? path : null;
            }
            catch (Exception) { return null; }
        }

        private static string SafeCellText(ViewSchedule schedule, int row, int col)
        {
            // A failure for one cell blanks only that cell.
            try { return CleanCell(schedule.GetCellText(SectionType.Body, row, col)); }
            catch (Exception) { return ""; }
        }

        private static string CleanCell(string value)
        {
            // Line breaks become spaces so each cell stays on one line under the NoWrap drawing
            // format.
            return (value ?? "").Replace("\r", " ").Replace("\n", " ").Trim();
        }

        private const int ScheduleMaxRows = 10;
        /// <summary>
        /// Cap on the total table width; wider tables have every column scaled down by the same
        /// factor.
        /// </summary>
        private const float ScheduleMaxWidth = 1400f;
        /// <summary>
        /// Cap on each column's width before the total is checked; longer text is cut with an
        /// ellipsis.
        /// </summary>
        private const float ScheduleMaxColWidth = 320f;

        /// <summary>Drawn, not rendered: Segoe UI cells measured to width (capped so one free-text
        /// column cannot blow the image's budget), title above a grey header
        /// band, hairline grid. Top ScheduleMaxRows body rows.</summary>
        private static void DrawScheduleTable(string path, string title, List<string> headers, List<string[]> rows)
        {
            int cols = headers.Count;
            // pad is the horizontal inset on each side of a cell; lead is the extra height added
            // to each text line.
            const float pad = 12f, lead = 16f;
            using (System.Drawing.Font titleFont = new System.Drawing.Font("Segoe UI", 18f, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Pixel))
            using (System.Drawing.Font headerFont = new System.Drawing.Font("Segoe UI", 15f, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Pixel))
            using (System.Drawing.Font bodyFont = new System.Drawing.Font("Segoe UI", 15f, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Pixel))
            using (System.Drawing.SolidBrush ink = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(26, 26, 26)))
            using (System.Drawing.SolidBrush dim = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(17, 17, 17)))
            using (System.Drawing.SolidBrush band = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(241, 241, 242)))
            using (System.Drawing.Pen rule = new System.Drawing.Pen(System.Drawing.Color.FromArgb(221, 221, 221)))
            {
                float[] colWidth = new float[cols];
                float headerH, rowH, titleH;
                using (System.Drawing.Bitmap probeBmp = new System.Drawing.Bitmap(1, 1))
                using (System.Drawing.Graphics probe = System.Drawing.Graphics.FromImage(probeBmp))
                {
                    for (int c = 0; c < cols; c++)
                    {
                        // The column width is the widest of the heading and the body cells, plus
                        // padding on both sides.
                        float w = probe.MeasureString(headers[c], headerFont).Width;
                        foreach (string[] r in rows)
                            w = Math.Max(w, probe.MeasureString(r[c] ?? "", bodyFont).Width);
                        colWidth[c] = Math.Min(w + pad * 2f, ScheduleMaxColWidth);
                    }
                    // Measuring "Ag" gives a line height that covers both ascender and descender.
                    float lineH = probe.MeasureString("Ag", bodyFont).Height;
                    rowH = lineH + lead;
                    headerH = lineH + lead;
                    // Without a title this is zero and the table starts at the top.
                    titleH = string.IsNullOrEmpty(title) ? 0f
                           : probe.MeasureString(title, titleFont).Height + lead;
                }

                // Example: six columns at the 320 cap total 1920, so k ≈ 0.729 and each column
                // becomes about 233 px wide.
                float total = colWidth.Sum();
                if (total > ScheduleMaxWidth)
                {
                    float k = ScheduleMaxWidth / total;
                    for (int c = 0; c < cols; c++) colWidth[c] *= k;
                    total = ScheduleMaxWidth;
                }
                // The +1 leaves room for the right and bottom rules.
                int width = (int)Math.Ceiling(total) + 1;
                int height = (int)Math.Ceiling(titleH + headerH + rows.Count * rowH) + 1;

                using (System.Drawing.Bitmap bmp = new System.Drawing.Bitmap(width, height, System.Drawing.Imaging.PixelFormat.Format32bppArgb))
                {
                    using (System.Drawing.Graphics g = System.Drawing.Graphics.FromImage(bmp))
                    {
                        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
                        g.Clear(System.Drawing.Color.White);
                        using System.Drawing.StringFormat fmtClip = new System.Drawing.StringFormat
                        {
                            Trimming = System.Drawing.StringTrimming.EllipsisCharacter,
                            FormatFlags = System.Drawing.StringFormatFlags.NoWrap,
                            LineAlignment = System.Drawing.StringAlignment.Center
                        };

                        // The title is clipped with an ellipsis to the inset width.
                        if (titleH > 0) g.DrawString(title, titleFont, ink, new System.Drawing.RectangleF(pad, 0f, width - pad * 2f, titleH), fmtClip);
                        float tableTop = titleH;

                        g.FillRectangle(band, 0f, tableTop, width, headerH);
                        float x = 0f;
                        for (int c = 0; c < cols; c++)
                        {
                            // Headers are drawn over the grey band, each inset by pad within its
                            // column.
                            g.DrawString(headers[c], headerFont, dim, new System.Drawing.RectangleF(x + pad, tableTop, colWidth[c] - pad * 2f, headerH), fmtClip);
                            x += colWidth[c];
                        }

                        float bodyTop = tableTop + headerH;
                        for (int r = 0; r < rows.Count; r++)
                        {
                            x = 0f;
                            float y = bodyTop + r * rowH;
                            for (int c = 0; c < cols; c++)
                            {
                                g.DrawString(rows[r][c] ?? "", bodyFont, ink, new System.Drawing.RectangleF(x + pad, y, colWidth[c] - pad * 2f, rowH), fmtClip);
                                x += colWidth[c];
                            }
                        }

                        x = 0f;
                        // Vertical rules between columns run from the header top to the image
                        // bottom.
                        for (int c = 0; c < cols - 1; c++) { x += colWidth[c]; g.DrawLine(rule, x, tableTop, x, height); }
                        g.DrawLine(rule, 0f, tableTop, width, tableTop);
                        g.DrawLine(rule, 0f, bodyTop, width, bodyTop);
                        // A rule is drawn under every body row, including the last.
                        for (int r = 1; r <= rows.Count; r++) g.DrawLine(rule, 0f, bodyTop + r * rowH, width, bodyTop + r * rowH);
                        // The border is drawn one pixel inside so it fits in the bitmap.
                        g.DrawRectangle(rule, 0, 0, width - 1, height - 1);
                    }
                    bmp.Save(path, System.Drawing.Imaging.ImageFormat.Png);
                }
            }
        }
        /// <summary>
        /// Fractions of the image size, with Y measured from the top.
        /// </summary>
        internal class PaperRect { public double X, Y, W, H; }

        /// <summary>Pad-by-ink to a square and save as PNG.</summary>
        internal static void TryNormalizeSquare(string path)
        {
            // Errors are swallowed, so the caller cannot tell whether squaring happened.
            try
            {
                // The image is decoded from memory so the same path can be overwritten by Save
                // below.
                byte[] bytes = File.ReadAllBytes(path);
                using (MemoryStream ms = new MemoryStream(bytes))
                using (System.Drawing.Bitmap bmp = new System.Drawing.Bitmap(ms))
                {
                    Rectangle content = ContentBounds(bmp);
                    // A blank image keeps its full frame instead of an empty crop.
                    if (content.Width <= 0 || content.Height <= 0)
                        content = new Rectangle(0, 0, bmp.Width, bmp.Height);
                    // Example: ink 1000 × 400 gets a 60 px pad, becoming 1120 × 520 before it is
                    // clipped to the image bounds.
                    int pad = (int)(Math.Max(content.Width, content.Height) * 0.06);
                    content = Rectangle.Inflate(content, pad, pad);
                    content.Intersect(new Rectangle(0, 0, bmp.Width, bmp.Height));
                    int cs = Math.Max(content.Width, content.Height);
                    // Content is only scaled down. In the example, cs 1120 gives side 640, s ≈
                    // 0.571 and an inner size of 640 × 297.
                    int side = Math.Min(cs, MaxSquareSide);
                    double s = (double)side / cs;
                    int innerW = Math.Max(1, (int)Math.Round(content.Width * s));
                    int innerH = Math.Max(1, (int)Math.Round(content.Height * s));
                    using (System.Drawing.Bitmap sq = new System.Drawing.Bitmap(side, side, System.Drawing.Imaging.PixelFormat.Format32bppArgb))
                    {
                        using (System.Drawing.Graphics g = System.Drawing.Graphics.FromImage(sq))
                        {
                            g.Clear(System.Drawing.Color.White);
                            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                            g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                            // Centres the content, leaving white margins on the shorter axis; in
                            // the example, dy = 171.
                            int dx = (side - innerW) / 2;
                            int dy = (side - innerH) / 2;
                            Rectangle dest = new Rectangle(dx, dy, innerW, innerH);
                            g.DrawImage(bmp, dest, content, System.Drawing.GraphicsUnit.Pixel);
                        }
                        sq.Save(path, System.Drawing.Imaging.ImageFormat.Png);
                    }
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Ink footprint: the bounding rectangle of all pixels that are neither nearly
        /// transparent nor near-white; Empty when there are none.
        /// </summary>
        private static Rectangle ContentBounds(System.Drawing.Bitmap bmp)
        {
            // The bounds start inverted so the first ink pixel sets all four.
            int left = bmp.Width, top = bmp.Height, right = -1, bottom = -1;
            Rectangle full = new Rectangle(0, 0, bmp.Width, bmp.Height);
            // LockBits with 32bppArgb yields 4-byte pixels in B, G, R, A byte order whatever the
            // source format.
            System.Drawing.Imaging.BitmapData data = bmp.LockBits(full,
                System.Drawing.Imaging.ImageLockMode.ReadOnly,
                System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            try
            {
                int stride = data.Stride;
                // Whole rows, including stride padding, are copied so row offsets can be y ×
                // stride.
                byte[] buf = new byte[stride * bmp.Height];
                System.Runtime.InteropServices.Marshal.Copy(data.Scan0, buf, 0, buf.Length);
                for (int y = 0; y < bmp.Height; y++)
                {
                    int row = y * stride;
                    for (int x = 0; x < bmp.Width; x++)
                    {
                        int i = row + x * 4;
                        byte b = buf[i], g = buf[i + 1], r = buf[i + 2], ai = buf[i + 3];
                        // Below 8/255 alpha counts as transparent, so faint specks on a
                        // transparent canvas do not widen the footprint.
                        bool isBg = ai < 8
                            || (b >= 245 && g >= 245 && r >= 245);
                        // Background covers near-white pixels, where all three channels are at
                        // least 245, and nearly transparent ones.
                        if (isBg) continue;
                        if (x < left) left = x;
                        if (x > right) right = x;
                        if (y < top) top = y;
                        if (y > bottom) bottom = y;
                    }
                }
            }
            finally { bmp.UnlockBits(data); }
            // With no ink the result is Empty; TryNormalizeSquare then uses the full frame and
            // ExportViewPng sees Side 0.
            if (right < left || bottom < top) return Rectangle.Empty;
            // The bounds are inclusive, hence the +1 on width and height.
            return new Rectangle(left, top, right - left + 1, bottom - top + 1);
        }
    }
}
