// A stand-in for the Revit API: the members auto-dimensioning calls. Dimensions are kept in the document
// like any other element; a wall's faces lie half its width either side of its location line.
using System.Collections;

namespace Autodesk.Revit.DB
{
    public enum DimensionStyleType { Linear, Angular, Radial, ArcLength, SpotElevation, SpotCoordinate, Diameter }

    public enum ElementTypeGroup { LinearDimensionType, AngularDimensionType, RadialDimensionType, WallType }

    public partial class DimensionType : ElementType
    {
        public DimensionStyleType StyleType { get; set; } = DimensionStyleType.Linear;
        public string Prefix { get; set; } = "";
        public string Suffix { get; set; } = "";
        public ElementType Duplicate(string name) =>
            Document.Add(new DimensionType { Name = name, StyleType = StyleType, Prefix = Prefix, Suffix = Suffix });
    }

    public partial class Dimension
    {
        public View View { get; internal set; }
        public Curve Curve { get; internal set; }
        public ReferenceArray References { get; internal set; }
        public DimensionType DimensionType { get; internal set; }
        public int NumberOfSegments => References.Size < 3 ? 0 : References.Size - 1;
        public bool AreSegmentsEqual { get; set; }
    }

    public partial class ReferenceArray : IEnumerable<Reference>
    {
        readonly List<Reference> _items = new List<Reference>();
        public int Size => _items.Count;
        public bool IsEmpty => _items.Count == 0;
        public void Append(Reference reference) => _items.Add(reference);
        public Reference get_Item(int index) => _items[index];
        public IEnumerator<Reference> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public partial class Wall
    {
        public double Width { get; set; }
        /// <summary>The exterior side: left of the location line seen from above, as for walls drawn clockwise.</summary>
        public XYZ Orientation => XYZ.BasisZ.CrossProduct(((Line)((LocationCurve)Location).Curve).Direction);
    }

    public enum ShellLayerType { Interior, Exterior }

    public static partial class HostObjectUtils
    {
        public static IList<Reference> GetSideFaces(HostObject hostObject, ShellLayerType side) =>
            new List<Reference> { new Reference(hostObject) };
    }

    public enum FamilyInstanceReferenceType { Left, CenterLeftRight, Right, Front, CenterFrontBack, Back }

    public partial class FamilyInstance
    {
        public IList<Reference> GetReferences(FamilyInstanceReferenceType type) => new List<Reference> { new Reference(this) };
    }

    public partial class Element
    {
        internal BoundingBoxXYZ Box { get; set; }
        public BoundingBoxXYZ get_BoundingBox(View view) => Box;
    }

    public partial class Grid : Element
    {
        public Curve Curve { get; set; }
    }

    public partial class ReferencePlane
    {
        public XYZ BubbleEnd { get; set; } = XYZ.Zero;
        public XYZ FreeEnd { get; set; } = XYZ.BasisX;
    }

    public partial class FormatOptions
    {
        readonly ForgeTypeId _unit;
        public FormatOptions(ForgeTypeId unitTypeId) { _unit = unitTypeId; }
        public ForgeTypeId GetUnitTypeId() => _unit;
    }

    public partial class Units
    {
        readonly Dictionary<ForgeTypeId, FormatOptions> _options = new Dictionary<ForgeTypeId, FormatOptions>();
        public FormatOptions GetFormatOptions(ForgeTypeId specTypeId) =>
            _options.TryGetValue(specTypeId, out var o) ? o : new FormatOptions(UnitTypeId.Millimeters);
        public void SetFormatOptions(ForgeTypeId specTypeId, FormatOptions options) => _options[specTypeId] = options;
    }

    public partial class Document
    {
        readonly Units _units = new Units();
        readonly Dictionary<ElementTypeGroup, ElementId> _defaultTypes = new Dictionary<ElementTypeGroup, ElementId>();
        public Units GetUnits() => _units;
        public ElementId GetDefaultElementTypeId(ElementTypeGroup group) =>
            _defaultTypes.TryGetValue(group, out var id) ? id : ElementId.InvalidElementId;
        public void SetDefaultElementTypeId(ElementTypeGroup group, ElementId id) => _defaultTypes[group] = id;
    }

    public enum FailureSeverity { None, Warning, Error, DocumentCorruption }

    public partial class FailureMessageAccessor
    {
        internal FailureMessageAccessor(FailureSeverity severity, string description, bool hasResolutions)
        {
            Severity = severity; Description = description; Resolvable = hasResolutions;
        }
        internal FailureSeverity Severity { get; }
        internal string Description { get; }
        internal bool Resolvable { get; }
        public FailureSeverity GetSeverity() => Severity;
        public string GetDescriptionText() => Description;
        public bool HasResolutions() => Resolvable;
    }

    /// <summary>The failures a transaction raised, queued in Messages; deleted and resolved ones are taken out.</summary>
    public partial class FailuresAccessor
    {
        internal List<FailureMessageAccessor> Messages { get; } = new List<FailureMessageAccessor>();
        public IList<FailureMessageAccessor> GetFailureMessages() => Messages.ToList();
        public void DeleteWarning(FailureMessageAccessor failure) => Messages.Remove(failure);
        public void ResolveFailure(FailureMessageAccessor failure) => Messages.Remove(failure);
    }

    public partial class FailureHandlingOptions
    {
        internal IFailuresPreprocessor Preprocessor { get; private set; }
        internal bool ClearAfterRollback { get; private set; }
        public void SetFailuresPreprocessor(IFailuresPreprocessor preprocessor) => Preprocessor = preprocessor;
        public void SetClearAfterRollback(bool clear) => ClearAfterRollback = clear;
    }

    public partial class Transaction
    {
        FailureHandlingOptions _failureOptions = new FailureHandlingOptions();
        public FailureHandlingOptions GetFailureHandlingOptions() => _failureOptions;
        public void SetFailureHandlingOptions(FailureHandlingOptions options) => _failureOptions = options;
    }
}

namespace Autodesk.Revit.Creation
{
    using Autodesk.Revit.DB;

    public partial class Document
    {
        public Dimension NewDimension(View view, Line line, ReferenceArray references, DimensionType dimensionType)
        {
            if (references.Size < 2)
                throw new Autodesk.Revit.Exceptions.ArgumentException("A dimension needs at least two references.");
            return _doc.Add(new Dimension
            {
                View = view, OwnerViewId = view.Id, Curve = line, References = references, DimensionType = dimensionType,
                TypeId = dimensionType.Id, Category = _doc.Settings.Categories.get_Item(BuiltInCategory.OST_Dimensions),
            });
        }
    }
}
