using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Lintel.Plugin.Core
{
    /// <summary>
    /// calrerix export flow. Each selected view is staged in the user's local app data as two
    /// artefacts. The first is a standalone `.rvt` container that holds only the drafting view
    /// and its support. The second is a PNG thumbnail. Model-anchored views are converted into
    /// drafting views first. Each staged result also carries the search text, the content
    /// fingerprint and the container's hash and size.
    /// </summary>
    internal static class DetailPublisher
    {
        internal static string StagingDir
        {
            get
            {
                var dir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "Lintel", "staging");
                Directory.CreateDirectory(dir);
                return dir;
            }
        }

        /// <summary>
        /// Drafting views carry no model geometry and export cleanly, so they lead the list.
        /// Selected or active model-anchored views that <see cref="DraftingConversion.ValidateSource"/>
        /// accepts follow; the publisher converts them into drafting views first.
        /// A view is marked selected when it is in the model's selection or is the active view.
        /// </summary>
        internal static object ListPublishableViews(UIDocument uidoc)
        {
            Document doc = uidoc.Document;
            var selectedIds = new HashSet<ElementId>(uidoc.Selection.GetElementIds());

            var drafting = DetailTransferUtils.CollectDraftingViews(doc)
                .Select(v => new
                {
                    id = RevitCompat.IdValue(v.Id),
                    name = v.Name,
                    scale = v.Scale,
                    type = "drafting",
                    selected = selectedIds.Contains(v.Id) || doc.ActiveView.Id == v.Id,
                });

            var modelAnchored = selectedIds
                .Select(doc.GetElement)
                .Concat(new View[] { doc.ActiveView })
                .OfType<View>()
                .Where(v => v is not ViewDrafting && DraftingConversion.ValidateSource(v) == null)
                .Distinct(new ElementEqualityComparer())
                .Cast<View>()
                .Select(v => new
                {
                    id = RevitCompat.IdValue(v.Id),
                    name = v.Name,
                    scale = v.Scale,
                    type = v.ViewType.ToString().ToLowerInvariant(),
                    selected = selectedIds.Contains(v.Id) || doc.ActiveView.Id == v.Id,
                });

            return new { views = drafting.Concat(modelAnchored).ToList() };
        }

        /// <summary>Stages each requested view, converting model-anchored views to drafting first.</summary>
        internal static List<StagedDetail> ExportViews(UIApplication app, IEnumerable<long> viewIds)
        {
            UIDocument uidoc = app.ActiveUIDocument;
            Document doc = uidoc.Document;
            Application revitApp = app.Application;
            var results = new List<StagedDetail>();

            var ids = viewIds.ToList();
            var progress = new ExportProgressWindow("calrerix: publishing details", ids.Count);
            progress.Show();
            try
            {
            int n = 0;
            foreach (long idValue in ids)
            {
                n++;
                var result = new StagedDetail();
                results.Add(result);
                try
                {
                    var viewId = RevitCompat.MakeId(idValue);
                    var view = doc.GetElement(viewId) as View;
                    if (view == null)
                    {
                        result.ViewName = "id " + idValue;
                        result.Error = "View not found in the active document.";
                        continue;
                    }
                    result.ViewName = view.Name;
                    progress.Update(n, ids.Count, view.Name);

                    var drafting = view as ViewDrafting;
                    if (drafting == null)
                    {
                        string err = DraftingConversion.ValidateSource(view);
                        if (err != null) { result.Error = err; continue; }

                        // Model-anchored dimensions are counted before the conversion sheds them.
                        result.ModelDimensions =
                            DetailTransferUtils.CountModelAnchoredDimensions(view);
                        drafting = DraftingConversion.Convert(doc, view).DraftingView;
                        result.ConvertedFromLiveView = true;
                    }

                    ExportOne(revitApp, doc, drafting, result);
                }
                catch (Exception ex)
                {
                    result.Error = ex.Message;
                }
                finally
                {
                    if (!result.Succeeded)
                    {
                        TryDeleteStaged(result.ContainerPath);
                        TryDeleteStaged(result.ThumbPath);
                    }
                }
            }
            }
            finally
            {
                progress.Finish();
            }
            return results;
        }

        internal static void TryDeleteStaged(string? path)
        {
            try { if (path != null && File.Exists(path)) File.Delete(path); } catch { }
        }

        internal static void ExportOne(
            Application revitApp,
            Document doc, ViewDrafting view, StagedDetail result)
        {
            string baseName = "lt-" + Guid.NewGuid().ToString("N").Substring(0, 12);
            result.ContainerPath = Path.Combine(StagingDir, baseName + ".rvt");

            // Container: a temp project holding just this view and its support.
            // Its display units match the source's.
            Document tempDoc = null;
            try
            {
                UnitSystem system = doc.DisplayUnitSystem == DisplayUnit.METRIC
                    ? UnitSystem.Metric : UnitSystem.Imperial;
                tempDoc = revitApp.NewProjectDocument(system);

                result.Copy = DetailTransferUtils.CopyDraftingView(doc, view, tempDoc);
                if (!result.Copy.Succeeded)
                {
                    result.Error = result.Copy.Error
                        ?? "Copy into container failed.";
                    return;
                }

                tempDoc.SaveAs(result.ContainerPath, new SaveAsOptions { OverwriteExistingFile = true });
            }
            finally
            {
                if (tempDoc != null && tempDoc.IsValidObject) tempDoc.Close(false);
            }

            // PNG thumbnail of the original view.
            result.ThumbPath = ThumbnailExporter.ExportViewPng(doc, view, StagingDir, baseName, false);

            // Search text, fingerprint, and the container's hash and size for the manifest.
            result.ExtractedText = DetailTransferUtils.ExtractSearchableText(doc, view);
            result.Fingerprint = ContentFingerprint.ForView(view);
            using (var stream = File.OpenRead(result.ContainerPath))
            using (var sha = System.Security.Cryptography.SHA256.Create())
            {
                result.ContentHash = BitConverter.ToString(sha.ComputeHash(stream))
                    .Replace("-", "").ToLowerInvariant();
            }
            result.ContentSize = new FileInfo(result.ContainerPath).Length;
        }

        /// <summary>Result of staging one view for publish — container rebuild plus thumbnail.</summary>
        internal class StagedDetail
        {
            public string ViewName;
            /// <summary>Standalone container rebuild (.rvt), or null if unavailable.</summary>
            public string ContainerPath;
            /// <summary>PNG thumbnail of the original view, or null.</summary>
            public string ThumbPath;
            /// <summary>Search text extracted by <see cref="DetailTransferUtils.ExtractSearchableText"/>.</summary>
            public string ExtractedText;
            /// <summary>SHA-256 of the .rvt, lowercase hex.</summary>
            public string ContentHash;
            /// <summary>Byte length of the .rvt.</summary>
            public long ContentSize;
            /// <summary>True when a model-anchored source was converted to drafting first.</summary>
            public bool ConvertedFromLiveView;
            public DetailTransferUtils.TransferResult Copy;
            public string Error;
            /// <summary>Model-anchored dimensions counted before the conversion.</summary>
            public int ModelDimensions;
            /// <summary>Content fingerprint of the view.</summary>
            public string Fingerprint;

            public bool Succeeded => Error == null;
        }

        // Compares elements by their id.
        private sealed class ElementEqualityComparer : IEqualityComparer<Element>
        {
            public bool Equals(Element x, Element y) => x?.Id == y?.Id;
            public int GetHashCode(Element e) => e.Id.GetHashCode();
        }
    }
}
