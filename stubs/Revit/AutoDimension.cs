// A stand-in for the Revit API: the members auto-dimensioning calls. Dimensions are kept in the document
// like any other element; a wall's faces lie half its width either side of its location line.
using System.Collections;

namespace Autodesk.Revit.DB
{
    public enum DimensionStyleType { Linear, Angular, Radial, ArcLength, SpotElevation, SpotCoordinate, Diameter }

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
        public DimensionType DimensionType { get; internal set; }
    }

    public partial class ReferenceArray
    {
        public bool IsEmpty => _items.Count == 0;
        public Reference get_Item(int index) => _items[index];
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
            _defaultTypes.TryGetValue(group, out var id) ? id
                : Elements.FirstOrDefault(e => e.GetType().Name == group.ToString())?.Id ?? ElementId.InvalidElementId;
        public void SetDefaultElementTypeId(ElementTypeGroup group, ElementId id) => _defaultTypes[group] = id;
    }
}
