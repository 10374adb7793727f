/*
 * Carries per-element graphic overrides from a source view to the copies of its elements. Take
 * must run before the copy: it records, per source id, the settings Describe reports as non-empty.
 * Restore runs after the copy with the ids that arrived. It pairs each recorded source with one
 * copy by the key Place builds from category name and rounded plan box, and writes the settings in
 * a single transaction. Pattern ids inside the settings are matched to the target document by name
 * through CarryPattern, which copies a pattern over when the target lacks it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace Lintel.Plugin.Core
{
    /// <summary>
    /// Per-element graphic overrides ride along with a view transfer: CopyElements
    /// carries the elements but not how the source view drew them, so they are
    /// snapshotted before the copy and put back on the copies after it.
    /// </summary>
    internal static class ElementOverrideTransfer
    {
        /// <summary>
        /// Holds the source view, which Restore needs to compute each source's Place, and the
        /// overrides keyed by source element id. Only ids whose overrides Describe as non-empty are
        /// stored.
        /// </summary>
        internal class Snapshot
        {
            public View View;
            public Dictionary<ElementId, OverrideGraphicSettings> Overrides = new Dictionary<ElementId, OverrideGraphicSettings>();
        }

        /// <summary>The overrides of those elements in the view; elements drawn plainly are left out.</summary>
        internal static Snapshot Take(View view, IEnumerable<ElementId> ids)
        {
            var snapshot = new Snapshot { View = view };
            foreach (ElementId id in ids)
            {
                OverrideGraphicSettings settings = view.GetElementOverrides(id);
                // Describe serves as the test for a non-default override: an element with nothing
                // set yields "" and is skipped. A repeated id simply rewrites the same entry.
                if (Describe(settings, view.Document) != "") snapshot.Overrides[id] = settings;
            }
            return snapshot;
        }

        /// <summary>
        /// Puts the snapshot's overrides on the copies in the target view. A copy sits
        /// where its source sat (the copy uses Transform.Identity), so category and box
        /// pair each source with its copy. Returns how many elements' overrides could not
        /// be restored; <paramref name="written"/> counts those that were.
        /// </summary>
        internal static int Restore(Snapshot snapshot, Document sourceDoc, View targetView,
            IList<ElementId> arrivedIds, out int written)
        {
            written = 0;
            // With nothing recorded, no transaction is opened and both counts stay zero.
            if (snapshot.Overrides.Count == 0) return 0;
            Document targetDoc = targetView.Document;
            // These are the candidates for pairing. Ids that no longer resolve in the target are
            // dropped, and each copy is removed once claimed, so two sources never share one copy.
            var unpaired = arrivedIds.Select(targetDoc.GetElement).Where(e => e != null).ToList();
            int failed = 0;
            using (var tx = new Transaction(targetDoc, "calrerix: restore graphic overrides"))
            {
                tx.Start();
                DetailTransferUtils.SuppressWarnings(tx);
                foreach (var kv in snapshot.Overrides)
                {
                    Element source = sourceDoc.GetElement(kv.Key);
                    // A source that is gone gives a null key. Place never returns null, so such an
                    // entry finds no copy and counts as failed.
                    string place = source == null ? null : Place(source, snapshot.View);
                    // The first unclaimed copy with the same key wins. For a wall whose box runs
                    // from (1.23456, 2) to (3.5, 4) in plan, source and copy both give
                    // "Walls|1.235,2:3.5,4". Two same-category elements with equal boxes pair in
                    // arrival order.
                    Element copy = unpaired.FirstOrDefault(e => Place(e, targetView) == place);
                    if (copy == null) { failed++; continue; }
                    unpaired.Remove(copy);
                    try
                    {
                        // Copies the recorded settings so the snapshot stays untouched, then swaps
                        // each pattern id for the target document's one. Colors, weights and the
                        // rest carry over as they are.
                        var settings = new OverrideGraphicSettings(kv.Value);
                        settings.SetProjectionLinePatternId(CarryPattern(kv.Value.ProjectionLinePatternId, sourceDoc, targetDoc));
                        settings.SetSurfaceForegroundPatternId(CarryPattern(kv.Value.SurfaceForegroundPatternId, sourceDoc, targetDoc));
                        settings.SetSurfaceBackgroundPatternId(CarryPattern(kv.Value.SurfaceBackgroundPatternId, sourceDoc, targetDoc));
                        settings.SetCutLinePatternId(CarryPattern(kv.Value.CutLinePatternId, sourceDoc, targetDoc));
                        settings.SetCutForegroundPatternId(CarryPattern(kv.Value.CutForegroundPatternId, sourceDoc, targetDoc));
                        settings.SetCutBackgroundPatternId(CarryPattern(kv.Value.CutBackgroundPatternId, sourceDoc, targetDoc));
                        // Anything thrown while carrying patterns or writing counts as one
                        // failure. The copy stays claimed and the loop moves on.
                        targetView.SetElementOverrides(copy.Id, settings);
                        written++;
                    }
                    catch (Exception) { failed++; }
                }
                // Commits whatever succeeded, including patterns copied in by CarryPattern, even
                // when some elements failed.
                tx.Commit();
            }
            return failed;
        }

        /// <summary>
        /// Stable text of what is overridden, patterns by name (ids differ between
        /// documents); "" when nothing is.
        /// </summary>
        internal static string Describe(OverrideGraphicSettings settings, Document doc)
        {
            // The order of the checks fixes the order of the text, so equal settings always give
            // equal strings. For example, halftone with a red projection line of weight 5 gives
            // "halftone;line:255,0,0;weight:5". Weights and transparency count only above zero,
            // and detail level only when not Undefined. A pattern id that no longer resolves still
            // adds its label, with an empty name.
            var parts = new List<string>();
            if (settings.Halftone) parts.Add("halftone");
            if (settings.ProjectionLineColor.IsValid) parts.Add("line:" + Rgb(settings.ProjectionLineColor));
            if (settings.ProjectionLineWeight > 0) parts.Add("weight:" + settings.ProjectionLineWeight);
            if (settings.ProjectionLinePatternId != ElementId.InvalidElementId)
                parts.Add("linepattern:" + doc.GetElement(settings.ProjectionLinePatternId)?.Name);
            if (settings.SurfaceForegroundPatternId != ElementId.InvalidElementId)
                parts.Add("fill:" + doc.GetElement(settings.SurfaceForegroundPatternId)?.Name);
            if (settings.SurfaceForegroundPatternColor.IsValid) parts.Add("fillcolor:" + Rgb(settings.SurfaceForegroundPatternColor));
            if (settings.CutLineColor.IsValid) parts.Add("cutline:" + Rgb(settings.CutLineColor));
            if (settings.CutLineWeight > 0) parts.Add("cutweight:" + settings.CutLineWeight);
            if (settings.CutLinePatternId != ElementId.InvalidElementId)
                parts.Add("cutlinepattern:" + doc.GetElement(settings.CutLinePatternId)?.Name);
            if (settings.CutForegroundPatternId != ElementId.InvalidElementId)
                parts.Add("cutfill:" + doc.GetElement(settings.CutForegroundPatternId)?.Name);
            if (settings.CutForegroundPatternColor.IsValid) parts.Add("cutfillcolor:" + Rgb(settings.CutForegroundPatternColor));
            if (settings.CutBackgroundPatternId != ElementId.InvalidElementId)
                parts.Add("cutbackfill:" + doc.GetElement(settings.CutBackgroundPatternId)?.Name);
            if (settings.CutBackgroundPatternColor.IsValid) parts.Add("cutbackfillcolor:" + Rgb(settings.CutBackgroundPatternColor));
            if (settings.SurfaceBackgroundPatternId != ElementId.InvalidElementId)
                parts.Add("backfill:" + doc.GetElement(settings.SurfaceBackgroundPatternId)?.Name);
            if (settings.SurfaceBackgroundPatternColor.IsValid) parts.Add("backfillcolor:" + Rgb(settings.SurfaceBackgroundPatternColor));
            if (settings.Transparency > 0) parts.Add("transparency:" + settings.Transparency);
            if (settings.DetailLevel != ViewDetailLevel.Undefined) parts.Add("detail:" + settings.DetailLevel);
            return string.Join(";", parts);
        }

        private static string Rgb(Color c) => c.Red + "," + c.Green + "," + c.Blue;

        /// <summary>
        /// Builds the key that pairs a source with its copy: the category name plus the plan extent
        /// of its box in that view, rounded to three decimals so tiny floating differences still
        /// match. Z is ignored. With no box the key is just the category name and "|", and an
        /// element without a category gives a key starting with "|".
        /// </summary>
        private static string Place(Element e, View view)
        {
            BoundingBoxXYZ box = e.get_BoundingBox(view);
            return e.Category?.Name + "|" + (box == null ? "" : Math.Round(box.Min.X, 3) + "," + Math.Round(box.Min.Y, 3)
                + ":" + Math.Round(box.Max.X, 3) + "," + Math.Round(box.Max.Y, 3));
        }

        /// <summary>The target document's pattern of the same name, copied over when it has none.</summary>
        private static ElementId CarryPattern(ElementId id, Document sourceDoc, Document targetDoc)
        {
            Element pattern = sourceDoc.GetElement(id);
            // An id that does not resolve in the source, such as an unset pattern, keeps its value
            // unchanged, as does any id in a transfer within one document.
            if (pattern == null || sourceDoc == targetDoc) return id;
            // Looks for an element of the same runtime type and exact name. When none exists, the
            // pattern is copied in and the first returned id is used; this copy runs inside
            // Restore's open transaction.
            Element match = new FilteredElementCollector(targetDoc).OfClass(pattern.GetType())
                .FirstOrDefault(e => e.Name == pattern.Name);
            return match?.Id ?? ElementTransformUtils.CopyElements(sourceDoc, new List<ElementId> { id },
                targetDoc, Transform.Identity, DetailTransferUtils.MakeCopyOptions()).First();
        }
    }
}
