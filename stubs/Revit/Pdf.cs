// A stand-in for the Revit API: the members the PDF import calls, plain. Created elements are kept in
// the document; a dimension measures the distance between its references along its line.
namespace Autodesk.Revit.DB
{
    public enum ElementTypeGroup { TextNoteType, LinearDimensionType, AngularDimensionType, RadialDimensionType, FilledRegionType, WallType }

    public enum TextNoteLeaderTypes { TNLT_STRAIGHT_L, TNLT_STRAIGHT_R, TNLT_ARC_L, TNLT_ARC_R }

    public partial class Document
    {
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

    public partial class Categories
    {
        public Category NewSubcategory(Category parent, string name)
        {
            if (parent.SubCategories.Contains(name))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The name " + name + " is already in use.");
            var sub = new Category(name, BuiltInCategory.INVALID) { Parent = parent, Document = parent.Document };
            parent.SubCategories.Items[name] = sub;
            return sub;
        }
    }

    public partial class CurveElement
    {
        public Element LineStyle { get; set; }
    }

    public partial class TextNoteType : ElementType
    {
        public ElementType Duplicate(string name) => Document.Duplicate(this, name);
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
        /// <summary>
        /// The leader type is ignored in this stub, unlike Revit, which adds a leader of the kind
        /// asked for.
        /// </summary>
        public Leader AddLeader(TextNoteLeaderTypes type) { var leader = new Leader { End = Coord, Elbow = Coord }; _leaders.Add(leader); return leader; }
        public IList<Leader> GetLeaders() => _leaders.ToList();
    }

    public partial class Dimension
    {
        public Curve Curve { get; internal set; }
        public double? Value { get; internal set; }
    }

}

namespace Autodesk.Revit.Creation
{
    using Autodesk.Revit.DB;

    public partial class Document
    {
        public DetailCurve NewDetailCurve(View view, Curve geometryCurve)
        {
            var curve = _doc.Add(new DetailCurve
            {
                OwnerViewId = view.Id, GeometryCurve = geometryCurve,
                Category = Category.GetCategory(_doc, BuiltInCategory.OST_Lines)
            });
            geometryCurve.Reference = new Reference(curve);
            return curve;
        }

        /// <summary>
        /// The value is the distance along the line between the first two references' curves, when both are
        /// curves; a straight reference that doesn't run square to the line is refused.
        /// </summary>
        public Dimension NewDimension(View view, Line line, ReferenceArray references, DimensionType type)
        {
            var curves = references.Select(r => r.GeometryCurve(_doc)).ToList();
            if (curves.OfType<Line>().Any(c => Math.Abs(c.Direction.DotProduct(line.Direction)) > 1e-6))
                throw new Autodesk.Revit.Exceptions.ArgumentException("A reference doesn't run square to the dimension line.");
            var at = curves.Select(c => c == null ? double.NaN : (c.GetEndPoint(0) - line.Origin).DotProduct(line.Direction)).ToList();
            if (at.Count < 2)
                throw new Autodesk.Revit.Exceptions.ArgumentException("A dimension needs at least two references.");
            // Only the first two references give the value here, even when there are three or
            // more, whereas Revit gives a dimension of several segments no single value and leaves
            // it null.
            return _doc.Add(new Dimension
            {
                View = view, OwnerViewId = view.Id, TypeId = type.Id, DimensionType = type, Curve = line, References = references,
                Category = _doc.Settings.Categories.get_Item(BuiltInCategory.OST_Dimensions),
                Value = at.Any(double.IsNaN) ? null : Math.Abs(at[1] - at[0])
            });
        }
    }
}

namespace Autodesk.Revit.UI
{
    public partial class UIDocument
    {
        /// <summary>
        /// This stub always returns the active view, unlike Revit, which falls back to the last
        /// active graphical view when the active one, such as a schedule, is not graphical.
        /// </summary>
        public Autodesk.Revit.DB.View ActiveGraphicalView => Document.ActiveView;
    }
}
