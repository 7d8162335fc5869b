// A stand-in for the Revit API: the members auto-dimensioning calls. Dimensions are kept in the document
// like any other element; a wall's faces lie half its width either side of its location line. A floor
// or a filled region shows one flat face over its outline, with the outline's edges, and a model
// pattern's lines are laid over that face from its grids.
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

        /// <summary>The box set for the element, else the one around its outline; null where it has neither.</summary>
        public BoundingBoxXYZ get_BoundingBox(View view)
        {
            if (Box != null || Loops() is not { } loops) return Box;
            var points = loops.SelectMany(l => l).SelectMany(c => c.Tessellate()).ToList();
            return new BoundingBoxXYZ
            {
                Min = new XYZ(points.Min(p => p.X), points.Min(p => p.Y), points.Min(p => p.Z)),
                Max = new XYZ(points.Max(p => p.X), points.Max(p => p.Y), points.Max(p => p.Z)),
            };
        }

        /// <summary>The outline of a flat element, the first loop outermost; null for others.</summary>
        internal virtual IList<CurveLoop> Loops() => null;

        /// <summary>
        /// A flat element's geometry: one solid of a face over the outline, facing the normal, of the
        /// material and showing the pattern, and the outline's edges; each has its own reference.
        /// </summary>
        internal GeometryElement Flat(XYZ normal, ElementId material, ElementId pattern)
        {
            var points = Loops()[0].SelectMany(c => c.Tessellate().Skip(1)).ToList();
            var face = new PlanarFace
            {
                FaceNormal = normal, Origin = points[0], Vertices = points, Material = material,
                Pattern = (Document.GetElement(pattern) as FillPatternElement)?.GetFillPattern(),
            };
            face.Reference = new Reference(this) { Face = "face", Target = face };
            var solid = new Solid();
            solid.Faces.Add(face);
            foreach (Curve curve in Loops().SelectMany(l => l))
            {
                var edge = new Edge { Curve = curve };
                edge.Reference = new Reference(this) { Face = "edge " + solid.Edges.Count, Target = edge };
                solid.Edges.Add(edge);
            }
            var geometry = new GeometryElement();
            geometry.Items.Add(solid);
            return geometry;
        }
    }

    public partial class Floor
    {
        internal override IList<CurveLoop> Loops() => Boundary;

        /// <summary>Its top face, of its type's first layer's material, showing that material's surface pattern.</summary>
        public override GeometryElement get_Geometry(Options options)
        {
            var material = (Document.GetElement(TypeId) as HostObjAttributes)?.GetCompoundStructure()?.GetLayers()
                .FirstOrDefault()?.MaterialId ?? ElementId.InvalidElementId;
            return Flat(XYZ.BasisZ, material, (Document.GetElement(material) as Material)?.SurfaceForegroundPatternId);
        }
    }

    public partial class FilledRegion
    {
        internal override IList<CurveLoop> Loops() => GetBoundaries();

        /// <summary>Its face in its view, facing out of the view, showing its type's foreground pattern.</summary>
        public override GeometryElement get_Geometry(Options options) =>
            Flat((Document.GetElement(OwnerViewId) as View)?.ViewDirection ?? XYZ.BasisZ, ElementId.InvalidElementId,
                (Document.GetElement(TypeId) as FilledRegionType)?.ForegroundPatternId);
    }

    public partial class Material
    {
        public ElementId SurfaceForegroundPatternId { get; set; } = ElementId.InvalidElementId;
    }

    public enum FillPatternTarget { Drafting, Model }

    public partial class FillPattern
    {
        public FillPatternTarget Target { get; set; }
        /// <summary>Its grids of parallel lines: where one line passes, at what angle, and how far apart.</summary>
        internal List<(UV Origin, double Angle, double Offset)> Grids { get; } = new List<(UV, double, double)>();
    }

    public partial class PlanarFace
    {
        internal FillPattern Pattern { get; set; }

        /// <summary>
        /// A pattern line of the face, counted from 0: the grids take turns, and a grid's lines are those
        /// strictly inside the face, lowest first, drawn across it. The grids lie in the face's plane from
        /// the project origin, u along the x axis (level on an upright face); null past a grid's last line.
        /// </summary>
        internal Line PatternLine(int index)
        {
            if (Pattern == null || Pattern.Grids.Count == 0 || index < 0) return null;
            var (origin, angle, offset) = Pattern.Grids[index % Pattern.Grids.Count];
            XYZ u = Math.Abs(FaceNormal.Z) > 0.9 ? XYZ.BasisX : XYZ.BasisZ.CrossProduct(FaceNormal).Normalize(), v = FaceNormal.CrossProduct(u);
            XYZ along = u * Math.Cos(angle) + v * Math.Sin(angle), across = FaceNormal.CrossProduct(along);
            XYZ start = FaceNormal * Origin.DotProduct(FaceNormal) + u * origin.U + v * origin.V;
            var s = Vertices.Select(p => (p - start).DotProduct(across)).ToList();
            var t = Vertices.Select(p => (p - start).DotProduct(along)).ToList();
            double at = (Math.Floor(s.Min() / offset + 1e-9) + 1 + index / Pattern.Grids.Count) * offset;
            return at < s.Max() - 1e-9 ? Line.CreateBound(start + across * at + along * t.Min(), start + across * at + along * t.Max()) : null;
        }
    }

    public partial class Edge
    {
        public Reference Reference { get; internal set; }
        public Curve AsCurve() => Curve;
    }

    public partial class Reference
    {
        /// <summary>The pattern line of the face this reference picks, where it picks one.</summary>
        internal int? Hatch { get; set; }

        /// <summary>The element's unique id and the face's name.</summary>
        public string ConvertToStableRepresentation(Document document) => document.GetElement(ElementId).UniqueId + ":" + Face;

        /// <summary>A face's reference, or after a "/" one of its pattern lines; refused where there is no such face or line.</summary>
        public static Reference ParseFromStableRepresentation(Document document, string representation)
        {
            var parts = representation.Split(':', '/');
            var element = document.GetElement(parts[0]);
            var face = element?.get_Geometry(new Options { ComputeReferences = true })?.OfType<Solid>()
                .SelectMany(s => s.Faces).FirstOrDefault(f => f.Reference.Face == parts[1]);
            int? hatch = parts.Length > 2 ? int.Parse(parts[2], System.Globalization.CultureInfo.InvariantCulture) : null;
            if (face == null || hatch is int line && (face as PlanarFace)?.PatternLine(line) == null)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The representation names no reference.");
            return new Reference(element) { Face = parts[1], Target = face, Hatch = hatch };
        }

        /// <summary>The line a reference stands for: an edge's, a face's pattern line, or a curve element's curve.</summary>
        internal Curve GeometryCurve(Document document) => Target switch
        {
            Edge edge => edge.Curve,
            PlanarFace face when Hatch is int line => face.PatternLine(line),
            _ => (document.GetElement(this) as CurveElement)?.GeometryCurve,
        };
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

namespace Autodesk.Revit.Creation
{
    using Autodesk.Revit.DB;

    public partial class Document
    {
        /// <summary>A dimension of the document's default linear type.</summary>
        public Dimension NewDimension(View view, Line line, ReferenceArray references) =>
            NewDimension(view, line, references, (DimensionType)_doc.GetElement(_doc.GetDefaultElementTypeId(ElementTypeGroup.LinearDimensionType)));
    }
}
