/*
 * Parses a binary glTF byte array into parts, each holding welded scene-space points, triangle
 * corner indices and one material per triangle. Read runs Load, which splits the bytes into JSON
 * and binary chunks, deserialises the JSON into the private contract classes, refuses required
 * compression extensions, converts materials, then walks the node tree from its roots. Visit
 * carries transforms down the tree and keeps a part for each mesh node that yields triangles.
 * AddPrimitive fetches numbers through ReadNumbers, transforms and welds points, and drops
 * collapsed or repeated triangles. Broken structure raises InvalidDataException with advice, while
 * unsupported primitives only raise SkippedSurfaces.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace JalvoBex.Revit
{
    // A binary glTF file parsed into flat point and triangle lists. Plain
    // buffers named by the accessors are read; compressed files are refused
    // with a plain-language explanation.
    internal sealed class GlbModel
    {
        /// <summary>
        /// Grid size for welding: coordinates are divided by it and rounded, so points in one cell
        /// share an index. For example x = 1.000004 gives 100000.4, rounded to 100000, the same key
        /// as x = 1.0; x = 1.000006 rounds to 100001 and stays separate.
        /// </summary>
        private const double WeldStep = 0.00001;
        /// <summary>
        /// Deepest child level Visit follows; depth 0 is a root, so up to 65 levels are walked, and
        /// a children list that loops back to an ancestor stops here instead of recursing without
        /// end.
        /// </summary>
        private const int MaxDepth = 64;

        /// <summary>
        /// Deserialised JSON chunk; set once in Load and read by every later step.
        /// </summary>
        private Document _file;
        /// <summary>
        /// First binary chunk, or null when there is none; ReadNumbers treats a null body as damage
        /// once an accessor needs it.
        /// </summary>
        private byte[] _body;
        /// <summary>
        /// Converted materials indexed like the JSON materials list; filled before Visit because
        /// AddPrimitive looks them up here.
        /// </summary>
        private GlbMaterial[] _materials;

        public List<GlbObject> Objects { get; } = new List<GlbObject>();
        /// <summary>
        /// Summed across parts on each access rather than stored.
        /// </summary>
        public int TriangleCount => Objects.Sum(o => o.TriangleCount);
        /// <summary>
        /// Counts primitives left out (non-triangle mode, no position attribute, or a layout
        /// ReadNumbers declines), not triangles.
        /// </summary>
        public int SkippedSurfaces { get; private set; }
        public bool HasTextures { get; private set; }

        /// <summary>
        /// Load runs before the instance is returned, so a caller never holds a half-read model,
        /// and every InvalidDataException escapes from here.
        /// </summary>
        public static GlbModel Read(byte[] bytes)
        {
            var model = new GlbModel();
            model.Load(bytes);
            return model;
        }

        private void Load(byte[] bytes)
        {
            // Fewer than 20 bytes can't hold the 12-byte header plus one 8-byte chunk header. The
            // magic test comes first so unrelated files get the export advice rather than the
            // damage message.
            if (bytes.Length < 20 || BitConverter.ToUInt32(bytes, 0) != 0x46546C67)
                throw new InvalidDataException(
                    "This is not a .glb file. In Blender, choose File > Export > glTF 2.0 and set Format to glTF Binary (.glb).");
            if (BitConverter.ToUInt32(bytes, 4) != 2)
                throw new InvalidDataException("This .glb file uses an old version of the format. Export it again from a current Blender.");

            byte[] structure = null;
            // Chunks start after the 12-byte header; the total length stored in that header is not
            // consulted, and the loop walks until fewer than 8 bytes remain.
            long position = 12;
            while (position + 8 <= bytes.Length)
            {
                // Each chunk opens with a 4-byte length and a 4-byte kind; the length is held as
                // long so the bounds sum below can't overflow.
                long size = BitConverter.ToUInt32(bytes, (int)position);
                uint kind = BitConverter.ToUInt32(bytes, (int)position + 4);
                position += 8;
                // Example: in a 100-byte file, a chunk at 12 claiming 200 bytes gives 20 + 200 >
                // 100 and is refused before slicing.
                if (position + size > bytes.Length)
                    throw Damaged();
                // Only the first JSON and first BIN chunks are kept; repeats and unknown kinds are
                // stepped over by their size.
                if (kind == 0x4E4F534A && structure == null) // JSON
                    structure = Slice(bytes, position, size);
                else if (kind == 0x004E4942 && _body == null) // BIN
                    _body = Slice(bytes, position, size);
                position += size;
            }
            if (structure == null)
                throw Damaged();

            // Malformed JSON surfaces as SerializationException and gets the same damage message
            // as a broken chunk layout.
            try
            {
                // Simple dictionary format lets a JSON object such as "attributes" fill
                // Primitive's Dictionary<string, int>.
                var settings = new DataContractJsonSerializerSettings { UseSimpleDictionaryFormat = true };
                using (var stream = new MemoryStream(structure))
                    _file = (Document)new DataContractJsonSerializer(typeof(Document), settings).ReadObject(stream);
            }
            catch (SerializationException)
            {
                throw Damaged();
            }
            if (_file == null)
                throw Damaged();

            // Each required extension name gets a case-insensitive substring test, so any name
            // containing one of the three words is refused before geometry is read. Only
            // extensionsRequired is checked; merely used extensions pass.
            if ((_file.ExtensionsRequired ?? new List<string>()).FirstOrDefault(e =>
                    e.IndexOf("draco", StringComparison.OrdinalIgnoreCase) >= 0
                    || e.IndexOf("meshopt", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        e.IndexOf("quantization", StringComparison.OrdinalIgnoreCase) >= 0) != null)
                throw new InvalidDataException(
                    "This file is compressed, which can't be read. In Blender's export settings, turn off Compression under Data > Mesh and export again.");

            // Select's index overload passes each material's position for fallback names, e.g.
            // "Material 1" for index 0; null entries still become a grey material.
            _materials = (_file.Materials ?? new List<MaterialInfo>()).Select(ReadMaterial).ToArray();

            var nodes = _file.Nodes ?? new List<Node>();
            // Each root starts from identity; a node reachable from several roots or parents is
            // visited each time and yields a part per visit.
            foreach (int root in RootNodes(nodes))
                Visit(nodes, root, Identity(), 0);
        }

        private IEnumerable<int> RootNodes(List<Node> nodes)
        {
            // The scene named by "scene", defaulting to index 0, supplies the roots when it exists
            // and lists nodes.
            var scenes = _file.Scenes ?? new List<Scene>();
            int active = _file.Scene ?? 0;
            if (active >= 0 && active < scenes.Count && scenes[active] != null && scenes[active].Nodes != null)
                return scenes[active].Nodes;
            // Fallback when no usable scene exists: every node that no node lists as a child is a
            // root. Example: nodes 0..3 where node 0 lists children 1 and 2 give roots 0 and 3.
            var children = new HashSet<int>(nodes.Where(n => n != null && n.Children != null)
                .SelectMany(n => n.Children));
            return Enumerable.Range(0, nodes.Count).Where(i => !children.Contains(i));
        }

        private void Visit(List<Node> nodes, int index, double[] parent, int depth)
        {
            // Bad indices and null nodes are skipped quietly rather than treated as damage.
            if (index < 0 || index >= nodes.Count || nodes[index] == null || depth > MaxDepth)
                return;
            Node node = nodes[index];
            // Multiply(parent, local) applies the node's own transform first, then its ancestors',
            // so points end in scene coordinates.
            double[] matrix = Multiply(parent, LocalMatrix(node));
            var meshes = _file.Meshes ?? new List<Mesh>();
            if (node.Mesh != null && node.Mesh >= 0 && node.Mesh < meshes.Count && meshes[node.Mesh.Value] != null)
            {
                Mesh mesh = meshes[node.Mesh.Value];
                // Name falls back from node name to mesh name to a running number; Objects.Count
                // counts only parts kept so far, so the numbers stay consecutive.
                var part = new GlbObject { Name = FirstName(node.Name, mesh.Name, "Part " + (Objects.Count + 1)) };
                // Weld map and seen set are shared by all primitives of this node, so points and
                // triangles merge across primitives of one part but never between parts.
                var weld = new Dictionary<PointKey, int>();
                var seen = new HashSet<TriangleKey>();
                foreach (Primitive primitive in mesh.Primitives ?? new List<Primitive>())
                    AddPrimitive(part, primitive, matrix, weld, seen);
                // A part whose primitives were all skipped or collapsed is dropped.
                if (part.TriangleCount > 0)
                    Objects.Add(part);
            }
            // Children inherit this node's accumulated matrix even when the node has no mesh.
            foreach (int child in node.Children ?? new List<int>())
                Visit(nodes, child, matrix, depth + 1);
        }

        private void AddPrimitive(GlbObject target, Primitive primitive, double[] matrix,
            Dictionary<PointKey, int> weld, HashSet<TriangleKey> seen)
        {
            if (primitive == null)
                return;
            // A missing mode counts as 4, so primitives without a mode are read; any other value
            // is counted and skipped.
            if ((primitive.Mode ?? 4) != 4 || primitive.Attributes == null
                || !primitive.Attributes.TryGetValue("POSITION", out int position))
            {
                // Lines, points, and face-less meshes can't make walls or roofs.
                SkippedSurfaces++;
                return;
            }
            // Positions must be float VEC3; null means a layout ReadNumbers declines, counted as
            // skipped rather than damage.
            double[] positions = ReadNumbers(position, 3, true);
            if (positions == null)
            {
                SkippedSurfaces++;
                return;
            }
            // Without an indices accessor, points are used in order, three per triangle: 7 points
            // give triangles (0,1,2) and (3,4,5), and point 6 is left out by the loop's i + 2
            // bound.
            int[] corners;
            if (primitive.Indices != null)
            {
                double[] read = ReadNumbers(primitive.Indices.Value, 1, false);
                if (read == null)
                {
                    SkippedSurfaces++;
                    return;
                }
                // Index values arrive as doubles and are cast back; the range test in the triangle
                // loop catches any past the positions.
                corners = read.Select(v => (int)v).ToArray();
            }
            else
                corners = Enumerable.Range(0, positions.Length / 3).ToArray();

            // An absent or out-of-range material index gives null, stored per triangle like any
            // other material.
            GlbMaterial material = primitive.Material != null && primitive.Material >= 0 && primitive.Material < _materials.Length
                ? _materials[primitive.Material.Value] : null;
            int pointCount = positions.Length / 3;
            // A negative determinant of the upper 3x3 means the accumulated transform flips an odd
            // number of axes.
            bool mirrored = Determinant(matrix) < 0;
            // mapped[i] is the welded index in target.Points for source point i; points used by no
            // triangle are still stored.
            var mapped = new int[pointCount];
            for (int i = 0; i < pointCount; i++)
            {
                // Column-major layout: elements 12 to 14 hold the translation, as built by
                // LocalMatrix.
                double sx = positions[i * 3], sy = positions[i * 3 + 1], sz = positions[i * 3 + 2];
                double x = matrix[0] * sx + matrix[4] * sy + matrix[8] * sz + matrix[12];
                double y = matrix[1] * sx + matrix[5] * sy + matrix[9] * sz + matrix[13];
                double z = matrix[2] * sx + matrix[6] * sy + matrix[10] * sz + matrix[14];
                // The sum is NaN or infinite whenever any coordinate is, so one test covers all
                // three.
                if (double.IsNaN(x + y + z) || double.IsInfinity(x + y + z))
                    throw Damaged();
                var key = new PointKey(Math.Round(x / WeldStep), Math.Round(y / WeldStep), Math.Round(z / WeldStep));
                if (!weld.TryGetValue(key, out int id))
                {
                    // The new id equals the count of points already stored, since Points keeps
                    // three doubles per point.
                    weld[key] = id = target.Points.Count / 3;
                    target.Points.Add(x); target.Points.Add(y); target.Points.Add(z);
                }
                mapped[i] = id;
            }
            for (int i = 0; i + 2 < corners.Length; i += 3)
            {
                int a = corners[i], b = corners[i + 1], c = corners[i + 2];
                // An out-of-range corner is damage and aborts the whole read rather than skipping
                // the triangle.
                if (a < 0 || b < 0 || c < 0 || a >= pointCount || b >= pointCount || c >= pointCount)
                    throw Damaged();
                // Coordinates change a mirrored model's direction, so keep
                // every triangle facing the way it did in Blender.
                int first = mapped[a], second = mapped[mirrored ? c : b], third = mapped[mirrored ? b : c];
                // Drops triangles collapsed by welding and ones already in this part in any corner
                // order or facing; the first wins. seen.Add runs last, so collapsed triangles
                // never enter the set.
                if (first == second || second == third || first == third || !seen.Add(new TriangleKey(first, second, third)))
                    continue;
                // Corners gains three entries and Materials one per kept triangle, so triangle t
                // uses Corners[3t..3t+2] and Materials[t].
                target.Corners.Add(first); target.Corners.Add(second); target.Corners.Add(third);
                target.Materials.Add(material);
            }
        }

        // Reads a positions or indices accessor. Sparse overlays and unusual
        // storage layouts are skipped, not guessed.
        private double[] ReadNumbers(int accessorIndex, int width, bool floatsOnly)
        {
            // References outside the file throw Damaged, while valid but unsupported layouts
            // return null so the caller only counts a skipped surface.
            var accessors = _file.Accessors ?? new List<Accessor>();
            var views = _file.BufferViews ?? new List<BufferView>();
            if (accessorIndex < 0 || accessorIndex >= accessors.Count || accessors[accessorIndex] == null)
                throw Damaged();
            Accessor a = accessors[accessorIndex];
            // Width 3 is used only for positions, width 1 only for indices.
            string expected = width == 3 ? "VEC3" : "SCALAR";
            if (a.Type != expected || a.Sparse != null || a.BufferView == null)
                return null;
            if (a.BufferView < 0 || a.BufferView >= views.Count || views[a.BufferView.Value] == null || _body == null)
                throw Damaged();
            BufferView view = views[a.BufferView.Value];
            if (view.Buffer != 0)
                return null;
            int widthOfComponent;
            switch (a.ComponentType)
            {
                case 5126: widthOfComponent = 4; break; // float
                case 5121: widthOfComponent = 1; break; // byte
                case 5123: widthOfComponent = 2; break; // ushort
                case 5125: widthOfComponent = 4; break; // uint (indices only)
                default: return null;
            }
            // Positions must be floats and indices must not be; float indices or byte positions
            // return null.
            if (floatsOnly != (a.ComponentType == 5126))
                return null;

            // A zero or missing stride means tightly packed: a float VEC3 gives 12 bytes per
            // element, a ushort scalar 2.
            long stride = view.ByteStride != null && view.ByteStride > 0 ? view.ByteStride.Value : widthOfComponent * width;
            long start = (long)view.ByteOffset + a.ByteOffset;
            long count = a.Count;
            if (count < 0 || start < 0 || stride < widthOfComponent * width)
                throw Damaged();
            // Tests the end of the last element, not count times stride, since the last needs no
            // padding. Example: 10 float VEC3 elements at offset 0 with stride 12 need 9 * 12 + 12
            // = 120 bytes. A count of 0 skips the test and returns an empty array.
            if (count > 0 && start + (count - 1) * stride + (long)widthOfComponent * width > _body.Length)
                throw Damaged();

            var result = new double[count * width];
            for (long i = 0; i < count; i++)
                for (int j = 0; j < width; j++)
                {
                    // The bounds test above keeps every address within the body, so the cast to
                    // int fits.
                    int at = (int)(start + i * stride + j * widthOfComponent);
                    double value;
                    switch (a.ComponentType)
                    {
                        case 5126: value = BitConverter.ToSingle(_body, at); break;
                        case 5121: value = _body[at]; break;
                        case 5123: value = BitConverter.ToUInt16(_body, at); break;
                        // Only uint reaches default, since other component types returned null
                        // earlier.
                        default: value = BitConverter.ToUInt32(_body, at); break;
                    }
                    result[i * width + j] = value;
                }
            return result;
        }

        private GlbMaterial ReadMaterial(MaterialInfo info, int index)
        {
            // Colour starts as a fixed grey and changes only when the factor has at least three
            // entries; the grey itself is not passed through ToScreen.
            var factor = info?.Pbr?.BaseColorFactor;
            double red = 0.8, green = 0.8, blue = 0.8, alpha = 1;
            if (factor != null && factor.Count >= 3)
            {
                red = ToScreen(factor[0]);
                green = ToScreen(factor[1]);
                blue = ToScreen(factor[2]);
                if (factor.Count >= 4)
                    alpha = Clamp(factor[3]);
            }
            // A texture is only noted; the part keeps the flat factor colour.
            if (info?.Pbr?.BaseColorTexture != null)
                HasTextures = true;
            // Only use transparency the model asked for.
            if (!string.Equals(info?.AlphaMode, "BLEND", StringComparison.OrdinalIgnoreCase))
                alpha = 1;
            // glTF colors are linear light; Revit's are screen values.
            return new GlbMaterial(FirstName(info?.Name, "Material " + (index + 1)), red, green, blue, alpha);
        }

        /// <summary>
        /// Piecewise curve: very small values scale linearly, larger ones take the power branch.
        /// Example: 0.5 gives 1.055 * 0.5^(1/2.4) - 0.055 ≈ 0.735; 0.002 gives 0.002 * 12.92 ≈
        /// 0.026.
        /// </summary>
        private static double ToScreen(double value)
        {
            value = Clamp(value);
            return value <= 0.0031308 ? value * 12.92 : 1.055 * Math.Pow(value, 1 / 2.4) - 0.055;
        }

        private static double Clamp(double value)
        {
            // NaN is mapped to 0 first because Math.Min and Math.Max pass NaN through.
            return double.IsNaN(value) ? 0 : Math.Max(0, Math.Min(1, value));
        }

        private static string FirstName(params string[] names)
        {
            // Every caller ends with a built non-blank name, so First always finds one.
            return names.First(n => !string.IsNullOrWhiteSpace(n)).Trim();
        }

        private static byte[] Slice(byte[] bytes, long start, long length)
        {
            var result = new byte[length];
            // Start and length were checked against the array in Load before slicing.
            Buffer.BlockCopy(bytes, (int)start, result, 0, (int)length);
            return result;
        }

        private static InvalidDataException Damaged()
        {
            return new InvalidDataException("This .glb file is damaged or incomplete. Export it again from Blender.");
        }

        private static double[] Identity()
        {
            // Column-major identity, the layout LocalMatrix and Multiply also use.
            return new double[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 };
        }

        private static double[] LocalMatrix(Node node)
        {
            // A full 16-entry matrix wins; lists of the wrong length fall back to zero
            // translation, no rotation and unit scale.
            if (node.Matrix != null && node.Matrix.Count == 16)
                return node.Matrix.ToArray();
            double[] translation = node.Translation != null && node.Translation.Count == 3 ? node.Translation.ToArray() : new double[3];
            double[] rotation = node.Rotation != null && node.Rotation.Count == 4 ? node.Rotation.ToArray() : new double[] { 0, 0, 0, 1 };
            double[] scale = node.Scale != null && node.Scale.Count == 3 ? node.Scale.ToArray() : new double[] { 1, 1, 1 };
            double qx = rotation[0], qy = rotation[1], qz = rotation[2], qw = rotation[3];
            // Builds translation × rotation × scale in column-major order: each rotation column
            // from the quaternion is multiplied by that axis's scale, and the last column carries
            // the translation. The quaternion is used as given, without normalising.
            return new[]
            {
                (1 - 2 * (qy * qy + qz * qz)) * scale[0], 2 * (qx * qy + qz * qw) * scale[0], 2 * (qx * qz - qy * qw) * scale[0], 0,
                2 * (qx * qy - qz * qw) * scale[1], (1 - 2 * (qx * qx + qz * qz)) * scale[1], 2 * (qy * qz + qx * qw) * scale[1], 0,
                2 * (qx * qz + qy * qw) * scale[2], 2 * (qy * qz - qx * qw) * scale[2], (1 - 2 * (qx * qx + qy * qy)) * scale[2], 0,
                translation[0], translation[1], translation[2], 1
            };
        }

        private static double[] Multiply(double[] a, double[] b)
        {
            var result = new double[16];
            // result[column * 4 + row] sums a(row, part) × b(part, column), the plain product a ×
            // b for column-major storage.
            for (int column = 0; column < 4; column++)
                for (int row = 0; row < 4; row++)
                    for (int part = 0; part < 4; part++)
                        result[column * 4 + row] += a[part * 4 + row] * b[column * 4 + part];
            return result;
        }

        private static double Determinant(double[] m)
        {
            // Only the upper 3x3 matters here; translation can't change handedness.
            return m[0] * (m[5] * m[10] - m[9] * m[6]) - m[4] * (m[1] * m[10] - m[9] * m[2])
                + m[8] * (m[1] * m[6] - m[5] * m[2]);
        }

        /// <summary>
        /// Holds rounded grid coordinates, not positions, so exact equality is what welding needs.
        /// </summary>
        private struct PointKey : IEquatable<PointKey>
        {
            private readonly double _x, _y, _z;
            public PointKey(double x, double y, double z) { _x = x; _y = y; _z = z; }
            public bool Equals(PointKey other) { return _x == other._x && _y == other._y && _z == other._z; }
            public override bool Equals(object other) { return other is PointKey && Equals((PointKey)other); }
            public override int GetHashCode() { return ((_x.GetHashCode() * 397 ^ _y.GetHashCode()) * 397) ^ _z.GetHashCode(); }
        }

        private struct TriangleKey : IEquatable<TriangleKey>
        {
            /// <summary>
            /// Corners are stored sorted so any rotation or reversal of the same three indices
            /// compares equal. Example (9, 2, 5): low 2, high 9, middle 16 - 2 - 9 = 5.
            /// </summary>
            private readonly int _low, _middle, _high;
            public TriangleKey(int a, int b, int c)
            {
                _low = Math.Min(a, Math.Min(b, c));
                _high = Math.Max(a, Math.Max(b, c));
                _middle = a + b + c - _low - _high;
            }
            public bool Equals(TriangleKey other) { return _low == other._low && _middle == other._middle && _high == other._high; }
            public override bool Equals(object other) { return other is TriangleKey && Equals((TriangleKey)other); }
            public override int GetHashCode() { return (_low * 397 ^ _middle) * 397 ^ _high; }
        }

        // All of these classes mirror the stored JSON structure. Missing parts
        // are simply ignored; the helpers above decide what is usable.
        [DataContract]
        private sealed class Document
        {
            [DataMember(Name = "scene")] public int? Scene { get; set; }
            [DataMember(Name = "scenes")] public List<Scene> Scenes { get; set; }
            [DataMember(Name = "nodes")] public List<Node> Nodes { get; set; }
            [DataMember(Name = "meshes")] public List<Mesh> Meshes { get; set; }
            [DataMember(Name = "materials")] public List<MaterialInfo> Materials { get; set; }
            [DataMember(Name = "accessors")] public List<Accessor> Accessors { get; set; }
            [DataMember(Name = "bufferViews")] public List<BufferView> BufferViews { get; set; }
            [DataMember(Name = "extensionsRequired")] public List<string> ExtensionsRequired { get; set; }
        }

        [DataContract]
        private sealed class Scene
        {
            [DataMember(Name = "nodes")] public List<int> Nodes { get; set; }
        }

        [DataContract]
        private sealed class Node
        {
            [DataMember(Name = "name")] public string Name { get; set; }
            [DataMember(Name = "mesh")] public int? Mesh { get; set; }
            [DataMember(Name = "children")] public List<int> Children { get; set; }
            [DataMember(Name = "matrix")] public List<double> Matrix { get; set; }
            [DataMember(Name = "translation")] public List<double> Translation { get; set; }
            [DataMember(Name = "rotation")] public List<double> Rotation { get; set; }
            [DataMember(Name = "scale")] public List<double> Scale { get; set; }
        }

        [DataContract]
        private sealed class Mesh
        {
            [DataMember(Name = "name")] public string Name { get; set; }
            [DataMember(Name = "primitives")] public List<Primitive> Primitives { get; set; }
        }

        [DataContract]
        private sealed class Primitive
        {
            [DataMember(Name = "attributes")] public Dictionary<string, int> Attributes { get; set; }
            [DataMember(Name = "indices")] public int? Indices { get; set; }
            [DataMember(Name = "material")] public int? Material { get; set; }
            [DataMember(Name = "mode")] public int? Mode { get; set; }
        }

        [DataContract]
        private sealed class Accessor
        {
            [DataMember(Name = "bufferView")] public int? BufferView { get; set; }
            /// <summary>
            /// Non-nullable members read as 0 when the JSON omits them, so a missing offset starts
            /// at the view's beginning.
            /// </summary>
            [DataMember(Name = "byteOffset")] public int ByteOffset { get; set; }
            [DataMember(Name = "componentType")] public int ComponentType { get; set; }
            /// <summary>
            /// A missing count reads as 0 and yields an empty array.
            /// </summary>
            [DataMember(Name = "count")] public int Count { get; set; }
            [DataMember(Name = "type")] public string Type { get; set; }
            [DataMember(Name = "sparse")] public SparseInfo Sparse { get; set; }
        }

        [DataContract]
        private sealed class SparseInfo
        {
            [DataMember(Name = "count")] public int Count { get; set; }
        }

        [DataContract]
        private sealed class BufferView
        {
            /// <summary>
            /// A missing buffer reads as 0, the only buffer ReadNumbers accepts.
            /// </summary>
            [DataMember(Name = "buffer")] public int Buffer { get; set; }
            [DataMember(Name = "byteOffset")] public int ByteOffset { get; set; }
            [DataMember(Name = "byteStride")] public int? ByteStride { get; set; }
        }

        [DataContract]
        private sealed class MaterialInfo
        {
            [DataMember(Name = "name")] public string Name { get; set; }
            [DataMember(Name = "alphaMode")] public string AlphaMode { get; set; }
            [DataMember(Name = "pbrMetallicRoughness")] public PbrInfo Pbr { get; set; }
        }

        [DataContract]
        private sealed class PbrInfo
        {
            [DataMember(Name = "baseColorFactor")] public List<double> BaseColorFactor { get; set; }
            [DataMember(Name = "baseColorTexture")] public TextureInfo BaseColorTexture { get; set; }
        }

        [DataContract]
        private sealed class TextureInfo
        {
            [DataMember(Name = "index")] public int Index { get; set; }
        }
    }
}
