using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;

namespace Lintel.Plugin.Core
{
    /// <summary>
    /// Converts a section, detail or elevation view into a new DraftingView:
    /// the view's geometry is exported to DWG and imported into the drafting
    /// view, and its annotation elements are copied over.
    /// </summary>
    internal static class DraftingConversion
    {
        internal class ConversionResult
        {
            public ViewDrafting DraftingView;
            public bool GeometryExported;
            public bool GeometryImported;
            public DetailTransferUtils.TransferResult Annotations;
        }

        /// <summary>
        /// Pre-checks on the source view: a view that cannot be duplicated
        /// cannot be converted either.
        /// Returns the rejection message, or null when the source is usable.
        /// </summary>
        internal static string ValidateSource(View source)
        {
            // Null is checked first because every later check dereferences the view.
            if (source == null)
                return "Open or select a section, detail, or elevation view first.";
            if (source is ViewDrafting)
                return $"\"{source.Name}\" is already a drafting view.";
            bool viewKind = source.ViewType == ViewType.Section
                         || source.ViewType == ViewType.Detail
                         || source.ViewType == ViewType.Elevation;
            if (!viewKind)
                return $"\"{source.Name}\" is a {source.ViewType} view. Bimvault converts section, detail, and elevation views.";
            if (!source.CanViewBeDuplicated(ViewDuplicateOption.Duplicate))
                return $"\"{source.Name}\" cannot be duplicated, so it cannot be converted.";
            return null;
        }

        /// <summary>
        /// Perform the conversion. Exports a duplicate of the source view to
        /// DWG, creates a new ViewDrafting in the same document, imports the
        /// DWG into it, then copies the source's annotation elements via the
        /// native CopyElements API.
        /// </summary>
        internal static ConversionResult Convert(Document doc, View source)
        {
            var result = new ConversionResult { Annotations = new DetailTransferUtils.TransferResult { SourceViewName = source.Name } };

            // Work on a duplicate so we never mutate the original view. The
            // duplicate has its annotation categories hidden so only geometry
            // is exported, and is deleted afterwards.
            ElementId tempId = ElementId.InvalidElementId;
            string flatPath = null;
            try
            {
                using (var tx = new Transaction(doc, "bimvault: prep export view"))
                {
                    tx.Start();
                    DetailTransferUtils.SuppressWarnings(tx);
                    // tempId is set as soon as Duplicate returns, so the finally block removes the
                    // duplicate even if a later step throws.
                    tempId = source.Duplicate(ViewDuplicateOption.Duplicate);
                    var tempView = (View)doc.GetElement(tempId);
                    // Annotations are hidden so they are not baked into the DWG; CopyViewContents
                    // copies them separately.
                    tempView.AreAnnotationCategoriesHidden = true;
                    tx.Commit();
                }

                // Export the duplicate to a DWG in a local temp folder.
                string flatDir = Path.Combine(Path.GetTempPath(), "Lintel");
                Directory.CreateDirectory(flatDir);
                // A random 8-character stem keeps separate runs from colliding in the shared temp
                // folder.
                string stem = "lt-flatten-" + Guid.NewGuid().ToString("N").Substring(0, 8);
                result.GeometryExported = doc.Export(flatDir, stem,
                    new List<ElementId> { tempId }, new DWGExportOptions());
                // The file is matched with a wildcard after the stem rather than by exact name. If
                // no match is found, the export counts as failed whatever Export returned.
                flatPath = Directory.GetFiles(flatDir, stem + "*.dwg").FirstOrDefault();
                if (flatPath == null) result.GeometryExported = false;

                using (var tx = new Transaction(doc, "bimvault: create drafting view"))
                {
                    tx.Start();
                    DetailTransferUtils.SuppressWarnings(tx);
                    // Resolve the drafting view family type.
                    var draftingFamilyType = new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType))
                        .Cast<ViewFamilyType>().First(t => t.ViewFamily == ViewFamily.Drafting);
                    var draftingView = ViewDrafting.Create(doc, draftingFamilyType.Id);
                    draftingView.Scale = source.Scale;
                    // If the name is rejected, Revit's default name is kept.
                    try { draftingView.Name = source.Name + " (Drafting)"; }
                    catch (Exception) { /* name collision: keep Revit's default name */ }
                    if (flatPath != null)
                    {
                        // The DWG is placed in the new view only, at the origin.
                        var dwgOpts = new DWGImportOptions { ThisViewOnly = true, Placement = Autodesk.Revit.DB.ImportPlacement.Origin };
                        result.GeometryImported = doc.Import(flatPath, dwgOpts, draftingView, out _);
                    }
                    tx.Commit();
                    result.DraftingView = draftingView;
                }

                // Copy the source view's annotation content onto the new
                // drafting view.
                DetailTransferUtils.CopyViewContents(source, result.DraftingView, doc, result.Annotations);
            }
            finally
            {
                // Cleanup runs on failure as well as success, each in its own transaction.
                if (tempId != ElementId.InvalidElementId)
                {
                    using (var tx = new Transaction(doc, "bimvault: cleanup"))
                    { tx.Start(); doc.Delete(tempId); tx.Commit(); }
                }
                // Deleting the temp file is best-effort; a failure here never hides the result.
                if (flatPath != null) { try { File.Delete(flatPath); } catch (Exception) { } }
            }

            return result;
        }
    }
}
