using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Lintel.Plugin.Api;

namespace Lintel.Plugin.Core
{
    /// <summary>
    /// Export half of the family round trip: lists the publishable families
    /// and stages each family's own .rfa together with thumbnails, parameter
    /// values and extracted metadata.
    /// </summary>
    internal static class FamilyPublisher
    {
        /// <summary>
        /// Rows for the picker, sorted by category name, then by family name. The selected flag
        /// pre-marks families reached through the current selection.
        /// </summary>
        internal static object ListPublishableFamilies(UIDocument uidoc)
        {
            var doc = uidoc.Document;
            // A placed instance or a type maps to its family, and a family maps to itself. Any
            // other selected element maps to null and is dropped.
            var selectedFamilyIds = new HashSet<ElementId>(uidoc.Selection.GetElementIds()
                .Select(doc.GetElement)
                .Select(e => (e as FamilyInstance)?.Symbol.Family.Id
                          ?? (e as FamilySymbol)?.Family.Id
                          ?? (e as Family)?.Id)
                .Where(id => id != null));
            // Only editable, non-in-place families are listed, because ExportOne opens each one
            // with EditFamily.
            var rows = new FilteredElementCollector(doc)
                .OfClass(typeof(Family))
                .Cast<Family>()
                .Where(f => f.IsEditable && !f.IsInPlace)
                .OrderBy(f => f.FamilyCategory?.Name)
                .ThenBy(f => f.Name)
                .Select(f => new
                {
                    id = RevitCompat.IdValue(f.Id),
                    name = f.Name,
                    category = f.FamilyCategory?.Name ?? "",
                    symbolCount = f.GetFamilySymbolIds().Count,
                    selected = selectedFamilyIds.Contains(f.Id)
                })
                .ToList();
            return new { families = rows };
        }

        /// <summary>
        /// Save a copy of each family's document to staging, plus thumbnails
        /// and extracted metadata. One family at a time, each inside
        /// try/catch, so a failure is recorded on that family's result.
        /// </summary>
        internal static List<StagedFamily> ExportFamilies(UIApplication app, IEnumerable<long> familyIds)
        {
            var doc = app.ActiveUIDocument.Document;
            var results = new List<StagedFamily>();
            // Materialized once, so the count can drive the progress bar and the input is
            // enumerated only once.
            var ids = familyIds.ToList();

            var progress = new ExportProgressWindow("calrerix: publishing families", ids.Count);
            progress.Show();
            try
            {
                var done = 0;
                foreach (var id in ids)
                {
                    done++;
                    var result = new StagedFamily();
                    // Added before any work, so every requested id yields exactly one result, in
                    // input order, even when it fails.
                    results.Add(result);
                    try
                    {
                        var family = doc.GetElement(RevitCompat.MakeId(id)) as Family;
                        // An id that no longer resolves to a family is reported by its id, since
                        // no name is available.
                        if (family == null) { result.Name = "id " + id; result.Error = "Family not found in the active document."; continue; }
                        result.Name = family.Name;
                        result.Category = family.FamilyCategory?.Name ?? "";
                        progress.Update(done, ids.Count, family.Name);
                        // Any exception from here lands in this family's Error, and the loop moves
                        // on to the next id.
                        ExportOne(doc, family, result);
                    }
                    catch (Exception exc) { result.Error = exc.Message; }
                }
            }
            finally
            {
                // In finally, so the window closes even if an exception escapes the loop.
                progress.Finish();
            }
            return results;
        }

        private static void ExportOne(Document doc, Family family, StagedFamily result)
        {
            // Unique base name, so files staged for two families in the same
            // batch never overwrite each other.
            var baseName = "lt-" + Guid.NewGuid().ToString("N").Substring(0, 12);
            result.RfaPath = Path.Combine(DetailPublisher.StagingDir, baseName + ".rfa");
            // EditFamily opens a separate family document. The finally below must close it, or it
            // stays open in the session.
            var famDoc = doc.EditFamily(family);
            try
            {
                // Saved first, so the staged .rfa holds the family as it was loaded. The thumbnail
                // steps after this change view styling and the current type in famDoc.
                famDoc.SaveAs(result.RfaPath, new SaveAsOptions { OverwriteExistingFile = true });
                // Unlike the steps after it, ExtractMetadata catches nothing, so a throw there
                // marks the whole family as failed through the caller's catch.
                result.ExtractedText = ExtractMetadata(famDoc, family);
                result.Parameters = ExtractParameters(famDoc);
                result.Host = HostingLabel(famDoc, family);
                result.Fingerprint = ContentFingerprint.ForFamily(famDoc);
                result.ThumbPath = RenderFamilyThumbnail(famDoc, baseName);
                result.TypeThumbPaths = RenderTypeThumbnails(famDoc, baseName);
                result.HealthFlags = DetectHealthFlags(famDoc);
            }
            finally
            {
                // Discarding the edits keeps the thumbnail styling and type switches out of the
                // already saved staging file.
                famDoc.Close(false); // close without saving
            }
            // When rendering fails, fall back to the API type preview.
            if (result.ThumbPath == null)
                result.ThumbPath = ExportPreview(doc, family, baseName);

            // Hash and size the saved .rfa; these identify the upload.
            using (var stream = File.OpenRead(result.RfaPath))
            using (var sha = SHA256.Create())
                result.ContentHash = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
            // Size in bytes of the same staged file.
            result.ContentSize = new FileInfo(result.RfaPath).Length;
        }

        /// <summary>
        /// Bounding box of a view's printable content, excluding view
        /// plumbing: reference planes, dimensions, reference lines.
        /// Used for cropping thumbnails to the family itself rather
        /// than the template's sheet-sized bounds.
        /// </summary>
        private static BoundingBoxXYZ PrintableBounds(Document famDoc, View view)
        {
            // Stays null when no element in the view yields a box, and the caller then leaves the
            // crop alone.
            BoundingBoxXYZ box = null;
            foreach (var el in new FilteredElementCollector(famDoc, view.Id).WhereElementIsNotElementType())
            {
                if (el is ReferencePlane || el is Dimension) continue;
                if (el is CurveElement cv && cv.CurveElementType == CurveElementType.ReferenceLine) continue;
                BoundingBoxXYZ bb;
                // Elements that throw when asked for a box in this view are skipped, as are those
                // that return null.
                try { bb = el.get_BoundingBox(view); } catch (Exception) { continue; }
                if (bb == null) continue;
                if (box == null)
                    box = new BoundingBoxXYZ { Min = bb.Min, Max = bb.Max };
                else
                {
                    // Grows the running box to the union of both boxes, axis by axis.
                    box.Min = new XYZ(Math.Min(box.Min.X, bb.Min.X), Math.Min(box.Min.Y, bb.Min.Y), Math.Min(box.Min.Z, bb.Min.Z));
                    box.Max = new XYZ(Math.Max(box.Max.X, bb.Max.X), Math.Max(box.Max.Y, bb.Max.Y), Math.Max(box.Max.Z, bb.Max.Z));
                }
            }
            return box;
        }

        /// <summary>
        /// Renders a thumbnail for an already open family document, storing
        /// it under the given base name. Returns the png path or null.
        /// </summary>
        internal static string RenderThumbnailForDocument(Document famDoc, string baseName) =>
            RenderFamilyThumbnail(famDoc, baseName);

        /// <summary>
        /// Any failure returns null, which makes ExportOne fall back to the API preview.
        /// </summary>
        private static string RenderFamilyThumbnail(Document famDoc, string baseName)
        {
            try
            {
                var view = FindThumbnailView(famDoc);
                if (view == null) return null;

                using (var txn = new Transaction(famDoc, "calrerix: thumbnail style"))
                {
                    txn.Start();
                    DetailTransferUtils.SuppressWarnings(txn);
                    // Styling is best-effort, individually guarded: some
                    // family templates reject a given setting, and one
                    // rejected call must not lose the thumbnail.
                    try
                    {
                        view.DetailLevel = ViewDetailLevel.Fine;
                        if (view is View3D) view.DisplayStyle = DisplayStyle.ShadingWithEdges;
                    }
                    catch (Exception) { }
                    try
                    {
                        // Frame to the family's own content, not the
                        // template's sheet-sized crop.
                        if (view.ViewType == ViewType.DrawingSheet)
                        {
                            var box = PrintableBounds(famDoc, view);
                            if (box != null)
                            {
                                // Pads each side by 8% of the larger of width and height, so a 10
                                // ft by 4 ft box gets 0.8 ft all round. Z is left unchanged.
                                var pad = Math.Max(box.Max.X - box.Min.X, box.Max.Y - box.Min.Y) * 0.08;
                                box.Min = new XYZ(box.Min.X - pad, box.Min.Y - pad, box.Min.Z);
                                box.Max = new XYZ(box.Max.X + pad, box.Max.Y + pad, box.Max.Z);
                                view.CropBox = box;
                                view.CropBoxActive = true;
                            }
                        }
                    }
                    catch (Exception) { }
                    // Dimensions are annotation clutter in a thumbnail.
                    try
                    {
                        var dimensions = famDoc.Settings.Categories[BuiltInCategory.OST_Dimensions];
                        if (dimensions != null && view.CanCategoryBeHidden(dimensions.Id))
                            view.SetCategoryHidden(dimensions.Id, true);
                    }
                    catch (Exception) { }
                    // These settings exist only in famDoc, which ExportOne closes without saving.
                    txn.Commit();
                }

                return ThumbnailExporter.ExportViewPng(famDoc, view, DetailPublisher.StagingDir, baseName, square: true);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Hosting category for provenance / filtering: explicit
        /// HOST_GENERIC_PARAM values where the API gives them, otherwise
        /// inferred from the placement type.
        /// </summary>
        private static string HostingLabel(Document famDoc, Family family)
        {
            try
            {
                var p = famDoc.OwnerFamily?.get_Parameter(BuiltInParameter.HOST_GENERIC_PARAM);
                // Values 1 to 5 name the host directly. A missing parameter reads as 0 and, like
                // any other value, falls through to the placement type.
                switch (p?.AsInteger() ?? 0)
                {
                    case 1: return "Wall-based";
                    case 2: return "Floor-based";
                    case 3: return "Ceiling-based";
                    case 4: return "Roof-based";
                    case 5: return "Face-based";
                }
                switch (family.FamilyPlacementType)
                {
                    case FamilyPlacementType.ViewBased: return "View-based (2D)";
                    case FamilyPlacementType.WorkPlaneBased: return "Work plane-based";
                    case FamilyPlacementType.TwoLevelsBased: return "Two-level (column)";
                    case FamilyPlacementType.CurveBased: return "Line-based";
                    case FamilyPlacementType.CurveBasedDetail: return "Detail line-based";
                    case FamilyPlacementType.Adaptive: return "Adaptive";
                    // Any placement type not listed above reads as Non-hosted.
                    default: return "Non-hosted";
                }
            }
            catch (Exception) { return ""; }
        }

        private static string Classify(FamilyParameter parameter)
        {
            // The checks run in order and the first match wins, so a shared parameter driven by a
            // formula is classed "formula". An empty string means classification failed.
            try
            {
                if (!string.IsNullOrEmpty(parameter.Formula)) return "formula";
                if (parameter.IsShared) return "shared";
                if (parameter.Definition is InternalDefinition id &&
                    id.BuiltInParameter != BuiltInParameter.INVALID)
                    return "builtin";
                return "custom";
            }
            catch (Exception) { return ""; }
        }

        /// <summary>
        /// The parameter sheet: every parameter × every type. Best-effort
        /// per value — a broken parameter yields an empty cell, never a
        /// failed export.
        /// </summary>
        private static List<ParameterRowDto> ExtractParameters(Document famDoc)
        {
            // One row per named type and parameter: 3 types with 20 parameters give 60 rows.
            var rows = new List<ParameterRowDto>();
            // A failure part-way through returns the rows gathered so far rather than none.
            try
            {
                var fm = famDoc.FamilyManager;
                var parameters = fm.GetParameters();
                foreach (FamilyType type in fm.Types)
                {
                    // Types without a name are skipped, because their rows would have no type
                    // name.
                    if (String.IsNullOrEmpty(type.Name)) continue;
                    foreach (var p in parameters)
                    {
                        rows.Add(new ParameterRowDto
                        {
                            TypeName = type.Name,
                            Group = GroupLabel(p),
                            Name = p.Definition.Name,
                            Value = FormatValue(type, p),
                            Classification = Classify(p),
                            IsInstance = p.IsInstance,
                        });
                    }
                }
            }
            catch (Exception) { }
            return rows;
        }

        /// <summary>
        /// Health analysis of the family document. Currently flags
        /// imported CAD geometry only.
        /// </summary>
        private static List<string> DetectHealthFlags(Document famDoc)
        {
            // An empty list means no flags were found; it is also what a failed check returns.
            var flags = new List<string>();
            try
            {
                var imports = new FilteredElementCollector(famDoc)
                    .OfClass(typeof(ImportInstance)).GetElementCount();
                if (imports > 0) flags.Add("imported-cad");
            }
            catch (Exception) { }
            return flags;
        }

        /// <summary>Best view for thumbnailing: a 3D view, else one that can be printed.</summary>
        private static View FindThumbnailView(Document famDoc)
        {
            // Templates are never rendered.
            var views = new FilteredElementCollector(famDoc)
                .OfClass(typeof(View))
                .Cast<View>()
                .Where(v => !v.IsTemplate)
                .ToList();
            // Preference order: the first 3D view, then the first printable view, then any view.
            // The result is null only when the family has no non-template view.
            return views.OfType<View3D>().FirstOrDefault()
                ?? views.FirstOrDefault(v => v.CanBePrinted)
                ?? views.FirstOrDefault();
        }

        /// <summary>
        /// One thumbnail per family type: switches CurrentType in the open
        /// family doc, regenerates, re-renders the same view. Keyed by type
        /// name. Capped so families with many types don't stall an export.
        /// </summary>
        private static Dictionary<string, string> RenderTypeThumbnails(Document famDoc, string baseName)
        {
            var paths = new Dictionary<string, string>();
            try
            {
                var fm = famDoc.FamilyManager;
                // With a single type, the family thumbnail already shows it, so no per-type images
                // are made.
                if (fm.Types.Size <= 1) return paths; // one type: the default is it
                var view = FindThumbnailView(famDoc);
                if (view == null) return paths;
                int index = 0;
                foreach (FamilyType type in fm.Types)
                {
                    if (String.IsNullOrEmpty(type.Name)) continue;
                    // index counts only named types, so at most 12 images are made, named with -t1
                    // to -t12. The 13th named type ends the loop.
                    if (++index > 12) break; // cap to keep exports snappy
                    try
                    {
                        using (var txn = new Transaction(famDoc, "calrerix: type thumbnail"))
                        {
                            txn.Start();
                            DetailTransferUtils.SuppressWarnings(txn);
                            // Switching the current type needs a transaction. The regeneration
                            // makes the view show that type's geometry before it is rendered.
                            fm.CurrentType = type;
                            famDoc.Regenerate();
                            txn.Commit();
                        }
                        var png = ThumbnailExporter.ExportViewPng(famDoc, view,
                            DetailPublisher.StagingDir, baseName + "-t" + index, square: true);
                        // A failed render leaves that type out of the map; one type's failure
                        // never stops the others.
                        if (png != null) paths[type.Name] = png;
                    }
                    catch (Exception) { }
                }
            }
            catch (Exception) { }
            return paths;
        }

        /// <summary>Human label for a parameter's group.</summary>
        private static string GroupLabel(FamilyParameter parameter)
        {
            // Returns an empty label when the group cannot be read.
            try { return LabelUtils.GetLabelFor(parameter.Definition.ParameterGroup); }
            catch (Exception) { return ""; }
        }

        /// <summary>A parameter's value for one type, as catalog display text.</summary>
        private static string FormatValue(FamilyType type, FamilyParameter parameter)
        {
            try
            {
                // The unit-aware formatter first; raw storage values otherwise.
                var named = type.AsValueString(parameter);
                // The unit-aware text wins whenever it is non-empty; only otherwise is the raw
                // stored value used.
                if (!String.IsNullOrEmpty(named)) return named;
                switch (parameter.StorageType)
                {
                    case StorageType.String:
                        return type.AsString(parameter) ?? "";
                    case StorageType.Integer:
                        return type.AsInteger(parameter)?.ToString() ?? "";
                    case StorageType.Double:
                        var d = type.AsDouble(parameter);
                        // Raw internal value in the current culture, with up to four decimals: 2.5
                        // gives "2.5" and one third gives "0.3333".
                        return d == null ? "" : d.Value.ToString("0.####");
                    case StorageType.ElementId:
                        var id = type.AsElementId(parameter);
                        // An unset or invalid id gives an empty cell; any other id gives its own
                        // string form.
                        return id == null || id == ElementId.InvalidElementId ? "" : id.ToString();
                    default:
                        return "";
                }
            }
            catch (Exception) { return ""; }
        }

        /// <summary>Plain-text summary of the family's names, types and parameters.</summary>
        private static string ExtractMetadata(Document famDoc, Family family)
        {
            var sb = new StringBuilder();
            // A missing category prints "category: " with nothing after it.
            sb.AppendLine("family: " + family.Name);
            sb.AppendLine("category: " + family.FamilyCategory?.Name);
            var fm = famDoc.FamilyManager;
            foreach (FamilyType type in fm.Types)
                sb.AppendLine("type: " + type.Name);
            foreach (FamilyParameter p in fm.GetParameters())
                sb.AppendLine("parameter: " + p.Definition.Name);
            return sb.ToString();
        }

        /// <summary>
        /// The raw API preview of the family's first type symbol, squared.
        /// </summary>
        private static string ExportPreview(Document doc, Family family, string baseName)
        {
            try
            {
                var typeId = family.GetFamilySymbolIds().FirstOrDefault();
                // A family without types has no preview, so the result is null.
                if (typeId == null || typeId == ElementId.InvalidElementId) return null;
                var symbol = (FamilySymbol)doc.GetElement(typeId);
                // Requested at 1024 by 1024. A null image means Revit returned no preview.
                using (var image = symbol.GetPreviewImage(new System.Drawing.Size(1024, 1024)))
                {
                    if (image == null) return null;
                    var outPath = Path.Combine(DetailPublisher.StagingDir, baseName + "-thumb.png");
                    image.Save(outPath, System.Drawing.Imaging.ImageFormat.Png);
                    ThumbnailExporter.TryNormalizeSquare(outPath);
                    return outPath;
                }
            }
            catch (Exception) { return null; }
        }

        internal class StagedFamily
        {
            public string Name, RfaPath, ThumbPath, ExtractedText;
            public string ContentHash, Category, Fingerprint, Host;
            public long ContentSize;
            public List<ParameterRowDto> Parameters;
            public Dictionary<string, string> TypeThumbPaths;
            public List<string> HealthFlags;
            public string Error;
            /// <summary>
            /// True exactly when no error was recorded. Fields that a failure stopped short of
            /// remain null or zero.
            /// </summary>
            public bool Succeeded => Error == null;
        }
    }
}
