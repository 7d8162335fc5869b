// A stand-in for the Revit API: the members the PDF import calls, plain. Created elements are kept in
// the document; a dimension measures the distance between its references along its line.
namespace Autodesk.Revit.DB
{
    public enum ElementTypeGroup { TextNoteType, LinearDimensionType, FilledRegionType }
    public enum GraphicsStyleType { Projection, Cut }
    public enum TextNoteLeaderTypes { TNLT_STRAIGHT_L, TNLT_STRAIGHT_R, TNLT_ARC_L, TNLT_ARC_R }
    public enum ImageTypeSource { Import, Link }
    public enum BoxPlacement { Center, TopLeft, TopRight, BottomLeft, BottomRight }

    public partial class Document
    {
        public Autodesk.Revit.Creation.Document Create => new Autodesk.Revit.Creation.Document(this);

        /// <summary>The first type of the group's class kept in the document.</summary>
        public ElementId GetDefaultElementTypeId(ElementTypeGroup group) =>
            Elements.FirstOrDefault(e => e.GetType().Name == group.ToString())?.Id ?? ElementId.InvalidElementId;

        /// <summary>A copy of a type under a new name, with the type's parameters and their values.</summary>
        internal T Duplicate<T>(T source, string name) where T : Element, new()
        {
            if (Elements.OfType<T>().Any(e => e.Name == name))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The name " + name + " is already in use.");
            T copy = Add(new T { Name = name, Category = source.Category });
            foreach (Parameter p in source.Parameters)
            {
                Parameter q = copy.Param(p.Definition.Name, p.StorageType);
                if (p.StorageType == StorageType.Double) q.Set(p.AsDouble());
                else if (p.StorageType == StorageType.Integer) q.Set(p.AsInteger());
                else if (p.StorageType == StorageType.ElementId) q.Set(p.AsElementId());
                else q.Set(p.AsString());
            }
            return copy;
        }
    }

    public partial class Category
    {
        GraphicsStyle _style;
        public GraphicsStyle GetGraphicsStyle(GraphicsStyleType type) =>
            _style ??= new GraphicsStyle { Name = Name, GraphicsStyleCategory = this };
    }

    public partial class Categories
    {
        public Category NewSubcategory(Category parent, string name)
        {
            if (parent.SubCategories.Contains(name))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The name " + name + " is already in use.");
            var sub = new Category(name, BuiltInCategory.INVALID) { Parent = parent };
            parent.SubCategories.Items[name] = sub;
            return sub;
        }
    }

    public partial class GraphicsStyle { public Category GraphicsStyleCategory { get; internal set; } }

    public partial class CurveElement
    {
        public Curve GeometryCurve { get; internal set; }
        public Element LineStyle { get; set; }
    }

    public partial class Color
    {
        public Color(byte red, byte green, byte blue) { Red = red; Green = green; Blue = blue; }
        public byte Red { get; }
        public byte Green { get; }
        public byte Blue { get; }
    }

    public partial class TextNoteType : ElementType
    {
        public ElementType Duplicate(string name) => Document.Duplicate(this, name);
    }

    public partial class DimensionType : ElementType
    {
        public ElementType Duplicate(string name) => Document.Duplicate(this, name);
    }

    public partial class FilledRegionType
    {
        public Color ForegroundPatternColor { get; set; }
        public ElementType Duplicate(string name) => Document.Duplicate(this, name);
    }

    public partial class FilledRegion
    {
        public IList<CurveLoop> Boundaries { get; private set; }
        public static FilledRegion Create(Document document, ElementId typeId, ElementId viewId, IList<CurveLoop> boundaries)
        {
            if (boundaries.Count == 0 || boundaries.Any(loop => loop.IsOpen()))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The boundary is not closed.");
            return document.Add(new FilledRegion { TypeId = typeId, OwnerViewId = viewId, Boundaries = boundaries });
        }
    }

    public class TextNoteOptions
    {
        public TextNoteOptions(ElementId typeId) { TypeId = typeId; }
        public ElementId TypeId { get; set; }
        public double Rotation { get; set; }
    }

    public partial class Leader
    {
        public XYZ End { get; set; }
        public XYZ Elbow { get; set; }
    }

    public partial class TextNote : Element
    {
        readonly List<Leader> _leaders = new List<Leader>();
        public string Text { get; set; }
        public XYZ Coord { get; set; }
        public double Rotation { get; private set; }
        public static TextNote Create(Document document, ElementId viewId, XYZ position, string text, TextNoteOptions options)
        {
            if (!(document.GetElement(options.TypeId) is TextNoteType))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The type is not a text note type.");
            return document.Add(new TextNote { OwnerViewId = viewId, Coord = position, Text = text, TypeId = options.TypeId, Rotation = options.Rotation });
        }
        public Leader AddLeader(TextNoteLeaderTypes type) { var leader = new Leader { End = Coord, Elbow = Coord }; _leaders.Add(leader); return leader; }
        public IList<Leader> GetLeaders() => _leaders.ToList();
    }

    public partial class ReferenceArray : IEnumerable<Reference>
    {
        readonly List<Reference> _items = new List<Reference>();
        public int Size => _items.Count;
        public void Append(Reference reference) => _items.Add(reference);
        public IEnumerator<Reference> GetEnumerator() => _items.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public partial class Dimension
    {
        public Curve Curve { get; internal set; }
        public ReferenceArray References { get; internal set; }
        public double? Value { get; internal set; }
    }

    public class ImageTypeOptions
    {
        public ImageTypeOptions(string path, bool useRelativePath, ImageTypeSource source) { Path = path; }
        public string Path { get; }
    }

    public partial class ImageType
    {
        public string Path { get; private set; }
        public static ImageType Create(Document document, ImageTypeOptions options)
        {
            if (!File.Exists(options.Path))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The image file does not exist.");
            return document.Add(new ImageType { Path = options.Path, Name = System.IO.Path.GetFileName(options.Path) });
        }
    }

    public class ImagePlacementOptions
    {
        public ImagePlacementOptions(XYZ location, BoxPlacement placement) { Location = location; PlacementPoint = placement; }
        public XYZ Location { get; set; }
        public BoxPlacement PlacementPoint { get; set; }
    }

    public partial class ImageInstance
    {
        public XYZ Location { get; private set; }
        public double Width { get; set; }
        public static ImageInstance Create(Document document, View view, ElementId typeId, ImagePlacementOptions options) =>
            document.Add(new ImageInstance { OwnerViewId = view.Id, TypeId = typeId, Location = options.Location });
    }
}

namespace Autodesk.Revit.Creation
{
    using Autodesk.Revit.DB;

    public partial class Document
    {
        readonly Autodesk.Revit.DB.Document _document;
        internal Document(Autodesk.Revit.DB.Document document) { _document = document; }

        public DetailCurve NewDetailCurve(View view, Curve geometryCurve)
        {
            var curve = _document.Add(new DetailCurve
            {
                OwnerViewId = view.Id, GeometryCurve = geometryCurve,
                Category = Category.GetCategory(_document, BuiltInCategory.OST_Lines)
            });
            geometryCurve.Reference = new Reference(curve);
            return curve;
        }

        /// <summary>The value is the distance along the line between the first two references' curves.</summary>
        public Dimension NewDimension(View view, Line line, ReferenceArray references, DimensionType type)
        {
            var at = references.Select(r => (_document.GetElement(r) as CurveElement)?.GeometryCurve)
                .Select(c => c == null ? double.NaN : (c.GetEndPoint(0) - line.Origin).DotProduct(line.Direction)).ToList();
            if (at.Count < 2 || at.Any(double.IsNaN))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The references are not valid.");
            return _document.Add(new Dimension
            {
                OwnerViewId = view.Id, TypeId = type.Id, Curve = line, References = references,
                Value = Math.Abs(at[1] - at[0])
            });
        }
    }
}

namespace Autodesk.Revit.UI
{
    public partial class UIDocument
    {
        public Autodesk.Revit.DB.View ActiveGraphicalView => Document.ActiveView;
    }
}
