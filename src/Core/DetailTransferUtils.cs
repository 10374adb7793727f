/*
 * Copies a drafting view and its view-specific content into a target document, recording counts,
 * failures and messages in a TransferResult. CopyDraftingView commits the view copy in its own
 * transaction, then hands the committed copy to CopyViewContents. CopyViewContents tries one bulk
 * copy and falls back to per-element copies. It then restores graphic overrides, tallies losses
 * per category and deletes views that appeared during the copy. Each transaction here calls
 * SuppressWarnings. The style snapshot and diff pair, the dimension counter and the search-text
 * extractor only read documents, and SnapshotStyles must run before a copy for DiffNewStyles to
 * report what that copy added.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;

namespace Lintel.Plugin.Core
{
    /// <summary>
    /// Shared machinery for moving Revit views between documents - used by both
    /// the publishers (live model -> library) and
    /// the import (library file -> recipient's live model).
    /// </summary>
    internal static class DetailTransferUtils
    {
        /// <summary>
        /// Outcome of one transfer. The counters grow with += in CopyViewContents, so one result
        /// can total several content copies, and Error stays set once any step writes it.
        /// </summary>
        internal class TransferResult
        {
            public string SourceViewName;
            public string TargetViewName;
            public bool Succeeded;
            /// <summary>
            /// Counts elements found in the target view after the copy that were not there before
            /// it, not the number of ids attempted.
            /// </summary>
            public int ElementsCopied;
            /// <summary>
            /// Sum of per-category shortfalls between source ids and arrived copies, so an element
            /// arriving under another category still counts as failed in its own.
            /// </summary>
            public int ElementsFailed;
            public int ViewRefsSkipped;
            /// <summary>
            /// Increased only when the deleting transaction commits.
            /// </summary>
            public int GhostViewsRemoved;
            public string Error;
            public int SystemElementsSkipped;
            public int OverridesRestored;
            /// <summary>
            /// Comma-joined text such as "2× Detail Items, 1× graphic overrides"; it stays null
            /// until something is reported.
            /// </summary>
            public string FailedSummary;

            internal void MergeFailedSummary(string other)
            {
                if (string.IsNullOrEmpty(other)) return;
                // Appends with a comma: "2× Lines" followed by "3× graphic overrides" gives "2×
                // Lines, 3× graphic overrides". Null or empty input leaves the summary unchanged.
                FailedSummary = FailedSummary == null ? other : FailedSummary + ", " + other;
            }
        }

        // -----------------------------------------------------------------
        // Core copy path.
        // -----------------------------------------------------------------

        internal static TransferResult CopyDraftingView(Document source, ViewDrafting view, Document target)
        {
            // TargetViewName stays null until the copied view has committed, and is cleared again
            // if that copy is later removed.
            var result = new TransferResult { SourceViewName = view.Name };
            var options = MakeCopyOptions();

            // 1. Copy the view element itself first and only touch its contents
            //    once it provably exists in the target.
            ViewDrafting copied;
            try
            {
                using (var tx = new Transaction(target, "bimvault: copy view"))
                {
                    tx.Start();
                    SuppressWarnings(tx);
                    // The copy is identified as the first non-template drafting view whose id was
                    // not in this set before CopyElements ran.
                    var before = new HashSet<ElementId>(
                        CollectDraftingViews(target).Select(v => v.Id));
                    ElementTransformUtils.CopyElements(source,
                        new List<ElementId> { view.Id }, target, Transform.Identity, options);
                    copied = CollectDraftingViews(target).FirstOrDefault(v => !before.Contains(v.Id));
                    // Rolling back leaves the target unchanged and returns with Succeeded still
                    // false.
                    if (copied == null)
                    {
                        result.Error = "View element did not arrive in target document.";
                        tx.RollBack();
                        return result;
                    }
                    copied.Scale = view.Scale;
                    // Failure processing can end the transaction with a status other than
                    // Committed. The view then does not exist, so contents must not be copied into
                    // it.
                    if (tx.Commit() != TransactionStatus.Committed)
                    {
                        result.Error = "Copying the view element was rolled back by a Revit failure.";
                        return result;
                    }
                }
                result.TargetViewName = copied.Name;

                // Contents are copied only after the view has committed, in transactions of their
                // own, so a failed content copy cannot undo the view itself.
                CopyViewContents(view, copied, target, result, options);
                // True when CopyViewContents left Error null, which includes a source view with no
                // copyable elements.
                result.Succeeded = result.Error == null;

                // A view that arrived with none of its content is a ghost: remove it.
                if (!result.Succeeded)
                {
                    using (var tx = new Transaction(target, "bimvault: remove failed view"))
                    {
                        tx.Start();
                        SuppressWarnings(tx);
                        target.Delete(new List<ElementId> { copied.Id });
                        // The name is cleared only when the deletion commits, so a failed result
                        // with a non-null TargetViewName means the view is still in the target.
                        if (tx.Commit() == TransactionStatus.Committed) result.TargetViewName = null;
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception from any transaction or copy becomes Error, and Succeeded stays
                // false.
                result.Error = ex.Message;
            }
            return result;
        }
        // -----------------------------------------------------------------
        // Copies a view's contents into an EXISTING target view: the whole
        // content set in one verified transaction, falling back to one
        // element per transaction only when the bulk copy is rejected, then
        // annotation overrides and the ghost-view cleanup.
        // -----------------------------------------------------------------
        internal static void CopyViewContents(View sourceView, View targetView,
            Document targetDoc, TransferResult result, CopyPasteOptions options = null)
        {
            // CopyDraftingView passes the options it already made. Other callers get a fresh set
            // with the same duplicate-type rule.
            options = options ?? MakeCopyOptions();

            int viewRefs, systemElems;
            var ids = CollectViewContents(sourceView, out viewRefs, out systemElems);
            // Skip counts are added here, before viewRefs and systemElems are reused as throwaway
            // out targets by the later CollectViewContents calls.
            result.ViewRefsSkipped += viewRefs;
            result.SystemElementsSkipped += systemElems;
            // With nothing to copy, no transaction runs, Error stays as it was and no ghost
            // cleanup happens.
            if (ids.Count == 0) return;

            // The target's existing content ids are the baseline for telling new copies apart from
            // what was already there.
            var targetBeforeIds = new HashSet<ElementId>(
                CollectViewContents(targetView, out viewRefs, out systemElems));
            int baseline = targetBeforeIds.Count;

            // A set, so a message repeated by many per-element attempts is kept only once.
            var failures = new HashSet<string>();

            // Snapshot the source elements' graphic overrides before any copy
            // runs; they are restored onto the copies afterwards.
            var overrideSnapshot = ElementOverrideTransfer.Take(sourceView, ids);

            // View clutter: every view that exists before the copy (and isn't
            // the target) is protected, so only NEW ghost views are removed.
            var viewsBefore = new HashSet<ElementId>(
                new FilteredElementCollector(targetDoc).OfClass(typeof(View)).ToElementIds());

            bool bulkOk = false;
            using (var tx = new Transaction(targetDoc, "bimvault: copy view contents"))
            {
                tx.Start();
                SuppressWarnings(tx);
                try
                {
                    ElementTransformUtils.CopyElements(sourceView, ids,
                        targetView, Transform.Identity, options);
                    // A commit that does not return Committed discards the whole bulk copy, so
                    // bulkOk comes from the commit status and not from CopyElements returning.
                    bulkOk = tx.Commit() == TransactionStatus.Committed;
                    if (!bulkOk) failures.Add("bulk copy transaction was rolled back by Revit");
                }
                catch (Exception ex)
                {
                    // Rollback applies only while the transaction is still started; the using
                    // block disposes it either way.
                    if (tx.GetStatus() == TransactionStatus.Started) tx.RollBack();
                    failures.Add(ex.Message);
                }
            }

            // Falls back when the bulk transaction failed, or when it committed but the target
            // content count is unchanged. Example: the baseline is 3, the bulk commit reports
            // Committed and the target still holds 3 ids, so each id is retried alone and one bad
            // element no longer blocks the rest.
            if (!bulkOk || CollectViewContents(targetView, out viewRefs, out systemElems).Count == baseline)
            {
                // Each element gets its own transaction, so a failure rolls back only that
                // element.
                foreach (var id in ids)
                {
                    using (var tx = new Transaction(targetDoc, "bimvault: copy element"))
                    {
                        tx.Start();
                        SuppressWarnings(tx);
                        try
                        {
                            ElementTransformUtils.CopyElements(sourceView,
                                new List<ElementId> { id }, targetView, Transform.Identity, options);
                            if (tx.Commit() != TransactionStatus.Committed)
                                failures.Add("element copy transaction was rolled back by Revit");
                        }
                        catch (Exception ex)
                        {
                            if (tx.GetStatus() == TransactionStatus.Started) tx.RollBack();
                            failures.Add(ex.Message);
                        }
                    }
                }
            }

            // Which copies actually arrived, by target element id set.
            var arrivedIds = CollectViewContents(targetView, out viewRefs, out systemElems)
                .Where(id => !targetBeforeIds.Contains(id)).ToList();
            // arrivedIds holds target content ids absent from the baseline, whether they came from
            // the bulk path or the per-element path.
            int arrived = arrivedIds.Count;
            // Per category: source inventory minus what arrived = what failed.
            var missing = MissingByCategory(
                CategoryHistogram(sourceView.Document, ids),
                CategoryHistogram(targetDoc, arrivedIds));
            // Example: the source ids give {Text Notes: 5, Detail Items: 3} and the arrivals give
            // {Text Notes: 5, Detail Items: 1}. Missing is then {Detail Items: 2}, so
            // ElementsFailed grows by 2 and the summary gains "2× Detail Items".
            result.ElementsCopied += arrived;
            result.ElementsFailed += missing.Values.Sum();
            result.MergeFailedSummary(Summarize(missing));

            // Put the per-element graphic overrides back on the copies.
            int overrideElements = ElementOverrideTransfer.Restore(overrideSnapshot,
                sourceView.Document, targetView, arrivedIds, out int overridesWritten);
            // overridesWritten feeds OverridesRestored, while the element count returned by
            // Restore is reported in FailedSummary under graphic overrides.
            result.OverridesRestored += overridesWritten;
            if (overrideElements > 0)
                result.MergeFailedSummary($"{overrideElements}× graphic overrides");

            // ids is non-empty here because of the early return, so zero arrivals means every copy
            // failed. Up to three distinct Revit messages are appended, joined by " | ".
            if (arrived == 0)
            {
                string why = failures.Count > 0
                    ? " Revit said: " + string.Join(" | ", failures.Take(3))
                    : "";
                result.Error = $"The view arrived empty, none of its {ids.Count} elements could be copied.{why}";
            }

            // View clutter: CopyElements can drop extra views into the target
            // document. Delete every view that has appeared since the copy
            // started, except the target view itself.
            var ghosts = new FilteredElementCollector(targetDoc)
                .OfClass(typeof(View))
                .Where(v => !viewsBefore.Contains(v.Id) && v.Id != targetView.Id)
                .Select(v => v.Id).ToList();
            // viewsBefore was taken before any copy, so views that existed beforehand are never
            // deleted here; the target view is excluded explicitly as well.
            if (ghosts.Count > 0)
            {
                using (var tx = new Transaction(targetDoc, "bimvault: remove ghost views"))
                {
                    tx.Start();
                    SuppressWarnings(tx);
                    targetDoc.Delete(ghosts);
                    if (tx.Commit() == TransactionStatus.Committed) result.GhostViewsRemoved += ghosts.Count;
                }
            }
        }

        /// <summary>
        /// The view-specific element ids to copy from a view. Elements without
        /// a category are counted as skipped system elements, and view
        /// references (viewers, reference views) are counted as skipped view
        /// references; neither is copied.
        /// </summary>
        internal static List<ElementId> CollectViewContents(View view,
            out int viewRefsSkipped, out int systemElementsSkipped)
        {
            var viewRefCategories = new HashSet<ElementId>
            {
                new ElementId(BuiltInCategory.OST_Viewers),
                new ElementId(BuiltInCategory.OST_ReferenceViewer),
            };
            viewRefsSkipped = 0;
            systemElementsSkipped = 0;
            var ids = new List<ElementId>();

            // The collector scoped to view.Id returns elements visible in that view. Only
            // view-specific elements that are not views are kept, so model elements shown in the
            // view are never collected.
            var viewElements = new FilteredElementCollector(view.Document, view.Id)
                .WhereElementIsNotElementType()
                .Where(e => e.ViewSpecific && !(e is View));
            foreach (var e in viewElements)
            {
                // Checked before the view-reference test, so an element without a category is
                // counted only as a system element.
                if (e.Category == null) { systemElementsSkipped++; continue; }
                if (viewRefCategories.Contains(e.Category.Id))
                { viewRefsSkipped++; continue; }
                ids.Add(e.Id);
            }
            return ids;
        }

        /// <summary>
        /// Keys are category names. An id that no longer resolves, or an element with no category,
        /// is counted under "(uncategorized)".
        /// </summary>
        private static Dictionary<string, int> CategoryHistogram(Document doc, IEnumerable<ElementId> ids)
        {
            var counts = new Dictionary<string, int>();
            foreach (var id in ids)
            {
                var c = doc.GetElement(id)?.Category;
                string key = c?.Name ?? "(uncategorized)";
                // TryGetValue leaves n at 0 for a new key, so the first hit stores 1.
                counts.TryGetValue(key, out int n);
                counts[key] = n + 1;
            }
            return counts;
        }

        /// <summary>
        /// Only positive shortfalls are kept. Categories that arrived in equal or greater number
        /// are left out, and so are categories found only among the arrivals.
        /// </summary>
        private static Dictionary<string, int> MissingByCategory(
            Dictionary<string, int> source, Dictionary<string, int> arrived)
        {
            var missing = new Dictionary<string, int>();
            foreach (var kv in source)
            {
                arrived.TryGetValue(kv.Key, out int got);
                if (kv.Value > got) missing[kv.Key] = kv.Value - got;
            }
            return missing;
        }

        private static string Summarize(Dictionary<string, int> missing)
        {
            if (missing.Count == 0) return null;
            // Sorted by category name so the text is stable: {Lines: 1, Detail Items: 2} gives "2×
            // Detail Items, 1× Lines".
            return string.Join(", ", missing.OrderBy(p => p.Key).Select(p => p.Value + "× " + p.Key));
        }

        /// <summary>
        /// Counts the dimensions in a view that reference at least one model
        /// (non-view-specific) element.
        /// </summary>
        internal static int CountModelAnchoredDimensions(View view)
        {
            int n = 0;
            foreach (var d in new FilteredElementCollector(view.Document, view.Id).OfClass(typeof(Dimension)).Cast<Dimension>())
            {
                try
                {
                    // Each dimension is counted at most once, because the loop breaks on its first
                    // reference to an element that is not view-specific. A dimension whose
                    // references throw is left uncounted.
                    foreach (Reference r in d.References)
                    {
                        var e = view.Document.GetElement(r.ElementId);
                        if (e != null && !e.ViewSpecific)
                        {
                            n++;
                            break;
                        }
                    }
                }
                catch (Exception) { }
            }
            return n;
        }

        /// <summary>
        /// Keys are the singular labels that DiffNewStyles prints. Line styles are graphics styles
        /// whose category's parent is Lines, and detail item types are written as "Family : Type".
        /// </summary>
        internal static Dictionary<string, HashSet<string>> SnapshotStyles(Document doc)
        {
            return new Dictionary<string, HashSet<string>>
            {
                ["text style"] = CollectNames(new FilteredElementCollector(doc).OfClass(typeof(TextNoteType))),
                ["dimension style"] = CollectNames(new FilteredElementCollector(doc).OfClass(typeof(DimensionType))),
                ["filled region type"] = CollectNames(new FilteredElementCollector(doc).OfClass(typeof(FilledRegionType))),
                ["line pattern"] = CollectNames(new FilteredElementCollector(doc).OfClass(typeof(LinePatternElement))),
                ["line style"] = new HashSet<string>(
                    new FilteredElementCollector(doc).OfClass(typeof(GraphicsStyle)).Cast<GraphicsStyle>()
                        .Where(g => g.GraphicsStyleCategory?.Parent != null
                            && g.GraphicsStyleCategory.Parent.Id == new ElementId(BuiltInCategory.OST_Lines))
                        .Select(g => SafeName(g)).Where(n => n != "")),
                ["detail item type"] = new HashSet<string>(
                    new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_DetailComponents)
                        .WhereElementIsElementType().OfType<FamilySymbol>()
                        .Select(s => s.FamilyName + " : " + SafeName(s))),
            };
        }

        /// <summary>
        /// Compares a fresh snapshot with an earlier one, so the earlier snapshot must be taken
        /// before the copy being examined. Kinds with new names are joined with "; ", and the
        /// method returns null when nothing is new.
        /// </summary>
        internal static string DiffNewStyles(Document doc, Dictionary<string, HashSet<string>> before)
        {
            var parts = new List<string>();
            foreach (var kv in SnapshotStyles(doc))
            {
                // A kind missing from before leaves old null, so every current name of that kind
                // counts as new.
                before.TryGetValue(kv.Key, out var old);
                var fresh = kv.Value.Where(n => old == null || !old.Contains(n)).OrderBy(n => n).ToList();
                if (fresh.Count == 0) continue;
                var sample = string.Join(", ", fresh.Take(4));
                // Example: six new text styles A to F give "6 text styles (A, B, C, D, +2 more)".
                if (fresh.Count > 4) sample += $", +{fresh.Count - 4} more";
                parts.Add($"{fresh.Count} {kv.Key}{(fresh.Count == 1 ? "" : "s")} ({sample})");
            }
            return parts.Count == 0 ? null : string.Join("; ", parts);
        }

        private static HashSet<string> CollectNames(FilteredElementCollector collector)
        {
            return new HashSet<string>(collector.Select(SafeName).Where(n => n != ""));
        }

        private static string SafeName(Element e)
        {
            // A Name getter that throws or returns null yields "", which CollectNames and the
            // line-style query then drop.
            try { return e.Name ?? ""; } catch (Exception) { return ""; }
        }

        // -----------------------------------------------------------------
        // Shared collection + text helpers (both add and get).
        // -----------------------------------------------------------------

        internal static List<ViewDrafting> CollectDraftingViews(Document doc)
        {
            // Templates are excluded, so the before and after diff in CopyDraftingView only sees
            // real drafting views.
            return new FilteredElementCollector(doc).OfClass(typeof(ViewDrafting)).Cast<ViewDrafting>()
                .Where(v => !v.IsTemplate).ToList();
        }

        /// <summary>
        /// Plain text of a view's content for the library search index: the
        /// view's own name, its scale, every TextNote's text, and family/type
        /// names for detail components. Hatch patterns, line styles and
        /// materials are deliberately excluded - they match on every detail
        /// and would drown the signal.
        /// </summary>
        internal static string ExtractSearchableText(Document doc, View view)
        {
            var sb = new StringBuilder();
            sb.AppendLine("view: " + view.Name);
            sb.AppendLine("scale: 1:" + view.Scale);
            foreach (var note in new FilteredElementCollector(doc, view.Id).OfClass(typeof(TextNote)).Cast<TextNote>())
                sb.AppendLine("text: " + note.Text.Replace("\r", " ").Replace("\n", " ").Trim());
            foreach (var fi in new FilteredElementCollector(doc, view.Id)
                .OfCategory(BuiltInCategory.OST_DetailComponents).WhereElementIsNotElementType().OfType<FamilyInstance>())
                sb.AppendLine("component: " + fi.Symbol.FamilyName + " : " + fi.Name);
            return sb.ToString();
        }
        /// <summary>
        /// The copy-paste options behind every view transfer: duplicate type
        /// names resolve to the destination document's types.
        /// </summary>
        internal static CopyPasteOptions MakeCopyOptions()
        {
            var options = new CopyPasteOptions();
            // When copied elements bring types whose names already exist in the target, the copies
            // use the target's types of those names.
            options.SetDuplicateTypeNamesHandler(new UseDestinationTypesHandler());
            return options;
        }

        private class UseDestinationTypesHandler : IDuplicateTypeNamesHandler
        {
            public DuplicateTypeAction OnDuplicateTypeNamesFound(DuplicateTypeNamesHandlerArgs args)
            {
                return DuplicateTypeAction.UseDestinationTypes;
            }
        }

        /// <summary>
        /// Deletes warning-level failures raised in a transaction so Revit
        /// does not show warning dialogs during a transfer.
        /// </summary>
        internal static void SuppressWarnings(Transaction tx)
        {
            var options = tx.GetFailureHandlingOptions();
            // Applied per transaction; each transaction in this class calls it right after Start,
            // before any work whose warnings should be hidden.
            options.SetFailuresPreprocessor(new WarningSwallower());
            tx.SetFailureHandlingOptions(options);
        }

        private class WarningSwallower : IFailuresPreprocessor
        {
            public FailureProcessingResult PreprocessFailures(FailuresAccessor accessor)
            {
                foreach (var failure in accessor.GetFailureMessages())
                {
                    // Only warnings are deleted. Errors are left to Revit's normal failure
                    // handling, which can end the transaction with a status other than Committed.
                    if (failure.GetSeverity() == FailureSeverity.Warning)
                        accessor.DeleteWarning(failure);
                }
                return FailureProcessingResult.Continue;
            }
        }
    }
}
