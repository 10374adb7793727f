// Stand-in for Revit's API, used only to build and test Lintel here: not Autodesk's code.
//
// The stand-in's one file format, for projects (.rvt) and families (.rfa) alike: JSON, written by
// Document.SaveAs and read by Application.OpenDocumentFile, Document.LoadFamily and UIApplication.OpenAndActivateDocument.
// Lengths are in feet. Every key may be left out; then the default holds.
// {
//   "title": "Office",                    the document's title (default: the file name)
//   "isFamily": false,                    true for a family document (.rfa)
//   "units": "METRIC",                    or "IMPERIAL"
//   "activeView": 10,                     id of the active view
//   "parameters": [ { "name": "Width", "storage": "Double", "group": "PG_GEOMETRY", "instance": false,
//                     "shared": false, "formula": null, "builtIn": "INVALID" } ],          families only
//   "types": [ { "name": "600", "values": { "Width": "2" } } ],                        families only
//   "currentType": "600",
//   "elements": [ { "class": "TextNote", "id": 11, ... } ]
// }
// An element: "class" (a class of Autodesk.Revit.DB), "id", "name", "category" (a BuiltInCategory name such as
// "OST_Walls"), "view" (id of the view that owns it: a view-specific element), "type" (id of its type),
// "box" [minX, minY, minZ, maxX, maxY, maxZ] (or [minX, minY, maxX, maxY]), "point" [x, y, z] (its location),
// "params" { "HOST_GENERIC_PARAM": "1" } (built-in parameter values), and by class:
//   View and its ViewDrafting, View3D, ViewSheet, ViewSchedule: "viewType" (a ViewType name; "Section", "Legend",
//     "FloorPlan" on a plain View), "scale", "template", "crop" (a box), "cropActive", "hidden" (category ids),
//     "overrides" { "<element id>": { "halftone", "lineColor" {"red","green","blue"}, "lineWeight",
//     "linePattern", "fillPattern", "fillColor", "cutLineColor", "cutLineWeight", "cutLinePattern", "cutFillPattern",
//     "cutFillColor", "cutBackPattern", "cutBackColor", "backPattern", "backColor", "transparency", "detailLevel" } };
//     View3D "sectionBox"; ViewSheet "number", "placeholder";
//     ViewSchedule "fields" [ { "name", "heading", "hidden" } ], "rows" [ [ "cell", ... ] ], "revisionSchedule".
//   ViewFamilyType "family" (a ViewFamily name). TextNote "text". Dimension "refs" (ids it measures).
//   Family "placement" (a FamilyPlacementType name), "inPlace", "editable", "document" (the family's own
//     file, as above); FamilySymbol "family" (id); FamilyInstance "host" (id); Group "members" (ids).
//   Viewport: "view" is its sheet, "shows" the view it shows, "labelOffset" [x, y, z], "labelLineLength",
//     "rotation"; ScheduleSheetInstance "schedule" (id); CurveElement "curveType"; ProjectInfo "clientName".
// A family document holds one Family element: its category, placement and params are the family's own.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Autodesk.Revit.DB
{
    internal static class ModelFile
    {
        private static readonly ConcurrentDictionary<Type, FieldInfo[]> FieldCache = new ConcurrentDictionary<Type, FieldInfo[]>();

        internal static Document Read(string path) => new Document(ReadFile(path), path);

        internal static DocFile ReadFile(string path)
        {
            if (!File.Exists(path)) throw new FileNotFoundException("No such file: " + path, path);
            return (DocFile)FromJson(JsonNode.Parse(File.ReadAllText(path)), typeof(DocFile));
        }

        internal static void Write(Document doc, string path)
        {
            doc.data.elements = doc.table.Values.ToList();
            try { File.WriteAllText(path, ToJson(doc.data).ToJsonString(new JsonSerializerOptions { WriteIndented = true })); }
            finally { doc.data.elements = null; }
        }

        internal static DocFile Copy(DocFile file) => (DocFile)FromJson(JsonNode.Parse(ToJson(file).ToJsonString()), typeof(DocFile));

        // An element's state, with its own lists and sets, for a copy or a rollback.
        internal static Element CloneState(Element e)
        {
            var clone = (Element)Activator.CreateInstance(e.GetType(), true);
            RestoreState(clone, e);
            return clone;
        }

        internal static void RestoreState(object into, object from)
        {
            foreach (FieldInfo f in Fields(into.GetType(), true))
            {
                object v = f.GetValue(from);
                bool collection = v != null && v.GetType().IsGenericType && v is IEnumerable && !(v is string);
                f.SetValue(into, collection ? Activator.CreateInstance(v.GetType(), v) : v);
            }
        }

        internal static void RemapIds(Element e, Func<ElementId, ElementId> remap)
        {
            foreach (FieldInfo f in Fields(e.GetType(), false).Where(f => f.Name != "id"))
            {
                if (f.GetValue(e) is ElementId id && id != ElementId.InvalidElementId) f.SetValue(e, remap(id));
                if (f.GetValue(e) is List<ElementId> ids) f.SetValue(e, ids.Select(remap).Where(i => i != ElementId.InvalidElementId).ToList());
            }
        }

        private static FieldInfo[] Fields(Type type, bool withRuntime) =>
            FieldCache.GetOrAdd(type, t =>
            {
                var all = new List<FieldInfo>();
                for (Type c = t; c != typeof(object); c = c.BaseType)
                    all.AddRange(c.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly));
                return all.ToArray();
            }).Where(f => withRuntime || !f.IsNotSerialized).ToArray();

        private static JsonNode ToJson(object v)
        {
            switch (v)
            {
                case null: return null;
                case string s: return JsonValue.Create(s);
                case bool b: return JsonValue.Create(b);
                case Enum e: return JsonValue.Create(e.ToString());
                case ElementId id: return JsonValue.Create(id.Value);
                case XYZ p: return new JsonArray(JsonValue.Create(p.X), JsonValue.Create(p.Y), JsonValue.Create(p.Z));
                case BoundingBoxXYZ b:
                    return new JsonArray(new[] { b.Min.X, b.Min.Y, b.Min.Z, b.Max.X, b.Max.Y, b.Max.Z }.Select(d => (JsonNode)JsonValue.Create(d)).ToArray());
                case IDictionary d:
                    var map = new JsonObject();
                    foreach (DictionaryEntry kv in d) map[Convert.ToString(kv.Key, CultureInfo.InvariantCulture)] = ToJson(kv.Value);
                    return map;
                case IEnumerable list:
                    var array = new JsonArray();
                    foreach (object x in list) array.Add(ToJson(x));
                    return array;
            }
            if (v.GetType().IsPrimitive) return JsonValue.Create(Convert.ToDouble(v, CultureInfo.InvariantCulture));
            var obj = new JsonObject();
            if (v is Element) obj["class"] = v.GetType().Name;
            foreach (FieldInfo f in Fields(v.GetType(), false))
            {
                object value = f.GetValue(v);
                if (value == null || false.Equals(value) || ElementId.InvalidElementId.Equals(value)) continue;
                obj[f.Name] = ToJson(value);
            }
            return obj;
        }

        private static object FromJson(JsonNode n, Type type)
        {
            if (n == null) return null;
            Type t = Nullable.GetUnderlyingType(type) ?? type;
            if (t == typeof(string)) return n.ToString();
            if (t == typeof(bool)) return n.GetValue<bool>();
            if (t.IsEnum) return Enum.Parse(t, n.ToString());
            if (t.IsPrimitive) return Convert.ChangeType(n.GetValue<double>(), t, CultureInfo.InvariantCulture);
            if (t == typeof(ElementId)) return new ElementId((long)n.GetValue<double>());
            if (t == typeof(XYZ)) { double[] a = Numbers(n); return new XYZ(a[0], a[1], a[2]); }
            if (t == typeof(BoundingBoxXYZ))
            {
                double[] a = Numbers(n);
                return a.Length == 4
                    ? new BoundingBoxXYZ { Min = new XYZ(a[0], a[1], 0), Max = new XYZ(a[2], a[3], 0) }
                    : new BoundingBoxXYZ { Min = new XYZ(a[0], a[1], a[2]), Max = new XYZ(a[3], a[4], a[5]) };
            }
            object result;
            if (t.IsGenericType && typeof(IDictionary).IsAssignableFrom(t))
            {
                var d = (IDictionary)(result = Activator.CreateInstance(t));
                Type[] kv = t.GetGenericArguments();
                foreach (var p in n.AsObject())
                    d[kv[0] == typeof(string) ? p.Key : Convert.ChangeType(p.Key, kv[0], CultureInfo.InvariantCulture)] = FromJson(p.Value, kv[1]);
                return result;
            }
            if (t.IsGenericType && typeof(IEnumerable).IsAssignableFrom(t))
            {
                result = Activator.CreateInstance(t);
                MethodInfo add = t.GetMethod("Add");
                foreach (JsonNode item in n.AsArray()) add.Invoke(result, new[] { FromJson(item, t.GetGenericArguments()[0]) });
                return result;
            }
            if (typeof(Element).IsAssignableFrom(t))
            {
                string cls = n["class"]?.ToString() ?? "Element";
                t = typeof(Element).Assembly.GetType("Autodesk.Revit.DB." + cls) ?? throw new InvalidDataException("Unknown element class: " + cls);
            }
            result = Activator.CreateInstance(t, true);
            JsonObject o = n.AsObject();
            foreach (FieldInfo f in Fields(t, false))
                if (o.TryGetPropertyValue(f.Name, out JsonNode value)) f.SetValue(result, FromJson(value, f.FieldType));
            return result;
        }

        private static double[] Numbers(JsonNode n) => n.AsArray().Select(x => x.GetValue<double>()).ToArray();
    }
}
