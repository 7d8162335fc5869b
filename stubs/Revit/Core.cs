// A stand-in for the Revit API: the types and members the add-in calls, plain. Revit itself is the host
// program and is not rebuilt; a Document here only keeps the elements that code creates in it.
using System.Collections;

namespace Autodesk.Revit.Attributes
{
    public enum TransactionMode { Manual, ReadOnly }
    public enum RegenerationOption { Manual }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class TransactionAttribute : Attribute
    {
        public TransactionAttribute(TransactionMode mode) { Mode = mode; }
        public TransactionMode Mode { get; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class RegenerationAttribute : Attribute
    {
        public RegenerationAttribute(RegenerationOption option) { }
    }
}

namespace Autodesk.Revit.Exceptions
{
    public class ApplicationException : System.Exception
    {
        public ApplicationException() { }
        public ApplicationException(string message) : base(message) { }
    }
    public class ArgumentException : ApplicationException
    {
        public ArgumentException() { }
        public ArgumentException(string message) : base(message) { }
    }
    public class InvalidOperationException : ApplicationException
    {
        public InvalidOperationException() { }
        public InvalidOperationException(string message) : base(message) { }
    }
    public class OperationCanceledException : ApplicationException
    {
        public OperationCanceledException() { }
        public OperationCanceledException(string message) : base(message) { }
    }
}

namespace Autodesk.Revit.DB
{
    public partial class ElementId : IEquatable<ElementId>, IComparable<ElementId>
    {
        public static readonly ElementId InvalidElementId = new ElementId(-1L);
        public ElementId(long value) { Value = value; }
        public ElementId(int value) { Value = value; }
        public ElementId(BuiltInCategory category) { Value = (long)category; }
        public ElementId(BuiltInParameter parameter) { Value = (long)parameter; }
        public long Value { get; }
        public int IntegerValue => (int)Value;
        public bool Equals(ElementId other) => other is not null && other.Value == Value;
        public override bool Equals(object obj) => Equals(obj as ElementId);
        public override int GetHashCode() => Value.GetHashCode();
        public int CompareTo(ElementId other) => Value.CompareTo(other?.Value ?? long.MinValue);
        public override string ToString() => Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
        public static bool operator ==(ElementId a, ElementId b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(ElementId a, ElementId b) => !(a == b);
    }

    public partial class Element : IDisposable
    {
        readonly List<Parameter> _parameters = new List<Parameter>();
        public Document Document { get; internal set; }
        public ElementId Id { get; internal set; } = ElementId.InvalidElementId;
        public string UniqueId { get; internal set; } = Guid.NewGuid().ToString();
        public virtual string Name { get; set; } = "";
        public Category Category { get; set; }
        public bool IsValidObject => Document != null && Document.Contains(Id);
        public ElementId OwnerViewId { get; set; } = ElementId.InvalidElementId;
        public ElementId LevelId { get; set; } = ElementId.InvalidElementId;
        public ElementId TypeId { get; set; } = ElementId.InvalidElementId;
        public ElementId GetTypeId() => TypeId;
        public ParameterSet Parameters => new ParameterSet(_parameters);
        public Parameter LookupParameter(string name) => _parameters.FirstOrDefault(p => p.Definition.Name == name);
        public Parameter get_Parameter(BuiltInParameter id) => _parameters.FirstOrDefault(p => p.BuiltIn == id);
        public IList<Parameter> GetParameters(string name) => _parameters.Where(p => p.Definition.Name == name).ToList();

        /// <summary>Adds or returns the element's parameter of that name.</summary>
        internal Parameter Param(string name, StorageType type = StorageType.String, BuiltInParameter builtIn = BuiltInParameter.INVALID)
        {
            Parameter p = builtIn != BuiltInParameter.INVALID ? get_Parameter(builtIn) : LookupParameter(name);
            if (p == null) { p = new Parameter(this, name, type, builtIn); _parameters.Add(p); }
            return p;
        }
        public void Dispose() { }
    }

    public class ElementType : Element { public string FamilyName { get; set; } = ""; }

    public enum StorageType { None, Integer, Double, String, ElementId }

    public class Definition
    {
        public Definition(string name) { Name = name; }
        public string Name { get; }
        public ForgeTypeId GetDataType() => DataType ?? new ForgeTypeId("");
        internal ForgeTypeId DataType { get; set; }
        public ForgeTypeId GetGroupTypeId() => GroupType ?? new ForgeTypeId("");
        internal ForgeTypeId GroupType { get; set; }
    }

    public partial class Parameter
    {
        object _value;
        internal Parameter(Element owner, string name, StorageType type, BuiltInParameter builtIn)
        {
            Element = owner; Definition = new Definition(name); StorageType = type; BuiltIn = builtIn;
        }
        public Element Element { get; }
        public Definition Definition { get; }
        public StorageType StorageType { get; }
        internal BuiltInParameter BuiltIn { get; }
        public ElementId Id => new ElementId(BuiltIn != BuiltInParameter.INVALID ? (long)BuiltIn : Definition.Name.GetHashCode());
        public bool IsReadOnly { get; set; }
        public bool HasValue => _value != null;
        /// <summary>
        /// Always false here, since no parameter in this stub is shared; Revit reports true for
        /// shared parameters.
        /// </summary>
        public bool IsShared => false;
        public string AsString() => _value as string;
        public double AsDouble() => _value is double d ? d : _value is int i ? i : 0;
        public int AsInteger() => _value is int i ? i : _value is double d ? (int)d : 0;
        public ElementId AsElementId() => _value as ElementId ?? ElementId.InvalidElementId;
        public string AsValueString() => _value switch
        {
            null => null,
            double d => d.ToString(System.Globalization.CultureInfo.InvariantCulture),
            _ => _value.ToString(),
        };
        /// <summary>
        /// Each Set stores the value whatever the storage type or the read-only flag, always
        /// returns true and needs no open transaction; Revit refuses a read-only parameter or a
        /// value of another storage type, and throws outside a transaction.
        /// </summary>
        public bool Set(string value) { _value = value; return true; }
        public bool Set(double value) { _value = value; return true; }
        public bool Set(int value) { _value = value; return true; }
        public bool Set(ElementId value) { _value = value; return true; }
    }

    public class ParameterSet : IEnumerable<Parameter>
    {
        readonly List<Parameter> _items;
        internal ParameterSet(List<Parameter> items) { _items = items; }
        public int Size => _items.Count;
        public IEnumerator<Parameter> GetEnumerator() => _items.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public partial class ForgeTypeId : IEquatable<ForgeTypeId>
    {
        public ForgeTypeId(string typeId) { TypeId = typeId ?? ""; }
        public string TypeId { get; }
        public bool Equals(ForgeTypeId other) => other is not null && other.TypeId == TypeId;
        public override bool Equals(object obj) => Equals(obj as ForgeTypeId);
        public override int GetHashCode() => TypeId.GetHashCode();
        public static bool operator ==(ForgeTypeId a, ForgeTypeId b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(ForgeTypeId a, ForgeTypeId b) => !(a == b);
    }

    public static class SpecTypeId
    {
        public static ForgeTypeId Angle { get; } = new ForgeTypeId("spec:angle");
        public static ForgeTypeId Length { get; } = new ForgeTypeId("spec:length");
        public static ForgeTypeId Number { get; } = new ForgeTypeId("spec:number");
        public static class String { public static ForgeTypeId Text { get; } = new ForgeTypeId("spec:string"); }
        public static class Reference { public static ForgeTypeId Material { get; } = new ForgeTypeId("spec:reference"); }
        public static class Int { public static ForgeTypeId Integer { get; } = new ForgeTypeId("spec:int"); }
        public static class Boolean { public static ForgeTypeId YesNo { get; } = new ForgeTypeId("spec:boolean"); }
    }

    public static class GroupTypeId
    {
        public static ForgeTypeId Data { get; } = new ForgeTypeId("group:data");
        public static ForgeTypeId Geometry { get; } = new ForgeTypeId("group:geometry");
        public static ForgeTypeId Materials { get; } = new ForgeTypeId("group:materials");
    }

    public static class UnitTypeId
    {
        public static ForgeTypeId Millimeters { get; } = new ForgeTypeId("unit:millimeters");
        public static ForgeTypeId Degrees { get; } = new ForgeTypeId("unit:degrees");
    }

    public static partial class UnitUtils
    {
        /// <summary>
        /// Only millimetres and degrees are converted, and every other unit passes through
        /// unchanged; Revit converts any unit. For example, 3048 mm gives 3048 / 304.8 = 10
        /// internal feet, and 90 degrees gives pi / 2.
        /// </summary>
        public static double ConvertToInternalUnits(double value, ForgeTypeId unit) =>
            unit == UnitTypeId.Millimeters ? value / 304.8 : unit == UnitTypeId.Degrees ? value * Math.PI / 180 : value;
        public static double ConvertFromInternalUnits(double value, ForgeTypeId unit) =>
            unit == UnitTypeId.Millimeters ? value * 304.8 : unit == UnitTypeId.Degrees ? value * 180 / Math.PI : value;
    }

    public enum BuiltInCategory
    {
        INVALID = -1,
        OST_Casework = -2001000, OST_Ceilings = -2000038, OST_Constraints = -2000204, OST_Doors = -2000023,
        OST_Floors = -2000032, OST_Furniture = -2000080, OST_FurnitureSystems = -2000085,
        OST_GenericModel = -2000151, OST_InvisibleLines = -2000064, OST_LightingFixtures = -2001120,
        OST_PlumbingFixtures = -2001160, OST_Roofs = -2000035, OST_SpecialityEquipment = -2001350,
        OST_TitleBlocks = -2000280, OST_Walls = -2000011, OST_Windows = -2000014,
        OST_Lines = -2000051, OST_StructuralFraming = -2001320, OST_Stairs = -2000120,
        OST_DetailComponents = -2002000, OST_RasterImages = -2000560, OST_Dimensions = -2000260,
        OST_Sheets = -2003100, OST_Views = -2000279,
    }

    public enum BuiltInParameter
    {
        INVALID = -1,
        ALL_MODEL_DESCRIPTION = -1010103, ALL_MODEL_INSTANCE_COMMENTS = -1010106, ALL_MODEL_MANUFACTURER = -1002002,
        ALL_MODEL_URL = -1010104, CEILING_HEIGHTABOVELEVEL_PARAM = -1007207,
        FLOOR_HEIGHTABOVELEVEL_PARAM = -1006922, INSTANCE_SILL_HEIGHT_PARAM = -1001364, IS_VISIBLE_PARAM = -1017703,
        MATERIAL_ID_PARAM = -1001251, ROOF_LEVEL_OFFSET_PARAM = -1001707, SHEET_CURRENT_REVISION = -1012700,
        SHEET_HEIGHT = -1005001, SHEET_WIDTH = -1005002, STAIRS_RAILING_HEIGHT_OFFSET = -1008300,
        STRUCTURAL_BEAM_END0_RELEASE_UCONDITION = -1013400, STRUCTURAL_BEAM_END1_RELEASE_UCONDITION = -1013401,
        WALL_USER_HEIGHT_PARAM = -1001300, WALL_BASE_OFFSET = -1001108,
    }

    public partial class Category
    {
        public Category(string name, BuiltInCategory builtIn) { Name = name; BuiltInCategory = builtIn; Id = new ElementId(builtIn); }
        public string Name { get; set; }
        public ElementId Id { get; internal set; }
        public BuiltInCategory BuiltInCategory { get; }
        public Category Parent { get; internal set; }
        public CategoryNameMap SubCategories { get; } = new CategoryNameMap();
        public static Category GetCategory(Document document, BuiltInCategory id) => document.Settings.Categories.get_Item(id);
    }

    public class CategoryNameMap : IEnumerable<Category>
    {
        internal readonly Dictionary<string, Category> Items = new Dictionary<string, Category>();
        public int Size => Items.Count;
        public bool Contains(string name) => Items.ContainsKey(name);
        public Category get_Item(string name) => Items.TryGetValue(name, out Category c) ? c : null;
        public IEnumerator<Category> GetEnumerator() => Items.Values.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public partial class Categories : IEnumerable<Category>
    {
        readonly Dictionary<BuiltInCategory, Category> _items = new Dictionary<BuiltInCategory, Category>();
        internal Document Document { get; set; }
        public Category get_Item(BuiltInCategory id)
        {
            if (!_items.TryGetValue(id, out Category c))
                _items[id] = c = new Category(NameOf(id), id) { Document = Document };
            return c;
        }

        /// <summary>The name Revit shows: the enum name's words, or Revit's own where they differ.</summary>
        internal static string NameOf(BuiltInCategory id) => id switch
        {
            BuiltInCategory.OST_GenericModel => "Generic Models",
            BuiltInCategory.OST_SpecialityEquipment => "Specialty Equipment",
            BuiltInCategory.OST_DetailComponents => "Detail Items",
            BuiltInCategory.OST_InvisibleLines => "<Invisible lines>",
            _ => System.Text.RegularExpressions.Regex.Replace(id.ToString().Replace("OST_", ""), "(?<=[a-z])(?=[A-Z])", " "),
        };
        public IEnumerator<Category> GetEnumerator() => _items.Values.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class Settings
    {
        internal Settings(Document document) { Categories = new Categories { Document = document }; }
        public Categories Categories { get; }
    }

    public partial class Document : IDisposable
    {
        readonly Dictionary<long, Element> _elements = new Dictionary<long, Element>();
        long _nextId = 1000;

        public Document(string title = "Project1", bool isFamilyDocument = false)
        {
            Title = title;
            IsFamilyDocument = isFamilyDocument;
        }

        public string Title { get; set; }
        public string PathName { get; set; } = "";
        public bool IsFamilyDocument { get; }
        public bool IsReadOnly { get; set; }
        public bool IsModifiable => OpenTransactions > 0;
        internal int OpenTransactions { get; set; }
        public Settings Settings => _settings ??= new Settings(this);
        Settings _settings;
        public View ActiveView { get; set; }
        public Autodesk.Revit.ApplicationServices.Application Application { get; internal set; }

        /// <summary>Keeps an element the code creates, under a new id.</summary>
        internal T Add<T>(T element) where T : Element
        {
            element.Document = this;
            element.Id = new ElementId(_nextId++);
            _elements[element.Id.Value] = element;
            return element;
        }

        internal bool Contains(ElementId id) => id != null && _elements.ContainsKey(id.Value);

        /// <summary>The elements as they stand, for a rollback to go back to.</summary>
        internal List<Element> Snapshot() => _elements.Values.ToList();
        internal void Restore(List<Element> snapshot)
        {
            _elements.Clear();
            foreach (var e in snapshot) _elements[e.Id.Value] = e;
        }
        internal IEnumerable<Element> Elements => _elements.Values;

        public Element GetElement(ElementId id) => id != null && _elements.TryGetValue(id.Value, out Element e) ? e : null;
        public Element GetElement(string uniqueId) => _elements.Values.FirstOrDefault(e => e.UniqueId == uniqueId);
        public Element GetElement(Reference reference) => reference == null ? null : GetElement(reference.ElementId);

        /// <summary>
        /// Only the one element is removed, and only its id comes back, or nothing where it was
        /// absent; Revit also deletes the elements that depend on it, returns their ids too, and
        /// needs an open transaction.
        /// </summary>
        public ICollection<ElementId> Delete(ElementId id)
        {
            var gone = new List<ElementId>();
            if (id != null && _elements.Remove(id.Value)) gone.Add(id);
            return gone;
        }

        public ICollection<ElementId> Delete(ICollection<ElementId> ids) => ids.ToList().SelectMany(Delete).ToList();

        /// <summary>
        /// Does nothing here; Revit recalculates geometry and parameters that changed within the
        /// transaction.
        /// </summary>
        public void Regenerate() { }
        public void Dispose() { }
    }

    public partial class Reference
    {
        public Reference(Element element) { ElementId = element?.Id ?? ElementId.InvalidElementId; }
        public ElementId ElementId { get; internal set; }
    }

    public enum TransactionStatus { Uninitialized, Started, RolledBack, Committed, Pending, Error }

    public partial class Transaction : IDisposable
    {
        readonly Document _doc;
        List<Element> _before;
        TransactionStatus _status = TransactionStatus.Uninitialized;
        public Transaction(Document document) : this(document, "") { }
        public Transaction(Document document, string name) { _doc = document; Name = name; }
        public string Name { get; }
        public TransactionStatus Start()
        {
            // Revit also throws when this transaction has already been started; this stub only
            // refuses a read-only document and otherwise takes a new snapshot each time.
            if (_doc.IsReadOnly) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The document is read-only.");
            _doc.OpenTransactions++;
            _before = _doc.Snapshot();
            return _status = TransactionStatus.Started;
        }
        public TransactionStatus Start(string name) => Start();
        /// <summary>
        /// Marks the transaction committed even when it was never started; Revit throws unless it
        /// has been started.
        /// </summary>
        public TransactionStatus Commit() { End(); return _status = TransactionStatus.Committed; }
        public TransactionStatus RollBack()
        {
            if (_status == TransactionStatus.Started) _doc.Restore(_before);
            End();
            return _status = TransactionStatus.RolledBack;
        }
        public TransactionStatus GetStatus() => _status;
        public bool HasStarted() => _status == TransactionStatus.Started;
        public bool HasEnded() => _status == TransactionStatus.Committed || _status == TransactionStatus.RolledBack;
        void End() { if (_status == TransactionStatus.Started) _doc.OpenTransactions--; }
        public void Dispose() { if (_status == TransactionStatus.Started) RollBack(); }
    }

    public partial class TransactionGroup : IDisposable
    {
        readonly Document _doc;
        List<Element> _before;
        TransactionStatus _status;
        public TransactionGroup(Document document, string name) { _doc = document; }
        public TransactionStatus Start() { _before = _doc.Snapshot(); return _status = TransactionStatus.Started; }
        public TransactionStatus Assimilate() => _status = TransactionStatus.Committed;
        public TransactionStatus Commit() => _status = TransactionStatus.Committed;
        public TransactionStatus RollBack()
        {
            if (_status == TransactionStatus.Started) _doc.Restore(_before);
            return _status = TransactionStatus.RolledBack;
        }
        public TransactionStatus GetStatus() => _status;
        public void Dispose() { }
    }

    public partial class FilteredElementCollector : IEnumerable<Element>
    {
        IEnumerable<Element> _items;
        public FilteredElementCollector(Document document) { _items = document.Elements.ToList(); }
        /// <summary>
        /// Keeps the elements owned by this view plus every unowned element that is neither a type
        /// nor a view, whatever is hidden or cropped; Revit keeps only the elements visible in the
        /// view.
        /// </summary>
        public FilteredElementCollector(Document document, ElementId viewId)
        {
            _items = document.Elements.Where(e => e.OwnerViewId == viewId || e.OwnerViewId == ElementId.InvalidElementId
                                                  && !(e is ElementType) && !(e is View)).ToList();
        }
        public FilteredElementCollector(Document document, ICollection<ElementId> ids)
        {
            _items = ids.Select(document.GetElement).Where(e => e != null).ToList();
        }
        public FilteredElementCollector OfClass(Type type) { _items = _items.Where(type.IsInstanceOfType).ToList(); return this; }
        public FilteredElementCollector OfCategory(BuiltInCategory category)
        {
            _items = _items.Where(e => e.Category != null && (e.Category.BuiltInCategory == category
                                       || e.Category.Parent?.BuiltInCategory == category)).ToList();
            return this;
        }
        public FilteredElementCollector WhereElementIsNotElementType() { _items = _items.Where(e => !(e is ElementType)).ToList(); return this; }
        public FilteredElementCollector WhereElementIsElementType() { _items = _items.Where(e => e is ElementType).ToList(); return this; }
        /// <summary>
        /// Elements can be read here with no filter applied; Revit throws when a collector is read
        /// before any filter is set.
        /// </summary>
        public IList<Element> ToElements() => _items.ToList();
        public ICollection<ElementId> ToElementIds() => _items.Select(e => e.Id).ToList();
        public Element FirstElement() => _items.FirstOrDefault();
        public int GetElementCount() => _items.Count();
        public IEnumerator<Element> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class ElementSet : IEnumerable<Element>
    {
        readonly List<Element> _items = new List<Element>();
        public int Size => _items.Count;
        public bool IsEmpty => _items.Count == 0;
        /// <summary>
        /// Adds the element again even if it is already in the set and always returns true; Revit's
        /// set keeps one copy and returns false for a repeat.
        /// </summary>
        public bool Insert(Element element) { _items.Add(element); return true; }
        public IEnumerator<Element> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace Autodesk.Revit.ApplicationServices
{
    public partial class Application
    {
        /// <summary>
        /// A fixed value that code can overwrite; Revit gives the version of the program that is
        /// running.
        /// </summary>
        public string VersionNumber { get; set; } = "2025";
        public string Username { get; set; } = Environment.UserName;
    }

    public class ControlledApplication
    {
        public string VersionNumber { get; set; } = "2025";
    }
}
