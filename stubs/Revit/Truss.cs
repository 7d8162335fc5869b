// A stand-in for the Revit API: the members the truss builder calls. Framing instances, groups and
// copies are kept in the document like any other element.
using System.Collections;
using Autodesk.Revit.DB.Structure;

namespace Autodesk.Revit.DB
{
    public enum StructuralMaterialType { Undefined, Steel, Concrete, Wood, Other, PrecastConcrete, Aluminum }

    public partial class Family { public StructuralMaterialType StructuralMaterialType { get; set; } }

    public partial class Document
    {
        Autodesk.Revit.Creation.Document _create;
        public Autodesk.Revit.Creation.Document Create => _create ??= new Autodesk.Revit.Creation.Document(this);
    }

    public partial class FamilyInstance
    {
        public StructuralType StructuralType { get; internal set; }
        internal bool[] JoinDisallowed { get; } = new bool[2];
    }

    public partial class Group : Element
    {
        internal List<ElementId> Members { get; } = new List<ElementId>();
        public GroupType GroupType { get; internal set; }
        public IList<ElementId> GetMemberIds() => Members.ToList();
    }

    public partial class GroupType : ElementType { }

    public partial class Wall
    {
        /// <summary>
        /// The flip and structural arguments are ignored here, unlike Revit, where they set the
        /// wall's orientation and whether it is structural.
        /// </summary>
        public static Wall Create(Document document, Curve curve, ElementId wallTypeId, ElementId levelId,
            double height, double offset, bool flip, bool structural)
        {
            var wall = document.Add(new Wall { Location = new LocationCurve(curve), LevelId = levelId, TypeId = wallTypeId });
            wall.Param("Unconnected Height", StorageType.Double, BuiltInParameter.WALL_USER_HEIGHT_PARAM).Set(height);
            wall.Param("Base Offset", StorageType.Double, BuiltInParameter.WALL_BASE_OFFSET).Set(offset);
            return wall;
        }
    }

    public partial class ModelCurve { public Curve GeometryCurve { get; internal set; } }

    public partial class ModelCurveArray : IEnumerable<ModelCurve>
    {
        internal readonly List<ModelCurve> Items = new List<ModelCurve>();
        public int Size => Items.Count;
        public ModelCurve this[int index] => Items[index];
        public IEnumerator<ModelCurve> GetEnumerator() => Items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public partial class ModelCurveArrArray : IEnumerable<ModelCurveArray>
    {
        internal readonly List<ModelCurveArray> Items = new List<ModelCurveArray>();
        public int Size => Items.Count;
        public IEnumerator<ModelCurveArray> GetEnumerator() => Items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public partial class FootPrintRoof
    {
        readonly Dictionary<ElementId, (bool Defines, double Slope, double Overhang)> _edges = new Dictionary<ElementId, (bool, double, double)>();
        internal ModelCurveArray Footprint { get; } = new ModelCurveArray();
        public ModelCurveArrArray GetProfiles() { var all = new ModelCurveArrArray(); all.Items.Add(Footprint); return all; }
        public bool get_DefinesSlope(ModelCurve edge) => _edges.TryGetValue(edge.Id, out var e) && e.Defines;
        public void set_DefinesSlope(ModelCurve edge, bool value) => _edges[edge.Id] = (value, Edge(edge).Slope, Edge(edge).Overhang);
        public double get_SlopeAngle(ModelCurve edge) => Edge(edge).Slope;
        public void set_SlopeAngle(ModelCurve edge, double value) => _edges[edge.Id] = (Edge(edge).Defines, value, Edge(edge).Overhang);
        public double get_Overhang(ModelCurve edge) => Edge(edge).Overhang;
        public void set_Overhang(ModelCurve edge, double value) => _edges[edge.Id] = (Edge(edge).Defines, Edge(edge).Slope, value);
        (bool Defines, double Slope, double Overhang) Edge(ModelCurve edge) => _edges.TryGetValue(edge.Id, out var e) ? e : default;
    }

    public partial class RoofType : HostObjAttributes { }

    public static partial class ElementTransformUtils
    {
        public static ICollection<ElementId> CopyElement(Document document, ElementId id, XYZ translation) =>
            new List<ElementId> { Copy(document, document.GetElement(id), translation).Id };

        public static ICollection<ElementId> CopyElements(Document document, ICollection<ElementId> ids, XYZ translation) =>
            ids.Select(id => Copy(document, document.GetElement(id), translation).Id).ToList();

        /// <summary>
        /// Only groups and family instances can be copied in this stub: any other element fails the
        /// cast to FamilyInstance. Revit copies elements of other kinds as well.
        /// </summary>
        static Element Copy(Document document, Element element, XYZ move)
        {
            if (element is Group group)
            {
                var copy = document.Add(new Group { Name = group.Name, GroupType = group.GroupType });
                copy.Members.AddRange(group.Members.Select(m => Copy(document, document.GetElement(m), move).Id));
                return copy;
            }
            var instance = (FamilyInstance)element;
            var moved = instance.Location switch
            {
                LocationCurve c => (Location)new LocationCurve(c.Curve.CreateTransformed(Transform.CreateTranslation(move))),
                LocationPoint p => new LocationPoint(p.Point + move) { Rotation = p.Rotation },
                var other => other,
            };
            var twin = document.Add(new FamilyInstance
            {
                Name = instance.Name, Category = instance.Category, Symbol = instance.Symbol, LevelId = instance.LevelId,
                TypeId = instance.TypeId, Location = moved, StructuralType = instance.StructuralType,
            });
            foreach (Parameter p in instance.Parameters)
            {
                var q = twin.Param(p.Definition.Name, p.StorageType, p.BuiltIn);
                q.IsReadOnly = p.IsReadOnly;
                switch (p.StorageType)
                {
                    case StorageType.Integer: q.Set(p.AsInteger()); break;
                    case StorageType.Double: q.Set(p.AsDouble()); break;
                    case StorageType.ElementId: q.Set(p.AsElementId()); break;
                    default: q.Set(p.AsString()); break;
                }
            }
            return twin;
        }
    }
}

namespace Autodesk.Revit.DB.Structure
{
    public static class StructuralFramingUtils
    {
        public static void DisallowJoinAtEnd(FamilyInstance member, int end) => member.JoinDisallowed[end] = true;
    }
}

namespace Autodesk.Revit.Creation
{
    using Autodesk.Revit.DB;

    public partial class Document
    {
        readonly Autodesk.Revit.DB.Document _doc;
        internal Document(Autodesk.Revit.DB.Document doc) { _doc = doc; }

        public FamilyInstance NewFamilyInstance(Curve curve, FamilySymbol symbol, Level level, StructuralType structuralType)
        {
            if (!symbol.IsActive) throw new Autodesk.Revit.Exceptions.ArgumentException("The symbol is not active.");
            var instance = _doc.Add(new FamilyInstance
            {
                Name = symbol.Name, Category = symbol.Category, Symbol = symbol, TypeId = symbol.Id, LevelId = level.Id,
                Location = new LocationCurve(curve), StructuralType = structuralType,
            });
            instance.Param("Comments", StorageType.String, BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
            instance.Param("Start Release", StorageType.Integer, BuiltInParameter.STRUCTURAL_BEAM_END0_RELEASE_UCONDITION);
            instance.Param("End Release", StorageType.Integer, BuiltInParameter.STRUCTURAL_BEAM_END1_RELEASE_UCONDITION);
            return instance;
        }

        public Group NewGroup(ICollection<ElementId> ids)
        {
            var type = _doc.Add(new GroupType { Name = "Group " + _doc.Elements.OfType<GroupType>().Count() });
            var group = _doc.Add(new Group { GroupType = type });
            group.Members.AddRange(ids);
            return group;
        }

        public FootPrintRoof NewFootPrintRoof(CurveArray footPrint, Level level, RoofType roofType, out ModelCurveArray footPrintToModelCurvesMapping)
        {
            var roof = _doc.Add(new FootPrintRoof { LevelId = level.Id, TypeId = roofType?.Id ?? ElementId.InvalidElementId });
            foreach (Curve c in footPrint) roof.Footprint.Items.Add(_doc.Add(new ModelCurve { GeometryCurve = c }));
            roof.Param("Base Offset From Level", StorageType.Double, BuiltInParameter.ROOF_LEVEL_OFFSET_PARAM);
            footPrintToModelCurvesMapping = roof.Footprint;
            return roof;
        }
    }
}
