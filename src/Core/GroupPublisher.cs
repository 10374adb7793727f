/*
 * Lists the active document's model and detail group types and publishes the chosen ones one at a
 * time. Each group becomes a standalone project file in the shared staging folder, along with a
 * PNG thumbnail, member text, a SHA-256 hash and a file size. ExportGroups drives the loop and
 * picks the first placed instance of each type. ExportOne copies a model group document to
 * document, purges stray model elements and saves; ExportDetailGroupOne copies a detail group from
 * its owner view into a new drafting view. Each outcome lands in a StagedGroup whose Error field
 * alone decides success; a failed entry has its staged files removed while the other entries go
 * on.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ApplicationServices = Autodesk.Revit.ApplicationServices;

namespace Lintel.Plugin.Core
{
    /// <summary>
    /// Publishing model groups, with the container idiom the detail assemblies
    /// use. A group type is shared, so a group travels by value: its instances
    /// are copied into a fresh container and carry along every host, type, and
    /// nested group they belong to, to the furthest extent Revit's own copy
    /// allows.
    /// </summary>
    internal static class GroupPublisher
    {
        /// <summary>
        /// Model and detail group types, one entry per type however many
        /// instances it has. The selected flag marks types whose instance or
        /// type is in the current selection.
        /// </summary>
        internal static object ListPublishableModelGroups(UIDocument uidoc)
        {
            var doc = uidoc.Document;
            var modelGroupCategory = new ElementId(BuiltInCategory.OST_IOSModelGroups);
            var detailGroupCategory = new ElementId(BuiltInCategory.OST_IOSDetailGroups);
            // Maps the current selection to group type ids. A selected instance contributes its
            // type, a selected type contributes itself, and anything else, including an id that
            // resolves to no element, becomes null and is dropped. The HashSet folds duplicates,
            // such as two selected instances of one type, and makes the per-type Contains check
            // cheap.
            var selectedTypeIds = new HashSet<ElementId>(uidoc.Selection.GetElementIds()
                .Select(doc.GetElement)
                .Select(e => e is Group g ? g.GroupType.Id : (e as GroupType)?.Id)
                .Where(id => id != null));

            // Only types in the model or detail group categories pass; a type without a category
            // is rejected before its category Id is read. Results are sorted by name. Types are
            // counted first and then removed by the final Where if they have no placed instance,
            // so an unplaced type never appears.
            var groups = new FilteredElementCollector(doc).OfClass(typeof(GroupType))
                .Cast<GroupType>()
                .Where(gt => gt.Category != null && (gt.Category.Id == modelGroupCategory || gt.Category.Id == detailGroupCategory))
                .OrderBy(gt => gt.Name)
                .Select(gt =>
                {
                    // Members are read from the first instance only. For a type with three
                    // instances, instances is 3 and members is the member count of whichever
                    // instance the collection yields first.
                    var instances = gt.Groups.Cast<Group>().ToList();
                    bool isDetail = gt.Category.Id == detailGroupCategory;
                    return new
                    {
                        id = RevitCompat.IdValue(gt.Id),
                        name = gt.Name,
                        kind = isDetail ? "detailgroup" : "modelgroup",
                        instances = instances.Count,
                        members = instances.Count > 0 ? instances[0].GetMemberIds().Count : 0,
                        selected = selectedTypeIds.Contains(gt.Id)
                    };
                })
                .Where(g => g.instances > 0)
                .ToList();
            return new { groups };
        }

        /// <summary>
        /// Stages a container per group type. One failing group is reported
        /// with its own reason and staging cleaned up, the others carry on.
        /// </summary>
        internal static List<StagedGroup> ExportGroups(UIApplication app, IEnumerable<long> groupTypeIds)
        {
            var doc = app.ActiveUIDocument.Document;
            var revitApp = app.Application;
            var staged = new List<StagedGroup>();
            // The ids are materialized once, so the count handed to the progress window and the
            // loop see the same sequence.
            var ids = groupTypeIds.ToList();
            var progress = new ExportProgressWindow("bimvault: publishing model groups", ids.Count);
            // The outer finally closes the progress window even if an unexpected exception escapes
            // the loop.
            progress.Show();
            try
            {
                int current = 0;
                foreach (var id in ids)
                {
                    current++;
                    // The record is added before any work, so every requested id yields exactly
                    // one entry in the returned list, in input order, whether it succeeds or
                    // fails.
                    var result = new StagedGroup();
                    staged.Add(result);
                    try
                    {
                        var type = doc.GetElement(RevitCompat.MakeId(id)) as GroupType;
                        // An id that resolves to no group type is named "id " plus the number,
                        // e.g. "id 123", and skipped. The progress window is not updated for it,
                        // though current still advances.
                        if (type == null) { result.Name = "id " + id; result.Error = "Group type not found in the active document."; continue; }
                        result.Name = type.Name;
                        progress.Update(current, ids.Count, type.Name);

                        // Any placed instance can stand for the type. A type with none cannot be
                        // copied, so it is reported instead of staged.
                        var instance = type.Groups.Cast<Group>().FirstOrDefault();
                        if (instance == null)
                        {
                            result.Error = "\"" + type.Name + "\" has no placed instance, place the group once, then publish it.";
                            continue;
                        }
                        result.Members = instance.GetMemberIds().Count;
                        result.Fingerprint = ContentFingerprint.ForGroup(instance);
                        // The category decides the branch. Detail groups take the view-to-view
                        // copy; everything else, including a type without a category, takes the
                        // model copy with Kind left at its default.
                        bool isDetailGroup = type.Category != null
                            && type.Category.Id == new ElementId(BuiltInCategory.OST_IOSDetailGroups);
                        if (isDetailGroup)
                        {
                            result.Kind = "detailgroup";
                            ExportDetailGroupOne(revitApp, doc, instance, result);
                        }
                        else
                        {
                            ExportOne(revitApp, doc, instance, result);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any exception from one group becomes that group's Error, so the loop
                        // moves on to the next id.
                        result.Error = ex.Message;
                    }
                    finally
                    {
                        // Runs on every exit path, including continue and caught exceptions. Since
                        // Succeeded only means Error is null, every entry carrying an error has
                        // its container and thumbnail files removed from staging; paths never
                        // assigned are passed as null.
                        if (!result.Succeeded)
                        {
                            DetailPublisher.TryDeleteStaged(result.ContainerPath);
                            DetailPublisher.TryDeleteStaged(result.ThumbPath);
                        }
                    }
                }
            }
            finally { progress.Finish(); }
            return staged;
        }

        private static void ExportOne(ApplicationServices.Application revitApp, Document doc, Group instance, StagedGroup result)
        {
            // Twelve hex digits of a fresh GUID (the "N" format has no hyphens) give a base name
            // shared by the container file and its thumbnail.
            string baseName = "lt-group-" + Guid.NewGuid().ToString("N").Substring(0, 12);
            result.ContainerPath = Path.Combine(DetailPublisher.StagingDir, baseName + ".rvt");

            Document container = null;
            try
            {
                // The container follows the source's display units: imperial stays imperial, and
                // any other display unit gives a metric project.
                var unitSystem = doc.DisplayUnitSystem == DisplayUnit.IMPERIAL
                    ? UnitSystem.Imperial : UnitSystem.Metric;
                container = revitApp.NewProjectDocument(unitSystem);

                using (var tx = new Transaction(container, "bimvault: receive group"))
                {
                    tx.Start();
                    DetailTransferUtils.SuppressWarnings(tx);
                    // The identity transform keeps the copied instance at its source coordinates.
                    ElementTransformUtils.CopyElements(doc, new List<ElementId> { instance.Id },
                        container, Transform.Identity, DetailTransferUtils.MakeCopyOptions());
                    // A failed commit returns with Error set. The finally below still closes the
                    // container, and ExportGroups then deletes whatever was staged.
                    if (tx.Commit() != TransactionStatus.Committed)
                    {
                        result.Error = "Copying the group into the container was rolled back by a Revit failure (hosted or constrained members often cause this).";
                        return;
                    }
                }
                // A commit can succeed without a group arriving, so the container is checked for
                // at least one Group before anything is saved.
                bool hasGroup = new FilteredElementCollector(container).OfClass(typeof(Group)).Cast<Group>().Any();
                if (!hasGroup)
                {
                    result.Error = "The group did not arrive in the container (its members may not be copyable between documents).";
                    return;
                }
                // Purging runs before SaveAs so the saved file holds only the group, its members
                // and their hosts. A purge failure is only logged, and the unpurged container is
                // saved anyway.
                TryPurgeNonMembers(container);
                container.SaveAs(result.ContainerPath, new SaveAsOptions { OverwriteExistingFile = true });

                // The render comes from the source document with the instance
                // isolated; the container render is the fallback.
                result.ThumbPath = ExportGroupThumbnailFromSource(doc, instance, baseName);
                // Both renders run after SaveAs. Any temporary view the fallback adds to the
                // container therefore never reaches the staged file, and Close(false) discards it.
                if (result.ThumbPath == null)
                {
                    ThumbLog("falling back to container render for " + result.Name);
                    result.ThumbPath = ExportGroupThumbnail(container, baseName);
                }
            }
            finally
            {
                // Closing without saving releases the container whatever happened above;
                // IsValidObject guards against a document that is no longer usable.
                if (container != null && container.IsValidObject) container.Close(false);
            }

            var sb = new StringBuilder();
            sb.AppendLine("group: " + result.Name);
            // Member text comes from the source document's elements, not the copies. Each entry is
            // the category name plus the element name; duplicates collapse through Distinct and at
            // most 60 are kept. A member without a category yields a leading space that Trim
            // removes, so " Wall-1" becomes "member: Wall-1".
            var memberTexts = instance.GetMemberIds()
                .Select(id => doc.GetElement(id)).Where(e => e != null)
                .Select(e => e.Category?.Name + " " + e.Name).Distinct().Take(60);
            foreach (var m in memberTexts) sb.AppendLine("member: " + m.Trim());
            result.ExtractedText = sb.ToString();

            // Reached only when no early return set an Error, so the saved file exists and is
            // already closed. The hash is SHA-256 of its bytes as lowercase hex without dashes,
            // always 64 characters.
            using (var fs = File.OpenRead(result.ContainerPath))
            using (var sha = SHA256.Create())
                result.ContentHash = BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", "").ToLowerInvariant();
            result.ContentSize = new FileInfo(result.ContainerPath).Length;
        }

        /// <summary>
        /// Detail group branch. A detail group's members are annotation
        /// (detail lines, text, filled regions), which live in a view; such
        /// groups copy view to view, from the owner view into a drafting view
        /// created in the container.
        /// </summary>
        private static void ExportDetailGroupOne(ApplicationServices.Application revitApp, Document doc,
            Group instance, StagedGroup result)
        {
            string baseName = "lt-detgroup-" + Guid.NewGuid().ToString("N").Substring(0, 12);
            result.ContainerPath = Path.Combine(DetailPublisher.StagingDir, baseName + ".rvt");

            // Detail group members live in a view, so the owner view is the copy source. Without
            // one the group fails before any container is created, though ContainerPath has
            // already been set.
            var ownerView = doc.GetElement(instance.OwnerViewId) as View;
            if (ownerView == null)
            {
                result.Error = "\"" + result.Name + "\" is a detail group but has no owner view to copy it from.";
                return;
            }

            Document container = null;
            try
            {
                // Same unit choice as the model branch.
                var unitSystem = doc.DisplayUnitSystem == DisplayUnit.IMPERIAL
                    ? UnitSystem.Imperial : UnitSystem.Metric;
                container = revitApp.NewProjectDocument(unitSystem);

                // The container needs its own drafting view to receive the copy;
                // CopyElements with a target view can only draw into a view.
                ViewDrafting containerView;
                using (var setup = new Transaction(container, "bimvault: detail group view"))
                {
                    setup.Start();
                    DetailTransferUtils.SuppressWarnings(setup);
                    // The drafting view type is looked up in the new container. If none exists,
                    // the setup transaction is rolled back and the group fails.
                    var viewType = new FilteredElementCollector(container).OfClass(typeof(ViewFamilyType))
                        .Cast<ViewFamilyType>().FirstOrDefault(t => t.ViewFamily == ViewFamily.Drafting);
                    if (viewType == null) { setup.RollBack(); result.Error = "Container has no drafting view type to receive the detail group."; return; }
                    containerView = ViewDrafting.Create(container, viewType.Id);
                    if (setup.Commit() != TransactionStatus.Committed)
                    {
                        result.Error = "Creating the container drafting view was rolled back by Revit."; return;
                    }
                }

                using (var tx = new Transaction(container, "bimvault: copy detail group"))
                {
                    tx.Start();
                    DetailTransferUtils.SuppressWarnings(tx);
                    // This overload copies between views, so the group lands in containerView,
                    // with the identity transform keeping its view coordinates.
                    ElementTransformUtils.CopyElements(ownerView, new List<ElementId> { instance.Id },
                        containerView, Transform.Identity, DetailTransferUtils.MakeCopyOptions());
                    if (tx.Commit() != TransactionStatus.Committed)
                    {
                        result.Error = "Copying the detail group into the container was rolled back by a Revit failure."; return;
                    }
                }
                // The check is scoped to the drafting view, since that is where a view-specific
                // copy has to appear.
                bool hasGroup = new FilteredElementCollector(container, containerView.Id)
                    .OfClass(typeof(Group)).Any();
                if (!hasGroup)
                {
                    result.Error = "The detail group did not arrive in the container (its members may not be copyable between documents).";
                    return;
                }
                // No purge runs here; the container is saved as the view-to-view copy left it.
                container.SaveAs(result.ContainerPath, new SaveAsOptions { OverwriteExistingFile = true });

                // The thumbnail comes from the new drafting view in the container. Detail groups
                // get no source-document render and no fallback.
                result.ThumbPath = ThumbnailExporter.ExportViewPng(container, containerView,
                    DetailPublisher.StagingDir, baseName, false);
            }
            finally
            {
                if (container != null && container.IsValidObject) container.Close(false);
            }

            // Same member text and hashing as the model branch, under a "detail group:" heading.
            var sb = new StringBuilder();
            sb.AppendLine("detail group: " + result.Name);
            var memberTexts = instance.GetMemberIds()
                .Select(id => doc.GetElement(id)).Where(e => e != null)
                .Select(e => e.Category?.Name + " " + e.Name).Distinct().Take(60);
            foreach (var m in memberTexts) sb.AppendLine("member: " + m.Trim());
            result.ExtractedText = sb.ToString();

            using (var fs = File.OpenRead(result.ContainerPath))
            using (var sha = SHA256.Create())
                result.ContentHash = BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", "").ToLowerInvariant();
            result.ContentSize = new FileInfo(result.ContainerPath).Length;
        }

        /// <summary>
        /// Diagnostics for the thumbnail and purge passes, appended to a log
        /// in the staging folder.
        /// </summary>
        private static void ThumbLog(string message)
        {
            try
            {
                // Each line is stamped with the time of day to the millisecond, e.g. "14:03:07.250
                // purge: ...". Any I/O error is swallowed, so logging can never fail a publish.
                File.AppendAllText(Path.Combine(DetailPublisher.StagingDir, "thumb-debug.log"),
                    DateTime.Now.ToString("HH:mm:ss.fff") + " " + message + Environment.NewLine);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Renders the group instance in the source document itself, in a
        /// throwaway isometric with only the instance and its members shown,
        /// so the picture keeps the model's own materials. The temporary view
        /// is deleted again afterwards.
        /// </summary>
        private static string ExportGroupThumbnailFromSource(Document doc, Group instance, string baseName)
        {
            // temp is declared outside the try so the finally can delete the view whatever path is
            // taken.
            View3D temp = null;
            try
            {
                var members = instance.GetMemberIds();
                ThumbLog("source render start: " + instance.Name + " members=" + members.Count);
                // These transactions change the source document itself; the finally removes the
                // view again in a second transaction.
                using (var t = new Transaction(doc, "bimvault: thumbnail view"))
                {
                    t.Start();
                    DetailTransferUtils.SuppressWarnings(t);
                    var vft = new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType))
                        .Cast<ViewFamilyType>().FirstOrDefault(x => x.ViewFamily == ViewFamily.ThreeDimensional);
                    if (vft == null) { t.RollBack(); ThumbLog("source render: no 3D ViewFamilyType"); return null; }
                    temp = View3D.CreateIsometric(doc, vft.Id);
                    // Detail level and display style are best effort. A failure leaves the view's
                    // defaults and the render still goes ahead.
                    try { temp.DetailLevel = ViewDetailLevel.Fine; temp.DisplayStyle = DisplayStyle.ShadingWithEdges; }
                    catch (Exception) { }
                    doc.Regenerate();
                    // The isolated set is the members plus the group instance itself.
                    var visible = new List<ElementId>(members) { instance.Id };
                    temp.IsolateElementsTemporary(visible);
                    // Converting turns the isolation into a permanent hide in the view instead of
                    // the temporary hide/isolate mode.
                    temp.ConvertTemporaryHideIsolateToPermanent();

                    // Framing everything in the model lets site context drown
                    // the group; a crop to the instance's own box keeps the
                    // picture on what it is.
                    var box = instance.get_BoundingBox(null);
                    // Without a box the section box is skipped, and the isolated elements are
                    // framed as they stand.
                    if (box != null)
                    {
                        // The pad grows with the largest extent. A group 10 ft across gets 10 ×
                        // 0.08 + 0.5 = 1.3 ft on each side, and a group of zero extent still gets
                        // 0.5 ft.
                        double span = Math.Max(box.Max.X - box.Min.X, Math.Max(box.Max.Y - box.Min.Y, box.Max.Z - box.Min.Z));
                        double pad = span * 0.08 + 0.5; // ft
                        temp.SetSectionBox(new BoundingBoxXYZ
                        {
                            Min = new XYZ(box.Min.X - pad, box.Min.Y - pad, box.Min.Z - pad),
                            Max = new XYZ(box.Max.X + pad, box.Max.Y + pad, box.Max.Z + pad)
                        });
                    }
                    // The section box outline, grids and levels are construction
                    // scaffolding, not the subject.
                    foreach (var cat in new[]
                    {
                        BuiltInCategory.OST_SectionBox,
                        BuiltInCategory.OST_Grids,
                        BuiltInCategory.OST_Levels
                    })
                    {
                        var catId = new ElementId(cat);
                        // Checking first keeps SetCategoryHidden from being called on a category
                        // this view cannot hide.
                        if (temp.CanCategoryBeHidden(catId)) temp.SetCategoryHidden(catId, true);
                    }
                    if (t.Commit() != TransactionStatus.Committed)
                    {
                        ThumbLog("source render: view transaction did not commit");
                        // A failed commit takes the view creation with it, so temp is cleared to
                        // stop the finally from trying to delete it.
                        temp = null;
                        return null;
                    }
                }
                // Export happens after the commit, outside any transaction, from the view as it
                // now stands in the source document.
                var png = ThumbnailExporter.ExportViewPng(doc, temp, DetailPublisher.StagingDir, baseName, true);
                ThumbLog("source render done: " + (png ?? "(null path)"));
                return png;
            }
            catch (Exception ex)
            {
                // Any failure returns null, which sends ExportOne to the container render.
                ThumbLog("source render FAILED: " + ex.GetType().Name + ": " + ex.Message);
                return null;
            }
            finally
            {
                // Cleanup runs on success and failure; only a view that still exists is deleted. A
                // failed delete is logged, not thrown, so a thumbnail path already obtained is
                // still returned.
                if (temp != null && temp.IsValidObject)
                {
                    try
                    {
                        using (var t = new Transaction(doc, "bimvault: remove thumbnail view"))
                        {
                            t.Start();
                            DetailTransferUtils.SuppressWarnings(t);
                            doc.Delete(temp.Id);
                            t.Commit();
                        }
                    }
                    catch (Exception ex) { ThumbLog("source render: temp view cleanup failed: " + ex.Message); }
                }
            }
        }

        /// <summary>
        /// Deletes model elements the copy dragged into the container that are
        /// neither members of the group nor hosts of its members. If the
        /// deletion reached into the group, it is rolled back.
        /// </summary>
        private static void TryPurgeNonMembers(Document container)
        {
            try
            {
                // The first Group in the container is taken as the copied one. With none there is
                // nothing to protect, and nothing is purged.
                var group = new FilteredElementCollector(container).OfClass(typeof(Group)).Cast<Group>().FirstOrDefault();
                if (group == null) return;
                var members = group.GetMemberIds();
                // The member count is recorded before deleting so the code can tell afterwards
                // whether the delete reached group members.
                int memberCount = members.Count;
                // Hosted members (equipment on a host wall, for one) need their
                // host to stay for the member to live.
                var keep = new HashSet<ElementId>(members) { group.Id };
                // Only FamilyInstance members with a Host add a keeper. For example, 5 members
                // where 2 are hosted on the same wall give keep = 5 + group + 1 wall = 7.
                foreach (var id in members)
                    if (container.GetElement(id) is FamilyInstance fi && fi.Host != null)
                        keep.Add(fi.Host.Id);

                // Strays are non-type elements in a model category that are not kept. Levels and
                // grids are excluded, and elements without a category are left alone.
                var strays = new FilteredElementCollector(container).WhereElementIsNotElementType()
                    .Where(e => !keep.Contains(e.Id)
                        && e.Category != null && e.Category.CategoryType == CategoryType.Model
                        && !(e is Level) && !(e is Grid)) // the shared datum stays
                    .ToList();
                // The log line lists at most 8 strays by category and name, with "?" for a missing
                // category.
                ThumbLog("purge: members=" + memberCount + " keep=" + keep.Count + " strays=" + strays.Count
                    + (strays.Count == 0 ? "" : " [" + string.Join(", ", strays.Take(8).Select(e => (e.Category?.Name ?? "?") + ":" + e.Name)) + "]"));
                // With nothing to delete, no transaction is opened.
                if (strays.Count == 0) return;

                using (var t = new Transaction(container, "bimvault: purge non-members"))
                {
                    t.Start();
                    DetailTransferUtils.SuppressWarnings(t);
                    // Deletion can take dependent elements with it, which is why the group is
                    // rechecked before committing.
                    container.Delete(strays.Select(e => e.Id).ToList());
                    // If the deletion reached into the group, roll back and
                    // keep the original content.
                    bool intact = group.IsValidObject && group.GetMemberIds().Count == memberCount;
                    ThumbLog("purge: " + (intact ? "committed" : "ROLLED BACK, deletion reached into the group"));
                    if (intact) t.Commit(); else t.RollBack();
                }
            }
            catch (Exception ex) { ThumbLog("purge FAILED: " + ex.GetType().Name + ": " + ex.Message); }
        }

        /// <summary>
        /// Fallback thumbnail rendered from the saved container. It uses the same section-box
        /// framing but no isolation, so any element left in the container can appear. Every failure
        /// returns null, leaving the group without a thumbnail. The view created here is not
        /// deleted, because the caller closes the container without saving.
        /// </summary>
        private static string ExportGroupThumbnail(Document container, string baseName)
        {
            try
            {
                // group can be null here; the box lookup below then yields null and the view is
                // left unboxed.
                var group = new FilteredElementCollector(container).OfClass(typeof(Group)).Cast<Group>().FirstOrDefault();
                View3D temp;
                using (var t = new Transaction(container, "bimvault: thumbnail view"))
                {
                    t.Start();
                    DetailTransferUtils.SuppressWarnings(t);
                    var vft = new FilteredElementCollector(container).OfClass(typeof(ViewFamilyType))
                        .Cast<ViewFamilyType>().FirstOrDefault(x => x.ViewFamily == ViewFamily.ThreeDimensional);
                    if (vft == null) { t.RollBack(); return null; }
                    temp = View3D.CreateIsometric(container, vft.Id);
                    try { temp.DetailLevel = ViewDetailLevel.Fine; temp.DisplayStyle = DisplayStyle.ShadingWithEdges; }
                    catch (Exception) { }
                    // Section-box the view to the group's own box so the group
                    // fills the picture.
                    try
                    {
                        var box = group?.get_BoundingBox(null);
                        if (box != null)
                        {
                            double span = Math.Max(box.Max.X - box.Min.X, Math.Max(box.Max.Y - box.Min.Y, box.Max.Z - box.Min.Z));
                            double pad = span * 0.08 + 0.5; // ft
                            temp.SetSectionBox(new BoundingBoxXYZ
                            {
                                Min = new XYZ(box.Min.X - pad, box.Min.Y - pad, box.Min.Z - pad),
                                Max = new XYZ(box.Max.X + pad, box.Max.Y + pad, box.Max.Z + pad)
                            });
                        }
                        // The section box outline, grids and levels are
                        // construction scaffolding, not the subject.
                        foreach (var cat in new[]
                        {
                            BuiltInCategory.OST_SectionBox,
                            BuiltInCategory.OST_Grids,
                            BuiltInCategory.OST_Levels
                        })
                        {
                            var catId = new ElementId(cat);
                            if (temp.CanCategoryBeHidden(catId)) temp.SetCategoryHidden(catId, true);
                        }
                    }
                    catch (Exception) { }
                    // A failed commit gives null rather than exporting a view that was rolled
                    // back.
                    if (t.Commit() != TransactionStatus.Committed) return null;
                }
                return ThumbnailExporter.ExportViewPng(container, temp, DetailPublisher.StagingDir, baseName, true);
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Outcome record for one requested group type, filled in step by step by ExportGroups and
        /// the export branches. Fields a failed step never reached stay null or zero.
        /// </summary>
        internal class StagedGroup
        {
            public string Name;
            public string ContainerPath;
            public string ThumbPath;
            public string ExtractedText;
            /// <summary>
            /// Hash and size describe the saved container file and are set only once it has been
            /// written and closed.
            /// </summary>
            public string ContentHash;
            public long ContentSize;
            public int Members;
            public string Fingerprint;
            public string Error;
            /// <summary>
            /// Success is defined only by Error being null, so every failure path has to set Error;
            /// a record without an error counts as succeeded.
            /// </summary>
            public bool Succeeded { get { return Error == null; } }
            /// <summary>
            /// Defaults to the model kind; ExportGroups overwrites it only for detail groups.
            /// </summary>
            public string Kind = "modelgroup";
        }
    }
}
