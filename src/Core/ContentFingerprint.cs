/*
 * Turns publishable content into a SHA-256 hex string by describing it as text lines. Each entry
 * point gathers lines: ForView for view contents, ForFamily for types and elements, ForGroup for
 * members relative to the group, and ForSheet for viewports plus the drafting views. Every entry
 * point passes its lines to Hash, which sorts them, so element enumeration order never affects the
 * result. DescribeElement, FormatParameter and Round keep the line format and number precision the
 * same across all four. Any exception in an entry point returns null instead of a hash.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Autodesk.Revit.DB;

namespace Lintel.Plugin.Core
{
    /// <summary>
    /// Stable, deterministic "what is this, on its own terms" line for each publishable kind
    /// (detail / family type / group / sheet), reduced to a hash. The same content must always
    /// produce the same hash: no wall-clock times, no GUIDs, no element ids.
    /// </summary>
    internal static class ContentFingerprint
    {
        internal static string ForView(View view)
        {
            try
            {
                Document doc = view.Document;
                // The scale is part of the hash, so identical contents at 1:10 and 1:20 hash
                // differently.
                var lines = new List<string> { "scale:" + view.Scale };
                foreach (ElementId id in DetailTransferUtils.CollectViewContents(view, out _, out _))
                {
                    var element = doc.GetElement(id);
                    if (element == null) continue;
                    string overrides = "";
                    // An override read failure keeps the element's line and only drops its "|ov:"
                    // suffix.
                    try
                    {
                        overrides = ElementOverrideTransfer.Describe(
                            view.GetElementOverrides(id), doc);
                    }
                    catch (Exception) { }
                    // The box is taken in this view's coordinates, so moving an element in the
                    // view changes the hash.
                    lines.Add(DescribeElement(element, element.get_BoundingBox(view))
                        + (overrides == "" ? "" : "|ov:" + overrides));
                }
                return Hash(lines);
            }
            catch (Exception) { return null; }
        }

        internal static string ForFamily(Document famDoc)
        {
            try
            {
                // A null OwnerFamily or FamilyCategory yields the line "category:" with nothing
                // after it.
                var lines = new List<string>
                {
                    "category:" + famDoc.OwnerFamily?.FamilyCategory?.Name
                };
                FamilyManager mgr = famDoc.FamilyManager;
                IList<FamilyParameter> parameters = mgr.GetParameters();
                FamilyType current = mgr.CurrentType;
                // One line per type, such as "type:600x600|Width=2|Height=2", with parameters in
                // GetParameters order.
                foreach (FamilyType type in mgr.Types)
                {
                    var line = new StringBuilder("type:" + type.Name);
                    foreach (FamilyParameter p in parameters)
                    {
                        string value = FormatParameter(type, p);
                        // A parameter whose type has no value, that is stored as an ElementId, or
                        // that fails to read is left out entirely, not written empty.
                        if (value != null) line.Append("|")
                            .Append(p.Definition.Name).Append("=").Append(value);
                    }
                    lines.Add(line.ToString());
                }
                // Only non-type elements with a category are described, boxed in model coordinates
                // because the view is null.
                foreach (Element e in new FilteredElementCollector(famDoc)
                    .WhereElementIsNotElementType()
                    .Where(e => e.Category != null))
                    lines.Add(DescribeElement(e, e.get_BoundingBox(null)));
                return Hash(lines);
            }
            catch (Exception) { return null; }
        }

        internal static string ForGroup(Group instance)
        {
            try
            {
                Document doc = instance.Document;
                // Without a LocationPoint the origin is zero, so member boxes stay in absolute
                // coordinates.
                XYZ groupAt = (instance.Location as LocationPoint)?.Point ?? XYZ.Zero;
                var lines = new List<string>();
                foreach (ElementId memberId in instance.GetMemberIds())
                {
                    Element element = doc.GetElement(memberId);
                    if (element == null) continue;
                    // Model coordinates, relative to the group's own origin: where the member
                    // sits INSIDE the group, not where the group happens to sit in the project.
                    BoundingBoxXYZ box = element.get_BoundingBox(null);
                    // With the group at (10,5,0), a member box min of (12,6,0) becomes (2,1,0), so
                    // moving the whole group leaves the hash unchanged.
                    if (box != null) { box.Min -= groupAt; box.Max -= groupAt; }
                    lines.Add(DescribeElement(element, box, shiftAlreadyApplied: true));
                }
                return Hash(lines);
            }
            catch (Exception) { return null; }
        }

        internal static string ForSheet(ViewSheet sheet,
            IEnumerable<View> draftingViews, string titleBlock)
        {
            try
            {
                // A fixed first line: changing this string changes every sheet hash at once.
                var lines = new List<string>
                {
                    "layoutschema:9",
                    "sheet:" + sheet.SheetNumber + "|" + sheet.Name,
                    "titleblock:" + titleBlock
                };
                Document doc = sheet.Document;

                foreach (Viewport vp in new FilteredElementCollector(doc)
                    .OfClass(typeof(Viewport)).Cast<Viewport>()
                    .Where(vp => vp.SheetId == sheet.Id))
                {
                    XYZ c = vp.GetBoxCenter();
                    string type = "";
                    // Each optional field is read in its own try, so a failure empties that field
                    // only; the separators are still appended, which keeps the field positions
                    // fixed.
                    try { type = doc.GetElement(vp.GetTypeId())?.Name ?? ""; } catch (Exception) { }
                    string label = "";
                    try
                    {
                        XYZ o = vp.LabelOffset;
                        // An offset of (0.12345, -0.5) and a line length of 1 give "0.123,-0.5,1".
                        label = Round(o.X) + "," + Round(o.Y) + "," + Round(vp.LabelLineLength);
                    }
                    catch (Exception) { }
                    string rotation = "";
                    try { rotation = vp.Rotation.ToString(); } catch (Exception) { }
                    string detailNumber = "";
                    try
                    {
                        detailNumber = vp.get_Parameter(
                            BuiltInParameter.VIEWPORT_DETAIL_NUMBER)?.AsString() ?? "";
                    }
                    catch (Exception) { }
                    lines.Add("viewport:" + doc.GetElement(vp.ViewId)?.Name + "|"
                        + Round(c.X) + "," + Round(c.Y) + "|" + type + "|" + label + "|"
                        + rotation + "|" + detailNumber);
                }
                // Each drafting view contributes its own ForView hash, so a change inside a view
                // changes the sheet hash; a null view hash leaves "view:Name|".
                foreach (View view in draftingViews)
                    lines.Add("view:" + view.Name + "|" + ForView(view));
                return Hash(lines);
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// One line per element: category, type name, bounding box, and --
        /// notes only -- the text, which a coordinate-only hash would miss.
        /// </summary>
        private static string DescribeElement(Element e, BoundingBoxXYZ box,
            bool shiftAlreadyApplied = false)
        {
            // Category name, then type name, each empty when absent, so the field count stays the
            // same.
            var line = new StringBuilder();
            line.Append(e.Category?.Name ?? "").Append("|")
                .Append(e.GetTypeId() != ElementId.InvalidElementId ? e.Document.GetElement(e.GetTypeId())?.Name ?? "" : "");
            if (box != null)
                line.Append("|").Append(Round(box.Min.X)).Append(",").Append(Round(box.Min.Y)).Append(",").Append(Round(box.Min.Z))
                   .Append(":").Append(Round(box.Max.X)).Append(",").Append(Round(box.Max.Y)).Append(",").Append(Round(box.Max.Z));
            // Only text notes add their text, trimmed so leading and trailing whitespace cannot
            // change the hash.
            if (e is TextNote note) line.Append("|t:").Append(note.Text?.Trim());
            return line.ToString();
        }

        private static string FormatParameter(FamilyType type, FamilyParameter p)
        {
            try
            {
                if (!type.HasValue(p)) return null;
                switch (p.StorageType)
                {
                    // A null double or integer is written as 0 instead of being skipped.
                    case StorageType.Double: return Round(type.AsDouble(p) ?? 0);
                    case StorageType.Integer: return (type.AsInteger(p) ?? 0).ToString(CultureInfo.InvariantCulture);
                    case StorageType.String: return type.AsString(p);
                    case StorageType.ElementId: return null;
                    default: return null;
                }
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Rounded to thousandths, so the float noise of re-reading the same geometry
        /// can't change the hash.
        /// </summary>
        private static string Round(double v) =>
            Math.Round(v, 3).ToString("0.###", CultureInfo.InvariantCulture);

        private static string Hash(List<string> lines)
        {
            // An ordinal sort makes the result independent of both collection order and culture;
            // duplicate lines are kept, so two identical elements differ from one.
            lines.Sort(StringComparer.Ordinal);
            byte[] bytes = Encoding.UTF8.GetBytes(string.Join("\n", lines));
            using (SHA256 sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
        }
    }
}
