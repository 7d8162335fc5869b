// A stand-in for the Revit API: the members the plan import calls. Levels, types, hosts, stairs and
// railings it makes are kept in the document; types are copied with their own parameters.
using System.Reflection;
using Autodesk.Revit.DB.Structure;

namespace Autodesk.Revit.DB
{
    // ---- The plan import's own.

    public enum MaterialFunctionAssignment { None, Structure, Substrate, Insulation, Finish1, Finish2, Membrane, StructuralDeck }
    public enum WallKind { Unknown, Basic, Curtain, Stacked }
    public enum ViewFamily { Invalid, FloorPlan, CeilingPlan, ThreeDimensional, Section, Elevation, Drafting }
    public enum EndCapCondition { NoEndCap, EndCapExterior, EndCapInterior }
    public enum OpeningWrappingCondition { None, Exterior, Interior, ExteriorAndInterior }
    public enum CompoundStructureError { None, MembraneTooThick, LayerTooThin, NoCoreLayer }

    public partial class Material
    {
        public Color Color { get; set; } = new Color(127, 127, 127);
        public Color SurfaceForegroundPatternColor { get; set; }
    }

    public partial class Element
    {
        Dictionary<Guid, Autodesk.Revit.DB.ExtensibleStorage.Entity> _entities = new Dictionary<Guid, Autodesk.Revit.DB.ExtensibleStorage.Entity>();

        public ElementId ChangeTypeId(ElementId typeId) { TypeId = typeId; return Id; }

        public Autodesk.Revit.DB.ExtensibleStorage.Entity GetEntity(Autodesk.Revit.DB.ExtensibleStorage.Schema schema) =>
            _entities.TryGetValue(schema.GUID, out var e) ? e : new Autodesk.Revit.DB.ExtensibleStorage.Entity();
        public void SetEntity(Autodesk.Revit.DB.ExtensibleStorage.Entity entity) => _entities[entity.Schema.GUID] = entity;
        internal bool HasEntity(Guid schema) => _entities.ContainsKey(schema);

    }

    // ElementType is not partial in the stand-in, so Duplicate is added as an extension.
    public static class ElementTypePlan
    {
        /// <summary>A copy under a new name, with its own parameters holding the same values.</summary>
        public static ElementType Duplicate(this ElementType type, string name)
        {
            if (type.Document.Elements.OfType<ElementType>().Any(t => t.GetType() == type.GetType() && t.Name == name))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The name " + name + " is already in use.");
            var copy = (ElementType)type.Copy();
            copy.Name = name;
            return type.Document.Add(copy);
        }
    }

    public partial class Element
    {
        internal Element Copy()
        {
            var copy = (Element)MemberwiseClone();
            typeof(Element).GetField("_parameters", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(copy, new List<Parameter>());
            copy._entities = new Dictionary<Guid, Autodesk.Revit.DB.ExtensibleStorage.Entity>();
            copy.UniqueId = Guid.NewGuid().ToString();
            foreach (Parameter p in Parameters)
            {
                var q = copy.Param(p.Definition.Name, p.StorageType, p.BuiltIn);
                q.IsReadOnly = p.IsReadOnly;
                switch (p.StorageType)
                {
                    case StorageType.Integer: q.Set(p.AsInteger()); break;
                    case StorageType.Double: q.Set(p.AsDouble()); break;
                    case StorageType.ElementId: q.Set(p.AsElementId()); break;
                    default: q.Set(p.AsString()); break;
                }
            }
            return copy;
        }
    }

    public partial class FilteredElementCollector
    {
        public FilteredElementCollector WherePasses(ElementFilter filter) { _items = _items.Where(filter.Passes).ToList(); return this; }
    }

    public class CompoundStructureLayer
    {
        public CompoundStructureLayer(double width, MaterialFunctionAssignment function, ElementId materialId)
        {
            Width = width; Function = function; MaterialId = materialId;
        }
        public double Width { get; set; }
        public MaterialFunctionAssignment Function { get; set; }
        public ElementId MaterialId { get; set; }
    }

    public partial class CompoundStructure
    {
        List<CompoundStructureLayer> _layers = new List<CompoundStructureLayer>();
        internal CompoundStructure() : this(Enumerable.Empty<double>()) { }
        readonly Dictionary<ShellLayerType, int> _shells = new Dictionary<ShellLayerType, int>();

        public static CompoundStructure CreateSimpleCompoundStructure(IList<CompoundStructureLayer> layers) =>
            new CompoundStructure(layers.Select(l => l.Width)) { _layers = layers.Select(l => new CompoundStructureLayer(l.Width, l.Function, l.MaterialId)).ToList() };

        public IList<CompoundStructureLayer> GetLayers() => _layers.Select(l => new CompoundStructureLayer(l.Width, l.Function, l.MaterialId)).ToList();
        public void SetNumberOfShellLayers(ShellLayerType side, int count) => _shells[side] = count;
        public int GetNumberOfShellLayers(ShellLayerType side) => _shells.TryGetValue(side, out int n) ? n : 0;
        public int StructuralMaterialIndex { get; set; }
        public EndCapCondition EndCap { get; set; }
        public OpeningWrappingCondition OpeningWrapping { get; set; }

        /// <summary>Only a membrane is 0 thick, and it is nothing else; the shells leave a core.</summary>
        public bool IsValid(Document document, out IDictionary<int, CompoundStructureError> errMap, out IDictionary<int, int> twoLayerErrorsMap)
        {
            errMap = new Dictionary<int, CompoundStructureError>();
            twoLayerErrorsMap = new Dictionary<int, int>();
            for (int i = 0; i < _layers.Count; i++)
            {
                bool membrane = _layers[i].Function == MaterialFunctionAssignment.Membrane;
                if (membrane && _layers[i].Width != 0) errMap[i] = CompoundStructureError.MembraneTooThick;
                else if (!membrane && _layers[i].Width <= 0) errMap[i] = CompoundStructureError.LayerTooThin;
            }
            if (GetNumberOfShellLayers(ShellLayerType.Interior) + GetNumberOfShellLayers(ShellLayerType.Exterior) >= _layers.Count)
                errMap[-1] = CompoundStructureError.NoCoreLayer;
            return errMap.Count == 0;
        }
    }

    public partial class HostObjAttributes
    {
        CompoundStructure _structure;
        public CompoundStructure GetCompoundStructure() => _structure?.Copy();
        public void SetCompoundStructure(CompoundStructure structure) => _structure = structure?.Copy();
    }

    public partial class WallType { public WallKind Kind { get; set; } = WallKind.Basic; }
    public partial class FloorType : HostObjAttributes { public bool IsFoundationSlab { get; set; } }
    public partial class CeilingType : HostObjAttributes { }
    public partial class ViewFamilyType : ElementType { public ViewFamily ViewFamily { get; set; } }

    public partial class ViewPlan
    {
        /// <summary>
        /// The plan is always a floor plan here, whatever view family the type has, unlike Revit,
        /// where a ceiling plan type gives a ceiling plan.
        /// </summary>
        public static ViewPlan Create(Document document, ElementId viewFamilyTypeId, ElementId levelId) =>
            document.Add(new ViewPlan { TypeId = viewFamilyTypeId, GenLevel = document.GetElement(levelId) as Level, ViewType = ViewType.FloorPlan });
    }

    public partial class HostObject
    {
        internal readonly Dictionary<string, Face> _faces = new Dictionary<string, Face>();
        internal IList<Reference> FacesCalled(string name) =>
            new List<Reference> { new Reference(this) { Target = _faces.TryGetValue(name, out var f) ? f : _faces[name] = new PlanarFace() } };
    }

    public partial class Reference { internal GeometryObject Target { get; set; } }
    public partial class Face { internal ElementId PaintMaterial { get; set; } = ElementId.InvalidElementId; }

    public static partial class HostObjectUtils
    {
        public static IList<Reference> GetTopFaces(HostObject hostObject) => hostObject.FacesCalled("top");
        public static IList<Reference> GetBottomFaces(HostObject hostObject) => hostObject.FacesCalled("bottom");
    }

    public partial class Document
    {
        /// <summary>
        /// The element id is ignored in this stub and only the face records the material, unlike
        /// Revit, which paints that face of that element.
        /// </summary>
        public void Paint(ElementId elementId, Face face, ElementId materialId) => face.PaintMaterial = materialId;
    }

    public partial class Wall
    {
        /// <summary>The exterior side: left of the wall's line.</summary>
        public XYZ Orientation => Location is LocationCurve { Curve: Line line } ? XYZ.BasisZ.CrossProduct(line.Direction) : XYZ.BasisY;

        /// <summary>A wall from a closed profile in a vertical plane: it stands on the profile's lowest edge.</summary>
        public static Wall Create(Document document, IList<Curve> profile, ElementId wallTypeId, ElementId levelId, bool structural, XYZ normal)
        {
            // The structural flag and the normal are not used in this stub, unlike Revit, which
            // takes both into account when making the wall.
            var points = profile.SelectMany(c => new[] { c.GetEndPoint(0), c.GetEndPoint(1) }).ToList();
            double low = points.Min(p => p.Z);
            var bottom = profile.Where(c => Math.Abs(c.GetEndPoint(0).Z - low) < 1e-9 && Math.Abs(c.GetEndPoint(1).Z - low) < 1e-9)
                .OrderByDescending(c => c.Length).First();
            var wall = document.Add(new Wall { Location = new LocationCurve(bottom), LevelId = levelId, TypeId = wallTypeId });
            wall.Profile = profile.ToList();
            wall.Param("Unconnected Height", StorageType.Double, BuiltInParameter.WALL_USER_HEIGHT_PARAM).Set(points.Max(p => p.Z) - low);
            return wall;
        }
        internal List<Curve> Profile { get; private set; }
    }

    public partial class Floor
    {
        internal IList<CurveLoop> Boundary { get; private set; }
        public static Floor Create(Document document, IList<CurveLoop> profile, ElementId floorTypeId, ElementId levelId)
        {
            var floor = document.Add(new Floor { Boundary = profile, TypeId = floorTypeId, LevelId = levelId });
            floor.Param("Height Offset From Level", StorageType.Double, BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM);
            return floor;
        }
    }

    public partial class Ceiling : HostObject
    {
        internal IList<CurveLoop> Boundary { get; private set; }
        public static Ceiling Create(Document document, IList<CurveLoop> profile, ElementId ceilingTypeId, ElementId levelId)
        {
            var ceiling = document.Add(new Ceiling { Boundary = profile, TypeId = ceilingTypeId, LevelId = levelId });
            ceiling.Param("Height Offset From Level", StorageType.Double, BuiltInParameter.CEILING_HEIGHTABOVELEVEL_PARAM);
            return ceiling;
        }
    }

    public partial class FamilyInstance
    {
        public XYZ FacingOrientation { get; internal set; } = XYZ.BasisY;
        public XYZ HandOrientation { get; internal set; } = XYZ.BasisX;
        /// <summary>
        /// Flipping is always allowed here, unlike Revit, where it depends on whether the family
        /// can be flipped.
        /// </summary>
        public bool CanFlipFacing => true;
        public bool CanFlipHand => true;
        public bool flipFacing() { FacingOrientation = FacingOrientation.Negate(); return true; }
        public bool flipHand() { HandOrientation = HandOrientation.Negate(); return true; }
    }
}

namespace Autodesk.Revit.Creation
{
    using Autodesk.Revit.DB;

    public partial class Document
    {
        /// <summary>A hosted instance: it faces the way its wall faces, its hand along the wall.</summary>
        public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, Element host, Level level, StructuralType structuralType)
        {
            if (!symbol.IsActive) throw new Autodesk.Revit.Exceptions.ArgumentException("The symbol is not active.");
            var instance = _doc.Add(new FamilyInstance
            {
                Name = symbol.Name, Category = symbol.Category, Symbol = symbol, TypeId = symbol.Id, LevelId = level.Id,
                Host = host, Location = new LocationPoint(location), StructuralType = structuralType,
            });
            if (host is Wall { Location: LocationCurve { Curve: Line line } } wall)
            {
                instance.FacingOrientation = wall.Orientation;
                instance.HandOrientation = line.Direction.Negate();
            }
            instance.Param("Sill Height", StorageType.Double, BuiltInParameter.INSTANCE_SILL_HEIGHT_PARAM);
            return instance;
        }
    }
}

namespace Autodesk.Revit.ApplicationServices
{
    public partial class Application
    {
        public double ShortCurveTolerance { get; set; } = 1 / 256.0;
    }
}

namespace Autodesk.Revit.DB.Architecture
{
    using Autodesk.Revit.DB;

    public enum StairsConstructionMethod { Assembled, CastInPlace, Precast }
    public enum StairsRunJustification { Left, Center, Right, LeftExterior, RightExterior }
    public enum RailingPlacementPosition { Treads, Stringer }

    public partial class StairsType : ElementType
    {
        public double MaxRiserHeight { get; set; }
        public double MinTreadDepth { get; set; }
        public StairsConstructionMethod ConstructionMethod { get; set; }
    }

    public partial class RailingType : ElementType { public double TopRailHeight { get; set; } }

    public partial class Stairs
    {
        public int DesiredRisersNumber { get; set; }
        public double ActualTreadDepth { get; set; }
        public ElementId BaseLevelId { get; internal set; }
        public ElementId TopLevelId { get; internal set; }
        public ICollection<ElementId> GetAssociatedRailings() =>
            Document.Elements.OfType<Railing>().Where(r => r.HostId == Id).Select(r => r.Id).ToList();
        public ICollection<ElementId> GetStairsRuns() =>
            Document.Elements.OfType<StairsRun>().Where(r => r.StairsId == Id).Select(r => r.Id).ToList();
        public ICollection<ElementId> GetStairsLandings() =>
            Document.Elements.OfType<StairsLanding>().Where(r => r.StairsId == Id).Select(r => r.Id).ToList();
    }

    public partial class StairsRun : Element
    {
        public ElementId StairsId { get; internal set; }
        public double ActualRunWidth { get; set; }
        /// <summary>
        /// The justification is ignored, unlike Revit, where it sets which side of the run the
        /// location path lies on.
        /// </summary>
        public static StairsRun CreateStraightRun(Document document, ElementId stairsId, Line locationPath, StairsRunJustification justification) =>
            document.Add(new StairsRun { StairsId = stairsId, Location = new LocationCurve(locationPath) });
    }

    public partial class StairsLanding : Element
    {
        public ElementId StairsId { get; internal set; }
        public double BaseElevation { get; internal set; }
        internal CurveLoop Boundary { get; private set; }

        /// <summary>Two runs of one stair, the second going on from where the first stops.</summary>
        public static bool CanCreateAutomaticLanding(Document document, ElementId firstRunId, ElementId secondRunId) =>
            document.GetElement(firstRunId) is StairsRun a && document.GetElement(secondRunId) is StairsRun b && a.StairsId == b.StairsId
            && ((LocationCurve)b.Location).Curve.GetEndPoint(0).Z > ((LocationCurve)a.Location).Curve.GetEndPoint(0).Z;

        public static IList<ElementId> CreateAutomaticLanding(Document document, ElementId firstRunId, ElementId secondRunId)
        {
            var a = (StairsRun)document.GetElement(firstRunId);
            return new List<ElementId> { document.Add(new StairsLanding { StairsId = a.StairsId, BaseElevation = ((LocationCurve)document.GetElement(secondRunId).Location).Curve.GetEndPoint(0).Z }).Id };
        }

        public static StairsLanding CreateSketchedLanding(Document document, ElementId stairsId, CurveLoop curveLoop, double baseElevation) =>
            document.Add(new StairsLanding { StairsId = stairsId, Boundary = curveLoop, BaseElevation = baseElevation });
    }

    public partial class Railing : Element
    {
        public ElementId HostId { get; internal set; } = ElementId.InvalidElementId;
        internal CurveLoop Path { get; private set; }

        public static Railing Create(Document document, CurveLoop curveLoop, ElementId railingTypeId, ElementId baseLevelId)
        {
            var railing = document.Add(new Railing { Path = curveLoop, TypeId = railingTypeId, LevelId = baseLevelId });
            railing.Param("Base Offset", StorageType.Double, BuiltInParameter.STAIRS_RAILING_HEIGHT_OFFSET);
            return railing;
        }

        /// <summary>
        /// The placement position is ignored in this stub, unlike Revit, which puts the railing on
        /// the treads or the stringer according to it.
        /// </summary>
        public static ICollection<ElementId> Create(Document document, ElementId stairsOrRampId, ElementId railingTypeId, RailingPlacementPosition placePosition) =>
            new List<ElementId> { document.Add(new Railing { HostId = stairsOrRampId, TypeId = railingTypeId, LevelId = ((Stairs)document.GetElement(stairsOrRampId)).BaseLevelId }).Id };
    }

    /// <summary>Opens on a new stair between two levels; the stair stays whether or not it is committed.</summary>
    public partial class StairsEditScope : IDisposable
    {
        readonly Document _doc;
        public StairsEditScope(Document document, string transactionName) { _doc = document; }
        public ElementId Start(ElementId baseLevelId, ElementId topLevelId) =>
            _doc.Add(new Stairs { BaseLevelId = baseLevelId, TopLevelId = topLevelId, LevelId = baseLevelId }).Id;
        /// <summary>
        /// Commit always gives the invalid id and calls no preprocessor here, unlike Revit, which
        /// returns the id of the stairs the scope edited.
        /// </summary>
        public ElementId Commit(IFailuresPreprocessor failuresPreprocessor) => ElementId.InvalidElementId;
        public void Dispose() { }
    }
}

namespace Autodesk.Revit.DB.ExtensibleStorage
{
    using Autodesk.Revit.DB;

    public enum AccessLevel { Public, Vendor, Application }

    public partial class Schema
    {
        static readonly Dictionary<Guid, Schema> All = new Dictionary<Guid, Schema>();
        public Guid GUID { get; internal set; }
        public string SchemaName { get; internal set; }
        internal Dictionary<string, Type> Fields { get; } = new Dictionary<string, Type>();
        public static Schema Lookup(Guid guid) => All.TryGetValue(guid, out var s) ? s : null;
        internal static Schema Register(Schema schema) => All[schema.GUID] = schema;
    }

    public partial class SchemaBuilder
    {
        readonly Schema _schema;
        public SchemaBuilder(Guid guid) { _schema = new Schema { GUID = guid }; }
        public SchemaBuilder SetSchemaName(string name) { _schema.SchemaName = name; return this; }
        /// <summary>
        /// Documentation, access levels and vendor id are dropped in this stub, unlike Revit, which
        /// keeps them on the schema and applies the access levels to its entities.
        /// </summary>
        public SchemaBuilder SetDocumentation(string documentation) => this;
        public SchemaBuilder SetReadAccessLevel(AccessLevel level) => this;
        public SchemaBuilder SetWriteAccessLevel(AccessLevel level) => this;
        public SchemaBuilder SetVendorId(string vendorId) => this;
        public SchemaBuilder AddSimpleField(string name, Type type) { _schema.Fields[name] = type; return this; }
        public Schema Finish() => Schema.Register(_schema);
    }

    public partial class Entity
    {
        readonly Dictionary<string, object> _values = new Dictionary<string, object>();
        public Entity() { }
        public Entity(Schema schema) { Schema = schema; }
        public Schema Schema { get; }
        public bool IsValid() => Schema != null;
        /// <summary>
        /// A field the schema lacks gives the default value here, unlike Revit, which throws.
        /// </summary>
        public T Get<T>(string fieldName) => _values.TryGetValue(fieldName, out var v) ? (T)v : default;
        public void Set<T>(string fieldName, T value)
        {
            if (Schema == null || !Schema.Fields.ContainsKey(fieldName))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The schema has no field " + fieldName + ".");
            _values[fieldName] = value;
        }
    }

    public class ExtensibleStorageFilter : ElementFilter
    {
        readonly Guid _schema;
        public ExtensibleStorageFilter(Guid schemaGuid) { _schema = schemaGuid; }
        internal override bool Passes(Element element) => element.HasEntity(_schema);
    }
}
