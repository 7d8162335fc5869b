/*
 * Exports the visible 3D geometry of the open document, as seen in one 3D view, into a GlbFile of
 * triangulated surfaces with materials. The constructor reads which family parameters drive each
 * material. Run then filters the view's elements, walks each element's geometry including nested
 * instances, and turns solid faces and meshes into surfaces converted from feet to metres with Y
 * up. A surface is named by its element's linked parameter, else the parameter driving its
 * material, else its subcategory or its element's category, and it is coloured from a cache keyed
 * by material id. Counts and shared-material combinations build up during Run for the caller to
 * read afterwards.
 */
namespace JalvoBex.Revit;

using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

/// <summary>
/// Tessellates the geometry Gardanor already built off-screen and collects it
/// as GLB surfaces.
///
/// Run from the family editor, with a 3D view active. The options must name that
/// view: a family document has no model view for the export to fall back on.
/// <see cref="Run"/> only tessellates and counts; writing to disk belongs to the
/// caller, which reads the counts and <see cref="File"/> afterwards.
///
/// The surface sense comes from each face's own orientation, not from the
/// element's solid flag.
/// </summary>
internal sealed class FamilyExporter
{
    /// <summary>
    /// _view decides which elements are collected, which objects count as hidden, and which version
    /// of each element's geometry is read.
    /// </summary>
    private readonly Document _document;
    private readonly View3D _view;

    /// <summary>Elements whose geometry Revit refused to give.</summary>
    public int SkippedElements { get; private set; }

    /// <summary>Elements that passed the export filter.</summary>
    public int Elements { get; private set; }

    /// <summary>Combinations of parameters found driving one shared material, sorted.</summary>
    public IEnumerable<string> SharedMaterials => _sharedMaterials.OrderBy(n => n);

    /// <summary>
    /// Exact factor: Revit reports coordinates in feet, and glTF output is in metres.
    /// </summary>
    private const float MetresPerFoot = 0.3048f;

    /// <summary>The surfaces collected so far.</summary>
    public GlbFile File { get; } = new();

    /// <summary>The grey used where no material is found.</summary>
    private static readonly GlbMaterial DefaultMaterial = new("Default", 0.7, 0.7, 0.7, 1.0);

    /// <summary>Keyed by the Material element, not the parameter: a material shared between two parameters keeps one GLB entry.</summary>
    private readonly Dictionary<ElementId, GlbMaterial> _materials = [];

    /// <summary>
    /// Parameters that drive each material, first-listed winning. Read once, not per face.
    /// </summary>
    private readonly Dictionary<ElementId, List<string>> _materialParameters = [];

    /// <summary>Combinations of driving parameters seen on one material.</summary>
    private readonly HashSet<string> _sharedMaterials = [];

    /// <summary>
    /// Material parameters are read once, here and before Run, so the family type current at
    /// construction decides which material each parameter holds.
    /// </summary>
    public FamilyExporter(Document document, View3D view)
    {
        _document = document;
        _view = view;
        ReadMaterialParameters();
    }

    /// <summary>
    /// The material parameters of the current family type. Family
    /// parameters live on the FamilyManager, not on the geometry, so they are
    /// read once rather than on every face.
    /// </summary>
    private void ReadMaterialParameters()
    {
        // Nothing is read outside a family document or when there is no current type; every part
        // is then named by subcategory or category.
        if (!_document.IsFamilyDocument)
            return;
        var manager = _document.FamilyManager;
        var type = manager.CurrentType;
        if (type == null)
            return;
        foreach (FamilyParameter p in manager.Parameters)
        {
            if (p.Definition.GetDataType() != SpecTypeId.Reference.Material)
                continue;
            // The current type's value is the material element id, and unset parameters are
            // skipped. Two parameters holding the same material share one list under that id.
            var id = type.AsElementId(p);
            if (id == null || id == ElementId.InvalidElementId)
                continue;
            if (!_materialParameters.TryGetValue(id, out var names))
                _materialParameters[id] = names = [];
            names.Add(p.Definition.Name);
        }
        // FamilyManager.Parameters has no defined order, so the names are
        // sorted to make the first pick stable.
        foreach (var names in _materialParameters.Values)
            names.Sort(StringComparer.CurrentCultureIgnoreCase);
    }

    /// <summary>
    /// The parameter that paints this element, if its whole body is painted by one.
    /// </summary>
    private string LinkedMaterialParameter(Element element)
    {
        // Nested family instances get no linked name, so their faces are named per material. A
        // non-null result names every face and mesh of the element, nested geometry included, and
        // skips the per-material lookup.
        if (!_document.IsFamilyDocument || element is FamilyInstance)
            return null;
        var link = element.get_Parameter(BuiltInParameter.MATERIAL_ID_PARAM);
        if (link == null)
            return null;
        // An ArgumentException from the lookup is treated as having no linked parameter.
        try
        {
            return _document.FamilyManager.GetAssociatedFamilyParameter(link)?.Definition.Name;
        }
        catch (Autodesk.Revit.Exceptions.ArgumentException)
        {
            return null;
        }
    }

    /// <summary>The standing parameter that drives this material, recording a combination.</summary>
    private string MaterialParameterFor(ElementId material)
    {
        // names is sorted, so names[0] comes first alphabetically. Example: Frame and Glass
        // holding one material record 'Frame, Glass' once in the set and return Frame. A
        // combination is recorded only when a face reaches this lookup, that is, when its element
        // had no linked parameter.
        if (material == null || !_materialParameters.TryGetValue(material, out var names))
            return null;
        if (names.Count > 1)
            _sharedMaterials.Add(string.Join(", ", names));
        return names[0];
    }

    public void Run()
    {
        // Passing the view makes get_Geometry return the view's version of each element.
        var options = new Options
        {
            View = _view,
            // Nothing here uses topology references.
            ComputeReferences = false,
        };
        foreach (var element in new FilteredElementCollector(_document, _view.Id).WhereElementIsNotElementType())
        {
            if (!ShouldExport(element))
                continue;
            // The count is taken before the geometry is read, so Elements includes elements that
            // are later skipped. A failure partway through an element leaves the surfaces it
            // already added in File.
            Elements++;
            try
            {
                var geometry = element.get_Geometry(options);
                if (geometry != null)
                    AddGeometry(geometry, element, LinkedMaterialParameter(element));
            }
            catch (Autodesk.Revit.Exceptions.ApplicationException)
            {
                SkippedElements++;
            }
        }
    }

    /// <summary>
    /// Whether an element is exported at all: a model element or an import,
    /// visible in the view, not a sample host and not an open form.
    /// </summary>
    private bool ShouldExport(Element element)
    {
        // Rejecting a null category here lets PartName and MaterialFor fall back to owner.Category
        // without a null check.
        if (element.Category == null)
            return false;
        if (element.Category.CategoryType != CategoryType.Model && element is not ImportInstance)
            return false;
        if (element.IsHidden(_view))
            return false;
        // A family drops a sample host of its own kind into its editor and
        // leaves it there. The stray one never belongs.
        if (element.Document.IsFamilyDocument && IsSampleHost(element.Category))
            return false;
        // A form that is not solid has no body to export.
        if (element is GenericForm { IsSolid: false })
            return false;
        return true;
    }

    /// <summary>Walls, floors, ceilings and roofs are document-only and never belong in a family.</summary>
    private static bool IsSampleHost(Category category) =>
        category.BuiltInCategory is BuiltInCategory.OST_Walls or BuiltInCategory.OST_Floors
            or BuiltInCategory.OST_Ceilings or BuiltInCategory.OST_Roofs;

    private void AddGeometry(GeometryElement geometry, Element owner, string linkedPart)
    {
        foreach (var obj in geometry)
        {
            // The test runs per object, and again inside each nested instance, so a hidden
            // subcategory drops only those objects while the rest of the element is exported.
            if (IsHiddenSubcategory(obj))
                continue;
            if (obj is Solid solid)
            {
                foreach (Face face in solid.Faces)
                    AddFace(face, linkedPart ?? PartName(face.MaterialElementId, solid, owner), solid, owner);
            }
            else if (obj is Mesh mesh)
            {
                AddMesh(mesh, linkedPart ?? PartName(mesh.MaterialElementId, mesh, owner), owner);
            }
            else if (obj is GeometryInstance instance)
            {
                // Nested geometry keeps the outer element as owner and keeps its linked name, so
                // category fallbacks come from the outer element.
                AddGeometry(instance.GetInstanceGeometry(), owner, linkedPart);
            }
        }
    }

    /// <summary>
    /// One face, triangulated. Positions stay index-for-index with
    /// <see cref="Mesh.Vertices"/>; the winding is swapped when the
    /// triangulation faces inward.
    /// </summary>
    private void AddFace(Face face, string part, GeometryObject solid, Element owner)
    {
        // Returns early when triangulation fails or yields no triangles.
        var mesh = face.Triangulate();
        if (mesh == null || mesh.NumTriangles == 0)
            return;
        // Positions are written for every vertex in order, so the mesh's triangle indices can be
        // used unchanged.
        var vertices = mesh.Vertices;
        var positions = new List<float>(vertices.Count * 3);
        foreach (var v in vertices)
            AddPosition(positions, v);
        var indices = new List<int>(mesh.NumTriangles * 3);
        // A triangle's own normal, against the face's, decides whether the
        // winding needs swapping.
        bool inward = FacesInward(face, mesh);
        for (int i = 0; i < mesh.NumTriangles; i++)
        {
            var tri = mesh.get_Triangle(i);
            indices.Add((int)tri.get_Index(0));
            // Swapping the second and third index reverses a triangle's winding; FacesInward makes
            // that choice once for the whole face.
            indices.Add((int)tri.get_Index(inward ? 2 : 1));
            indices.Add((int)tri.get_Index(inward ? 1 : 2));
        }
        File.AddSurface(part, MaterialFor(face.MaterialElementId, solid, owner), positions, indices);
    }

    /// <summary>Meshes are written one triangle at a time, all in the mesh's material.</summary>
    private void AddMesh(Mesh mesh, string part, Element owner)
    {
        // The material is resolved once per mesh. Each triangle becomes its own three-position
        // surface, so vertices are not shared and the winding stays as stored.
        var material = MaterialFor(mesh.MaterialElementId, mesh, owner);
        for (int i = 0; i < mesh.NumTriangles; i++)
        {
            var tri = mesh.get_Triangle(i);
            var positions = new List<float>(9);
            for (int v = 0; v < 3; v++)
                AddPosition(positions, tri.get_Vertex(v));
            File.AddSurface(part, material, positions, new[] { 0, 1, 2 });
        }
    }

    /// <summary>
    /// Tests the first non-degenerate triangle of the tessellation against the
    /// face's own normal at the triangle's centre projected onto the face.
    /// </summary>
    private static bool FacesInward(Face face, Mesh mesh)
    {
        for (int i = 0; i < mesh.NumTriangles; i++)
        {
            var tri = mesh.get_Triangle(i);
            var a = tri.get_Vertex(0);
            var b = tri.get_Vertex(1);
            var c = tri.get_Vertex(2);
            // The cross product of two edges gives the triangle's normal in its winding direction;
            // a length under 1e-12 marks a degenerate triangle, which is skipped.
            var normal = (b - a).CrossProduct(c - a);
            if (normal.GetLength() < 1e-12)
                continue;
            try
            {
                // Projects the centroid onto the face to get the UV point where the face normal is
                // read; a negative dot product means the triangulation winds against the face. A
                // null projection, an API exception or a tessellation with only degenerate
                // triangles keeps the winding as it is.
                var projection = face.Project((a + b + c) / 3);
                return projection != null && normal.DotProduct(face.ComputeNormal(projection.UVPoint)) < 0;
            }
            catch (Autodesk.Revit.Exceptions.ApplicationException)
            {
                return false;
            }
        }
        return false;
    }

    private static void AddPosition(List<float> positions, XYZ point)
    {
        // Revit's Z-up axes become Y-up: (x, y, z) maps to (x, z, -y), which is a rotation, so
        // triangle winding is preserved. Example: (1, 2, 3) feet gives about (0.3048, 0.9144,
        // -0.6096) metres.
        positions.Add((float)point.X * MetresPerFoot);
        positions.Add((float)point.Z * MetresPerFoot);
        positions.Add((float)(-point.Y) * MetresPerFoot);
    }

    /// <summary>
    /// What to call a part: the parameter that drives its material, then its
    /// object style's subcategory, then the owner's category.
    /// </summary>
    private string PartName(ElementId material, GeometryObject geometry, Element owner) =>
        MaterialParameterFor(material) ?? StyleCategory(geometry)?.Name ?? owner.Category.Name;

    /// <summary>
    /// Whether this object's object style is a subcategory hidden in the view.
    /// </summary>
    private bool IsHiddenSubcategory(GeometryObject geometry)
    {
        // An object without a graphics-style subcategory is never hidden by this test, and an
        // ArgumentException from the view also counts as visible.
        var category = StyleCategory(geometry);
        if (category == null)
            return false;
        try
        {
            return _view.GetCategoryHidden(category.Id);
        }
        catch (Autodesk.Revit.Exceptions.ArgumentException)
        {
            return false;
        }
    }

    /// <summary>The subcategory an object's object style belongs to, when it has one.</summary>
    private Category StyleCategory(GeometryObject geometry) =>
        _document.GetElement(geometry.GraphicsStyleId) is GraphicsStyle style ? style.GraphicsStyleCategory : null;

    private GlbMaterial MaterialFor(ElementId faceMaterial, GeometryObject geometry, Element owner)
    {
        // An object's implied material: its own, its object style's, then
        // its category's.
        var material = _document.GetElement(faceMaterial) as Material
            ?? StyleCategory(geometry)?.Material
            ?? owner.Category.Material;
        // When no material is found, the shared default grey is returned without being cached.
        if (material == null)
            return DefaultMaterial;
        // Each material id is converted once, and later faces reuse the same GlbMaterial instance.
        if (!_materials.TryGetValue(material.Id, out var exported))
        {
            var color = material.Color;
            // Transparency from 0 to 100 becomes alpha, so 25 gives 0.75. Colour channels are
            // scaled from 0–255 to 0–1. An invalid colour takes the default grey but keeps the
            // material's name and alpha.
            double alpha = 1.0 - (material.Transparency / 100.0);
            exported = color.IsValid
                ? new GlbMaterial(material.Name, color.Red / 255.0, color.Green / 255.0, color.Blue / 255.0, alpha)
                : new GlbMaterial(material.Name, DefaultMaterial.Red, DefaultMaterial.Green, DefaultMaterial.Blue, alpha);
            _materials[material.Id] = exported;
        }
        return exported;
    }
}
