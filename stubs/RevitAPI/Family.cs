// Stand-in for Revit's API (Autodesk.Revit.DB), used only to build and test Lintel here: not Autodesk's code.
// A family document's types and parameters.
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class FamilyManager
    {
        private readonly DocFile data;
        internal FamilyManager(DocFile data) { this.data = data; }

        public IList<FamilyParameter> GetParameters() => data.parameters.ToList();
        public FamilyTypeSet Types => new FamilyTypeSet(data.types);

        public FamilyType CurrentType
        {
            get => data.types.FirstOrDefault(t => t.name == data.currentType) ?? data.types.FirstOrDefault();
            set => data.currentType = value.name;
        }
    }

    public class FamilyTypeSet : IEnumerable
    {
        private readonly List<FamilyType> types;
        internal FamilyTypeSet(List<FamilyType> types) { this.types = types; }
        public int Size => types.Count;
        public IEnumerator GetEnumerator() => types.GetEnumerator();
    }

    public class FamilyType
    {
        internal string name;
        internal Dictionary<string, string> values = new Dictionary<string, string>();

        public string Name => name;
        public bool HasValue(FamilyParameter parameter) => values.ContainsKey(parameter.name);
        public string AsString(FamilyParameter parameter) => Raw(parameter);
        /// <summary>
        /// Returns the stored text as it is, whereas Revit formats the value with the document's
        /// units.
        /// </summary>
        public string AsValueString(FamilyParameter parameter) => parameter.storage == StorageType.String ? null : Raw(parameter);
        public double? AsDouble(FamilyParameter parameter) => Raw(parameter) is string s ? double.Parse(s, CultureInfo.InvariantCulture) : (double?)null;
        public int? AsInteger(FamilyParameter parameter) => Raw(parameter) is string s ? int.Parse(s, CultureInfo.InvariantCulture) : (int?)null;
        public ElementId AsElementId(FamilyParameter parameter) => Raw(parameter) is string s ? new ElementId(long.Parse(s, CultureInfo.InvariantCulture)) : null;

        private string Raw(FamilyParameter parameter) => values.TryGetValue(parameter.name, out string v) ? v : null;
    }

    public class FamilyParameter
    {
        internal string name, formula;
        internal StorageType storage = StorageType.String;
        internal BuiltInParameterGroup group = BuiltInParameterGroup.INVALID;
        internal BuiltInParameter builtIn = BuiltInParameter.INVALID;
        internal bool instance, shared;

        public Definition Definition => new InternalDefinition(this);
        public StorageType StorageType => storage;
        public string Formula => formula;
        public bool IsShared => shared;
        public bool IsInstance => instance;
    }

    public abstract class Definition
    {
        private protected readonly FamilyParameter parameter;
        private protected Definition(FamilyParameter parameter) { this.parameter = parameter; }
        public string Name => parameter.name;
        public BuiltInParameterGroup ParameterGroup => parameter.group;
    }

    public class InternalDefinition : Definition
    {
        internal InternalDefinition(FamilyParameter parameter) : base(parameter) { }
        public BuiltInParameter BuiltInParameter => parameter.builtIn;
    }
}
