// Stand-in for Revit's API (Autodesk.Revit.DB), used only to build and test Lintel here: not Autodesk's code.
// Ids, categories, parameters, geometry values and the enums the add-in names.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Autodesk.Revit.DB
{
    public sealed class ElementId : IEquatable<ElementId>
    {
        public static readonly ElementId InvalidElementId = new ElementId(-1L);
        public ElementId(long value) { Value = value; }
        public ElementId(BuiltInCategory category) { Value = (long)category; }
        public long Value { get; }
        public bool Equals(ElementId other) => other is object && other.Value == Value;
        public override bool Equals(object obj) => Equals(obj as ElementId);
        public override int GetHashCode() => Value.GetHashCode();
        public override string ToString() => Value.ToString(CultureInfo.InvariantCulture);
        public static bool operator ==(ElementId a, ElementId b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(ElementId a, ElementId b) => !(a == b);
    }

    public enum BuiltInCategory
    {
        INVALID = -1,
        OST_Walls = -2000011, OST_Doors = -2000023, OST_Floors = -2000032, OST_Lines = -2000051, OST_CLines = -2000067,
        OST_IOSModelGroups = -2000095, OST_IOSDetailGroups = -2000096, OST_GenericModel = -2000151,
        OST_ReferenceViewer = -2000198, OST_Grids = -2000220, OST_Levels = -2000240, OST_Dimensions = -2000260,
        OST_Views = -2000279, OST_TitleBlocks = -2000280, OST_TextNotes = -2000300, OST_SectionBox = -2000301,
        OST_Viewers = -2000345, OST_Viewports = -2000510, OST_ScheduleGraphics = -2000570,
        OST_LegendComponents = -2000575, OST_ImportObjectStyles = -2000600, OST_DetailComponents = -2002000,
    }

    public enum CategoryType { Invalid, Model, Annotation, Internal }

    public class Category
    {
        private static readonly Dictionary<BuiltInCategory, Category> Known = new Dictionary<BuiltInCategory, Category>();

        static Category()
        {
            void Add(BuiltInCategory c, string name, CategoryType type) => Known[c] = new Category(c, name, type);
            Add(BuiltInCategory.OST_Walls, "Walls", CategoryType.Model);
            Add(BuiltInCategory.OST_Doors, "Doors", CategoryType.Model);
            Add(BuiltInCategory.OST_Floors, "Floors", CategoryType.Model);
            Add(BuiltInCategory.OST_GenericModel, "Generic Models", CategoryType.Model);
            Add(BuiltInCategory.OST_IOSModelGroups, "Model Groups", CategoryType.Model);
            Add(BuiltInCategory.OST_ImportObjectStyles, "Imports in Families", CategoryType.Model);
            Add(BuiltInCategory.OST_Lines, "Lines", CategoryType.Model);
            Add(BuiltInCategory.OST_DetailComponents, "Detail Items", CategoryType.Model);
            Add(BuiltInCategory.OST_IOSDetailGroups, "Detail Groups", CategoryType.Annotation);
            Add(BuiltInCategory.OST_CLines, "Reference Planes", CategoryType.Annotation);
            Add(BuiltInCategory.OST_Levels, "Levels", CategoryType.Annotation);
            Add(BuiltInCategory.OST_Grids, "Grids", CategoryType.Annotation);
            Add(BuiltInCategory.OST_SectionBox, "Section Box", CategoryType.Annotation);
            Add(BuiltInCategory.OST_Dimensions, "Dimensions", CategoryType.Annotation);
            Add(BuiltInCategory.OST_TextNotes, "Text Notes", CategoryType.Annotation);
            Add(BuiltInCategory.OST_TitleBlocks, "Title Blocks", CategoryType.Annotation);
            Add(BuiltInCategory.OST_Viewers, "Viewers", CategoryType.Annotation);
            Add(BuiltInCategory.OST_ReferenceViewer, "Reference Viewer", CategoryType.Annotation);
            Add(BuiltInCategory.OST_Viewports, "Viewports", CategoryType.Annotation);
            Add(BuiltInCategory.OST_ScheduleGraphics, "Schedule Graphics", CategoryType.Annotation);
            Add(BuiltInCategory.OST_LegendComponents, "Legend Components", CategoryType.Annotation);
            Add(BuiltInCategory.OST_Views, "Views", CategoryType.Internal);
        }

        private Category(BuiltInCategory c, string name, CategoryType type)
        {
            Id = new ElementId(c); Name = name; CategoryType = type;
        }

        public ElementId Id { get; }
        public string Name { get; }
        public CategoryType CategoryType { get; }
        // The stand-in has no subcategories.
        public Category Parent => null;

        internal static Category Get(BuiltInCategory c) =>
            Known.TryGetValue(c, out Category known) ? known : new Category(c, c.ToString(), CategoryType.Model);
    }

    public class Categories
    {
        // Revit's Item is a named indexed property: both categories.get_Item(c) and categories[c] compile.
        public Category get_Item(BuiltInCategory category) => Category.Get(category);
        [IndexerName("ItemByCategory")]
        public Category this[BuiltInCategory category] => Category.Get(category);
    }

    public class Settings
    {
        public Categories Categories { get; } = new Categories();
    }

    public class Parameter
    {
        private readonly string value;
        internal Parameter(string value) { this.value = value; }
        public string AsString() => value;
        public int AsInteger() => int.Parse(value, CultureInfo.InvariantCulture);
        public ElementId AsElementId() => new ElementId(long.Parse(value, CultureInfo.InvariantCulture));
    }

    public class XYZ
    {
        public static readonly XYZ Zero = new XYZ(0, 0, 0);
        public XYZ(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public static XYZ operator +(XYZ a, XYZ b) => new XYZ(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static XYZ operator -(XYZ a, XYZ b) => new XYZ(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    }

    public class UV
    {
        public UV(double u, double v) { U = u; V = v; }
        public double U { get; }
        public double V { get; }
    }

    public class BoundingBoxXYZ
    {
        public XYZ Min { get; set; } = XYZ.Zero;
        public XYZ Max { get; set; } = XYZ.Zero;
        public Transform Transform { get; set; } = Transform.Identity;
    }

    public class BoundingBoxUV
    {
        public BoundingBoxUV(double minU, double minV, double maxU, double maxV)
        {
            Min = new UV(minU, minV); Max = new UV(maxU, maxV);
        }
        public UV Min { get; }
        public UV Max { get; }
    }

    // Copies land where their sources sat: the stand-in knows only the identity.
    public class Transform
    {
        public static Transform Identity { get; } = new Transform();
    }

    public class Location { }

    public class LocationPoint : Location
    {
        internal LocationPoint(XYZ point) { Point = point; }
        public XYZ Point { get; }
    }

    public class Reference
    {
        internal Reference(ElementId id) { ElementId = id; }
        public ElementId ElementId { get; }
    }

    public class ElementSet { }

    public enum BuiltInParameter
    {
        INVALID = -1, HOST_GENERIC_PARAM, VIEWPORT_DETAIL_NUMBER, VIEWPORT_ATTR_SHOW_LABEL,
        VIEWPORT_ATTR_SHOW_EXTENSION_LINE, VIEWPORT_ATTR_LABEL_TAG, ALL_MODEL_MARK
    }
    public enum BuiltInParameterGroup { INVALID = -1, PG_CONSTRAINTS, PG_GEOMETRY, PG_IDENTITY_DATA, PG_MATERIALS, PG_DATA, PG_TEXT, PG_GRAPHICS }
    public enum StorageType { None, Integer, Double, String, ElementId }
    public enum ViewType { Undefined, FloorPlan, CeilingPlan, Elevation, ThreeD, Schedule, DrawingSheet, DraftingView, Legend, EngineeringPlan, AreaPlan, Section, Detail }
    public enum ViewFamily { Invalid, ThreeDimensional, Schedule, Legend, FloorPlan, CeilingPlan, Section, Detail, Elevation, Drafting, Sheet }
    public enum ViewDuplicateOption { Duplicate, AsDependent, WithDetailing }
    public enum ViewDetailLevel { Undefined, Coarse, Medium, Fine }
    public enum DisplayStyle { Undefined, Wireframe, HLR, Shading, ShadingWithEdges, Realistic }
    public enum DisplayUnit { IMPERIAL, METRIC }
    public enum UnitSystem { Imperial, Metric }
    public enum FamilyPlacementType { OneLevelBased, OneLevelBasedHosted, TwoLevelsBased, ViewBased, WorkPlaneBased, CurveBased, CurveBasedDetail, Adaptive, Invalid }
    public enum CurveElementType { Invalid, ModelCurve, DetailCurve, SymbolicCurve, ReferenceLine }
    public enum ViewportRotation { None, Clockwise, Counterclockwise }
    public enum SectionType { None, Header, Body, Summary, Footer }
    public enum TransactionStatus { Uninitialized, Started, RolledBack, Committed }
    public enum FailureSeverity { None, Warning, Error }
    public enum FailureProcessingResult { Continue, ProceedWithCommit, ProceedWithRollBack }
    public enum DuplicateTypeAction { UseDestinationTypes, Abort }
    public enum ExportRange { VisibleRegionOfCurrentView, CurrentView, SetOfViews }
    public enum ImageFileType { BMP, JPEGLossless, PNG, TIFF }
    public enum ImageResolution { DPI_72, DPI_150, DPI_300, DPI_600 }
    public enum FitDirectionType { Horizontal, Vertical }
    public enum ZoomFitType { FitToPage, Zoom }
    public enum ImportPlacement { Origin, Centered, Shared }

    public static class LabelUtils
    {
        /// <summary>
        /// Returns fixed English labels, and "Other" for any group not listed, whereas Revit
        /// returns labels in the session's language.
        /// </summary>
        public static string GetLabelFor(BuiltInParameterGroup group)
        {
            switch (group)
            {
                case BuiltInParameterGroup.PG_CONSTRAINTS: return "Constraints";
                case BuiltInParameterGroup.PG_GEOMETRY: return "Dimensions";
                case BuiltInParameterGroup.PG_IDENTITY_DATA: return "Identity Data";
                case BuiltInParameterGroup.PG_MATERIALS: return "Materials and Finishes";
                case BuiltInParameterGroup.PG_DATA: return "Data";
                case BuiltInParameterGroup.PG_TEXT: return "Text";
                case BuiltInParameterGroup.PG_GRAPHICS: return "Graphics";
                default: return "Other";
            }
        }
    }

    public class Color
    {
        internal byte red, green, blue;
        internal bool invalid;
        private Color() { }
        public Color(byte red, byte green, byte blue) { this.red = red; this.green = green; this.blue = blue; }
        public static Color InvalidColorValue => new Color { invalid = true };
        public byte Red => red;
        public byte Green => green;
        public byte Blue => blue;
        public bool IsValid => !invalid;
    }

    // Per-element graphic overrides in a view: the settings a detail view carries.
    public class OverrideGraphicSettings
    {
        internal bool halftone;
        internal Color lineColor, fillColor, cutLineColor, cutFillColor, cutBackColor, backColor;
        internal int lineWeight = -1, cutLineWeight = -1, transparency;
        internal ElementId linePattern = ElementId.InvalidElementId, fillPattern = ElementId.InvalidElementId,
            cutLinePattern = ElementId.InvalidElementId, cutFillPattern = ElementId.InvalidElementId,
            cutBackPattern = ElementId.InvalidElementId, backPattern = ElementId.InvalidElementId;
        internal ViewDetailLevel detailLevel;

        public OverrideGraphicSettings() { }
        public OverrideGraphicSettings(OverrideGraphicSettings other) => ModelFile.RestoreState(this, other);

        public bool Halftone => halftone;
        public Color ProjectionLineColor => lineColor ?? Color.InvalidColorValue;
        public int ProjectionLineWeight => lineWeight;
        public ElementId ProjectionLinePatternId => linePattern;
        public ElementId SurfaceForegroundPatternId => fillPattern;
        public Color SurfaceForegroundPatternColor => fillColor ?? Color.InvalidColorValue;
        public Color CutLineColor => cutLineColor ?? Color.InvalidColorValue;
        public int CutLineWeight => cutLineWeight;
        public ElementId CutLinePatternId => cutLinePattern;
        public ElementId CutForegroundPatternId => cutFillPattern;
        public Color CutForegroundPatternColor => cutFillColor ?? Color.InvalidColorValue;
        public ElementId CutBackgroundPatternId => cutBackPattern;
        public Color CutBackgroundPatternColor => cutBackColor ?? Color.InvalidColorValue;
        public ElementId SurfaceBackgroundPatternId => backPattern;
        public Color SurfaceBackgroundPatternColor => backColor ?? Color.InvalidColorValue;
        public int Transparency => transparency;
        public ViewDetailLevel DetailLevel => detailLevel;
        /// <summary>
        /// Only the six pattern ids can be set in this stub. Revit's OverrideGraphicSettings also
        /// has setters for halftone, line and fill colors, line weights, transparency and detail
        /// level, so here those values keep whatever the constructor gave them.
        /// </summary>
        public OverrideGraphicSettings SetProjectionLinePatternId(ElementId id) { linePattern = id; return this; }
        public OverrideGraphicSettings SetSurfaceForegroundPatternId(ElementId id) { fillPattern = id; return this; }
        public OverrideGraphicSettings SetCutLinePatternId(ElementId id) { cutLinePattern = id; return this; }
        public OverrideGraphicSettings SetCutForegroundPatternId(ElementId id) { cutFillPattern = id; return this; }
        public OverrideGraphicSettings SetCutBackgroundPatternId(ElementId id) { cutBackPattern = id; return this; }
        public OverrideGraphicSettings SetSurfaceBackgroundPatternId(ElementId id) { backPattern = id; return this; }
    }
}
