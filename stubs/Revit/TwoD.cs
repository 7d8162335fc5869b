// The Revit API members the 2D library calls: family documents, filled regions, detail lines,
// line styles, splines, images and failure handling.
using System.Collections;

namespace Autodesk.Revit.DB
{
    public enum GraphicsStyleType { Projection, Cut }
    public enum ImageTypeSource { Import, Link }
    public enum BoxPlacement { TopLeft, TopRight, Center, BottomLeft, BottomRight }

    public partial class Color
    {
        public Color(byte red, byte green, byte blue) { Red = red; Green = green; Blue = blue; }
        public byte Red { get; }
        public byte Green { get; }
        public byte Blue { get; }
    }

    public partial class Category
    {
        readonly Dictionary<GraphicsStyleType, GraphicsStyle> _styles = new Dictionary<GraphicsStyleType, GraphicsStyle>();
        readonly Dictionary<GraphicsStyleType, int> _weights = new Dictionary<GraphicsStyleType, int>();
        public Color LineColor { get; set; } = new Color(0, 0, 0);
        public void SetLineWeight(int weight, GraphicsStyleType type) => _weights[type] = weight;
        public int? GetLineWeight(GraphicsStyleType type) => _weights.TryGetValue(type, out int w) ? w : null;
        public GraphicsStyle GetGraphicsStyle(GraphicsStyleType type) =>
            _styles.TryGetValue(type, out GraphicsStyle s) ? s : _styles[type] = Kept(new GraphicsStyle { Name = Name, GraphicsStyleCategory = this });
        // A style is an element of the category's document, where the category has one.
        GraphicsStyle Kept(GraphicsStyle style) => Document?.Add(style) ?? style;
    }

    public partial class GraphicsStyle { public Category GraphicsStyleCategory { get; set; } }

    public partial class FillPattern { public bool IsSolidFill { get; set; } }

    public partial class FillPatternElement : Element
    {
        public FillPattern Pattern { get; set; } = new FillPattern();
        public FillPattern GetFillPattern() => Pattern;
    }

    public partial class FilledRegionType
    {
        // The copy keeps the type's settings under the new name.
        public ElementType Duplicate(string name)
        {
            var copy = (ElementType)MemberwiseClone();
            copy.Name = name;
            return Document.Add(copy);
        }

        public ElementId ForegroundPatternId { get; set; } = ElementId.InvalidElementId;
        public Color ForegroundPatternColor { get; set; } = new Color(0, 0, 0);
        public ElementId BackgroundPatternId { get; set; } = ElementId.InvalidElementId;
        public bool IsMasking { get; set; }
        public int LineWeight { get; set; } = 1;
    }

    public partial class FilledRegion
    {
        IList<CurveLoop> _loops;
        public bool IsMasking { get; private set; }
        public ElementId LineStyleId { get; private set; } = ElementId.InvalidElementId;
        public IList<CurveLoop> GetBoundaries() => _loops;
        public void SetLineStyleId(ElementId id) => LineStyleId = id;

        public static FilledRegion Create(Document document, ElementId typeId, ElementId viewId, IList<CurveLoop> boundaries) =>
            Make(document, typeId, viewId, boundaries, false);

        public static FilledRegion CreateMaskingRegion(Document document, ElementId viewId, IList<CurveLoop> boundaries) =>
            Make(document, ElementId.InvalidElementId, viewId, boundaries, true);

        /// <summary>
        /// This stub returns every graphics style in the document, of whatever category. Revit
        /// returns only the line styles that can be used for a filled region's boundary.
        /// </summary>
        public static IList<ElementId> GetValidLineStyleIdsForFilledRegion(Document document) =>
            document.Elements.OfType<GraphicsStyle>().Select(s => s.Id).ToList();

        static FilledRegion Make(Document document, ElementId typeId, ElementId viewId, IList<CurveLoop> boundaries, bool masking)
        {
            if (boundaries == null || boundaries.Count == 0 || boundaries.Any(l => l.NumberOfCurves() < 3 || l.IsOpen()))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The boundaries must be closed loops.");
            return document.Add(new FilledRegion { TypeId = typeId, OwnerViewId = viewId, _loops = boundaries, IsMasking = masking });
        }
    }

    public partial class DetailCurveArray : IEnumerable<DetailCurve>
    {
        internal readonly List<DetailCurve> Items = new List<DetailCurve>();
        public int Size => Items.Count;
        public IEnumerator<DetailCurve> GetEnumerator() => Items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

}

namespace Autodesk.Revit.Creation
{
    using Autodesk.Revit.DB;

    public partial class FamilyItemFactory
    {
        public DetailCurveArray NewDetailCurveArray(View view, CurveArray curves)
        {
            var made = new DetailCurveArray();
            foreach (Curve c in curves)
                made.Items.Add(_doc.Add(new DetailCurve { GeometryCurve = c, OwnerViewId = view.Id }));
            return made;
        }
    }
}

namespace Autodesk.Revit.DB
{
    public partial class FamilyParameter
    {
        internal FamilyParameter() { }
        public FamilyParameter(string name, StorageType type) { Name = name; StorageType = type; }
        public string Name { get; }
        public StorageType StorageType { get; }
    }

    public partial class FamilyManager
    {
        internal readonly Dictionary<BuiltInParameter, FamilyParameter> BuiltIn = new Dictionary<BuiltInParameter, FamilyParameter>();
        public void RenameCurrentType(string name) => CurrentType.Name = name;
        public FamilyParameter get_Parameter(BuiltInParameter id) => BuiltIn.TryGetValue(id, out FamilyParameter p) ? p : null;
    }

    public partial class SaveAsOptions
    {
        public int MaximumBackups { get; set; }
    }

    public partial class CopyPasteOptions { }

    public static partial class ElementTransformUtils
    {
        // Element types are copied between documents as they are, under new ids.
        public static ICollection<ElementId> CopyElements(Document source, ICollection<ElementId> ids, Document destination,
            Transform transform, CopyPasteOptions options) =>
            ids.Select(id => destination.Add((ElementType)source.GetElement(id).MemberwiseCopy()).Id).ToList();
    }

    public partial class Element
    {
        internal Element MemberwiseCopy() => (Element)MemberwiseClone();
    }

    public partial class Document
    {
        public bool IsClosed { get; private set; }

        /// <summary>
        /// The file is read as one type name per line, and the options are ignored. Each call adds
        /// a new family, even when one of that name is already loaded; Revit does not load a second
        /// copy.
        /// </summary>
        public bool LoadFamily(string path, IFamilyLoadOptions options, out Family family)
        {
            family = null;
            if (!File.Exists(path)) return false;
            family = Add(new Family { Name = Path.GetFileNameWithoutExtension(path) });
            foreach (var type in File.ReadAllLines(path))
                LoadedType(type, family);
            return true;
        }

        // Loads the one type that the type catalog beside the family file names.
        public bool LoadFamilySymbol(string path, string symbolName, IFamilyLoadOptions options, out FamilySymbol symbol)
        {
            symbol = null;
            string catalog = Path.ChangeExtension(path, ".txt");
            if (!File.Exists(path) || !File.Exists(catalog)
                || !File.ReadLines(catalog).Skip(1).Any(line => line.Split(',')[0] == symbolName)) return false;
            string name = Path.GetFileNameWithoutExtension(path);
            symbol = LoadedType(symbolName, Elements.OfType<Family>().FirstOrDefault(f => f.Name == name) ?? Add(new Family { Name = name }));
            return true;
        }

        // Every loaded type carries the URL and Manufacturer parameters.
        FamilySymbol LoadedType(string name, Family family)
        {
            var type = Add(new FamilySymbol { Name = name, Family = family, FamilyName = family.Name });
            type.Param("URL", StorageType.String, BuiltInParameter.ALL_MODEL_URL);
            type.Param("Manufacturer", StorageType.String, BuiltInParameter.ALL_MODEL_MANUFACTURER);
            return type;
        }
    }

    public partial class FailureMessageAccessor
    {
        public string DefaultResolution { get; set; }
        public bool HasResolutions() => DefaultResolution != null;
        public string GetDefaultResolutionCaption() => DefaultResolution;
    }

    public partial class FailuresAccessor
    {
        public void ResolveFailure(FailureMessageAccessor message) => Messages.Remove(message);
    }

    public partial class HermiteSplineTangents
    {
        public XYZ StartTangent { get; set; }
        public XYZ EndTangent { get; set; }
    }

    // A cubic Hermite curve through its points; inner tangents follow the neighbouring points.
    public partial class HermiteSpline : Curve
    {
        internal IList<XYZ> Points;
        internal IList<XYZ> Tangents;
        public IList<XYZ> ControlPoints => Points;

        public static HermiteSpline Create(IList<XYZ> points, bool periodic) => Create(points, periodic, null);

        /// <summary>
        /// The periodic argument is ignored, so the curve is always open; in Revit it makes a
        /// closed spline.
        /// </summary>
        public static HermiteSpline Create(IList<XYZ> points, bool periodic, HermiteSplineTangents tangents)
        {
            if (points.Count < 2) throw new Autodesk.Revit.Exceptions.ArgumentException("A spline needs two points.");
            for (int i = 1; i < points.Count; i++)
                if (points[i].IsAlmostEqualTo(points[i - 1]))
                    throw new Autodesk.Revit.Exceptions.ArgumentException("Consecutive points coincide.");
            int n = points.Count;
            var chord = Enumerable.Range(0, n - 1).Average(i => points[i].DistanceTo(points[i + 1]));
            var t = Enumerable.Range(0, n).Select(i => (points[Math.Min(n - 1, i + 1)] - points[Math.Max(0, i - 1)]).Normalize()).ToList();
            if (tangents?.StartTangent != null) t[0] = tangents.StartTangent.Normalize();
            if (tangents?.EndTangent != null) t[n - 1] = tangents.EndTangent.Normalize();
            return new HermiteSpline { Points = points.ToList(), Tangents = t.Select(v => v * chord).ToList() };
        }

        public override XYZ GetEndPoint(int index) => index == 0 ? Points[0] : Points[^1];
        public override XYZ Evaluate(double parameter, bool normalized)
        {
            double u = Math.Max(0, Math.Min(1, normalized ? parameter : parameter / Length)) * (Points.Count - 1);
            int i = Math.Min(Points.Count - 2, (int)u);
            double s = u - i, s2 = s * s, s3 = s2 * s;
            return Points[i] * (2 * s3 - 3 * s2 + 1) + Tangents[i] * (s3 - 2 * s2 + s)
                 + Points[i + 1] * (-2 * s3 + 3 * s2) + Tangents[i + 1] * (s3 - s2);
        }
        public override IList<XYZ> Tessellate() =>
            Enumerable.Range(0, (Points.Count - 1) * 8 + 1).Select(k => Evaluate(k / ((Points.Count - 1) * 8.0), true)).ToList();
        public override double Length
        {
            get { var pts = Tessellate(); return Enumerable.Range(1, pts.Count - 1).Sum(i => pts[i].DistanceTo(pts[i - 1])); }
        }
        public override Curve CreateTransformed(Transform transform) => new HermiteSpline
        {
            Points = Points.Select(transform.OfPoint).ToList(), Tangents = Tangents.Select(transform.OfVector).ToList(),
        };
    }

    // The same curve, as a NURBS curve: a cubic Hermite piece is exactly a cubic Bézier piece.
    public partial class NurbSpline : HermiteSpline
    {
        public static Curve CreateCurve(HermiteSpline spline) =>
            new NurbSpline { Points = spline.Points, Tangents = spline.Tangents };
    }

    public partial class ImageTypeOptions
    {
        /// <summary>
        /// The relative-path flag is ignored, unlike Revit, which uses it to choose how the image
        /// path is stored.
        /// </summary>
        public ImageTypeOptions(string path, bool useRelativePath, ImageTypeSource source) { Path = path; Source = source; }
        public string Path { get; }
        public ImageTypeSource Source { get; }
    }

    public partial class ImageType
    {
        public string Path { get; private set; }
        public static ImageType Create(Document document, ImageTypeOptions options)
        {
            if (!File.Exists(options.Path))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The image file doesn't exist.");
            return document.Add(new ImageType { Path = options.Path, Name = System.IO.Path.GetFileName(options.Path) });
        }
    }

    public partial class ImagePlacementOptions
    {
        public ImagePlacementOptions(XYZ location, BoxPlacement placementPoint) { Location = location; PlacementPoint = placementPoint; }
        public XYZ Location { get; }
        public BoxPlacement PlacementPoint { get; }
    }

    public partial class ImageInstance
    {
        public bool LockProportions { get; set; } = true;
        public double Width { get; set; }
        public double Height { get; set; }
        /// <summary>
        /// The placement point is ignored, so the location marks no particular corner; in Revit it
        /// sets which point of the image sits at the location. Width and Height stay at zero,
        /// whereas Revit sizes the instance from the image.
        /// </summary>
        public static ImageInstance Create(Document document, View view, ElementId typeId, ImagePlacementOptions options) =>
            document.Add(new ImageInstance { TypeId = typeId, OwnerViewId = view.Id, Location = new LocationPoint(options.Location) });
    }
}

namespace Autodesk.Revit.ApplicationServices
{
    using Autodesk.Revit.DB;

    public partial class Application
    {
        internal readonly List<Document> FamilyDocuments = new List<Document>();
    }
}

namespace Autodesk.Revit.UI
{
    using Autodesk.Revit.DB;

    public partial class UIDocument
    {
        public UIApplication Application { get; set; }
        // Revit places the type after the command returns; the stand-in keeps what was asked for.
        internal ElementType PlacementRequested { get; private set; }
        public void PostRequestForElementTypePlacement(ElementType elementType) => PlacementRequested = elementType;
    }
}
