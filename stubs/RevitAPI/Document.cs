// Stand-in for Revit's API (Autodesk.Revit.DB), used only to build and test Lintel here: not Autodesk's code.
// The document (an element table), transactions with rollback, collectors and copying.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Autodesk.Revit.DB
{
    // What a model file holds (ModelFile.cs documents it).
    internal class DocFile
    {
        internal string title;
        internal bool isFamily;
        internal DisplayUnit units = DisplayUnit.METRIC;
        internal ElementId activeView = ElementId.InvalidElementId;
        internal List<FamilyParameter> parameters = new List<FamilyParameter>();
        internal List<FamilyType> types = new List<FamilyType>();
        internal string currentType;
        internal List<Element> elements = new List<Element>();
    }

    public partial class Document
    {
        internal readonly SortedDictionary<long, Element> table = new SortedDictionary<long, Element>();
        internal readonly DocFile data;
        private readonly Stack<List<KeyValuePair<Element, Element>>> undo = new Stack<List<KeyValuePair<Element, Element>>>();
        private long nextId = 1;
        private bool closed;

        internal Document(DocFile file, string path)
        {
            data = file;
            PathName = path ?? "";
            foreach (Element e in file.elements.Where(e => e.id != ElementId.InvalidElementId)) Put(e);
            foreach (Element e in file.elements.Where(e => e.id == ElementId.InvalidElementId)) Add(e);
            file.elements = null;
        }

        internal static Document NewProject(UnitSystem system)
        {
            var doc = new Document(new DocFile
            {
                title = "Project1", units = system == UnitSystem.Metric ? DisplayUnit.METRIC : DisplayUnit.IMPERIAL
            }, null);
            doc.Add(new ViewFamilyType { name = "Drafting View", family = ViewFamily.Drafting });
            doc.Add(new ViewFamilyType { name = "3D View", family = ViewFamily.ThreeDimensional });
            doc.Add(new HostObjAttributes { name = "Generic - 200mm", category = BuiltInCategory.OST_Walls });
            doc.Add(new Level { name = "Level 1" });
            doc.Add(new ProjectInfo { name = "Project Information" });
            return doc;
        }

        public string PathName { get; private set; }
        public string Title => data.title ?? Path.GetFileNameWithoutExtension(PathName);
        public bool IsFamilyDocument => data.isFamily;
        public bool IsValidObject => !closed;
        public DisplayUnit DisplayUnitSystem => data.units;
        public View ActiveView => GetElement(data.activeView) as View;
        public Settings Settings { get; } = new Settings();
        public FamilyManager FamilyManager => IsFamilyDocument ? new FamilyManager(data) : null;
        public Family OwnerFamily => IsFamilyDocument ? table.Values.OfType<Family>().FirstOrDefault() : null;
        public ProjectInfo ProjectInformation =>
            table.Values.OfType<ProjectInfo>().FirstOrDefault() ?? (ProjectInfo)Add(new ProjectInfo { name = "Project Information" });

        /// <summary>
        /// A null id gives null here, unlike Revit, which throws ArgumentNullException.
        /// </summary>
        public Element GetElement(ElementId id) => id != null && table.TryGetValue(id.Value, out Element e) ? e : null;

        internal bool Holds(Element e) => !closed && table.TryGetValue(e.id.Value, out Element held) && ReferenceEquals(held, e);

        internal Element Add(Element e)
        {
            e.id = new ElementId(nextId);
            return Put(e);
        }

        private Element Put(Element e)
        {
            e.doc = this;
            table[e.id.Value] = e;
            nextId = Math.Max(nextId, e.id.Value + 1);
            return e;
        }

        internal string UniqueViewName(string wanted)
        {
            var taken = new HashSet<string>(table.Values.OfType<View>().Select(v => v.name));
            string name = wanted;
            for (int i = 1; taken.Contains(name); i++) name = wanted + " " + i;
            return name;
        }

        public ICollection<ElementId> Delete(ElementId elementId) => Delete(new List<ElementId> { elementId });

        // A view takes its own elements, a type its instances, a family its types; a deleted member leaves its group.
        public ICollection<ElementId> Delete(ICollection<ElementId> elementIds)
        {
            // No open transaction is required here, unlike Revit, which throws when a document is
            // changed outside one.
            var gone = new List<ElementId>();
            var queue = new Queue<ElementId>(elementIds);
            while (queue.Count > 0)
            {
                ElementId id = queue.Dequeue();
                if (!table.Remove(id.Value)) continue;
                gone.Add(id);
                foreach (Element e in table.Values.Where(e => e.view == id || e.type == id || (e as FamilySymbol)?.family == id).ToList())
                    queue.Enqueue(e.id);
                foreach (Group g in table.Values.OfType<Group>()) g.members.Remove(id);
            }
            return gone;
        }

        /// <summary>
        /// An empty body in this stub, whereas Revit's Regenerate brings geometry and other derived
        /// data up to date after changes.
        /// </summary>
        public void Regenerate() { }

        /// <summary>
        /// Ignores saveModified and never writes the file, unlike Revit, which saves the document
        /// first when the flag is true. Afterwards Holds reports false for every element.
        /// </summary>
        public void Close(bool saveModified) => closed = true;

        public void SaveAs(string filepath, SaveAsOptions options)
        {
            if (File.Exists(filepath) && !(options?.OverwriteExistingFile ?? false))
                throw new InvalidOperationException("The file already exists: " + filepath);
            ModelFile.Write(this, filepath);
            PathName = filepath;
            data.title = Path.GetFileNameWithoutExtension(filepath);
        }

        public Document EditFamily(Family family)
        {
            if (family.document == null || !family.IsEditable)
                throw new InvalidOperationException("The family \"" + family.Name + "\" cannot be edited.");
            var famDoc = new Document(ModelFile.Copy(family.document), null);
            famDoc.data.title = family.Name;
            return famDoc;
        }

        // Loads an .rfa; false, with no family, when one of that name is already loaded.
        public bool LoadFamily(string filename, out Family family)
        {
            family = null;
            DocFile file = ModelFile.ReadFile(filename);
            Family owner = file.elements.OfType<Family>().FirstOrDefault();
            if (!file.isFamily || owner == null) throw new ArgumentException("Not a family file: " + filename);
            string name = Path.GetFileNameWithoutExtension(filename);
            if (table.Values.OfType<Family>().Any(f => f.Name == name)) return false;
            family = (Family)Add(new Family { name = name, category = owner.category, placement = owner.placement, document = file });
            foreach (FamilyType t in file.types)
                Add(new FamilySymbol { name = t.name, category = owner.category, family = family.id });
            return true;
        }

        // Transactions snapshot every element's state, so a rollback puts it all back.
        internal void Push() =>
            undo.Push(table.Values.Select(e => new KeyValuePair<Element, Element>(e, ModelFile.CloneState(e))).ToList());

        internal void Pop(bool restore)
        {
            var snapshot = undo.Pop();
            if (!restore) return;
            table.Clear();
            foreach (var kv in snapshot)
            {
                ModelFile.RestoreState(kv.Key, kv.Value);
                table[kv.Key.id.Value] = kv.Key;
            }
        }
    }

    public class SaveAsOptions
    {
        public bool OverwriteExistingFile { get; set; }
    }

    public class Transaction : IDisposable
    {
        private readonly Document doc;
        private TransactionStatus status = TransactionStatus.Uninitialized;
        private FailureHandlingOptions options = new FailureHandlingOptions();

        public Transaction(Document document, string name) { doc = document; }

        /// <summary>
        /// Starts even when another transaction is already open, stacking a second snapshot. Revit
        /// refuses to start a Transaction while one is open in the document; nesting there needs a
        /// SubTransaction.
        /// </summary>
        public TransactionStatus Start()
        {
            doc.Push();
            return status = TransactionStatus.Started;
        }

        public TransactionStatus Commit()
        {
            if (status != TransactionStatus.Started) throw new InvalidOperationException("The transaction has not been started.");
            options.preprocessor?.PreprocessFailures(new FailuresAccessor());
            doc.Pop(false);
            return status = TransactionStatus.Committed;
        }

        public TransactionStatus RollBack()
        {
            if (status != TransactionStatus.Started) throw new InvalidOperationException("The transaction has not been started.");
            doc.Pop(true);
            return status = TransactionStatus.RolledBack;
        }

        public TransactionStatus GetStatus() => status;
        public FailureHandlingOptions GetFailureHandlingOptions() => options;
        public void SetFailureHandlingOptions(FailureHandlingOptions failureOptions) => options = failureOptions;

        public void Dispose()
        {
            if (status == TransactionStatus.Started) RollBack();
        }
    }

    /// <summary>
    /// This stub's group has no Commit or Assimilate, both of which Revit provides. It can end only
    /// by RollBack or Dispose, and either one restores the state captured at Start.
    /// </summary>
    public class TransactionGroup : IDisposable
    {
        private readonly Document doc;
        private TransactionStatus status = TransactionStatus.Uninitialized;

        public TransactionGroup(Document document, string name) { doc = document; }

        public TransactionStatus Start()
        {
            doc.Push();
            return status = TransactionStatus.Started;
        }

        public TransactionStatus RollBack()
        {
            // Rolls back without checking that the group was started, where Revit throws. A second
            // call pops whatever snapshot lies below.
            doc.Pop(true);
            return status = TransactionStatus.RolledBack;
        }

        public TransactionStatus GetStatus() => status;

        public void Dispose()
        {
            if (status == TransactionStatus.Started) RollBack();
        }
    }

    public interface IFailuresPreprocessor
    {
        FailureProcessingResult PreprocessFailures(FailuresAccessor failuresAccessor);
    }

    public class FailureHandlingOptions
    {
        internal IFailuresPreprocessor preprocessor;
        public FailureHandlingOptions SetFailuresPreprocessor(IFailuresPreprocessor failuresPreprocessor)
        {
            preprocessor = failuresPreprocessor;
            return this;
        }
    }

    // The stand-in raises no failures: the accessor is always empty.
    public class FailuresAccessor
    {
        public IList<FailureMessageAccessor> GetFailureMessages() => new List<FailureMessageAccessor>();
        public void DeleteWarning(FailureMessageAccessor failure) { }
    }

    public class FailureMessageAccessor
    {
        public FailureSeverity GetSeverity() => FailureSeverity.Warning;
    }

    public interface IDuplicateTypeNamesHandler
    {
        DuplicateTypeAction OnDuplicateTypeNamesFound(DuplicateTypeNamesHandlerArgs args);
    }

    public class DuplicateTypeNamesHandlerArgs { }

    public class CopyPasteOptions
    {
        internal IDuplicateTypeNamesHandler handler;
        public void SetDuplicateTypeNamesHandler(IDuplicateTypeNamesHandler handler) => this.handler = handler;
    }

    public static class ElementTransformUtils
    {
        /// <summary>
        /// The transform is ignored and copies keep their source coordinates, whereas Revit applies
        /// it to the copies. Neither overload requires an open transaction in the target, as Revit
        /// does.
        /// </summary>
        public static ICollection<ElementId> CopyElements(Document sourceDocument, ICollection<ElementId> elementsToCopy,
            Document destinationDocument, Transform transform, CopyPasteOptions options) =>
            new Copier(sourceDocument, destinationDocument, null, null, options).Run(elementsToCopy);

        public static ICollection<ElementId> CopyElements(View sourceView, ICollection<ElementId> elementsToCopy,
            View destinationView, Transform additionalTransform, CopyPasteOptions options) =>
            new Copier(sourceView.Document, destinationView.Document, sourceView, destinationView, options).Run(elementsToCopy);

        public static void MoveElements(Document document, ICollection<ElementId> elementsToMove, XYZ translation)
        {
            // Moves elements without any open transaction, which Revit requires, and only shifts a
            // stored box or point.
            foreach (Element e in elementsToMove.Select(document.GetElement).Where(e => e != null))
            {
                if (e.box != null) e.box = new BoundingBoxXYZ { Min = e.box.Min + translation, Max = e.box.Max + translation };
                if (e.point != null) e.point = e.point + translation;
            }
        }

        // New ids for copies; types travel along unless the target holds one of that class and name.
        private class Copier
        {
            private readonly Document source, target;
            private readonly CopyPasteOptions options;
            private readonly Dictionary<long, ElementId> map = new Dictionary<long, ElementId>();
            private readonly List<Element> made = new List<Element>();

            internal Copier(Document source, Document target, View sourceView, View targetView, CopyPasteOptions options)
            {
                this.source = source; this.target = target; this.options = options;
                if (sourceView != null) map[sourceView.id.Value] = targetView.id;
            }

            internal ICollection<ElementId> Run(ICollection<ElementId> ids)
            {
                List<ElementId> copies = ids.Select(Copy).ToList();
                foreach (Element e in made) ModelFile.RemapIds(e, Remap);
                // A dimension whose references did not come along has nothing to measure in the target view.
                foreach (Dimension d in made.OfType<Dimension>())
                {
                    View owner = target.GetElement(d.view) as View;
                    if (d.refs.All(r => target.GetElement(r) is Element e && (owner == null || owner.Shows(e)))) continue;
                    target.table.Remove(d.id.Value);
                    copies.Remove(d.id);
                }
                return copies;
            }

            private ElementId Remap(ElementId id) =>
                map.TryGetValue(id.Value, out ElementId mapped) ? mapped
                : source == target ? id : ElementId.InvalidElementId;

            private ElementId Copy(ElementId id)
            {
                if (map.TryGetValue(id.Value, out ElementId done)) return done;
                Element e = source.GetElement(id) ?? throw new ArgumentException("Element " + id + " is not in the source document.");
                string key = e.MatchKey;
                Element existing = key == null ? null : target.table.Values.FirstOrDefault(x => x.MatchKey == key);
                if (existing != null)
                {
                    if (existing != e && options?.handler?.OnDuplicateTypeNamesFound(new DuplicateTypeNamesHandlerArgs()) == DuplicateTypeAction.Abort)
                        throw new OperationCanceledException("Copy aborted on duplicate type names.");
                    return map[id.Value] = existing.id;
                }
                Element copy = ModelFile.CloneState(e);
                if (copy is View v)
                {
                    v.overrides.Clear();
                    v.isolated = null;
                    v.name = target.UniqueViewName(e.name);
                }
                map[id.Value] = target.Add(copy).id;
                made.Add(copy);
                foreach (ElementId t in e.Travelling()) Copy(t);
                return copy.id;
            }
        }
    }

    public abstract class ElementFilter
    {
        internal abstract bool Passes(Element e);
    }

    public class ElementCategoryFilter : ElementFilter
    {
        private readonly BuiltInCategory category;
        private readonly bool inverted;
        public ElementCategoryFilter(BuiltInCategory category, bool inverted) { this.category = category; this.inverted = inverted; }
        internal override bool Passes(Element e) => (e.Category?.Id.Value == (long)category) != inverted;
    }

    // The whole document, or what one view shows.
    public class FilteredElementCollector : IEnumerable<Element>
    {
        private IEnumerable<Element> items;

        public FilteredElementCollector(Document document) { items = document.table.Values.ToList(); }

        public FilteredElementCollector(Document document, ElementId viewId)
        {
            var view = document.GetElement(viewId) as View ?? throw new ArgumentException("Not a view: " + viewId);
            items = document.table.Values.Where(view.Shows).ToList();
        }

        public FilteredElementCollector OfClass(Type type) => Where(type.IsInstanceOfType);
        public FilteredElementCollector OfCategory(BuiltInCategory category) => Where(e => e.Category?.Id.Value == (long)category);
        public FilteredElementCollector WhereElementIsElementType() => Where(e => e is ElementType);
        public FilteredElementCollector WhereElementIsNotElementType() => Where(e => !(e is ElementType));
        public FilteredElementCollector WherePasses(ElementFilter filter) => Where(filter.Passes);
        public ICollection<ElementId> ToElementIds() => items.Select(e => e.Id).ToList();
        public int GetElementCount() => items.Count();
        public IEnumerator<Element> GetEnumerator() => items.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();

        private FilteredElementCollector Where(Func<Element, bool> test)
        {
            items = items.Where(test).ToList();
            return this;
        }
    }
}
