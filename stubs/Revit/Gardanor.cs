// A stand-in for the Revit API: what building a family from a draft, and reading one back, calls.
// Forms keep the sketches they are made from, each sketch line a model curve of its own; their box
// is measured from those sketches, and each has a solid of flat faces worked out from its profiles.
// A family document keeps its parameters and their values per type, and an application
// keeps the documents it opened or saved. A rolled-back transaction takes back the elements made or
// deleted in it, but not the values set on elements.
using System.Collections;
using Loop = System.Collections.Generic.List<(Autodesk.Revit.DB.XYZ At, bool Straight)>;

namespace Autodesk.Revit.DB
{
    public enum ShellLayerType { Exterior, Interior }

    public enum DimensionShape { Linear, Angular, Radial, Diameter, ArcLength, SpotElevation, SpotCoordinate, SpotSlope, Unknown }

    public enum CurveElementType { Invalid, ModelCurve, DetailCurve, SymbolicCurve, ReferenceLine, CurveByPoints, RoomSeparation }

    public enum ProfilePlaneLocation { Start, End }

    public enum FailureSeverity { None, Warning, Error, DocumentCorruption }

    public enum CutFailureReason { CutAllowed, CutNotAllowed }

    public partial class Document
    {
        Family _owner;
        FamilyManager _familyManager;
        internal readonly List<(ElementId Solid, ElementId Void)> Cuts = new List<(ElementId, ElementId)>();

        public Family OwnerFamily { get => IsFamilyDocument ? _owner ??= Add(new Family()) : null; internal set => _owner = value; }
        public FamilyManager FamilyManager => IsFamilyDocument ? _familyManager ??= new FamilyManager(this) : null;
        public Autodesk.Revit.Creation.FamilyItemFactory FamilyCreate => new Autodesk.Revit.Creation.FamilyItemFactory(this);

        public void SaveAs(string path, SaveAsOptions options)
        {
            if ((File.Exists(path) || Application != null && Application.Files.ContainsKey(path)) && options?.OverwriteExistingFile != true)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("The file already exists.");
            // The saved file lists the family's types, one a line, so that loading it can make them.
            File.WriteAllLines(path, FamilyManager?.Types.Select(t => t.Name) ?? Enumerable.Empty<string>());
            PathName = path;
            Title = Path.GetFileName(path);
            if (Application != null) Application.Files[path] = this;
        }

        public bool Close(bool saveModified)
        {
            // saveModified is ignored and nothing is written to disk here, whereas Revit first
            // saves a modified document when saveModified is true.
            Application?.Documents.Items.Remove(this);
            IsClosed = true;
            return true;
        }

        public GeomCombination CombineElements(CombinableElementArray members) => Add(new GeomCombination { Members = members.ToList() });
    }

    public partial class SaveAsOptions { public bool OverwriteExistingFile { get; set; } }

    public class DocumentSet : IEnumerable<Document>
    {
        internal readonly List<Document> Items = new List<Document>();
        public int Size => Items.Count;
        public IEnumerator<Document> GetEnumerator() => Items.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public partial class Element
    {
        /// <summary>The faces of this element that references can point at.</summary>
        internal virtual IEnumerable<PlanarFace> ReferencedFaces() => Enumerable.Empty<PlanarFace>();

        public GeometryObject GetGeometryObjectFromReference(Reference reference) =>
            reference == null ? null : reference.Target ?? ReferencedFaces().FirstOrDefault(f => f.Reference.ElementId == reference.ElementId && f.Reference.Face == reference.Face);
    }

    public partial class Reference
    {
        /// <summary>Which face of the element the reference points at; null for the element itself.</summary>
        internal string Face { get; set; }
    }

    public partial class ReferenceArray : IEnumerable<Reference>
    {
        readonly List<Reference> _items = new List<Reference>();
        public int Size => _items.Count;
        public void Append(Reference reference) => _items.Add(reference);
        public IEnumerator<Reference> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public partial class Face
    {
        public Reference Reference { get; internal set; }
    }

    public partial class PlanarFace
    {
        public XYZ FaceNormal { get; internal set; }
        public XYZ Origin { get; internal set; }
    }

    public partial class Edge : GeometryObject
    {
        internal Curve Curve { get; set; }
        public IList<XYZ> Tessellate() => Curve.Tessellate();
    }

    public partial class Solid
    {
        /// <summary>
        /// The volume is that of the flat-faced solid that Lofted builds, so where a form has
        /// curved sides it only comes near the exact volume Revit reports for the real curved
        /// solid.
        /// </summary>
        public double Volume { get; internal set; }
        public List<Face> Faces { get; } = new List<Face>();
        public List<Edge> Edges { get; } = new List<Edge>();
    }

    public class Options
    {
        public bool ComputeReferences { get; set; }
        public bool IncludeNonVisibleObjects { get; set; }
        public View View { get; set; }
    }

    public partial class CurveArrArray
    {
        [System.Runtime.CompilerServices.IndexerName("Items")]
        public CurveArray this[int index] => get_Item(index);
    }

    public partial class Level
    {
        public Reference GetPlaneReference() => new Reference(this);
    }

    public partial class ReferencePlane
    {
        public XYZ BubbleEnd { get; internal set; }
        public XYZ FreeEnd { get; internal set; }
        internal XYZ CutVector { get; set; }
        /// <summary>The plane's normal: its line crossed with the cut vector it was drawn with.</summary>
        public XYZ Normal => (FreeEnd - BubbleEnd).CrossProduct(CutVector).Normalize();
        public Reference GetReference() => new Reference(this);
    }

    public partial class Material
    {
        /// <summary>
        /// Any name is accepted here, even one another material already has, while Revit's
        /// Material.Create throws an ArgumentException for a name already in use.
        /// </summary>
        public static ElementId Create(Document document, string name) => document.Add(new Material { Name = name }).Id;
    }

    public partial class Dimension
    {
        public ReferenceArray References { get; internal set; }
        public DimensionShape DimensionShape { get; internal set; }
        /// <summary>0 for a dimension of one segment, as in Revit.</summary>
        public int NumberOfSegments => References.Size > 2 ? References.Size - 1 : 0;
        public bool AreSegmentsEqual { get; set; }
        public FamilyParameter FamilyLabel { get; set; }
        public bool IsLocked { get; set; }
    }

    public partial class CurveElement
    {
        public Curve GeometryCurve { get; internal set; }
        public CurveElementType CurveElementType { get; internal set; } = CurveElementType.ModelCurve;
    }

    public partial class Sketch
    {
        public SketchPlane SketchPlane { get; internal set; }
        public CurveArrArray Profile { get; internal set; }
    }

    public abstract class ElementFilter
    {
        internal abstract bool Passes(Element element);
    }

    public class ElementClassFilter : ElementFilter
    {
        readonly Type _type;
        public ElementClassFilter(Type type) { _type = type; }
        internal override bool Passes(Element element) => _type.IsInstanceOfType(element);
    }

    public partial class GenericForm
    {
        public bool IsSolid { get; internal set; } = true;
        public Category Subcategory { get; set; }

        /// <summary>The sketches the form was made from.</summary>
        internal virtual IEnumerable<Sketch> Sketches() => Enumerable.Empty<Sketch>();

        /// <summary>The points that bound the form, where its sketches tell them.</summary>
        internal virtual IEnumerable<XYZ> Corners() => Enumerable.Empty<XYZ>();

        /// <summary>
        /// Only the model curves of the form's sketches are offered to the filter, and a null
        /// filter throws here, whereas Revit also returns other dependents such as the sketch
        /// itself and takes a null filter as asking for all of them.
        /// </summary>
        public ICollection<ElementId> GetDependentElements(ElementFilter filter) =>
            Sketches().Where(s => s != null).SelectMany(s => s.Profile).SelectMany(loop => loop)
                .Select(c => Document.GetElement(c.Reference)).Where(e => e != null && filter.Passes(e)).Select(e => e.Id).ToList();

        /// <summary>The form's solid, where the stand-in works one out.</summary>
        internal virtual Solid Solid() => null;

        internal override IEnumerable<PlanarFace> ReferencedFaces() => Solid()?.Faces.OfType<PlanarFace>() ?? Enumerable.Empty<PlanarFace>();

        /// <summary>
        /// The options are ignored. Faces get references whatever ComputeReferences says, and the
        /// view and IncludeNonVisibleObjects change nothing, whereas Revit gives face references
        /// only when ComputeReferences is set.
        /// </summary>
        public override GeometryElement get_Geometry(Options options)
        {
            var geometry = new GeometryElement();
            if (Solid() is Solid solid) geometry.Items.Add(solid);
            return geometry;
        }

        /// <summary>
        /// The box comes from the sketches alone, and the view is ignored. Revolutions, sweeps and
        /// swept blends give no corners, so they get null here, while Revit boxes any element with
        /// geometry around that geometry.
        /// </summary>
        public BoundingBoxXYZ get_BoundingBox(View view)
        {
            var points = Corners().ToList();
            if (points.Count == 0) return null;
            return new BoundingBoxXYZ
            {
                Min = new XYZ(points.Min(p => p.X), points.Min(p => p.Y), points.Min(p => p.Z)),
                Max = new XYZ(points.Max(p => p.X), points.Max(p => p.Y), points.Max(p => p.Z)),
            };
        }

        /// <summary>A sketch's points moved along its plane's normal by an offset.</summary>
        internal static IEnumerable<XYZ> Moved(Sketch sketch, double offset)
        {
            XYZ normal = sketch.SketchPlane.GetPlane().Normal, origin = sketch.SketchPlane.GetPlane().Origin;
            return sketch.Profile.SelectMany(loop => loop).SelectMany(c => c.Tessellate())
                .Select(p => p - normal * (p - origin).DotProduct(normal) + normal * offset);
        }

        /// <summary>A loop's points in order, each with whether the side to the next point runs along a straight line.</summary>
        internal static Loop Points(CurveArray loop) => loop.SelectMany(c => c.Tessellate().SkipLast(1).Select(p => (p, c is Line))).ToList();

        /// <summary>A loop's points moved along a plane's normal to an offset from it.</summary>
        internal static Loop Moved(Loop loop, Plane plane, double offset) =>
            loop.Select(p => (p.At - plane.Normal * (p.At - plane.Origin).DotProduct(plane.Normal) + plane.Normal * offset, p.Straight)).ToList();

        /// <summary>The loop wound the other way round from the same first point.</summary>
        static Loop Reversed(Loop loop) =>
            Enumerable.Range(0, loop.Count).Select(j => (loop[(loop.Count - j) % loop.Count].At, loop[(2 * loop.Count - j - 1) % loop.Count].Straight)).ToList();

        static XYZ Normal(IEnumerable<XYZ> points) => new Face { Vertices = points.ToList() }.Normal();

        /// <summary>
        /// Two loops as the same number of points, the second first turned to wind as the first: each
        /// takes a point wherever either has one, by the share of the way round it lies at.
        /// </summary>
        internal static (Loop, Loop) Matched(Loop a, Loop b)
        {
            if (Normal(a.Select(p => p.At)).DotProduct(Normal(b.Select(p => p.At))) < 0) b = Reversed(b);
            List<double> Shares(Loop loop)
            {
                var lengths = loop.Select((p, i) => p.At.DistanceTo(loop[(i + 1) % loop.Count].At)).ToList();
                return lengths.Select((_, i) => lengths.Take(i).Sum() / lengths.Sum()).ToList();
            }
            var shares = Shares(a).Concat(Shares(b)).Order().Aggregate(new List<double>(), (all, s) => { if (all.Count == 0 || s - all[^1] > 1e-6) all.Add(s); return all; });
            Loop At(Loop loop)
            {
                var own = Shares(loop);
                return shares.Select(s =>
                {
                    int i = own.FindLastIndex(o => o <= s + 1e-6);
                    double next = i + 1 < own.Count ? own[i + 1] : 1;
                    return (loop[i].At + (loop[(i + 1) % loop.Count].At - loop[i].At) * ((s - own[i]) / (next - own[i])), loop[i].Straight);
                }).ToList();
            }
            return (At(a), At(b));
        }

        /// <summary>
        /// A section carried along a path's points: from each point to the next it moves along the path
        /// onto the plane that halves the turn there (at the last point, the plane square to the given
        /// normal), so that it keeps its shape square to each piece of the path.
        /// </summary>
        internal static List<List<Loop>> Stepped(List<Loop> section, IList<XYZ> path, XYZ end)
        {
            var steps = new List<List<Loop>> { section };
            for (int k = 1; k < path.Count; k++)
            {
                XYZ along = (path[k] - path[k - 1]).Normalize();
                XYZ square = k + 1 < path.Count ? (along + (path[k + 1] - path[k]).Normalize()).Normalize() : end;
                steps.Add(steps[^1].Select(loop => loop.Select(p => (p.At + along * ((path[k] - p.At).DotProduct(square) / along.DotProduct(square)), p.Straight)).ToList()).ToList());
            }
            return steps;
        }

        /// <summary>A path sketch's points in order, each with whether the piece to the next point is straight.</summary>
        internal static (List<XYZ> Points, List<bool> Straight) PathPoints(Sketch sketch)
        {
            CurveArray curves = sketch.Profile.get_Item(0);
            Loop points = Points(curves);
            return (points.Select(p => p.At).Append(curves.get_Item(curves.Size - 1).GetEndPoint(1)).ToList(), points.Select(p => p.Straight).ToList());
        }

        /// <summary>
        /// The solid through sections of the same loops, point for point, one after another (the first
        /// loop the outline, the others holes): the first and last sections are its caps, unless the last
        /// comes back onto the first, and a side face joins two neighbouring points of a loop to the same
        /// two of the next section. Each face winds outward and keeps its outline. Flat faces (an outline's
        /// cap; a side between straight sides along a straight step) are planar faces references point at.
        /// </summary>
        internal Solid Lofted(List<List<Loop>> sections, IList<bool> straightSteps)
        {
            // Holes wind against the outline, so that every face winds the same way round the solid.
            sections = sections.Select(s => s.Select((loop, i) => i > 0 && Normal(loop.Select(p => p.At)).DotProduct(Normal(s[0].Select(p => p.At))) > 0 ? Reversed(loop) : loop).ToList()).ToList();
            var solid = new Solid();
            void Add(IEnumerable<XYZ> outline, bool flat)
            {
                Face face = flat ? new PlanarFace() : new Face();
                face.Vertices = outline.ToList();
                solid.Faces.Add(face);
            }
            bool closes = sections[^1].SelectMany(l => l).Zip(sections[0].SelectMany(l => l)).All(p => p.First.At.IsAlmostEqualTo(p.Second.At));
            for (int i = 0; i < sections[0].Count && !closes; i++)
            {
                Add(sections[0][i].Select(p => p.At).Reverse(), i == 0);
                Add(sections[^1][i].Select(p => p.At), i == 0);
            }
            for (int s = 0; s + 1 < sections.Count; s++)
                for (int i = 0; i < sections[s].Count; i++)
                {
                    Loop a = sections[s][i], b = sections[s + 1][i];
                    for (int j = 0; j < a.Count; j++)
                    {
                        int k = (j + 1) % a.Count;
                        var side = new List<XYZ> { a[j].At, a[k].At, b[k].At, b[j].At };
                        XYZ n = Normal(side);
                        Add(side, straightSteps[s] && a[j].Straight && b[j].Straight && side.All(p => Math.Abs((p - side[0]).DotProduct(n)) < 1e-9));
                    }
                }
            foreach (Loop loop in sections.SelectMany(s => s))
                for (int j = 0; j < loop.Count; j++)
                    if (!loop[j].At.IsAlmostEqualTo(loop[(j + 1) % loop.Count].At))
                        solid.Edges.Add(new Edge { Curve = Line.CreateBound(loop[j].At, loop[(j + 1) % loop.Count].At) });
            if (solid.Enclosed() < 0)
                foreach (Face face in solid.Faces) face.Vertices.Reverse();
            solid.Volume = solid.Enclosed();
            foreach (var (face, index) in solid.Faces.Select((f, i) => (f, i)))
            {
                face.Reference = new Reference(this) { Face = "face " + index };
                if (face is PlanarFace planar) { planar.FaceNormal = face.Normal(); planar.Origin = face.Vertices[0]; }
            }
            return solid;
        }
    }

    public partial class FreeFormElement : GenericForm { }

    public partial class Extrusion
    {
        public Sketch Sketch { get; internal set; }
        public double StartOffset { get; set; }
        public double EndOffset { get; set; }
        internal override IEnumerable<Sketch> Sketches() => new[] { Sketch };
        internal override IEnumerable<XYZ> Corners() => Moved(Sketch, StartOffset).Concat(Moved(Sketch, EndOffset));

        /// <summary>The prism: the sketch's loops at both offsets.</summary>
        internal override Solid Solid()
        {
            var loops = Sketch.Profile.Select(Points).ToList();
            Plane plane = Sketch.SketchPlane.GetPlane();
            return Lofted(new[] { StartOffset, EndOffset }.Select(offset => loops.Select(l => Moved(l, plane, offset)).ToList()).ToList(), new[] { true });
        }
    }

    public partial class Blend
    {
        public Sketch BottomSketch { get; internal set; }
        public Sketch TopSketch { get; internal set; }
        public double BottomOffset { get; set; }
        public double TopOffset { get; set; }
        internal override IEnumerable<Sketch> Sketches() => new[] { BottomSketch, TopSketch };

        // Both offsets are measured from the base sketch's plane.
        internal override IEnumerable<XYZ> Corners() =>
            Moved(BottomSketch, BottomOffset).Concat(Moved(new Sketch { SketchPlane = BottomSketch.SketchPlane, Profile = TopSketch.Profile }, TopOffset));

        /// <summary>From the base loop to the top one, matched point for point.</summary>
        internal override Solid Solid()
        {
            Plane plane = BottomSketch.SketchPlane.GetPlane();
            var (bottom, top) = Matched(Moved(Points(BottomSketch.Profile.get_Item(0)), plane, BottomOffset), Moved(Points(TopSketch.Profile.get_Item(0)), plane, TopOffset));
            return Lofted(new List<List<Loop>> { new List<Loop> { bottom }, new List<Loop> { top } }, new[] { true });
        }
    }

    public partial class Revolution
    {
        public Sketch Sketch { get; internal set; }
        public ModelCurve Axis { get; internal set; }
        public double StartAngle { get; set; }
        public double EndAngle { get; set; }
        internal override IEnumerable<Sketch> Sketches() => new[] { Sketch };

        /// <summary>The sketch's loops turned about the axis from the start angle to the end, in the steps an arc tessellates in.</summary>
        internal override Solid Solid()
        {
            var axis = (Line)Axis.GeometryCurve;
            var loops = Sketch.Profile.Select(Points).ToList();
            int steps = Math.Max(2, (int)Math.Ceiling(Math.Abs(EndAngle - StartAngle) / (Math.PI / 24)));
            var sections = Enumerable.Range(0, steps + 1).Select(i => Transform.CreateRotationAtPoint(axis.Direction, StartAngle + (EndAngle - StartAngle) * i / steps, axis.Origin))
                .Select(turn => loops.Select(l => l.Select(p => (turn.OfPoint(p.At), p.Straight)).ToList()).ToList()).ToList();
            return Lofted(sections, new bool[steps]);
        }
    }

    public partial class Sweep
    {
        public Sketch PathSketch { get; internal set; }
        public Sketch ProfileSketch { get; internal set; }
        internal override IEnumerable<Sketch> Sketches() => new[] { PathSketch, ProfileSketch };

        /// <summary>The profile, which sits at the path's start, stepped along the path to its end.</summary>
        internal override Solid Solid()
        {
            var (path, straight) = PathPoints(PathSketch);
            CurveArray curves = PathSketch.Profile.get_Item(0);
            XYZ end = Autodesk.Revit.Creation.FamilyItemFactory.EndTangent(curves.get_Item(curves.Size - 1));
            return Lofted(Stepped(ProfileSketch.Profile.Select(Points).ToList(), path, end), straight);
        }
    }

    public partial class SweptBlend
    {
        public Sketch PathSketch { get; internal set; }
        public Sketch BottomSketch { get; internal set; }
        public Sketch TopSketch { get; internal set; }
        internal override IEnumerable<Sketch> Sketches() => new[] { PathSketch, BottomSketch, TopSketch };

        /// <summary>
        /// The start loop stepped along the path, turning into the end loop on the way: the end loop is
        /// stepped back to the start, matched there with the start loop point for point, and both are
        /// stepped along, each section as far between them as it is along the path.
        /// </summary>
        internal override Solid Solid()
        {
            var (path, straight) = PathPoints(PathSketch);
            var back = Stepped(new List<Loop> { Points(TopSketch.Profile.get_Item(0)) }, path.AsEnumerable().Reverse().ToList(), BottomSketch.SketchPlane.GetPlane().Normal)[^1][0];
            var (bottom, top) = Matched(Points(BottomSketch.Profile.get_Item(0)), back);
            var from = Stepped(new List<Loop> { bottom }, path, TopSketch.SketchPlane.GetPlane().Normal);
            var to = Stepped(new List<Loop> { top }, path, TopSketch.SketchPlane.GetPlane().Normal);
            return Lofted(from.Select((s, k) => new List<Loop>
            {
                s[0].Select((p, i) => (p.At + (to[k][0][i].At - p.At) * ((double)k / (path.Count - 1)), p.Straight && to[k][0][i].Straight)).ToList(),
            }).ToList(), straight);
        }
    }

    public abstract partial class SweepProfile : GeometryObject { }

    public partial class CurveLoopsProfile : SweepProfile
    {
        public CurveArrArray Profile { get; internal set; }
    }

    public partial class ImportInstance : Element { }

    public partial class GeomCombination : Element
    {
        internal List<CombinableElement> Members { get; set; }
    }

    public class CombinableElementArray : IEnumerable<CombinableElement>
    {
        readonly List<CombinableElement> _items = new List<CombinableElement>();
        public void Append(CombinableElement element) => _items.Add(element);
        public IEnumerator<CombinableElement> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public static class SolidSolidCutUtils
    {
        public static bool CutExistsBetweenElements(Element first, Element second, ref bool firstCutsSecond)
        {
            var cuts = first.Document.Cuts;
            firstCutsSecond = cuts.Contains((second.Id, first.Id));
            return firstCutsSecond || cuts.Contains((first.Id, second.Id));
        }

        /// <summary>In a family a void form may cut a solid one.</summary>
        public static bool CanElementCutElement(Element cutting, Element cut, ref CutFailureReason reason)
        {
            bool can = cutting is GenericForm v && !v.IsSolid && cut is GenericForm s && s.IsSolid;
            reason = can ? CutFailureReason.CutAllowed : CutFailureReason.CutNotAllowed;
            return can;
        }

        public static void AddCutBetweenSolids(Document document, Element solidToBeCut, Element cuttingSolid)
        {
            CutFailureReason reason = default;
            if (!CanElementCutElement(cuttingSolid, solidToBeCut, ref reason))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The element cannot cut the other.");
            document.Cuts.Add((solidToBeCut.Id, cuttingSolid.Id));
        }
    }

    public partial class Wall
    {
        public bool Flipped { get; private set; }
        public WallType WallType { get => Document.GetElement(TypeId) as WallType; set => TypeId = value.Id; }
        public double Width => WallType?.GetCompoundStructure()?.GetWidth() ?? 0;
        public void Flip() => Flipped = !Flipped;

        /// <summary>The two side faces: the exterior on the left of the wall's line (or the right once flipped).
        /// Each is kept, with its paint, and placed where the wall stands now.</summary>
        internal override IEnumerable<PlanarFace> ReferencedFaces()
        {
            if (!(Location is LocationCurve { Curve: Line line })) yield break;
            XYZ middle = line.Evaluate(0.5, true);
            XYZ outward = XYZ.BasisZ.CrossProduct(line.Direction).Normalize() * (Flipped ? -1 : 1);
            foreach (var (name, normal) in new[] { ("exterior", outward), ("interior", -outward) })
            {
                var face = (PlanarFace)(_faces.TryGetValue(name, out var kept) ? kept : _faces[name] = new PlanarFace { Reference = new Reference(this) { Face = name } });
                face.FaceNormal = normal;
                face.Origin = middle + normal * (Width / 2);
                yield return face;
            }
        }
    }

    public static partial class HostObjectUtils
    {
        /// <summary>
        /// Only a wall whose location is a straight line has side faces in this stub, so a curved
        /// wall gives an empty list, unlike Revit, which also returns the side faces of curved
        /// walls.
        /// </summary>
        public static IList<Reference> GetSideFaces(HostObject hostObject, ShellLayerType side) =>
            hostObject.ReferencedFaces().Where(f => f.Reference.Face == (side == ShellLayerType.Exterior ? "exterior" : "interior"))
                .Select(f => f.Reference).ToList();
    }

    public partial class WallType
    {
        public ElementType Duplicate(string name)
        {
            if (new FilteredElementCollector(Document).OfClass(typeof(WallType)).Any(t => t.Name == name))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The name " + name + " is already in use.");
            var copy = Document.Add(new WallType { Name = name, Category = Category });
            copy.SetCompoundStructure(GetCompoundStructure());
            return copy;
        }
    }

    public partial class CompoundStructure
    {
        readonly List<double> _widths;
        internal CompoundStructure(IEnumerable<double> widths) { _widths = widths.ToList(); }
        internal CompoundStructure Copy()
        {
            var copy = new CompoundStructure(_widths)
            {
                _layers = _layers.ToList(), StructuralMaterialIndex = StructuralMaterialIndex, EndCap = EndCap, OpeningWrapping = OpeningWrapping,
            };
            foreach (var (side, count) in _shells) copy._shells[side] = count;
            return copy;
        }
        public int LayerCount => _widths.Count;
        public double GetLayerWidth(int layerIndex) => _widths[layerIndex];
        public void SetLayerWidth(int layerIndex, double width) => _widths[layerIndex] = width;
        public double GetWidth() => _widths.Sum();
    }

    // ---- Failures

    public partial class FailureHandlingOptions
    {
        internal IFailuresPreprocessor Preprocessor { get; private set; }
        internal bool ClearAfterRollback { get; private set; }
        public FailureHandlingOptions SetFailuresPreprocessor(IFailuresPreprocessor preprocessor) { Preprocessor = preprocessor; return this; }
        public FailureHandlingOptions SetClearAfterRollback(bool clear) { ClearAfterRollback = clear; return this; }
    }

    public partial class Transaction
    {
        FailureHandlingOptions _options = new FailureHandlingOptions();
        public FailureHandlingOptions GetFailureHandlingOptions() => _options;
        public void SetFailureHandlingOptions(FailureHandlingOptions options) => _options = options;
    }

    public partial class FailureMessageAccessor
    {
        internal FailureSeverity Severity { get; set; }
        internal string Text { get; set; }
        public FailureSeverity GetSeverity() => Severity;
        public string GetDescriptionText() => Text;
    }

    public partial class FailuresAccessor
    {
        internal readonly List<FailureMessageAccessor> Messages = new List<FailureMessageAccessor>();
        public IList<FailureMessageAccessor> GetFailureMessages() => Messages.ToList();
        public void DeleteWarning(FailureMessageAccessor message)
        {
            if (message.Severity != FailureSeverity.Warning)
                throw new Autodesk.Revit.Exceptions.ArgumentException("Only a warning can be deleted.");
            Messages.Remove(message);
        }
    }

    // ---- Family parameters

    public class InternalDefinition : Definition
    {
        public InternalDefinition(string name) : base(name) { }
        public BuiltInParameter BuiltInParameter { get; internal set; } = BuiltInParameter.INVALID;
    }

    public partial class FamilyParameter
    {
        public InternalDefinition Definition { get; internal set; }
        public bool IsInstance { get; internal set; }
        public string Formula { get; internal set; }
    }

    public partial class FamilyType
    {
        internal readonly Dictionary<FamilyParameter, object> Values = new Dictionary<FamilyParameter, object>();
        public string Name { get; internal set; }
        public bool HasValue(FamilyParameter parameter) => Values.ContainsKey(parameter);
        public double? AsDouble(FamilyParameter parameter) => Values.TryGetValue(parameter, out object v) && v is double d ? d : null;
        public int? AsInteger(FamilyParameter parameter) => Values.TryGetValue(parameter, out object v) && v is int i ? i : null;
        public string AsString(FamilyParameter parameter) => Values.TryGetValue(parameter, out object v) ? v as string : null;
        public ElementId AsElementId(FamilyParameter parameter) => Values.TryGetValue(parameter, out object v) ? v as ElementId : null;
    }

    public class FamilyTypeSet : IEnumerable<FamilyType>
    {
        internal readonly List<FamilyType> Items = new List<FamilyType>();
        public int Size => Items.Count;
        public IEnumerator<FamilyType> GetEnumerator() => Items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public partial class FamilyManager
    {
        readonly Document _doc;
        readonly List<FamilyParameter> _parameters = new List<FamilyParameter>();
        readonly Dictionary<Parameter, FamilyParameter> _associations = new Dictionary<Parameter, FamilyParameter>();
        internal FamilyManager(Document document) { _doc = document; }

        public FamilyType CurrentType { get; set; }
        public FamilyTypeSet Types { get; } = new FamilyTypeSet();
        public IList<FamilyParameter> GetParameters() => _parameters.ToList();
        public FamilyParameter get_Parameter(string name) => _parameters.FirstOrDefault(p => p.Definition.Name == name);

        public FamilyType NewType(string typeName)
        {
            if (Types.Any(t => t.Name == typeName))
                throw new Autodesk.Revit.Exceptions.ArgumentException("A type named " + typeName + " already exists.");
            var type = new FamilyType { Name = typeName };
            Types.Items.Add(type);
            return CurrentType = type;
        }

        public FamilyParameter AddParameter(string parameterName, ForgeTypeId groupTypeId, ForgeTypeId specTypeId, bool isInstance)
        {
            if (get_Parameter(parameterName) != null)
                throw new Autodesk.Revit.Exceptions.ArgumentException("A parameter named " + parameterName + " already exists.");
            var parameter = new FamilyParameter
            {
                Definition = new InternalDefinition(parameterName) { DataType = specTypeId, GroupType = groupTypeId },
                IsInstance = isInstance,
            };
            _parameters.Add(parameter);
            return parameter;
        }

        /// <summary>
        /// Any value is stored here, whatever the parameter's type and even when a formula drives
        /// it. Revit's Set throws when the value's storage type does not match the parameter's, or
        /// when the parameter is determined by a formula.
        /// </summary>
        void Store(FamilyParameter parameter, object value)
        {
            if (CurrentType == null)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("The family has no current type.");
            CurrentType.Values[parameter] = value;
        }

        public void Set(FamilyParameter parameter, double value) => Store(parameter, value);
        public void Set(FamilyParameter parameter, int value) => Store(parameter, value);
        public void Set(FamilyParameter parameter, string value) => Store(parameter, value);
        public void Set(FamilyParameter parameter, ElementId value) => Store(parameter, value);
        /// <summary>
        /// The formula is stored as given, without being parsed, and no type's value is worked out
        /// from it. Revit rejects a formula it cannot parse and fills in each type's value from the
        /// formula.
        /// </summary>
        public void SetFormula(FamilyParameter parameter, string formula) => parameter.Formula = formula;

        /// <summary>
        /// Any two parameters are linked here, while Revit throws when the element parameter and
        /// the family parameter are not of compatible types.
        /// </summary>
        public void AssociateElementParameterToFamilyParameter(Parameter elementParameter, FamilyParameter familyParameter)
        {
            if (familyParameter == null) _associations.Remove(elementParameter);
            else _associations[elementParameter] = familyParameter;
        }

        public FamilyParameter GetAssociatedFamilyParameter(Parameter elementParameter) =>
            _associations.TryGetValue(elementParameter, out FamilyParameter p) ? p : null;
    }
}

namespace Autodesk.Revit.Creation
{
    using Autodesk.Revit.DB;

    public partial class Application
    {
        public CurveLoopsProfile NewCurveLoopsProfile(CurveArrArray profile) => new CurveLoopsProfile { Profile = profile };
    }

    /// <summary>Makes a family's elements: each form keeps its sketches, each sketch line a model curve.</summary>
    public partial class FamilyItemFactory
    {
        readonly DB.Document _doc;
        internal FamilyItemFactory(DB.Document document) { _doc = document; }

        public ReferencePlane NewReferencePlane(XYZ bubbleEnd, XYZ freeEnd, XYZ cutVec, View pView)
        {
            if (bubbleEnd.IsAlmostEqualTo(freeEnd) || (freeEnd - bubbleEnd).CrossProduct(cutVec).IsZeroLength())
                throw new Autodesk.Revit.Exceptions.ArgumentException("The plane's line and cut vector do not make a plane.");
            return _doc.Add(new ReferencePlane { BubbleEnd = bubbleEnd, FreeEnd = freeEnd, CutVector = cutVec });
        }

        Dimension Dimension(View view, IEnumerable<Reference> references, DimensionShape shape, BuiltInCategory category)
        {
            var array = new ReferenceArray();
            foreach (Reference r in references) array.Append(r);
            if (array.Size < 2) throw new Autodesk.Revit.Exceptions.ArgumentException("A dimension needs two references.");
            return _doc.Add(new Dimension
            {
                References = array, DimensionShape = shape, OwnerViewId = view.Id,
                Category = Category.GetCategory(_doc, category),
            });
        }

        /// <summary>
        /// The line is ignored, so the dimension has no position and the references are not checked
        /// against it. Revit places the dimension along the line and throws for references it
        /// cannot measure along it.
        /// </summary>
        public Dimension NewDimension(View view, Line line, ReferenceArray references) =>
            Dimension(view, references, DimensionShape.Linear, BuiltInCategory.OST_Dimensions);

        /// <summary>
        /// The arc is ignored here, as the line is for linear dimensions, so the angular dimension
        /// keeps only its two references.
        /// </summary>
        public Dimension NewAngularDimension(View view, Arc arc, Reference firstRef, Reference secondRef) =>
            Dimension(view, new[] { firstRef, secondRef }, DimensionShape.Angular, BuiltInCategory.OST_Dimensions);

        public Dimension NewAlignment(View view, Reference reference1, Reference reference2) =>
            Dimension(view, new[] { reference1, reference2 }, DimensionShape.Linear, BuiltInCategory.OST_Constraints);

        /// <summary>A sketch on a plane, each of its curves a model curve that references point at.</summary>
        Sketch Sketch(SketchPlane plane, CurveArrArray profile)
        {
            foreach (CurveArray loop in profile)
                foreach (Curve c in loop)
                    c.Reference = new Reference(_doc.Add(new ModelCurve { GeometryCurve = c }));
            return _doc.Add(new Sketch { SketchPlane = plane, Profile = profile });
        }

        static CurveArrArray One(CurveArray loop) { var all = new CurveArrArray(); all.Append(loop); return all; }

        T Form<T>(T form, bool isSolid) where T : GenericForm
        {
            form.IsSolid = isSolid;
            form.Category = _doc.OwnerFamily?.FamilyCategory;
            _doc.Add(form);
            form.Param("Material", StorageType.ElementId, BuiltInParameter.MATERIAL_ID_PARAM).Set(ElementId.InvalidElementId);
            form.Param("Visible", StorageType.Integer, BuiltInParameter.IS_VISIBLE_PARAM).Set(1);
            return form;
        }

        public Extrusion NewExtrusion(bool isSolid, CurveArrArray profile, SketchPlane sketchPlane, double end) =>
            Form(new Extrusion { Sketch = Sketch(sketchPlane, profile), EndOffset = end }, isSolid);

        public Blend NewBlend(bool isSolid, CurveArray topProfile, CurveArray baseProfile, SketchPlane sketchPlane)
        {
            Plane bottom = sketchPlane.GetPlane();
            XYZ top = topProfile.get_Item(0).GetEndPoint(0);
            var topPlane = SketchPlane.Create(_doc, Plane.CreateByNormalAndOrigin(bottom.Normal, bottom.Origin + bottom.Normal * (top - bottom.Origin).DotProduct(bottom.Normal)));
            return Form(new Blend { BottomSketch = Sketch(sketchPlane, One(baseProfile)), TopSketch = Sketch(topPlane, One(topProfile)) }, isSolid);
        }

        public Revolution NewRevolution(bool isSolid, CurveArrArray profile, SketchPlane sketchPlane, Line axis, double startAngle, double endAngle) =>
            Form(new Revolution
            {
                Sketch = Sketch(sketchPlane, profile), Axis = _doc.Add(new ModelCurve { GeometryCurve = axis }),
                StartAngle = startAngle, EndAngle = endAngle,
            }, isSolid);

        /// <summary>
        /// A profile's sketch, square to the path where it sits: the profile's own x and y run along
        /// the sketch plane's XVec and YVec.
        /// </summary>
        Sketch Section(SweepProfile profile, XYZ at, XYZ tangent)
        {
            Plane plane = Plane.CreateByNormalAndOrigin(tangent, at);
            var place = new Transform { Origin = at, BasisX = plane.XVec, BasisY = plane.YVec, BasisZ = plane.Normal };
            var placed = new CurveArrArray();
            // A profile other than a CurveLoopsProfile throws an InvalidCastException here,
            // whereas Revit also sweeps a FamilySymbolProfile.
            foreach (CurveArray loop in ((CurveLoopsProfile)profile).Profile)
            {
                var moved = new CurveArray();
                foreach (Curve c in loop) moved.Append(c.CreateTransformed(place));
                placed.Append(moved);
            }
            return Sketch(SketchPlane.Create(_doc, plane), placed);
        }

        static XYZ StartTangent(Curve c) => (c.Evaluate(1e-6, true) - c.GetEndPoint(0)).Normalize();
        internal static XYZ EndTangent(Curve c) => (c.GetEndPoint(1) - c.Evaluate(1 - 1e-6, true)).Normalize();

        public Sweep NewSweep(bool isSolid, CurveArray path, SketchPlane pathPlane, SweepProfile profile, int profileLocationCurveIndex, ProfilePlaneLocation profilePlaneLocation)
        {
            Curve at = path.get_Item(profileLocationCurveIndex);
            var section = profilePlaneLocation == ProfilePlaneLocation.Start
                ? Section(profile, at.GetEndPoint(0), StartTangent(at)) : Section(profile, at.GetEndPoint(1), EndTangent(at));
            return Form(new Sweep { PathSketch = Sketch(pathPlane, One(path)), ProfileSketch = section }, isSolid);
        }

        public SweptBlend NewSweptBlend(bool isSolid, Curve path, SketchPlane pathPlane, SweepProfile bottomProfile, SweepProfile topProfile)
        {
            var line = new CurveArray();
            line.Append(path);
            return Form(new SweptBlend
            {
                PathSketch = Sketch(pathPlane, One(line)),
                BottomSketch = Section(bottomProfile, path.GetEndPoint(0), StartTangent(path)),
                TopSketch = Section(topProfile, path.GetEndPoint(1), EndTangent(path)),
            }, isSolid);
        }
    }
}

namespace Autodesk.Revit.ApplicationServices
{
    using Autodesk.Revit.DB;

    public partial class Application
    {
        /// <summary>Documents saved by this application, by path, so they can be opened again.</summary>
        internal readonly Dictionary<string, Document> Files = new Dictionary<string, Document>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// In this stub the path is empty and can be set, while Revit's property is read-only and
        /// gives the folder of the installed family templates.
        /// </summary>
        public string FamilyTemplatePath { get; set; } = "";
        public DocumentSet Documents { get; } = new DocumentSet();
        public Autodesk.Revit.Creation.Application Create { get; } = new Autodesk.Revit.Creation.Application();

        Document Opened(Document document)
        {
            document.Application = this;
            if (!Documents.Items.Contains(document)) Documents.Items.Add(document);
            return document;
        }

        public Document NewFamilyDocument(string templateFileName)
        {
            if (!File.Exists(templateFileName))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The family template " + templateFileName + " does not exist.");
            // The template's name tells its category ("Metric Lighting Fixture" a Lighting Fixtures family),
            // a generic model where it names none. A detail-item template holds the plan view to draw in; a
            // model template the reference level with its floor plan, the four elevations and a 3D view.
            var doc = Opened(new Document(Path.GetFileNameWithoutExtension(templateFileName), isFamilyDocument: true));
            string kind = doc.Title.StartsWith("Metric ") ? doc.Title.Substring("Metric ".Length) : doc.Title;
            BuiltInCategory category = Enum.GetValues<BuiltInCategory>()
                .FirstOrDefault(c => Categories.NameOf(c) == kind || Categories.NameOf(c) == kind + "s", BuiltInCategory.OST_GenericModel);
            doc.OwnerFamily = doc.Add(new Family { Name = doc.Title, FamilyCategory = doc.Settings.Categories.get_Item(category) });
            if (doc.OwnerFamily.FamilyCategory.CategoryType != CategoryType.Model)
                doc.Add(new ViewPlan { Name = "Ref. Level" });
            else
            {
                var level = doc.Add(new Level { Name = "Ref. Level" });
                doc.Add(new ViewPlan { Name = "Ref. Level", ViewType = ViewType.FloorPlan, GenLevel = level });
                foreach (var (name, towards) in new[] { ("Front", -XYZ.BasisY), ("Back", XYZ.BasisY), ("Left", -XYZ.BasisX), ("Right", XYZ.BasisX) })
                    doc.Add(new ViewSection { Name = name, ViewType = ViewType.Elevation, ViewDirection = towards });
                doc.Add(new View3D { Name = "View 1", ViewType = ViewType.ThreeD });
            }
            FamilyDocuments.Add(doc);
            return doc;
        }

        /// <summary>
        /// Only a document saved by this application during the run can be opened, looked up by the
        /// path it was saved to, whereas Revit reads a family or project file from disk.
        /// </summary>
        public Document OpenDocumentFile(string fileName) =>
            Files.TryGetValue(fileName, out Document document) ? Opened(document)
                : throw new Autodesk.Revit.Exceptions.ApplicationException("The file " + fileName + " could not be opened.");
    }
}

namespace Autodesk.Revit.UI
{
    public partial class UIApplication
    {
        public UIDocument OpenAndActivateDocument(string fileName) =>
            ActiveUIDocument = new UIDocument(Application.OpenDocumentFile(fileName));
    }
}
