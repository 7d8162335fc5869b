/*
 * Tests writing and reading .glb files. Objects and their materials read back as written, and text
 * that isn't .glb is refused. A family built from a .glb exports and imports again with the same
 * parts, counts and materials. Imported is shared with the family-building tests to turn .glb
 * bytes into a generic-model family.
 */
using Autodesk.Revit.DB;
using JalvoBex.Revit;

namespace JalvoBex.Tests;

public class GlbTests
{
    // A tetrahedron at an offset: four corners and four triangles.
    private static (float[] Points, int[] Triangles) Tetrahedron(float x) =>
        (new[] { x, 0, 0, x + 1, 0, 0, x, 1, 0, x, 0, 1 }, new[] { 0, 2, 1, 0, 1, 3, 0, 3, 2, 1, 2, 3 });

    [Fact]
    public void TwoObjectsWithTwoMaterialsReadBackTheSame()
    {
        // Arguments are a name, then red, green, blue and alpha; Glass is half transparent.
        var red = new GlbMaterial("Red", 1, 0, 0, 1);
        var glass = new GlbMaterial("Glass", 0.2, 0.4, 0.8, 0.5);
        var file = new GlbFile();
        var (a, ta) = Tetrahedron(0);
        var (b, tb) = Tetrahedron(5);
        // Names with spaces come back with underscores, as Box_1 and Box_2 below.
        file.AddSurface("Box 1", red, a, ta);
        file.AddSurface("Box 2", glass, b, tb);

        var model = GlbModel.Read(file.ToBytes());

        Assert.Equal(2, model.Objects.Count);
        // Four triangles for each of two tetrahedra.
        Assert.Equal(8, model.TriangleCount);
        foreach (var (name, points, material) in new[] { ("Box_1", a, red), ("Box_2", b, glass) })
        {
            var part = model.Objects.Single(o => o.Name == name);
            Assert.Equal(4, part.Points.Count / 3);
            // 12 corners are three point indices for each of four triangles, so the four points
            // are shared rather than repeated per triangle.
            Assert.Equal(12, part.Corners.Count);
            var read = Enumerable.Range(0, 4).Select(i => (part.Points[3 * i], part.Points[3 * i + 1], part.Points[3 * i + 2]));
            var wrote = Enumerable.Range(0, 4).Select(i => ((double)points[3 * i], (double)points[3 * i + 1], (double)points[3 * i + 2]));
            // Points are compared as sorted sets rounded to 4 places, because the reader may hold
            // them in another order and as floats.
            Assert.Equal(wrote.OrderBy(p => p), read.Select(p => (Math.Round(p.Item1, 4), Math.Round(p.Item2, 4), Math.Round(p.Item3, 4))).OrderBy(p => p));
            Assert.All(part.Materials, m =>
            {
                Assert.Equal(material.Name, m.Name);
                Assert.Equal(material.Red, m.Red, 3);
                Assert.Equal(material.Blue, m.Blue, 3);
                Assert.Equal(material.Alpha, m.Alpha, 3);
            });
        }
    }

    [Fact]
    public void AFileThatIsNotGlbIsRefused()
    {
        // The JSON part of glTF alone, without the binary container's header, is refused.
        var ex = Assert.Throws<InvalidDataException>(() => GlbModel.Read("{\"asset\":{\"version\":\"2.0\"}}"u8.ToArray()));
        Assert.StartsWith("This is not a .glb file.", ex.Message);
    }

    /// <summary>Builds a .glb into a new generic-model family in one transaction, as Import GLB does.</summary>
    internal static (Document Family, FamilyImporter Importer) Imported(byte[] glb)
    {
        var family = new Document("Part", isFamilyDocument: true);
        // The family is made a generic model before the import.
        family.OwnerFamily.FamilyCategory = family.Settings.Categories.get_Item(BuiltInCategory.OST_GenericModel);
        var importer = new FamilyImporter(family, GlbModel.Read(glb));
        using (var transaction = new Transaction(family, "Import .glb"))
        {
            transaction.Start();
            // Run creates elements, so it needs the open transaction, and the commit keeps them.
            importer.Run();
            transaction.Commit();
        }
        return (family, importer);
    }

    [Fact]
    public void AnImportedFamilyExportsAndImportsAgainWithItsPartsAndMaterials()
    {
        var red = new GlbMaterial("Red", 1, 0, 0, 1);
        var file = new GlbFile();
        var (a, ta) = Tetrahedron(0);
        var (b, tb) = Tetrahedron(5);
        file.AddSurface("Box 1", red, a, ta);
        file.AddSurface("Box 2", new GlbMaterial("Glass", 0.2, 0.4, 0.8, 0.5), b, tb);
        // One loose triangle closes nothing, so it can only be a surface.
        file.AddSurface("Sheet", red, new float[] { 0, 3, 0, 1, 3, 0, 0, 3, 1 }, new[] { 0, 1, 2 });
        var (family, first) = Imported(file.ToBytes());
        Assert.Equal((2, 1, 0, true), (first.Solids, first.Surfaces, first.Failed, first.UsedSubcategories));

        // A 3D view is added for the exporter to work from.
        var exporter = new FamilyExporter(family, family.Add(new View3D { Name = "View 1", ViewType = ViewType.ThreeD }));
        exporter.Run();
        Assert.Equal(new[] { "Box_1", "Box_2", "Sheet" }, exporter.File.PartNames);
        // 9 triangles: 4 + 4 for the tetrahedra and 1 for the sheet.
        Assert.Equal(9, exporter.File.TriangleCount);

        var exported = exporter.File.ToBytes();
        var model = GlbModel.Read(exported);
        var glass = model.Objects.Single(o => o.Name == "Box_2");
        // The glass part still has 4 points and 4 triangles, so export didn't split shared
        // corners; its least x of 5.0 shows that the offset survived.
        Assert.Equal((4, 4), (glass.Points.Count / 3, glass.TriangleCount));
        Assert.Equal(5.0, glass.Points.Where((_, i) => i % 3 == 0).Min(), 4);
        Assert.All(glass.Materials, m => Assert.Equal(("Glass", 0.5), (m.Name, Math.Round(m.Alpha, 2))));
        var (again, second) = Imported(exported);
        Assert.Equal((2, 1, 0), (second.Solids, second.Surfaces, second.Failed));
        // Red is used by Box 1 and by the sheet but comes back as one material, so the second
        // import has two in all.
        Assert.Equal(new[] { "Glass", "Red" }, new FilteredElementCollector(again).OfClass(typeof(Material)).Select(m => m.Name).Order());
    }
}
