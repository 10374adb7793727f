using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Lintel.Plugin.Core
{
    /// <summary>
    /// Publishes view-shaped items: legends, schedules and view templates. Each is
    /// staged as a container holding a copy of the view, with the same container
    /// idiom as the other publishers, plus a thumbnail where the kind has one.
    /// </summary>
    internal static class ViewItemPublisher
    {
        internal static object ListPublishableLegends(UIDocument uidoc) => new { legends = ListRows(uidoc, "legend") };

        internal static object ListPublishableSchedules(UIDocument uidoc) => new { schedules = ListRows(uidoc, "schedule") };

        internal static object ListPublishableViewTemplates(UIDocument uidoc) => new { viewTemplates = ListRows(uidoc, "viewtemplate") };

        /// <summary>A view is marked selected when it is in the model's selection or is the active view.</summary>
        private static List<object> ListRows(UIDocument uidoc, string kind)
        {
            Document doc = uidoc.Document;
            HashSet<ElementId> selectedIds = new HashSet<ElementId>(uidoc.Selection.GetElementIds());
            return new FilteredElementCollector(doc)
                .OfClass(typeof(View))
                .Cast<View>()
                .Where(v => MatchesKind(v, kind))
                .OrderBy(v => v.Name)
                .Select(v => (object)new
                {
                    id = RevitCompat.IdValue(v.Id),
                    name = v.Name,
                    type = v.ViewType.ToString().ToLowerInvariant(),
                    selected = selectedIds.Contains(v.Id) || doc.ActiveView?.Id == v.Id,
                })
                .ToList();
        }

        /// <summary>Legends and schedules are the views themselves, never templates; title-block revision schedules are not publishable.</summary>
        internal static bool MatchesKind(View view, string kind)
        {
            switch (kind)
            {
                case "legend": return view.ViewType == ViewType.Legend && !view.IsTemplate;
                // Only ViewSchedule instances qualify, which excludes templates and title-block
                // revision schedules.
                case "schedule": return view is ViewSchedule schedule && !schedule.IsTemplate && !schedule.IsTitleblockRevisionSchedule;
                case "viewtemplate": return view.IsTemplate;
                default: return false;
            }
        }

        internal static List<StagedViewItem> ExportViewItems(UIApplication app, string kind, IEnumerable<long> viewIds)
        {
            Document doc = app.ActiveUIDocument.Document;
            List<StagedViewItem> results = new List<StagedViewItem>();
            // The ids are materialised once, so the progress total and the loop see the same
            // sequence.
            List<long> ids = viewIds.ToList();

            ExportProgressWindow progress = new ExportProgressWindow("calrerix: publishing " + kind + "s", ids.Count);
            progress.Show();
            try
            {
                int done = 0;
                foreach (long id in ids)
                {
                    done++;
                    StagedViewItem result = new StagedViewItem { Kind = kind };
                    // The row is added before any work starts, so every requested id gets exactly
                    // one result, either with an Error or with staged files.
                    results.Add(result);
                    try
                    {
                        View view = doc.GetElement(RevitCompat.MakeId(id)) as View;
                        if (view == null || !MatchesKind(view, kind))
                        {
                            // A missing element has no name, so the row falls back to the id, e.g.
                            // "id 42".
                            result.Name = view?.Name ?? "id " + id;
                            result.Error = "Not a " + kind + " in the active document.";
                            continue;
                        }
                        result.Name = view.Name;
                        // Progress only moves for ids that resolve to a matching view. Rejected
                        // ids still count toward done.
                        progress.Update(done, ids.Count, view.Name);
                        ExportOne(app.Application, doc, view, result);
                    }
                    catch (Exception ex)
                    {
                        result.Error = ex.Message;
                    }
                    finally
                    {
                        // This runs on every path, including the early continue and a caught
                        // exception. A failed item therefore leaves neither its container nor its
                        // thumbnail in the staging folder.
                        if (!result.Succeeded)
                        {
                            DetailPublisher.TryDeleteStaged(result.ContainerPath);
                            DetailPublisher.TryDeleteStaged(result.ThumbPath);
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

        private static void ExportOne(Autodesk.Revit.ApplicationServices.Application revitApp, Document doc, View view, StagedViewItem result)
        {
            // The stem is shared by the container and the thumbnail so the two can be paired, e.g.
            // "lt-schedule-" plus 12 hex digits.
            string stem = "lt-" + result.Kind + "-" + Guid.NewGuid().ToString("N").Substring(0, 12);
            result.ContainerPath = Path.Combine(DetailPublisher.StagingDir, stem + ".rvt");
            StringBuilder text = new StringBuilder();

            Document container = null;
            try
            {
                // The container takes the source document's display unit system.
                UnitSystem unitSystem = doc.DisplayUnitSystem == DisplayUnit.IMPERIAL ? UnitSystem.Imperial : UnitSystem.Metric;
                container = revitApp.NewProjectDocument(unitSystem);

                if (result.Kind == "legend")
                {
                    DetailTransferUtils.TransferResult transfer = CopyLegendInto(doc, view, container);
                    result.ElementsCopied = transfer.ElementsCopied;
                    result.ElementsFailed = transfer.ElementsFailed;
                    result.FailedSummary = transfer.FailedSummary;
                    // Returning here skips SaveAs, but ContainerPath is already set. The caller's
                    // cleanup treats the item as failed because Error is set.
                    if (transfer.Error != null) { result.Error = transfer.Error; return; }
                    text.Append(DetailTransferUtils.ExtractSearchableText(doc, view));
                }
                else
                {
                    View copied = CopyViewElement(doc, view, container, "calrerix: receive " + result.Kind);
                    if (copied == null) { result.Error = "The " + result.Kind + " did not arrive in the container."; return; }
                    result.ElementsCopied = 1;
                    text.AppendLine((result.Kind == "schedule" ? "schedule: " : "view template: ") + view.Name);
                    if (view is ViewSchedule schedule)
                    {
                        ScheduleDefinition definition = schedule.Definition;
                        // Field names go into the searchable text so a schedule can be found by
                        // the columns it lists.
                        for (int f = 0; f < definition.GetFieldCount(); f++)
                            text.AppendLine("field: " + definition.GetField(f).GetName());
                    }
                    else
                    {
                        text.AppendLine("view type: " + view.ViewType);
                    }
                }

                container.SaveAs(result.ContainerPath, new SaveAsOptions { OverwriteExistingFile = true });
            }
            finally
            {
                // The container is closed without saving again. SaveAs above has already written
                // the file when it was reached.
                if (container != null && container.IsValidObject) container.Close(false);
            }

            // A view template draws nothing of its own, so it has no thumbnail. The legend is the
            // user's own view: not squared, as squaring would leave a crop on it (as for details).
            if (result.Kind == "legend")
                result.ThumbPath = ThumbnailExporter.ExportViewPng(doc, view, DetailPublisher.StagingDir, stem, false);
            else if (view is ViewSchedule table)
                result.ThumbPath = ThumbnailExporter.RenderScheduleTablePng(table, DetailPublisher.StagingDir, stem);
            // This is reached only after a successful save, so a failed item keeps ExtractedText
            // null.
            result.ExtractedText = text.ToString();

            // The hash is taken from the saved file after the container is closed. It is 64
            // lowercase hex characters with no separators.
            using (FileStream fs = File.OpenRead(result.ContainerPath))
            using (System.Security.Cryptography.SHA256 sha = System.Security.Cryptography.SHA256.Create())
                result.ContentHash = BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", "").ToLowerInvariant();
            result.ContentSize = new FileInfo(result.ContainerPath).Length;
        }

        /// <summary>
        /// A legend can't be created through the API, so the legend view itself is
        /// copied into the container and its contents follow view to view.
        /// </summary>
        internal static DetailTransferUtils.TransferResult CopyLegendInto(Document doc, View legend, Document container)
        {
            DetailTransferUtils.TransferResult result = new DetailTransferUtils.TransferResult { SourceViewName = legend.Name };
            View copied = CopyViewElement(doc, legend, container, "calrerix: receive legend");
            if (copied == null)
            {
                result.Error = "The legend did not arrive in the container.";
                return result;
            }
            result.TargetViewName = copied.Name;
            DetailTransferUtils.CopyViewContents(legend, copied, container, result);
            result.Succeeded = result.Error == null;
            return result;
        }

        /// <summary>Copies one view element into the container; the copied view, or null when none arrived.</summary>
        internal static View CopyViewElement(Document doc, View view, Document container, string transactionName)
        {
            using (Transaction t = new Transaction(container, transactionName))
            {
                t.Start();
                DetailTransferUtils.SuppressWarnings(t);
                ICollection<ElementId> copied = ElementTransformUtils.CopyElements(doc, new List<ElementId> { view.Id },
                    container, Transform.Identity, DetailTransferUtils.MakeCopyOptions());
                // The copied view is looked up inside the open transaction. It is discarded if the
                // commit does not succeed.
                View arrived = copied?.Select(container.GetElement).OfType<View>().FirstOrDefault();
                // A commit that is rolled back or fails returns null, even when CopyElements
                // reported ids.
                if (t.Commit() != TransactionStatus.Committed) return null;
                return arrived;
            }
        }

        internal class StagedViewItem
        {
            public string Name;
            public string Kind;
            public string ContainerPath;
            public string ThumbPath;
            public string ExtractedText;
            public string ContentHash;
            public long ContentSize;
            public int ElementsCopied;
            public int ElementsFailed;
            public string FailedSummary;
            public string Error;

            /// <summary>
            /// Success means only that no Error was recorded. It does not mean that ElementsFailed
            /// is zero.
            /// </summary>
            public bool Succeeded => Error == null;
        }
    }
}
