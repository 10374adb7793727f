/*
 * Lists sheets for a picker and stages chosen sheets for publishing. ListPublishableSheets returns
 * an anonymous object with per-sheet view counts and a preselection flag. ExportSheets works in
 * two passes: it first turns each requested id into a StagedSheet and, when the sheet has
 * something to publish, a WorkItem; it then exports each work item's drafting views through
 * DetailPublisher and, unless viewsOnly is set, builds a sheet container with ExportSheetItem.
 * Staged files of a failed detail or sheet are deleted in finally blocks, and the progress window
 * is finished even when an exception escapes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Lintel.Plugin.Core
{
    /// <summary>
    /// Publishes whole sheets: the drafting views on each sheet are staged as
    /// details of their own, and the sheet itself is staged as a container
    /// holding its drafting views, legends and schedules plus a layout record.
    /// </summary>
    internal static class SheetPublisher
    {
        /// <summary>
        /// Template and placeholder sheets are excluded, and sheets are ordered by SheetNumber as
        /// plain strings, so "A10" sorts before "A2".
        /// </summary>
        internal static object ListPublishableSheets(UIDocument uidoc)
        {
            Document doc = uidoc.Document;
            // The selection is read once into a set so the per-sheet check below is a cheap
            // lookup.
            HashSet<ElementId> selectedIds = new HashSet<ElementId>(uidoc.Selection.GetElementIds());
            var sheets = new FilteredElementCollector(doc)
                .OfClass(typeof(ViewSheet))
                .Cast<ViewSheet>()
                .Where(s => !s.IsTemplate && !s.IsPlaceholder)
                .OrderBy(s => s.SheetNumber)
                .Select(s =>
                {
                    ISet<ElementId> placed = s.GetAllPlacedViews();
                    // Only placed views that resolve to ViewDrafting are counted; everything else,
                    // including ids that resolve to nothing, ends up in otherViews by subtraction.
                    int draftingCount = placed.Select(id => doc.GetElement(id)).OfType<ViewDrafting>().Count();
                    // A sheet is preselected when it is in the current selection or is the active
                    // view, so running the command from an open sheet picks that sheet.
                    return new
                    {
                        id = RevitCompat.IdValue(s.Id),
                        number = s.SheetNumber,
                        name = s.Name,
                        draftingViews = draftingCount,
                        otherViews = placed.Count - draftingCount,
                        selected = selectedIds.Contains(s.Id) || doc.ActiveView.Id == s.Id,
                    };
                })
                .ToList();
            // The list is wrapped in an object with a single sheets property rather than returned
            // bare.
            return new { sheets };
        }

        /// <summary>
        /// With viewsOnly set, only the drafting views are staged as details and no sheet
        /// container, layout or sheet thumbnail is produced.
        /// </summary>
        internal static List<StagedSheet> ExportSheets(UIApplication app, IEnumerable<long> sheetIds, bool viewsOnly = false)
        {
            Document doc = app.ActiveUIDocument.Document;
            Autodesk.Revit.ApplicationServices.Application revitApp = app.Application;
            List<StagedSheet> results = new List<StagedSheet>();
            // The ids are materialized so the incoming sequence is enumerated only once.
            List<long> ids = sheetIds.ToList();
            List<WorkItem> work = new List<WorkItem>();

            foreach (long id in ids)
            {
                // The result is added before the lookup, so results holds one entry per requested
                // id in input order, failures included.
                StagedSheet result = new StagedSheet();
                results.Add(result);
                ViewSheet sheet = doc.GetElement(RevitCompat.MakeId(id)) as ViewSheet;
                if (sheet == null)
                {
                    // A missing sheet has no number, so the raw id is used as its label for error
                    // reporting.
                    result.SheetNumber = "id " + id;
                    result.Error = "Sheet not found in the active document.";
                    continue;
                }

                result.SheetNumber = sheet.SheetNumber;
                result.SheetName = sheet.Name;
                ISet<ElementId> placed = sheet.GetAllPlacedViews();
                // OfType drops placed ids that do not resolve to a View.
                List<View> placedViews = placed.Select(p => doc.GetElement(p)).OfType<View>().ToList();
                List<ViewDrafting> drafting = placedViews.OfType<ViewDrafting>().OrderBy(v => v.Name).ToList();
                // Legends are taken from the placed views, excluding templates, and sorted by name
                // like the drafting views.
                List<View> legends = placedViews
                    .Where(v => v.ViewType == ViewType.Legend && !v.IsTemplate)
                    .OrderBy(v => v.Name)
                    .ToList();
                List<ScheduleSheetInstance> schedules = CollectScheduleInstances(doc, sheet);
                // Schedules are not subtracted here, so ModelViewsSkipped counts every placed view
                // that is neither drafting nor legend; for 5 placed views with 2 drafting and 1
                // legend it is 2.
                result.ModelViewsSkipped = placed.Count - drafting.Count - legends.Count;

                bool nothingPublishable = drafting.Count == 0 && legends.Count == 0 && schedules.Count == 0;
                // In viewsOnly mode only drafting views make a sheet publishable; otherwise a
                // legend or schedule is enough. A sheet with one legend and no drafting views
                // fails in viewsOnly mode but proceeds otherwise.
                if (viewsOnly ? drafting.Count == 0 : nothingPublishable)
                {
                    // The message drops the legends and schedules wording in viewsOnly mode and
                    // pluralizes the skip count, giving "(1 model view skipped)." or "(3 model
                    // views skipped).".
                    result.Error = "No drafting views" + (viewsOnly ? "" : ", legends, or schedules")
                        + " on this sheet, model views cannot be published from a sheet yet"
                        + (result.ModelViewsSkipped > 0
                            ? " (" + result.ModelViewsSkipped + " model view" + (result.ModelViewsSkipped == 1 ? "" : "s") + " skipped)."
                            : ".");
                }
                else
                {
                    // Sheets that fail the check above get no WorkItem, so they add no progress
                    // steps and keep only their error.
                    work.Add(new WorkItem { Sheet = sheet, Views = drafting, Legends = legends, Schedules = schedules, Result = result });
                }
            }

            // Each drafting view is one step and each sheet container one more unless viewsOnly;
            // sheets with 3 and 0 drafting views give 3+1 + 0+1 = 5. Math.Max keeps the window's
            // maximum at least 1 when there is no work.
            int total = work.Sum(w => w.Views.Count + (viewsOnly ? 0 : 1));
            ExportProgressWindow progress = new ExportProgressWindow("calrerix: publishing sheets", Math.Max(1, total));
            progress.Show();
            try
            {
                // The step counter runs across all sheets so progress is cumulative over the whole
                // batch.
                int step = 0;
                foreach (WorkItem item in work)
                {
                    ViewSheet sheet = item.Sheet;
                    StagedSheet result = item.Result;
                    try
                    {
                        foreach (ViewDrafting view in item.Views)
                        {
                            step++;
                            progress.Update(step, total, sheet.SheetNumber + " · " + view.Name);
                            // The detail is recorded before export so a view that throws still
                            // appears in Details with its error.
                            DetailPublisher.StagedDetail detail = new DetailPublisher.StagedDetail { ViewName = view.Name };
                            result.Details.Add(detail);
                            try
                            {
                                DetailPublisher.ExportOne(revitApp, doc, view, detail);
                            }
                            catch (Exception ex)
                            {
                                // Catching per view lets the remaining drafting views of the same
                                // sheet still be attempted.
                                detail.Error = ex.Message;
                            }
                            finally
                            {
                                // A failed detail's staged container and thumbnail are removed;
                                // either path may still be unset if the export failed early.
                                if (!detail.Succeeded)
                                {
                                    DetailPublisher.TryDeleteStaged(detail.ContainerPath);
                                    DetailPublisher.TryDeleteStaged(detail.ThumbPath);
                                }
                            }
                        }

                        // The sheet container is built even when some of its drafting views failed
                        // as details.
                        if (!viewsOnly)
                        {
                            step++;
                            progress.Update(step, total, "Sheet " + sheet.SheetNumber);
                            ExportSheetItem(revitApp, doc, sheet, item.Views, item.Legends, item.Schedules, result);
                        }
                    }
                    catch (Exception ex)
                    {
                        // An exception here marks the whole sheet failed, but details already
                        // staged for it stay in Details.
                        result.Error = ex.Message;
                    }
                    finally
                    {
                        // This also covers ExportSheetItem returning early with Error set after
                        // ContainerPath was assigned but before anything was saved.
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

        /// <summary>
        /// The collector is scoped to the sheet view, so only schedule instances placed on this
        /// sheet are found; an instance whose schedule throws on lookup is skipped rather than
        /// failing the sheet.
        /// </summary>
        private static List<ScheduleSheetInstance> CollectScheduleInstances(Document doc, ViewSheet sheet)
        {
            List<ScheduleSheetInstance> instances = new List<ScheduleSheetInstance>();
            foreach (ScheduleSheetInstance instance in new FilteredElementCollector(doc, sheet.Id)
                .OfClass(typeof(ScheduleSheetInstance))
                .Cast<ScheduleSheetInstance>())
            {
                try
                {
                    ViewSchedule schedule = doc.GetElement(instance.ScheduleId) as ViewSchedule;
                    // Only schedules accepted by ViewItemPublisher.MatchesKind for the "schedule"
                    // kind are kept.
                    if (schedule != null && ViewItemPublisher.MatchesKind(schedule, "schedule")) instances.Add(instance);
                }
                catch (Exception) { }
            }
            return instances;
        }

        /// <summary>
        /// Builds a new project document, copies the sheet's drafting views, legends, schedules and
        /// viewport title families into it, saves it to the staging folder, then fills the result
        /// with layout JSON, thumbnail, fingerprint, searchable text and a hash of the saved file.
        /// The hash step reads the file, so it must follow the save and close.
        /// </summary>
        private static void ExportSheetItem(Autodesk.Revit.ApplicationServices.Application revitApp, Document doc, ViewSheet sheet,
            List<ViewDrafting> draftingViews, List<View> legendViews, List<ScheduleSheetInstance> scheduleInstances, StagedSheet result)
        {
            // The stem is "lt-sheet-" plus the first 12 hex digits of a new GUID and names both
            // the container and the thumbnail.
            string stem = "lt-sheet-" + Guid.NewGuid().ToString("N").Substring(0, 12);
            result.ContainerPath = System.IO.Path.Combine(DetailPublisher.StagingDir, stem + ".rvt");

            // One schedule can be placed several times on a sheet, so copies are deduplicated by
            // id, while scheduleInstances keeps every placement for the layout.
            List<ViewSchedule> schedules = scheduleInstances
                .Select(i => doc.GetElement(i.ScheduleId) as ViewSchedule)
                .Where(s => s != null)
                .GroupBy(s => s.Id)
                .Select(g => g.First())
                .ToList();

            // Viewports are collected document-wide and filtered by SheetId.
            List<Viewport> viewports = new FilteredElementCollector(doc)
                .OfClass(typeof(Viewport))
                .Cast<Viewport>()
                .Where(vp => vp.SheetId == sheet.Id)
                .ToList();

            List<SheetLayout.TypeEntry> typeEntries = new List<SheetLayout.TypeEntry>();
            List<ElementId> titleFamilyIds = new List<ElementId>();
            // Viewports are grouped by type so each viewport type is described once, using the
            // first viewport's type element.
            foreach (IGrouping<long, Viewport> group in viewports.GroupBy(vp => RevitCompat.IdValue(vp.GetTypeId())))
            {
                ElementType viewportType = doc.GetElement(group.First().GetTypeId()) as ElementType;
                if (viewportType == null) continue;

                SheetLayout.TypeEntry entry = new SheetLayout.TypeEntry { Name = viewportType.Name };
                try
                {
                    // Missing parameters leave these nullable values null; an exception partway
                    // through still adds the entry with whatever was read.
                    entry.ShowTitle = viewportType.get_Parameter(BuiltInParameter.VIEWPORT_ATTR_SHOW_LABEL)?.AsInteger();
                    entry.ShowExtensionLine = viewportType.get_Parameter(BuiltInParameter.VIEWPORT_ATTR_SHOW_EXTENSION_LINE)?.AsInteger();
                    Parameter titleParam = viewportType.get_Parameter(BuiltInParameter.VIEWPORT_ATTR_LABEL_TAG);
                    FamilySymbol titleSymbol = titleParam != null ? doc.GetElement(titleParam.AsElementId()) as FamilySymbol : null;
                    if (titleSymbol != null)
                    {
                        entry.TitleFamily = titleSymbol.FamilyName + " : " + titleSymbol.Name;
                        // Title family symbol ids are gathered so the container can receive them
                        // after the views are copied.
                        titleFamilyIds.Add(titleSymbol.Id);
                    }
                }
                catch (Exception) { }
                typeEntries.Add(entry);
            }

            Document container = null;
            List<string> errors = new List<string>();
            try
            {
                // The container follows the source's display unit system; any value other than
                // imperial yields a metric document.
                UnitSystem unitSystem = doc.DisplayUnitSystem == DisplayUnit.IMPERIAL ? UnitSystem.Imperial : UnitSystem.Metric;
                container = revitApp.NewProjectDocument(unitSystem);
                DetailTransferUtils.TransferResult combined = new DetailTransferUtils.TransferResult();

                foreach (ViewDrafting view in draftingViews)
                {
                    DetailTransferUtils.TransferResult transfer = DetailTransferUtils.CopyDraftingView(doc, view, container);
                    // Drafting views count as copied only when the transfer reports Succeeded, and
                    // only successful transfers contribute to the merged failure summary.
                    if (transfer.Succeeded)
                    {
                        result.ViewsCopied++;
                        combined.MergeFailedSummary(transfer.FailedSummary);
                    }
                    else
                    {
                        result.ViewsFailedToCopy++;
                        if (transfer.Error != null) errors.Add(view.Name + ": " + transfer.Error);
                    }
                }

                foreach (View legend in legendViews)
                {
                    DetailTransferUtils.TransferResult transfer = ViewItemPublisher.CopyLegendInto(doc, legend, container);
                    // Legend success is judged only by a null Error, not by a Succeeded flag as
                    // for drafting views.
                    if (transfer.Error == null)
                    {
                        result.LegendsCopied++;
                        combined.MergeFailedSummary(transfer.FailedSummary);
                    }
                    else
                    {
                        result.LegendsFailedToCopy++;
                        errors.Add(legend.Name + ": " + transfer.Error);
                    }
                }

                foreach (ViewSchedule schedule in schedules)
                {
                    View copied = ViewItemPublisher.CopyViewElement(doc, schedule, container, "calrerix: receive schedule");
                    // A schedule counts only when the copied element comes back as a ViewSchedule;
                    // otherwise an error line is recorded.
                    if (copied is ViewSchedule) result.SchedulesCopied++;
                    else errors.Add(schedule.Name + ": the schedule did not arrive in the container.");
                }

                // Title families are copied in their own transaction and any failure is ignored,
                // so a sheet still publishes without them.
                if (titleFamilyIds.Count > 0)
                {
                    try
                    {
                        using (Transaction t = new Transaction(container, "calrerix: receive view titles"))
                        {
                            t.Start();
                            DetailTransferUtils.SuppressWarnings(t);
                            ElementTransformUtils.CopyElements(doc, titleFamilyIds, container, Transform.Identity, DetailTransferUtils.MakeCopyOptions());
                            t.Commit();
                        }
                    }
                    catch (Exception) { }
                }

                result.FailedSummary = combined.FailedSummary;
                // If nothing at all was copied, for example two drafting views that both fail and
                // no legends or schedules, the method sets Error and returns before saving; the
                // caller then deletes the unsaved paths.
                if (result.ViewsCopied + result.LegendsCopied + result.SchedulesCopied == 0)
                {
                    // Only the first three error lines are appended, joined with " | ".
                    result.Error = "None of the sheet's views could be copied into the container."
                        + (errors.Count > 0 ? " " + string.Join(" | ", errors.Take(3)) : "");
                    return;
                }

                // OverwriteExistingFile is set although the GUID-based name makes a clash
                // unlikely.
                container.SaveAs(result.ContainerPath, new SaveAsOptions { OverwriteExistingFile = true });
            }
            finally
            {
                // The container is always closed without saving here, whether the save ran, the
                // method returned early or an exception is propagating.
                if (container != null && container.IsValidObject) container.Close(false);
            }

            // The layout is read from the source sheet after the container is closed.
            SheetLayout layout = new SheetLayout { SheetNumber = sheet.SheetNumber, SheetName = sheet.Name };
            layout.ViewportTypes = typeEntries;

            foreach (Viewport viewport in viewports)
            {
                View view = doc.GetElement(viewport.ViewId) as View;
                // Only drafting and legend viewports are recorded; model view viewports are
                // skipped, and schedules are recorded separately below.
                string kind = view is ViewDrafting ? "drafting"
                    : view != null && view.ViewType == ViewType.Legend ? "legend"
                    : null;
                if (kind == null) continue;

                XYZ center = viewport.GetBoxCenter();
                string viewportTypeName = null;
                try
                {
                    viewportTypeName = doc.GetElement(viewport.GetTypeId())?.Name;
                }
                catch (Exception) { }

                SheetLayout.Entry entry = new SheetLayout.Entry
                {
                    ViewName = view.Name,
                    Cx = center.X,
                    Cy = center.Y,
                    Kind = kind,
                    ViewportType = viewportTypeName,
                };
                // Label, rotation and detail number are each read in their own try, so one failing
                // property leaves its default while the entry is still added.
                try
                {
                    XYZ labelOffset = viewport.LabelOffset;
                    entry.LabelOffsetX = labelOffset.X;
                    entry.LabelOffsetY = labelOffset.Y;
                    entry.LabelLineLength = viewport.LabelLineLength;
                }
                catch (Exception) { }
                try
                {
                    // Rotation is stored as the enum's name string.
                    entry.Rotation = viewport.Rotation.ToString();
                }
                catch (Exception) { }
                try
                {
                    entry.DetailNumber = viewport.get_Parameter(BuiltInParameter.VIEWPORT_DETAIL_NUMBER)?.AsString();
                }
                catch (Exception) { }
                layout.Viewports.Add(entry);
            }

            // Every schedule placement is recorded, so a schedule placed twice gives two layout
            // entries with different points.
            foreach (ScheduleSheetInstance instance in scheduleInstances)
            {
                try
                {
                    ViewSchedule schedule = doc.GetElement(instance.ScheduleId) as ViewSchedule;
                    if (schedule == null) continue;
                    XYZ point = instance.Point;
                    layout.Schedules.Add(new SheetLayout.ScheduleEntry { ScheduleName = schedule.Name, X = point.X, Y = point.Y });
                }
                catch (Exception) { }
            }

            // Only the first title block instance found on the sheet is recorded.
            FamilyInstance titleBlock = new FilteredElementCollector(doc, sheet.Id)
                .OfCategory(BuiltInCategory.OST_TitleBlocks)
                .WhereElementIsNotElementType()
                .OfType<FamilyInstance>()
                .FirstOrDefault();
            if (titleBlock != null)
            {
                layout.TitleBlock = titleBlock.Symbol.FamilyName + " : " + titleBlock.Name;
                try
                {
                    // The bounding box is taken in the sheet view; a null box leaves TitleBlockBox
                    // unset.
                    BoundingBoxXYZ box = titleBlock.get_BoundingBox(sheet);
                    if (box != null)
                        layout.TitleBlockBox = new SheetLayout.Box { MinX = box.Min.X, MinY = box.Min.Y, MaxX = box.Max.X, MaxY = box.Max.Y };
                }
                catch (Exception) { }
            }

            ThumbnailExporter.PaperRect paper;
            // The thumbnail reuses the container's stem; when no paper rectangle comes back,
            // ThumbPaper stays unset.
            result.ThumbPath = ThumbnailExporter.ExportSheetPng(doc, sheet, DetailPublisher.StagingDir, stem, out paper);
            if (paper != null) layout.ThumbPaper = new SheetLayout.PaperEntry { X = paper.X, Y = paper.Y, W = paper.W, H = paper.H };
            result.LayoutJson = layout.Serialize();
            // The fingerprint covers the sheet, its drafting and legend views and the title block
            // name; schedules are not passed in.
            result.Fingerprint = ContentFingerprint.ForSheet(sheet, draftingViews.Cast<View>().Concat(legendViews), layout.TitleBlock);

            // The searchable text starts with a sheet header, then text from each drafting view
            // and legend, then one line per distinct schedule name.
            StringBuilder text = new StringBuilder();
            text.AppendLine("sheet: " + sheet.SheetNumber + " " + sheet.Name);
            foreach (ViewDrafting view in draftingViews) text.Append(DetailTransferUtils.ExtractSearchableText(doc, view));
            foreach (View legend in legendViews) text.Append(DetailTransferUtils.ExtractSearchableText(doc, legend));
            foreach (ViewSchedule schedule in schedules) text.AppendLine("schedule: " + schedule.Name);
            result.ExtractedText = text.ToString();

            // The content hash is the lowercase hex SHA-256 of the saved container file, and
            // ContentSize is its byte length.
            using (System.IO.FileStream fs = System.IO.File.OpenRead(result.ContainerPath))
            using (System.Security.Cryptography.SHA256 sha = System.Security.Cryptography.SHA256.Create())
                result.ContentHash = BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", "").ToLowerInvariant();
            result.ContentSize = new System.IO.FileInfo(result.ContainerPath).Length;
        }

        /// <summary>
        /// Per-sheet outcome returned to the caller; a null Error means success, and Details holds
        /// the drafting views staged as separate details.
        /// </summary>
        internal class StagedSheet
        {
            public string SheetNumber;
            public string SheetName;
            public string ContainerPath;
            public string ThumbPath;
            public string ExtractedText;
            public string ContentHash;
            public long ContentSize;
            public string LayoutJson;
            public string Fingerprint;
            public int ModelViewsSkipped;
            public int ViewsCopied;
            public int ViewsFailedToCopy;
            public int LegendsCopied;
            public int LegendsFailedToCopy;
            public int SchedulesCopied;
            public string FailedSummary;
            public string Error;

            public bool Succeeded => Error == null;

            /// <summary>
            /// Yields "A101 - Plan" or just "A101" when the sheet name is null or empty.
            /// </summary>
            public string Name => string.IsNullOrEmpty(SheetName) ? SheetNumber : SheetNumber + " - " + SheetName;

            public List<DetailPublisher.StagedDetail> Details = new List<DetailPublisher.StagedDetail>();
        }

        /// <summary>
        /// Carries a sheet and its collected views, legends and schedule instances from the
        /// checking pass to the export pass, together with the result it fills.
        /// </summary>
        private class WorkItem
        {
            public ViewSheet Sheet;
            public List<ViewDrafting> Views;
            public List<View> Legends;
            public List<ScheduleSheetInstance> Schedules;
            public StagedSheet Result;
        }
    }
}
