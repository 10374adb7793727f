/*
 * Lists the host-object types (HostObjAttributes) of the active document for a picker, and exports
 * chosen types one by one into standalone project files in the staging directory. For each type, a
 * fresh project document is created and its template host types are renamed out of the way. The
 * chosen type is then copied in, a marker is stamped, the leftover template types are deleted, and
 * the file is saved. A preview PNG, a short text summary, a SHA-256 hash and the file size are
 * added afterwards. Each requested id yields one result record, and failed ones have their staged
 * files deleted.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Lintel.Plugin.Core
{
    internal static class SystemFamilyPublisher
    {
        /// <summary>
        /// Written into the container's project-information ClientName, followed by the exported
        /// type's name.
        /// </summary>
        internal const string MarkerPrefix = "lintel-systype:";

        internal static object ListPublishableSystemFamilies(UIDocument uidoc)
        {
            var doc = uidoc.Document;
            // A selected type counts as itself and a selected instance contributes its type id, so
            // selecting a wall marks its wall type; null and invalid ids are dropped.
            var selectedTypeIds = new HashSet<ElementId>(uidoc.Selection.GetElementIds().Select(doc.GetElement)
                .Select(e => e is ElementType et ? et.Id : e?.GetTypeId())
                .Where(id => id != null && id != ElementId.InvalidElementId));
            // Rows are sorted by category name, then type name, and types whose name is empty or
            // unreadable are dropped; every row carries systemClass 1.
            var rows = new FilteredElementCollector(doc).OfClass(typeof(HostObjAttributes))
                .Cast<HostObjAttributes>()
                .OrderBy(t => t.Category?.Name).ThenBy(t => SafeName(t))
                .Select(t => new
                {
                    id = RevitCompat.IdValue(t.Id),
                    name = SafeName(t),
                    category = t.Category?.Name ?? "",
                    systemClass = 1,
                    selected = selectedTypeIds.Contains(t.Id),
                })
                .Where(t => t.name != "")
                .ToList();
            return new { items = rows };
        }

        /// <summary>
        /// One record per requested id; Succeeded is true exactly while Error is null.
        /// </summary>
        internal class StagedSystemFamily
        {
            public string Name;
            public string ContainerPath;
            public string ThumbPath;
            public string ExtractedText;
            public string ContentHash;
            public long ContentSize;
            public string Category;
            public string Error;
            public bool Succeeded => Error == null;
        }

        internal static List<StagedSystemFamily> ExportSystemFamilies(UIApplication app, IEnumerable<long> typeIds)
        {
            var doc = app.ActiveUIDocument.Document;
            var revitApp = app.Application;
            var results = new List<StagedSystemFamily>();
            var ids = typeIds.ToList();

            // The window is finished in the outer finally, so it closes even if an exception
            // escapes the loop.
            var progress = new ExportProgressWindow("calrerix: publishing system families", ids.Count);
            progress.Show();
            try
            {
                int done = 0;
                foreach (var id in ids)
                {
                    done++;
                    var result = new StagedSystemFamily();
                    // Added before any work, so the list always has one entry per input id, in
                    // input order, failures included.
                    results.Add(result);
                    try
                    {
                        var type = doc.GetElement(RevitCompat.MakeId(id)) as ElementType;
                        // The continue still runs the finally below, where the null staged paths
                        // are passed to the delete helper.
                        if (type == null) { result.Name = "id " + id; result.Error = "System-family type not found in the active document."; continue; }
                        result.Name = SafeName(type);
                        result.Category = type.Category?.Name ?? "";
                        progress.Update(done, ids.Count, result.Name);
                        ExportOne(revitApp, doc, type, result);
                    }
                    catch (Exception e)
                    {
                        result.Error = e.Message;
                    }
                    finally
                    {
                        // Any failure removes whatever was staged; either path may still be null
                        // if the failure came early.
                        if (!result.Succeeded)
                        {
                            DetailPublisher.TryDeleteStaged(result.ContainerPath);
                            DetailPublisher.TryDeleteStaged(result.ThumbPath);
                        }
                    }
                }
            }
            finally { progress.Finish(); }
            return results;
        }

        private static void ExportOne(Application revitApp, Document doc, ElementType type, StagedSystemFamily result)
        {
            // A shared random 12-hex-digit stem pairs the container file with its thumbnail.
            string baseName = "lt-systype-" + Guid.NewGuid().ToString("N").Substring(0, 12);
            result.ContainerPath = Path.Combine(DetailPublisher.StagingDir, baseName + ".rvt");

            Document container = null;
            try
            {
                // The container uses the metric or imperial unit system according to the source
                // document's display units.
                var unit = doc.DisplayUnitSystem == DisplayUnit.METRIC ? UnitSystem.Metric : UnitSystem.Imperial;
                container = revitApp.NewProjectDocument(unit);

                // Captured before the copy so the template's own host types can be told apart from
                // the arriving one.
                var preTypeIds = new FilteredElementCollector(container).OfClass(typeof(HostObjAttributes))
                    .Select(t => t.Id).ToList();

                ElementId arrived;
                using (var tx = new Transaction(container, "calrerix: receive system type"))
                {
                    tx.Start();
                    DetailTransferUtils.SuppressWarnings(tx);
                    // Rename the template's own types out of the way so the copied type
                    // keeps its own name.
                    int sweep = 0;
                    foreach (var pid in preTypeIds)
                    {
                        if (container.GetElement(pid) is ElementType t)
                            t.Name = "zz-lintel-template-" + (++sweep);
                    }
                    var copied = ElementTransformUtils.CopyElements(
                        doc, new List<ElementId> { type.Id }, container,
                        Transform.Identity, DetailTransferUtils.MakeCopyOptions());
                    // Takes the first copied id that resolves to a host type in the container;
                    // stays null if there is none.
                    arrived = copied?.FirstOrDefault(id => container.GetElement(id) is HostObjAttributes);
                    container.ProjectInformation.ClientName = MarkerPrefix + result.Name;
                    // On a failed commit the method returns early, and the finally closes the
                    // container unsaved, so no .rvt is written.
                    if (tx.Commit() != TransactionStatus.Committed)
                    { result.Error = "Copying the system-family type into the container was rolled back by a Revit failure."; return; }
                }

                var arrivedType = arrived != null ? container.GetElement(arrived) as ElementType : null;
                // A copy that arrived under a different name than the source is treated as
                // missing.
                if (arrivedType == null || SafeName(arrivedType) != result.Name)
                { result.Error = "The system-family type did not arrive in the container."; return; }

                using (var tx = new Transaction(container, "calrerix: sweep template types"))
                {
                    tx.Start();
                    DetailTransferUtils.SuppressWarnings(tx);
                    try
                    {
                        // Removes every template host type except the arrived one; if deletion
                        // throws, the transaction is rolled back and the file is saved with the
                        // renamed template types still in it.
                        var stale = preTypeIds.Where(id => id != arrivedType.Id).ToList();
                        container.Delete(stale);
                        tx.Commit();
                    }
                    catch (Exception) { if (tx.GetStatus() == TransactionStatus.Started) tx.RollBack(); }
                }

                // Any existing file at this path is replaced.
                container.SaveAs(result.ContainerPath, new SaveAsOptions { OverwriteExistingFile = true });
            }
            finally { if (container != null && container.IsValidObject) container.Close(false); }

            // The preview comes from the source type in the original document, not from the
            // container, and is null when none is available.
            result.ThumbPath = ExportPreview(doc, type, baseName);

            var sb = new StringBuilder();
            sb.AppendLine("system family: " + result.Name);
            sb.AppendLine("category: " + result.Category);
            result.ExtractedText = sb.ToString();

            // Lowercase hex of the SHA-256 of the saved file: 32 bytes give 64 characters once the
            // dashes are removed.
            using (var fs = File.OpenRead(result.ContainerPath))
            using (var sha = SHA256.Create())
                result.ContentHash = BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", "").ToLowerInvariant();
            result.ContentSize = new FileInfo(result.ContainerPath).Length;
        }

        private static string ExportPreview(Document doc, ElementType type, string baseName)
        {
            try
            {
                // Any exception here yields null, so a missing thumbnail never fails the export.
                using (var bmp = type.GetPreviewImage(new Size(1024, 1024)))
                {
                    if (bmp == null) return null;
                    var path = Path.Combine(DetailPublisher.StagingDir, baseName + "-thumb.png");
                    bmp.Save(path, ImageFormat.Png);
                    ThumbnailExporter.TryNormalizeSquare(path);
                    return path;
                }
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Returns "" when Name is null or reading it throws; the listing drops such types and the
        /// export's name check treats them as non-matching.
        /// </summary>
        private static string SafeName(Element e)
        {
            try { return e.Name ?? ""; } catch (Exception) { return ""; }
        }
    }
}
