/*
 * Holds one named solid as flat point and triangle-corner lists, and splits its triangles into
 * shells joined through shared vertex indices. Shells uses union-find over vertex numbers, then
 * groups each triangle by its root.
 */
namespace JalvoBex.Revit;

/// <summary>
/// One named solid destined for its own glTF mesh node: concatenated points,
/// triangles and materials.
/// </summary>
internal sealed class GlbObject
{
    public string Name { get; set; } = "";
    public List<double> Points { get; } = new();
    public List<int> Corners { get; } = new();            // 3 per triangle
    public List<GlbMaterial> Materials { get; } = new();
    public int TriangleCount => Corners.Count / 3;

    /// <summary>Groups triangle indices into shells connected through shared vertices.</summary>
    public List<List<int>> Shells()
    {
        int vertices = Points.Count / 3;
        var parent = new int[vertices];
        for (int i = 0; i < vertices; i++) { parent[i] = i; }
        // Path halving: each step points a vertex at its grandparent, keeping later lookups short.
        int Find(int i) { while (parent[i] != i) { i = parent[i] = parent[parent[i]]; } return i; }
        // Joins each triangle's corners under the first corner's root: (0,1,2) and (2,3,4) share
        // vertex 2 and form one shell, while (5,6,7) stays apart.
        for (int t = 0; t + 2 < Corners.Count; t += 3)
        {
            int root = Find(Corners[t]);
            parent[Find(Corners[t + 1])] = root;
            parent[Find(Corners[t + 2])] = root;
        }
        var groups = new Dictionary<int, List<int>>();
        for (int i = 0; i < TriangleCount; i++)
        {
            // After merging, all three corners share a root, so the first corner decides the
            // shell; unused vertices yield no shell.
            int root = Find(Corners[i * 3]);
            if (!groups.TryGetValue(root, out var shell)) { groups[root] = shell = new List<int>(); }
            shell.Add(i);
        }
        return groups.Values.ToList();
    }
}
