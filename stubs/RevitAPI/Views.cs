// Stand-in for Revit's API (Autodesk.Revit.DB), used only to build and test Lintel here: not Autodesk's code.
// Views, sheets and schedules: what a view shows, its crop, overrides and hidden categories.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class View : Element
    {
        internal ViewType viewType;
        internal int scale = 100;
        internal bool template;
        internal BoundingBoxXYZ crop;
        internal bool cropActive;
        internal bool annotationsHidden;
        internal ViewDetailLevel detailLevel = ViewDetailLevel.Coarse;
        internal DisplayStyle displayStyle = DisplayStyle.HLR;
        internal HashSet<long> hidden = new HashSet<long>();
        internal HashSet<long> isolated;
        internal Dictionary<long, OverrideGraphicSettings> overrides = new Dictionary<long, OverrideGraphicSettings>();

        internal View() { category = BuiltInCategory.OST_Views; }

        // View names are unique in a document.
        public override string Name
        {
            get => base.Name;
            set
            {
                if (doc != null && doc.table.Values.OfType<View>().Any(v => v != this && v.name == value))
                    throw new ArgumentException("The name \"" + value + "\" is already in use.");
                name = value;
            }
        }

        public ViewType ViewType => viewType;
        public int Scale { get => scale; set => scale = value; }
        public bool IsTemplate => template;
        public bool CanBePrinted => !template && viewType != ViewType.Schedule;
        public bool CropBoxActive { get => cropActive; set => cropActive = value; }
        public ViewDetailLevel DetailLevel { get => detailLevel; set => detailLevel = value; }
        public DisplayStyle DisplayStyle { get => displayStyle; set => displayStyle = value; }
        public bool AreAnnotationCategoriesHidden { get => annotationsHidden; set => annotationsHidden = value; }
        internal override bool Drawable => false;

        public BoundingBoxXYZ CropBox
        {
            get
            {
                if (crop != null) return new BoundingBoxXYZ { Min = crop.Min, Max = crop.Max };
                double[] e = Extent();
                return new BoundingBoxXYZ { Min = new XYZ(e[0], e[1], -1), Max = new XYZ(e[2], e[3], 1) };
            }
            set => crop = new BoundingBoxXYZ { Min = value.Min, Max = value.Max };
        }

        public BoundingBoxUV Outline
        {
            get { double[] e = Extent(); return new BoundingBoxUV(e[0], e[1], e[2], e[3]); }
        }

        /// <summary>
        /// Always true here, while Revit answers false for categories that the view cannot hide.
        /// </summary>
        public bool CanCategoryBeHidden(ElementId categoryId) => true;
        public void SetCategoryHidden(ElementId categoryId, bool hide)
        {
            if (hide) hidden.Add(categoryId.Value); else hidden.Remove(categoryId.Value);
        }

        public bool CanViewBeDuplicated(ViewDuplicateOption option) =>
            !template && viewType != ViewType.Schedule && viewType != ViewType.DrawingSheet;

        // Without detailing: the view's settings, none of its own elements.
        public ElementId Duplicate(ViewDuplicateOption option)
        {
            // The option is ignored, so every duplicate comes out the same; Revit copies detailing
            // or makes a dependent view according to it.
            var copy = (View)ModelFile.CloneState(this);
            copy.overrides.Clear();
            copy.name = doc.UniqueViewName(Name + " Copy");
            return doc.Add(copy).id;
        }

        public OverrideGraphicSettings GetElementOverrides(ElementId elementId) =>
            overrides.TryGetValue(elementId.Value, out OverrideGraphicSettings o)
                ? new OverrideGraphicSettings(o) : new OverrideGraphicSettings();

        public void SetElementOverrides(ElementId elementId, OverrideGraphicSettings settings) =>
            overrides[elementId.Value] = new OverrideGraphicSettings(settings);

        // The stand-in keeps one isolation, temporary or not.
        public void IsolateElementsTemporary(ICollection<ElementId> ids) =>
            isolated = new HashSet<long>(ids.Select(i => i.Value));
        /// <summary>
        /// Empty, so the isolation stays as IsolateElementsTemporary set it, whereas Revit turns
        /// the temporary isolation into permanent hides and ends the temporary mode.
        /// </summary>
        public void ConvertTemporaryHideIsolateToPermanent() { }

        internal bool IsModelView =>
            viewType != ViewType.DraftingView && viewType != ViewType.Legend && viewType != ViewType.DrawingSheet
            && viewType != ViewType.Schedule && viewType != ViewType.Undefined;

        // A view shows its own elements and, in a model view, every model element, less what is hidden.
        internal bool Shows(Element e)
        {
            if (!e.Drawable) return false;
            Category c = e.Category;
            if (e.view != id && (e.ViewSpecific || c == null || !IsModelView || template)) return false;
            if (c != null && (hidden.Contains(c.Id.Value)
                || annotationsHidden && c.CategoryType == CategoryType.Annotation)) return false;
            return isolated == null || isolated.Contains(e.id.Value);
        }

        // What an image of the view covers: the section box in 3D, the crop when active, else its content.
        internal double[] Extent()
        {
            BoundingBoxXYZ b = (this as View3D)?.sectionBox ?? (cropActive ? crop : null);
            if (b == null)
            {
                var boxes = new FilteredElementCollector(doc, id).Select(e => e.get_BoundingBox(this)).Where(x => x != null).ToList();
                if (boxes.Count == 0) return new[] { 0.0, 0.0, 1.0, 1.0 };
                b = Union(boxes);
            }
            return new[] { b.Min.X, b.Min.Y, b.Max.X, b.Max.Y };
        }

        internal static BoundingBoxXYZ Union(List<BoundingBoxXYZ> boxes) => new BoundingBoxXYZ
        {
            Min = new XYZ(boxes.Min(b => b.Min.X), boxes.Min(b => b.Min.Y), boxes.Min(b => b.Min.Z)),
            Max = new XYZ(boxes.Max(b => b.Max.X), boxes.Max(b => b.Max.Y), boxes.Max(b => b.Max.Z)),
        };
    }

    public class ViewDrafting : View
    {
        internal ViewDrafting() { viewType = ViewType.DraftingView; }

        public static ViewDrafting Create(Document document, ElementId viewFamilyTypeId) =>
            (ViewDrafting)document.Add(new ViewDrafting { type = viewFamilyTypeId, name = document.UniqueViewName("Drafting 1") });
    }

    public class View3D : View
    {
        internal BoundingBoxXYZ sectionBox;
        internal View3D() { viewType = ViewType.ThreeD; }

        public static View3D CreateIsometric(Document document, ElementId viewFamilyTypeId) =>
            (View3D)document.Add(new View3D { type = viewFamilyTypeId, name = document.UniqueViewName("{3D}") });

        public void SetSectionBox(BoundingBoxXYZ box) => sectionBox = new BoundingBoxXYZ { Min = box.Min, Max = box.Max };
    }

    public class ViewSheet : View
    {
        internal string number;
        internal bool placeholder;
        internal ViewSheet() { viewType = ViewType.DrawingSheet; }
        public string SheetNumber => number ?? "";
        public bool IsPlaceholder => placeholder;
        public ISet<ElementId> GetAllPlacedViews() =>
            new HashSet<ElementId>(doc.table.Values.OfType<Viewport>().Where(vp => vp.view == id).Select(vp => vp.shows));
    }

    public class TableView : View
    {
        public virtual string GetCellText(SectionType sectionType, int row, int column) => "";
    }

    public class ViewSchedule : TableView
    {
        internal List<ScheduleField> fields = new List<ScheduleField>();
        internal List<List<string>> rows = new List<List<string>>();
        internal bool revisionSchedule;

        internal ViewSchedule() { viewType = ViewType.Schedule; }
        public bool IsTitleblockRevisionSchedule => revisionSchedule;
        public ScheduleDefinition Definition => new ScheduleDefinition(fields);
        public TableData GetTableData() => new TableData(this);

        // The stand-in's schedules have a body only.
        public override string GetCellText(SectionType sectionType, int row, int column) =>
            sectionType == SectionType.Body && row < rows.Count && column < rows[row].Count ? rows[row][column] : "";
    }

    public class ScheduleField
    {
        internal string name, heading;
        internal bool hidden;
        public bool IsHidden => hidden;
        public string ColumnHeading => heading;
        public string GetName() => name;
    }

    public class ScheduleDefinition
    {
        private readonly List<ScheduleField> fields;
        internal ScheduleDefinition(List<ScheduleField> fields) { this.fields = fields; }
        public int GetFieldCount() => fields.Count;
        public ScheduleField GetField(int index) => fields[index];
    }

    public class TableData
    {
        private readonly ViewSchedule schedule;
        internal TableData(ViewSchedule schedule) { this.schedule = schedule; }
        public TableSectionData GetSectionData(SectionType sectionType) =>
            sectionType == SectionType.Body ? new TableSectionData(schedule) : null;
    }

    public class TableSectionData
    {
        private readonly ViewSchedule schedule;
        internal TableSectionData(ViewSchedule schedule) { this.schedule = schedule; }
        public int NumberOfRows => schedule.rows.Count;
        public int NumberOfColumns => schedule.fields.Count;
    }
}
