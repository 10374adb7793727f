/*
 * Opens a family file and renders one of its views to PNG for inspection, returning a description
 * of what was rendered. With "production" set it hands the document to the production thumbnail
 * renderer and reports that image only; otherwise it picks a view, measures its element geometry,
 * restyles the view inside a transaction, exports it under DumpDir and writes the same result as
 * JSON beside the image. The payload readers return null for absent or wrongly typed fields, so
 * defaults apply instead of exceptions. The family document is closed without saving in every
 * path, so view edits never persist.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.Json;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Lintel.Plugin.Core;

namespace Lintel.Plugin.Bridge {
    /// <summary>
    /// Dev-only diagnostics reachable from the web console
    /// (bridge.call('debugRenderFamily', {...})). Registered by
    /// App.OnStartup.
    /// </summary>
    internal static class DebugActions {
        /// <summary>
        /// Each read creates the folder if it is missing, so callers can write into the returned
        /// path straight away.
        /// </summary>
        internal static string DumpDir {
            get {
                string dir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "Lintel", "render-debug");
                Directory.CreateDirectory(dir);
                return dir;
            }
        }

        /// <summary>
        /// Binds the web-side command name to the handler; the name must match what the page passes
        /// to bridge.call.
        /// </summary>
        internal static void Register(BridgeHandler handler) {
            handler.Register("debugRenderFamily", DebugRenderFamily);
        }

        /// <summary>
        /// Opens an .rfa, renders its render view to PNG under DumpDir with the
        /// requested export options, and returns what came out (also written next
        /// to the image as json). With "production": true the real
        /// FamilyPublisher thumbnail path renders instead.
        /// </summary>
        private static object DebugRenderFamily(UIApplication app, JsonElement payload) {
            // A missing, empty or nonexistent path fails before Revit opens anything, and the
            // message echoes what arrived.
            string path = GetString(payload, "path");
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
                throw new InvalidOperationException("Payload needs a valid .rfa 'path'. Got: " + path);
            int pixelSize = GetInt(payload, "pixelSize") ?? 1600;
            string fitDirection = GetString(payload, "fitDirection") ?? "horizontal"; // or "vertical"
            // When zoom is present it replaces fit-to-page at export and changes the output file
            // name; fitDirection is still passed but only matters for fitting.
            int? zoom = GetInt(payload, "zoom");                  // percent; overrides fit
            string crop = GetString(payload, "crop") ?? "asis";   // asis | geometry | off
            bool square = GetBool(payload, "square") ?? true;
            bool hideDims = GetBool(payload, "hideDims") ?? true;
            string label = GetString(payload, "label") ?? Path.GetFileNameWithoutExtension(path);

            // Opened outside the try, so a failed open has no document to close; once opened, the
            // finally below always closes it.
            Document famDoc = app.Application.OpenDocumentFile(path);
            try {
                if (!famDoc.IsFamilyDocument)
                    throw new InvalidOperationException("Not a family document: " + path);

                // Only an explicit true selects the production path; false or absent falls through
                // to the styled export, and the finally still closes the document.
                if (GetBool(payload, "production") == true) {
                    string thumbPath = FamilyPublisher.RenderThumbnailForDocument(famDoc, "dbg-" + label);
                    string dims = null;
                    if (thumbPath != null) {
                        using (Image img = Image.FromFile(thumbPath))
                            dims = img.Width + "x" + img.Height;
                    }
                    return new { thumbnail = thumbPath, dimensions = dims, source = "production" };
                }

                // Captured before the styling transaction, so crop state and outlines describe the
                // views as stored in the file.
                List<View> views = new FilteredElementCollector(famDoc)
                    .OfClass(typeof(View)).Cast<View>().Where(v => !v.IsTemplate).ToList();
                var viewList = views.Select(v => new {
                    id = v.Id.IdValue(), name = v.Name, type = v.ViewType.ToString(),
                    canPrint = v.CanBePrinted, cropActive = SafeCropActive(v),
                    outline = Describe(SafeOutline(v))
                }).ToList();

                View view = FindRenderView(famDoc);
                if (view == null) throw new InvalidOperationException("No renderable view found.");

                // Family-space geometry: union of element bounding boxes from the view
                // itself.
                var included = new FilteredElementCollector(famDoc, view.Id)
                    .WhereElementIsNotElementType().ToList();
                // Stays null when no element has a box in this view; "geometry" crop is then
                // skipped and Describe reports null.
                BoundingBoxXYZ union = null;
                var includedCats = new Dictionary<string, int>();
                foreach (Element el in included) {
                    string cat = el.Category?.Name ?? el.GetType().Name;
                    // Elements without a category are counted under their runtime type name so
                    // every collected element lands in some bucket.
                    includedCats[cat] = includedCats.TryGetValue(cat, out int c) ? c + 1 : 1;
                    BoundingBoxXYZ bb = el.get_BoundingBox(view);
                    if (bb == null) continue;
                    union = union == null ? bb : Union(union, bb);
                }

                string cropResult = "asis";
                // The transaction is needed to change view settings, but because the document
                // closes with false these edits affect only this export.
                using (Transaction tx = new Transaction(famDoc, "calrerix: debug render style")) {
                    tx.Start();
                    DetailTransferUtils.SuppressWarnings(tx);
                    // Each setting sits in its own try so one refused change does not stop the
                    // others or the export.
                    try { view.DetailLevel = ViewDetailLevel.Fine; } catch (Exception) { }
                    if (hideDims) {
                        try {
                            Category cat = famDoc.Settings.Categories.get_Item(BuiltInCategory.OST_Dimensions);
                            if (cat != null && view.CanCategoryBeHidden(cat.Id))
                                view.SetCategoryHidden(cat.Id, true);
                        } catch (Exception) { }
                    }
                    try {
                        // "asis", any unrecognised value, or "geometry" with no union leave the
                        // crop box untouched and cropResult stays "asis".
                        if (crop == "off") {
                            view.CropBoxActive = false;
                            cropResult = "off";
                        } else if (crop == "geometry" && union != null) {
                            view.CropBox = Pad(union, 0.08);
                            view.CropBoxActive = true;
                            cropResult = "geometry";
                        }
                    } catch (Exception ex) { cropResult = "failed: " + ex.Message; }
                    tx.Commit();
                }

                // For label "Door", no zoom, fit horizontal, crop "asis" and 1600 px the stem is
                // "Door-fit-horizontal-crop_asis-px1600".
                string zoomLabel = zoom.HasValue ? ("zoom" + zoom) : ("fit-" + fitDirection);
                string versioned = label + "-" + zoomLabel + "-crop_" + crop + "-px" + pixelSize;
                string versionedPath = Path.Combine(DumpDir, versioned);
                // Earlier files with this stem, including a previous "-sq" copy, are deleted so
                // the lookup after export finds only this run's image.
                foreach (string old in Directory.GetFiles(DumpDir, versioned + "*.png"))
                    File.Delete(old);

                ImageExportOptions opt = new ImageExportOptions {
                    ExportRange = ExportRange.SetOfViews,
                    FilePath = versionedPath, // no extension — API appends png
                    HLRandWFViewsFileType = ImageFileType.PNG,
                    ShadowViewsFileType = ImageFileType.PNG,
                    ImageResolution = ImageResolution.DPI_300,
                    PixelSize = pixelSize,
                    FitDirection = fitDirection == "vertical" ? FitDirectionType.Vertical : FitDirectionType.Horizontal,
                };
                if (zoom.HasValue) { opt.ZoomType = ZoomFitType.Zoom; opt.Zoom = zoom.Value; }
                else { opt.ZoomType = ZoomFitType.FitToPage; }
                opt.SetViewsAndSheets(new[] { view.Id }.ToList());

                string exportError = null;
                // An export exception is captured as text so the result and its JSON are still
                // produced for diagnosis.
                try { famDoc.ExportImage(opt); }
                catch (Exception ex) { exportError = ex.GetType().Name + ": " + ex.Message; }

                // Matched by wildcard because the exporter chooses the final file name from the
                // stem; null here means nothing was written.
                string got = Directory.GetFiles(DumpDir, versioned + "*.png").FirstOrDefault();
                string exportDims = null;
                if (got != null) {
                    using (Image img = Image.FromFile(got))
                        exportDims = img.Width + "x" + img.Height;
                    // The square version is a copy normalised in place, leaving the raw export and
                    // its measured dimensions unchanged.
                    if (square) {
                        string sq = Path.Combine(DumpDir, versioned + "-sq.png");
                        File.Copy(got, sq, true);
                        ThumbnailExporter.TryNormalizeSquare(sq);
                    }
                }

                var result = new {
                    thumbnail = got, dimensions = exportDims, exportError,
                    view = new {
                        name = view.Name, type = view.ViewType.ToString(),
                        canPrint = view.CanBePrinted,
                    },
                    crop = cropResult,
                    unionBbox = Describe(union),
                    viewOutline = Describe(SafeOutline(view)),
                    includedByCategory = includedCats,
                    views = viewList,
                };
                File.WriteAllText(
                    Path.Combine(DumpDir, versioned + ".json"),
                    JsonSerializer.Serialize(result, BridgeHandler.JsonOptions));
                return result;
            } finally {
                // Checked first because the document may already be invalid after a failure inside
                // Revit.
                if (famDoc.IsValidObject) famDoc.Close(false);
            }
        }

        /// <summary>Same target selection as ThumbnailExporter.Capture, kept local:
        /// it's private there and this is a dev tool.</summary>
        private static View FindRenderView(Document famDoc) {
            // Prefers the first 3D view, then the first printable view, then any non-template
            // view; null only when the family has no views.
            List<View> all = new FilteredElementCollector(famDoc)
                .OfClass(typeof(View)).Cast<View>().Where(v => !v.IsTemplate).ToList();
            return all.OfType<View3D>().FirstOrDefault()
                ?? all.FirstOrDefault(v => v.CanBePrinted)
                ?? all.FirstOrDefault();
        }

        /// <summary>
        /// Axis-aligned union: per-axis minimum of the mins and maximum of the maxes, ignoring any
        /// box transforms.
        /// </summary>
        private static BoundingBoxXYZ Union(BoundingBoxXYZ a, BoundingBoxXYZ b) =>
            new BoundingBoxXYZ {
                Min = new XYZ(Math.Min(a.Min.X, b.Min.X), Math.Min(a.Min.Y, b.Min.Y), Math.Min(a.Min.Z, b.Min.Z)),
                Max = new XYZ(Math.Max(a.Max.X, b.Max.X), Math.Max(a.Max.Y, b.Max.Y), Math.Max(a.Max.Z, b.Max.Z)),
            };

        /// <summary>
        /// Pads X and Y by a fraction of the larger planar span and leaves Z alone; a box 10 by 4
        /// with fraction 0.08 grows by 0.8 on every side, giving 11.6 by 5.6.
        /// </summary>
        private static BoundingBoxXYZ Pad(BoundingBoxXYZ box, double fraction) {
            double span = Math.Max(box.Max.X - box.Min.X, box.Max.Y - box.Min.Y) * fraction;
            return new BoundingBoxXYZ {
                Min = new XYZ(box.Min.X - span, box.Min.Y - span, box.Min.Z),
                Max = new XYZ(box.Max.X + span, box.Max.Y + span, box.Max.Z),
            };
        }

        /// <summary>
        /// Reports only the plan coordinates and sizes, matching the 2D outlines it is compared
        /// with; null input yields null.
        /// </summary>
        private static object Describe(BoundingBoxXYZ box) => box == null ? (object)null : new {
            min = new { x = Round(box.Min.X), y = Round(box.Min.Y) },
            max = new { x = Round(box.Max.X), y = Round(box.Max.Y) },
            sizeX = Round(box.Max.X - box.Min.X), sizeY = Round(box.Max.Y - box.Min.Y),
        };

        /// <summary>
        /// Four decimals keep the JSON readable while preserving sub-millimetre differences in
        /// feet.
        /// </summary>
        private static double Round(double v) => Math.Round(v, 4);

        /// <summary>
        /// Some view types throw when asked about cropping, so an exception becomes null instead of
        /// failing the whole listing.
        /// </summary>
        private static bool? SafeCropActive(View v) { try { return v.CropBoxActive; } catch (Exception) { return null; } }

        /// <summary>
        /// Converts the view's UV outline into a flat box with Z at 0 so Describe can report it
        /// like geometry bounds.
        /// </summary>
        private static BoundingBoxXYZ SafeOutline(View v) {
            try {
                BoundingBoxUV uv = v.Outline;
                return new BoundingBoxXYZ {
                    Min = new XYZ(uv.Min.U, uv.Min.V, 0),
                    Max = new XYZ(uv.Max.U, uv.Max.V, 0),
                };
            } catch (Exception) { return null; }
        }

        /// <summary>
        /// Returns null unless the payload is an object holding a string under this name.
        /// </summary>
        private static string GetString(JsonElement p, string name) =>
            p.ValueKind == JsonValueKind.Object && p.TryGetProperty(name, out JsonElement v) && v.ValueKind == JsonValueKind.String
                ? v.GetString() : null;
        /// <summary>
        /// Numbers that do not fit an int make GetInt32 throw; non-number values return null.
        /// </summary>
        private static int? GetInt(JsonElement p, string name) =>
            p.ValueKind == JsonValueKind.Object && p.TryGetProperty(name, out JsonElement v) && v.ValueKind == JsonValueKind.Number
                ? v.GetInt32() : (int?)null;
        /// <summary>
        /// Only JSON true or false count; strings like "true" are treated as absent.
        /// </summary>
        private static bool? GetBool(JsonElement p, string name) =>
            p.ValueKind == JsonValueKind.Object && p.TryGetProperty(name, out JsonElement v)
                && (v.ValueKind == JsonValueKind.True || v.ValueKind == JsonValueKind.False)
                ? v.GetBoolean() : (bool?)null;
    }
}
