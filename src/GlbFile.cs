/*
 * Collects triangle surfaces by cleaned part name and material, then packs them into one binary
 * glTF (GLB) byte array. AddSurface merges each surface's positions, area-weighted normals and
 * rebased indices into the primitive for its part and material. ToBytes writes every primitive
 * into one binary buffer, builds matching JSON accessors, views, meshes and nodes, and Package
 * wraps JSON and buffer together. Positions are stored relative to each part's bounds centre,
 * which becomes the node translation.
 */
using System.Text;

namespace JalvoBex.Revit;

/// <summary>GLB writer for surface tessellations. Each named part stays a separate mesh node.</summary>
internal sealed class GlbFile
{
    /// <summary>
    /// Keys are cleaned names compared case-insensitively, so "Wall 1", "wall-1" and "WALL_1" all
    /// land in one part.
    /// </summary>
    private readonly Dictionary<string, Part> _parts = new(StringComparer.OrdinalIgnoreCase);
    public IEnumerable<string> PartNames => _parts.Keys.OrderBy(n => n, StringComparer.OrdinalIgnoreCase);
    public int TriangleCount { get; private set; }

    public void AddSurface(string partName, GlbMaterial material, IList<float> positions, IList<int> triangles)
    {
        // Empty input creates no part, so every stored part has vertices and Centre never returns
        // its MaxValue/MinValue seeds.
        if (positions.Count == 0 || triangles.Count == 0) { return; }
        string clean = CleanPartName(partName);
        if (!_parts.TryGetValue(clean, out Part? part)) { _parts[clean] = part = new Part(); }
        if (!part.Primitives.TryGetValue(material, out Primitive? primitive))
        {
            part.Primitives[material] = primitive = new Primitive();
        }
        // Incoming indices are local to this surface, so they are shifted past the vertices
        // already stored: with 12 floats (4 vertices) present, surface index 0 becomes 4.
        int baseVertex = primitive.Positions.Count / 3;
        primitive.Positions.AddRange(positions);
        // Normals are smoothed within this surface only; a vertex duplicated in another surface is
        // not averaged with it.
        primitive.Normals.AddRange(SmoothNormals(positions, triangles));
        foreach (int index in triangles) { primitive.Indices.Add(baseVertex + index); }
        TriangleCount += triangles.Count / 3;
    }

    /// <summary>
    /// Letters and digits are kept and each run of other characters becomes one underscore, dropped
    /// at either end: " Wall - Basic 200" gives "Wall_Basic_200", and null or symbols only give
    /// "Part".
    /// </summary>
    public static string CleanPartName(string name)
    {
        var sb = new StringBuilder();
        foreach (char c in name ?? "")
        {
            if (char.IsLetterOrDigit(c)) { sb.Append(c); }
            else if (sb.Length > 0 && sb[sb.Length - 1] != '_') { sb.Append('_'); }
        }
        string clean = sb.ToString().TrimEnd('_');
        return clean.Length > 0 ? clean : "Part";
    }

    public byte[] ToBytes()
    {
        using var mem = new MemoryStream(); using var writer = new BinaryWriter(mem);
        // One material list for all parts; each primitive refers to its material by position here,
        // found through GlbMaterial's own equality.
        List<GlbMaterial> materials = _parts.Values.SelectMany(p => p.Primitives.Keys).Distinct().ToList();
        var views = new List<string>(); var accessors = new List<string>();
        var meshes = new List<string>(); var nodes = new List<string>();
        // Meshes and nodes are appended together, so node i points to mesh i and the scene lists
        // every node.
        foreach (var entry in _parts.OrderBy(p => p.Key, StringComparer.OrdinalIgnoreCase))
        {
            // All primitives of a part share one centre, so they stay aligned once the node
            // translation adds it back.
            float[] centre = Centre(entry.Value); var prims = new List<string>();
            foreach (var prim in entry.Value.Primitives)
            {
                int position = AddPositions(writer, views, accessors, prim.Value.Positions, centre);
                int normal = AddNormals(writer, views, accessors, prim.Value.Normals);
                int indices = AddIndices(writer, views, accessors, prim.Value.Indices, prim.Value.Positions.Count / 3);
                prims.Add($"{{\"attributes\":{{\"POSITION\":{position},\"NORMAL\":{normal}}},\"indices\":{indices},\"material\":{materials.IndexOf(prim.Key)}}}");
            }
            meshes.Add($"{{\"name\":{Quote(entry.Key)},\"primitives\":[{string.Join(",", prims)}]}}");
            nodes.Add($"{{\"name\":{Quote(entry.Key)},\"mesh\":{meshes.Count - 1},\"translation\":[{Number(centre[0])},{Number(centre[1])},{Number(centre[2])}]}}");
        }
        // Flush so mem.Length includes every written byte before it becomes the buffer length.
        writer.Flush();
        string json = "{\"asset\":{\"version\":\"2.0\",\"generator\":\"JalvoBex Revit plugin\"}," +
            "\"scene\":0,\"scenes\":[{\"nodes\":[" + string.Join(",", Enumerable.Range(0, nodes.Count)) + "]}]," +
            "\"nodes\":[" + string.Join(",", nodes) + "]," +
            "\"meshes\":[" + string.Join(",", meshes) + "]," +
            "\"materials\":[" + string.Join(",", materials.Select(MaterialJson)) + "]," +
            "\"accessors\":[" + string.Join(",", accessors) + "]," +
            "\"bufferViews\":[" + string.Join(",", views) + "]," +
            $"\"buffers\":[{{\"byteLength\":{mem.Length}}}]}}";
        return Package(Encoding.UTF8.GetBytes(json), mem.ToArray());
    }

    private static float[] SmoothNormals(IList<float> p, IList<int> triangles)
    {
        // One area-weighted normal per surface vertex.
        double[] sums = new double[p.Count];
        for (int t = 0; t + 2 < triangles.Count; t += 3)
        {
            int a = triangles[t] * 3;
            int b = triangles[t + 1] * 3;
            int c = triangles[t + 2] * 3;
            double ex = p[b] - p[a], ey = p[b + 1] - p[a + 1], ez = p[b + 2] - p[a + 2];
            double fx = p[c] - p[a], fy = p[c + 1] - p[a + 1], fz = p[c + 2] - p[a + 2];
            // The edge cross product has length twice the triangle's area, so adding it
            // unnormalised weights larger faces more.
            double nx = ey * fz - ez * fy, ny = ez * fx - ex * fz, nz = ex * fy - ey * fx;
            foreach (int corner in new[] { a, b, c })
            { sums[corner] += nx; sums[corner + 1] += ny; sums[corner + 2] += nz; }
        }
        var normals = new float[p.Count];
        for (int i = 0; i < p.Count; i += 3)
        {
            double length = Math.Sqrt(sums[i] * sums[i] + sums[i + 1] * sums[i + 1] + sums[i + 2] * sums[i + 2]);
            // A zero sum, from degenerate triangles or a vertex no triangle uses, falls back to
            // unit Y.
            if (length < 1e-12) { normals[i + 1] = 1f; continue; }
            normals[i] = (float)(sums[i] / length);
            normals[i + 1] = (float)(sums[i + 1] / length);
            normals[i + 2] = (float)(sums[i + 2] / length);
        }
        return normals;
    }

    /// <summary>
    /// Midpoint of the axis-aligned bounds over all primitives, with i % 3 picking the axis: x from
    /// 2 to 10 gives 6.
    /// </summary>
    private static float[] Centre(Part part)
    {
        double[] min = [double.MaxValue, double.MaxValue, double.MaxValue];
        double[] max = [double.MinValue, double.MinValue, double.MinValue];
        foreach (Primitive primitive in part.Primitives.Values)
        {
            for (int i = 0; i < primitive.Positions.Count; i++)
            {
                min[i % 3] = Math.Min(min[i % 3], primitive.Positions[i]);
                max[i % 3] = Math.Max(max[i % 3], primitive.Positions[i]);
            }
        }
        return [(float)((min[0] + max[0]) / 2), (float)((min[1] + max[1]) / 2), (float)((min[2] + max[2]) / 2)];
    }

    private static int AddPositions(BinaryWriter writer, List<string> views, List<string> accessors,
        List<float> positions, float[] centre)
    {
        float[] min = [float.MaxValue, float.MaxValue, float.MaxValue];
        float[] max = [float.MinValue, float.MinValue, float.MinValue];
        int view = StartView(writer, views, 34962, positions.Count * 4);
        for (int i = 0; i < positions.Count; i++)
        {
            // Min and max come from the shifted values actually written, so they describe the
            // stored data, not world positions.
            float offset = positions[i] - centre[i % 3];
            min[i % 3] = Math.Min(min[i % 3], offset); max[i % 3] = Math.Max(max[i % 3], offset);
            writer.Write(offset);
        }
        accessors.Add($"{{\"bufferView\":{view},\"componentType\":5126,\"count\":{positions.Count / 3},\"type\":\"VEC3\"," +
            $"\"min\":[{Number(min[0])},{Number(min[1])},{Number(min[2])}],\"max\":[{Number(max[0])},{Number(max[1])},{Number(max[2])}]}}");
        return accessors.Count - 1;
    }

    private static int AddNormals(BinaryWriter writer, List<string> views, List<string> accessors, List<float> normals)
    {
        int view = StartView(writer, views, 34962, normals.Count * 4);
        foreach (float value in normals) { writer.Write(value); }
        accessors.Add($"{{\"bufferView\":{view},\"componentType\":5126,\"count\":{normals.Count / 3},\"type\":\"VEC3\"}}");
        return accessors.Count - 1;
    }

    private static int AddIndices(BinaryWriter writer, List<string> views, List<string> accessors,
        List<int> indices, int vertexCount)
    {
        // Up to 65535 vertices fit 2-byte unsigned indices; 70000 vertices force 4-byte indices.
        bool smallIndices = vertexCount <= ushort.MaxValue;
        int view = StartView(writer, views, 34963, indices.Count * (smallIndices ? 2 : 4));
        foreach (int index in indices)
        {
            if (smallIndices) { writer.Write((ushort)index); } else { writer.Write((uint)index); }
        }
        // Nine 2-byte indices end at 18 bytes, so zeros align the next view to 4 bytes while
        // byteLength stays 18; float views are already aligned.
        Pad(writer);
        accessors.Add($"{{\"bufferView\":{view},\"componentType\":{(smallIndices ? 5123 : 5125)},\"count\":{indices.Count},\"type\":\"SCALAR\"}}");
        return accessors.Count - 1;
    }

    private static int StartView(BinaryWriter writer, List<string> views, int target, int length)
    {
        // The view's byteOffset is the stream position before its data is written, so pending
        // bytes are flushed first.
        writer.Flush();
        views.Add($"{{\"buffer\":0,\"byteOffset\":{writer.BaseStream.Position},\"byteLength\":{length},\"target\":{target}}}");
        return views.Count - 1;
    }

    private static void Pad(BinaryWriter writer)
    {
        writer.Flush();
        while (writer.BaseStream.Position % 4 != 0) { writer.Write((byte)0); }
    }

    private static string MaterialJson(GlbMaterial m)
    {
        // Any alpha below 1 switches blending on; opaque materials leave alphaMode out.
        string transparent = m.Alpha < 1 ? ",\"alphaMode\":\"BLEND\"" : "";
        return $"{{\"name\":{Quote(m.Name)},\"doubleSided\":true{transparent}," +
            $"\"pbrMetallicRoughness\":{{" +
            $"\"baseColorFactor\":[{Number(ToLinear(m.Red))},{Number(ToLinear(m.Green))},{Number(ToLinear(m.Blue))},{Number(m.Alpha)}]," +
            "\"metallicFactor\":0,\"roughnessFactor\":0.8}}";
    }

    /// <summary>
    /// Converts an sRGB channel in 0..1 to linear: 0.5 becomes about 0.214, and values up to
    /// 0.04045 use the straight segment.
    /// </summary>
    private static double ToLinear(double value) => value <= 0.04045 ? value / 12.92 : Math.Pow((value + 0.055) / 1.055, 2.4);

    private static byte[] Package(byte[] json, byte[] body)
    {
        // Chunk lengths must be multiples of four: a 101-byte JSON gets 3 padding bytes, which are
        // spaces so the text stays valid JSON.
        int jsonPadding = (4 - json.Length % 4) % 4, bodyPadding = (4 - body.Length % 4) % 4;
        int total = 12 + 8 + json.Length + jsonPadding + 8 + body.Length + bodyPadding;
        using var mem = new MemoryStream(total); using var writer = new BinaryWriter(mem);
        writer.Write(0x46546C67); writer.Write(2); writer.Write(total);
        writer.Write(json.Length + jsonPadding); writer.Write(0x4E4F534A); writer.Write(json);
        for (int i = 0; i < jsonPadding; i++) { writer.Write((byte)0x20); }
        writer.Write(body.Length + bodyPadding); writer.Write(0x004E4942); writer.Write(body);
        for (int i = 0; i < bodyPadding; i++) { writer.Write((byte)0); }
        writer.Flush(); return mem.ToArray();
    }

    /// <summary>
    /// "R" round-trips the value and the invariant culture keeps '.' as the decimal separator on
    /// any locale, as JSON requires.
    /// </summary>
    private static string Number(double value) => value.ToString("R", System.Globalization.CultureInfo.InvariantCulture);
    private static string Number(float value) => value.ToString("R", System.Globalization.CultureInfo.InvariantCulture);

    private static string Quote(string text)
    {
        var sb = new StringBuilder("\"");
        foreach (char c in text)
        {
            if (c == '"' || c == '\\') { sb.Append('\\').Append(c); }
            else if (c < 32) { sb.Append("\\u").Append(((int)c).ToString("x4", System.Globalization.CultureInfo.InvariantCulture)); }
            else { sb.Append(c); }
        }
        return sb.Append('"').ToString();
    }

    /// <summary>
    /// Each material maps to one primitive, so all of a part's surfaces with the same material
    /// merge into one draw.
    /// </summary>
    private sealed class Part { public Dictionary<GlbMaterial, Primitive> Primitives { get; } = new(); }
    private sealed class Primitive
    {
        public List<float> Positions { get; } = new(); public List<float> Normals { get; } = new();
        public List<int> Indices { get; } = new();
    }
}
