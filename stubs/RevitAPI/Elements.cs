// Stand-in for Revit's API (Autodesk.Revit.DB), used only to build and test Lintel here: not Autodesk's code.
// The element classes. Their fields are the keys of the JSON model file (see ModelFile.cs).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class Element
    {
        [NonSerialized] internal Document doc;
        internal ElementId id = ElementId.InvalidElementId;
        internal string name;
        internal BuiltInCategory? category;
        internal ElementId view = ElementId.InvalidElementId;
        internal ElementId type = ElementId.InvalidElementId;
        internal BoundingBoxXYZ box;
        internal XYZ point;
        internal Dictionary<string, string> @params;

        internal Element() { }

        public ElementId Id => id;
        /// <summary>
        /// The setter stores the name with no open transaction and no check that the element can be
        /// renamed; Revit throws when an element is changed outside a transaction.
        /// </summary>
        public virtual string Name { get => name ?? ""; set => name = value; }
        public virtual Category Category => category == null ? null : Category.Get(category.Value);
        public Document Document => doc;
        public bool ViewSpecific => view != ElementId.InvalidElementId;
        public ElementId OwnerViewId => view;
        public ElementId GetTypeId() => type;
        public bool IsValidObject => doc != null && doc.Holds(this);
        /// <summary>
        /// Gives only a point location or null; Revit also returns a LocationCurve for elements
        /// placed along a curve, such as walls.
        /// </summary>
        public Location Location => point == null ? null : new LocationPoint(point);

        // A new box on each call, as Revit's.
        public virtual BoundingBoxXYZ get_BoundingBox(View v) =>
            box == null ? null : new BoundingBoxXYZ { Min = box.Min, Max = box.Max };

        public Parameter get_Parameter(BuiltInParameter parameter) =>
            @params != null && @params.TryGetValue(parameter.ToString(), out string value) ? new Parameter(value) : null;

        // What a copy brings along with this element.
        internal virtual IEnumerable<ElementId> Travelling()
        {
            if (type != ElementId.InvalidElementId) yield return type;
        }

        // Types, families and patterns are matched by class and name in the target of a copy.
        internal virtual string MatchKey => null;

        // Whether a view can draw it (instances, not definitions).
        internal virtual bool Drawable => true;
    }

    public class ElementType : Element
    {
        internal override string MatchKey => GetType().Name + "|" + Name;
        internal override bool Drawable => false;

        // A plain picture: the type's frame on white.
        public System.Drawing.Bitmap GetPreviewImage(System.Drawing.Size size)
        {
            // Draws the same centred black rectangle for every type, whereas Revit returns a
            // rendered preview of the type itself.
            var bmp = new System.Drawing.Bitmap(size.Width, size.Height);
            using (var g = System.Drawing.Graphics.FromImage(bmp))
            {
                g.Clear(System.Drawing.Color.White);
                g.DrawRectangle(System.Drawing.Pens.Black, size.Width / 4, size.Height / 4, size.Width / 2, size.Height / 2);
            }
            return bmp;
        }
    }

    public class HostObjAttributes : ElementType { }
    public class TextNoteType : ElementType { }
    public class DimensionType : ElementType { }
    public class FilledRegionType : ElementType { }

    public class ViewFamilyType : ElementType
    {
        internal ViewFamily family;
        public ViewFamily ViewFamily => family;
    }

    public class GroupType : ElementType
    {
        public GroupSet Groups => new GroupSet(doc.table.Values.OfType<Group>().Where(g => g.type == id).ToList());
    }

    public class GroupSet : IEnumerable
    {
        private readonly List<Group> groups;
        internal GroupSet(List<Group> groups) { this.groups = groups; }
        public IEnumerator GetEnumerator() => groups.GetEnumerator();
    }

    public class FamilySymbol : ElementType
    {
        internal ElementId family = ElementId.InvalidElementId;
        public Family Family => doc.GetElement(family) as Family;
        public string FamilyName => Family?.Name ?? "";
        internal override string MatchKey => "FamilySymbol|" + FamilyName + "|" + Name;
        internal override IEnumerable<ElementId> Travelling() => base.Travelling().Append(family);
    }

    public class Family : Element
    {
        internal FamilyPlacementType placement;
        internal bool inPlace;
        internal bool editable = true;
        // The family's own document, as EditFamily opens it.
        internal DocFile document;

        public Category FamilyCategory => Category;
        public bool IsEditable => editable;
        public bool IsInPlace => inPlace;
        public FamilyPlacementType FamilyPlacementType => placement;
        public ISet<ElementId> GetFamilySymbolIds() =>
            new HashSet<ElementId>(doc.table.Values.OfType<FamilySymbol>().Where(s => s.family == id).Select(s => s.id));
        internal override string MatchKey => "Family|" + Name;
        internal override bool Drawable => false;
    }

    public class FamilyInstance : Element
    {
        internal ElementId host = ElementId.InvalidElementId;
        public FamilySymbol Symbol => doc.GetElement(type) as FamilySymbol;
        public Element Host => doc.GetElement(host);
        public override string Name => Symbol?.Name ?? base.Name;
    }

    public class Group : Element
    {
        internal List<ElementId> members = new List<ElementId>();
        public GroupType GroupType => doc.GetElement(type) as GroupType;
        public override string Name => GroupType?.Name ?? base.Name;
        public override Category Category => base.Category ?? GroupType?.Category;
        public IList<ElementId> GetMemberIds() => new List<ElementId>(members);
        internal override IEnumerable<ElementId> Travelling() => base.Travelling().Concat(members);

        // A group's box is its members' box.
        public override BoundingBoxXYZ get_BoundingBox(View v)
        {
            var boxes = members.Select(m => doc.GetElement(m)?.get_BoundingBox(v)).Where(b => b != null).ToList();
            return boxes.Count == 0 ? base.get_BoundingBox(v) : View.Union(boxes);
        }
    }

    public class TextNote : Element
    {
        internal string text;
        internal TextNote() { category = BuiltInCategory.OST_TextNotes; }
        public string Text => text;
    }

    public class Dimension : Element
    {
        internal List<ElementId> refs = new List<ElementId>();
        internal Dimension() { category = BuiltInCategory.OST_Dimensions; }
        public IEnumerable<Reference> References => refs.Select(r => new Reference(r)).ToList();
    }

    public class FilledRegion : Element { }

    public class ImportInstance : Element
    {
        internal ImportInstance() { category = BuiltInCategory.OST_ImportObjectStyles; }
    }

    public class ReferencePlane : Element
    {
        internal ReferencePlane() { category = BuiltInCategory.OST_CLines; }
    }

    public class Level : Element
    {
        internal Level() { category = BuiltInCategory.OST_Levels; }
    }

    public class Grid : Element
    {
        internal Grid() { category = BuiltInCategory.OST_Grids; }
    }

    public class CurveElement : Element
    {
        internal CurveElementType curveType;
        public CurveElementType CurveElementType => curveType;
    }

    public class LinePatternElement : Element
    {
        internal override string MatchKey => "LinePatternElement|" + Name;
        internal override bool Drawable => false;
    }

    public class FillPatternElement : Element
    {
        internal override string MatchKey => "FillPatternElement|" + Name;
        internal override bool Drawable => false;
    }

    public class GraphicsStyle : Element
    {
        public Category GraphicsStyleCategory => Category;
        internal override string MatchKey => "GraphicsStyle|" + Name;
        internal override bool Drawable => false;
    }

    public class ProjectInfo : Element
    {
        internal string clientName;
        /// <summary>
        /// No transaction is needed to set this here; Revit throws when the value is changed
        /// outside a transaction.
        /// </summary>
        public string ClientName { get => clientName; set => clientName = value; }
        internal override bool Drawable => false;
    }

    public class Viewport : Element
    {
        // view: the sheet it sits on; shows: the view it shows.
        internal ElementId shows = ElementId.InvalidElementId;
        internal XYZ labelOffset;
        internal double labelLineLength;
        internal ViewportRotation rotation;

        internal Viewport() { category = BuiltInCategory.OST_Viewports; }
        public ElementId SheetId => view;
        public ElementId ViewId => shows;
        public XYZ LabelOffset => labelOffset ?? XYZ.Zero;
        public double LabelLineLength => labelLineLength;
        public ViewportRotation Rotation => rotation;
        public XYZ GetBoxCenter() => box == null ? XYZ.Zero
            : new XYZ((box.Min.X + box.Max.X) / 2, (box.Min.Y + box.Max.Y) / 2, (box.Min.Z + box.Max.Z) / 2);
    }

    public class ScheduleSheetInstance : Element
    {
        internal ElementId schedule = ElementId.InvalidElementId;
        internal ScheduleSheetInstance() { category = BuiltInCategory.OST_ScheduleGraphics; }
        public ElementId ScheduleId => schedule;
        public XYZ Point => point ?? XYZ.Zero;
    }
}
