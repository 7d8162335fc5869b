// A stand-in for the Revit API: what the GLB export and import call. Shapes are kept as flat
// polygons: a face is one loop of points, a solid a closed set of faces, a mesh its triangles.
namespace Autodesk.Revit.DB
{
    public enum CategoryType { Invalid, Model, Annotation, Internal }

    public partial class Category
    {
        internal Document Document { get; set; }
        public Material Material { get; set; }
        public bool CanAddSubcategory => Parent == null;
        public CategoryType CategoryType => BuiltInCategory switch
        {
            BuiltInCategory.OST_Constraints or BuiltInCategory.OST_Dimensions or BuiltInCategory.OST_DetailComponents
                or BuiltInCategory.OST_TitleBlocks or BuiltInCategory.OST_RasterImages => CategoryType.Annotation,
            BuiltInCategory.OST_Sheets or BuiltInCategory.OST_Views => CategoryType.Internal,
            _ => CategoryType.Model,
        };
    }

    public partial class Color { public bool IsValid => true; }

    public partial class Material { public int Transparency { get; set; } }

    public partial class FamilyManager { public IList<FamilyParameter> Parameters => GetParameters(); }

    public partial class Element
    {
        /// <summary>
        /// Every element type that does not override this gives null, as though it had no geometry.
        /// </summary>
        public virtual GeometryElement get_Geometry(Options options) => null;
        // Nothing the add-in does hides an element or a category in a view.
        public bool IsHidden(View view) => false;
    }

    public partial class View3D { public bool GetCategoryHidden(ElementId categoryId) => false; }

    public partial class GeometryInstance
    {
        internal GeometryElement Geometry { get; set; } = new GeometryElement();
        public GeometryElement GetInstanceGeometry() => Geometry;
    }

    public class IntersectionResult { public UV UVPoint { get; internal set; } }

    public partial class Face
    {
        /// <summary>The face's outline; empty where the stand-in keeps none.</summary>
        internal List<XYZ> Vertices { get; set; } = new List<XYZ>();
        internal ElementId Material { get; set; } = ElementId.InvalidElementId;
        public ElementId MaterialElementId => PaintMaterial != ElementId.InvalidElementId ? PaintMaterial : Material;

        /// <summary>The loop's normal by Newell's sum, which follows its winding.</summary>
        internal XYZ Normal() => Vertices.Select((p, i) => p.CrossProduct(Vertices[(i + 1) % Vertices.Count]))
            .Aggregate(XYZ.Zero, (a, b) => a + b).Normalize();

        public Mesh Triangulate()
        {
            var mesh = new Mesh { Vertices = Vertices.ToList(), MaterialElementId = MaterialElementId };
            for (int i = 1; i + 1 < Vertices.Count; i++) mesh.Triangles.Add((0, i, i + 1));
            return mesh;
        }

        /// <summary>
        /// The point is projected onto the plane of the first edge and is never checked against the
        /// outline. With three or more vertices it never gives null for a point off the face, as
        /// Revit's Face.Project does.
        /// </summary>
        public IntersectionResult Project(XYZ point)
        {
            if (Vertices.Count < 3) return null;
            XYZ u = (Vertices[1] - Vertices[0]).Normalize(), v = Normal().CrossProduct(u), d = point - Vertices[0];
            return new IntersectionResult { UVPoint = new UV(d.DotProduct(u), d.DotProduct(v)) };
        }

        public XYZ ComputeNormal(UV point) => Normal();
    }

    public partial class Solid
    {
        /// <summary>The volume its faces enclose: the divergence theorem over the fanned triangles.</summary>
        internal double Enclosed() => Faces.Sum(face => Enumerable.Range(1, face.Vertices.Count - 2)
            .Sum(i => face.Vertices[0].DotProduct(face.Vertices[i].CrossProduct(face.Vertices[i + 1])))) / 6;
    }

    public class MeshTriangle
    {
        readonly Mesh _mesh;
        readonly int[] _indices;
        internal MeshTriangle(Mesh mesh, params int[] indices) { _mesh = mesh; _indices = indices; }
        public uint get_Index(int index) => (uint)_indices[index];
        public XYZ get_Vertex(int index) => _mesh.Vertices[_indices[index]];
    }

    public partial class Mesh
    {
        internal readonly List<(int A, int B, int C)> Triangles = new List<(int, int, int)>();
        public IList<XYZ> Vertices { get; internal set; } = new List<XYZ>();
        public ElementId MaterialElementId { get; internal set; } = ElementId.InvalidElementId;
        public int NumTriangles => Triangles.Count;
        public MeshTriangle get_Triangle(int index) => new MeshTriangle(this, Triangles[index].A, Triangles[index].B, Triangles[index].C);
    }

    public class TessellatedFace
    {
        public TessellatedFace(IList<XYZ> outerLoopVertices, ElementId materialId) { Vertices = outerLoopVertices.ToList(); Material = materialId; }
        internal List<XYZ> Vertices { get; }
        internal ElementId Material { get; }
    }

    public enum TessellatedShapeBuilderTarget { Solid }
    public enum TessellatedShapeBuilderFallback { Mesh }
    public enum TessellatedShapeBuilderOutcome { Nothing, Mesh, Solid }

    public class TessellatedShapeBuilderResult
    {
        readonly List<GeometryObject> _objects;
        internal TessellatedShapeBuilderResult(List<GeometryObject> objects)
        {
            _objects = objects;
            Outcome = objects.Count == 0 ? TessellatedShapeBuilderOutcome.Nothing
                : objects.All(o => o is Solid) ? TessellatedShapeBuilderOutcome.Solid : TessellatedShapeBuilderOutcome.Mesh;
        }
        public TessellatedShapeBuilderOutcome Outcome { get; }
        public IList<GeometryObject> GetGeometricalObjects() => _objects;
    }

    /// <summary>
    /// Makes each set of faces a solid when it closes (every edge met once each way) and a
    /// mesh otherwise.
    /// </summary>
    public class TessellatedShapeBuilder
    {
        readonly List<List<TessellatedFace>> _sets = new List<List<TessellatedFace>>();
        TessellatedShapeBuilderResult _result;
        /// <summary>
        /// Build reads neither Target nor Fallback. A set that closes becomes a solid and any other
        /// set a mesh, whatever is asked for.
        /// </summary>
        public TessellatedShapeBuilderTarget Target { get; set; }
        public TessellatedShapeBuilderFallback Fallback { get; set; }
        public ElementId GraphicsStyleId { get; set; } = ElementId.InvalidElementId;

        /// <summary>
        /// isSolid is ignored. Nothing checks that a set is open before AddFace, or that it was
        /// closed before Build.
        /// </summary>
        public void OpenConnectedFaceSet(bool isSolid) => _sets.Add(new List<TessellatedFace>());
        public void CloseConnectedFaceSet() { }
        public void AddFace(TessellatedFace face) => _sets[_sets.Count - 1].Add(face);

        public bool DoesFaceHaveEnoughLoopsAndVertices(TessellatedFace face) =>
            face.Vertices.Count >= 3 && new Face { Vertices = face.Vertices }.Normal().GetLength() > 0.5;

        static string Key(XYZ p) => FormattableString.Invariant($"{Math.Round(p.X, 6)} {Math.Round(p.Y, 6)} {Math.Round(p.Z, 6)}");

        static bool Closes(List<TessellatedFace> faces)
        {
            var edges = faces.SelectMany(f => f.Vertices.Select((p, i) => (Key(p), Key(f.Vertices[(i + 1) % f.Vertices.Count])))).ToList();
            var once = new HashSet<(string, string)>(edges);
            return once.Count == edges.Count && edges.All(e => once.Contains((e.Item2, e.Item1)));
        }

        public void Build()
        {
            var objects = new List<GeometryObject>();
            foreach (var faces in _sets.Where(s => s.Count > 0))
            {
                if (Closes(faces))
                {
                    var solid = new Solid { GraphicsStyleId = GraphicsStyleId };
                    foreach (var f in faces)
                    {
                        var face = new PlanarFace { Vertices = f.Vertices, Material = f.Material, Origin = f.Vertices[0] };
                        face.FaceNormal = face.Normal();
                        solid.Faces.Add(face);
                    }
                    solid.Volume = solid.Enclosed();
                    objects.Add(solid);
                }
                else
                {
                    var mesh = new Mesh { GraphicsStyleId = GraphicsStyleId, MaterialElementId = faces[0].Material };
                    foreach (var f in faces)
                    {
                        int start = mesh.Vertices.Count;
                        foreach (var p in f.Vertices) mesh.Vertices.Add(p);
                        for (int i = 1; i + 1 < f.Vertices.Count; i++) mesh.Triangles.Add((start, start + i, start + i + 1));
                    }
                    objects.Add(mesh);
                }
            }
            _result = new TessellatedShapeBuilderResult(objects);
        }

        public TessellatedShapeBuilderResult GetBuildResult() => _result;
    }

    public partial class FreeFormElement
    {
        internal Solid Shape { get; set; }
        internal override Solid Solid() => Shape;

        /// <summary>
        /// Nothing checks that the document is a family document, which Revit requires for
        /// free-form elements. In any other document the category is simply null.
        /// </summary>
        public static FreeFormElement Create(Document document, Solid solid)
        {
            if (solid.Volume <= 0)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The solid has no volume.");
            var form = document.Add(new FreeFormElement { Shape = solid, Category = document.OwnerFamily?.FamilyCategory });
            form.Param("Material", StorageType.ElementId, BuiltInParameter.MATERIAL_ID_PARAM).Set(ElementId.InvalidElementId);
            return form;
        }
    }

    public partial class DirectShape
    {
        readonly List<GeometryObject> _shape = new List<GeometryObject>();
        public static bool IsSupportedDocument(Document document) => true;
        public static bool IsValidCategoryId(ElementId categoryId, Document document) =>
            document.Settings.Categories.get_Item((BuiltInCategory)categoryId.Value).CategoryType == CategoryType.Model;
        public static DirectShape CreateElement(Document document, ElementId categoryId) =>
            document.Add(new DirectShape { Category = document.Settings.Categories.get_Item((BuiltInCategory)categoryId.Value) });
        public void SetShape(IList<GeometryObject> shape) { _shape.Clear(); _shape.AddRange(shape); }

        public override GeometryElement get_Geometry(Options options)
        {
            var geometry = new GeometryElement();
            geometry.Items.AddRange(_shape);
            return geometry;
        }
    }
}
