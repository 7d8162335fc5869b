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
        var red = new GlbMaterial("Red", 1, 0, 0, 1);
        var glass = new GlbMaterial("Glass", 0.2, 0.4, 0.8, 0.5);
        var file = new GlbFile();
        var (a, ta) = Tetrahedron(0);
        var (b, tb) = Tetrahedron(5);
        file.AddSurface("Box 1", red, a, ta);
        file.AddSurface("Box 2", glass, b, tb);

        var model = GlbModel.Read(file.ToBytes());

        Assert.Equal(2, model.Objects.Count);
        Assert.Equal(8, model.TriangleCount);
        foreach (var (name, points, material) in new[] { ("Box_1", a, red), ("Box_2", b, glass) })
        {
            var part = model.Objects.Single(o => o.Name == name);
            Assert.Equal(4, part.Points.Count / 3);
            Assert.Equal(12, part.Corners.Count);
            var read = Enumerable.Range(0, 4).Select(i => (part.Points[3 * i], part.Points[3 * i + 1], part.Points[3 * i + 2]));
            var wrote = Enumerable.Range(0, 4).Select(i => ((double)points[3 * i], (double)points[3 * i + 1], (double)points[3 * i + 2]));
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
        var ex = Assert.Throws<InvalidDataException>(() => GlbModel.Read("{\"asset\":{\"version\":\"2.0\"}}"u8.ToArray()));
        Assert.StartsWith("This is not a .glb file.", ex.Message);
    }
}
