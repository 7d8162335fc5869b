/*
 * Defines the JSON data contract for a draft and the geometry helpers that read it. FbDraft.Parse
 * turns text into an object graph of parameters, planes, dimensions, views holding sketches of
 * loops and segments, and parts, and turns every read failure into an FbDraftException. JSON
 * members that are absent stay null, so the All* properties and the null-conditional lookups give
 * callers empty sequences or null instead. For doors and windows the draft also supplies planes
 * and dimensions it never declares: the two wall faces, the opening's Left, Right, Sill and Head
 * lines with offsets taken from Width, Height and Default Sill Height, and the dimensions that
 * drive them. FbPlane turns planes into lines in a view's (u,v) frame and measures the angles and
 * distances between them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;

namespace JalvoBex.Revit;

/// <summary>
/// <para>JalvoBex.Revit.FbDraft</para>
/// <para>The draft file: a family, described as data before it is built.</para>
/// <para>
/// Read and written as JSON with Data Contracts.
/// </para>
/// </summary>
[DataContract]
internal sealed class FbDraft
{
    public const string FormatName = "GardanorBuilder draft";
    public const int CurrentVersion = 2;

    [DataMember(Name = "format", Order = 0)]
    public string Format;

    [DataMember(Name = "version", Order = 1)]
    public int Version;

    [DataMember(Name = "name", Order = 2)]
    public string Name;

    /// <summary>The Revit family category.</summary>
    [DataMember(Name = "category", Order = 3)]
    public string Category;

    [DataMember(Name = "units", Order = 4)]
    public string Units;

    /// <summary>The wall thickness used when the draft declares none.</summary>
    public const double DefaultWallThickness = 200.0;

    /// <summary>
    /// Left out of the JSON when null, and WallThickness then falls back to DefaultWallThickness.
    /// </summary>
    [DataMember(Name = "wall", Order = 5, EmitDefaultValue = false)]
    public FbWall Wall;

    [DataMember(Name = "parameters", Order = 6)]
    public List<FbParameter> Parameters;

    [DataMember(Name = "planes", Order = 7)]
    public List<FbPlane> Planes;

    [DataMember(Name = "dimensions", Order = 8)]
    public List<FbDimension> Dimensions;

    [DataMember(Name = "views", Order = 9)]
    public FbViews Views;

    [DataMember(Name = "parts", Order = 10)]
    public List<FbPart> Parts;

    /// <summary>
    /// Each All* property turns a missing list into an empty sequence, so callers can enumerate
    /// without null checks.
    /// </summary>
    public IEnumerable<FbParameter> AllParameters => Parameters ?? Enumerable.Empty<FbParameter>();

    public IEnumerable<FbPlane> AllPlanes => Planes ?? Enumerable.Empty<FbPlane>();

    public IEnumerable<FbDimension> AllDimensions => Dimensions ?? Enumerable.Empty<FbDimension>();

    public IEnumerable<FbPart> AllParts => Parts ?? Enumerable.Empty<FbPart>();

    public FbParameter Parameter(string name)
    {
        // Case-sensitive exact match, first wins; returns null for an unknown name or when the
        // draft has no parameters.
        return AllParameters.FirstOrDefault(p => p.Name == name);
    }

    /// <summary>A door or a window: it is hosted in a wall.</summary>
    public bool IsHosted => Category == "Doors" || Category == "Windows";

    /// <summary>Doors and windows are both hosted; only a window has a sill.</summary>
    public bool IsWindow => Category == "Windows";

    /// <summary>The wall thickness this draft designs the opening for.</summary>
    public double WallThickness => Wall?.Thickness ?? DefaultWallThickness;

    /// <summary>
    /// The planes a draft may use without declaring them. For a hosted family these include
    /// the two faces of the wall.
    /// </summary>
    public IEnumerable<FbPlane> TemplatePlanes
    {
        get
        {
            // Furniture and other unhosted categories get only the three generic template planes.
            if (!IsHosted)
            {
                return FbPlane.TemplatePlanes;
            }

            // With no wall declared, t is 200, which puts Wall Exterior at y = +100 and Wall
            // Interior at y = -100, centred on the wall's middle.
            double t = WallThickness;
            return FbPlane.TemplatePlanes.Concat(new[]
            {
                new FbPlane { Name = FbPlane.WallExterior, Normal = "y", Offset = +t / 2.0 },
                new FbPlane { Name = FbPlane.WallInterior, Normal = "y", Offset = -t / 2.0 }
            });
        }
    }

    public bool IsTemplatePlane(string name)
    {
        // Built-in names include the wall faces only for hosted drafts, so "Wall Exterior" counts
        // as a template plane for a door but not for a table.
        return TemplatePlanes.Any(p => p.Name == name);
    }

    public FbPlane Plane(string name)
    {
        // Template planes are searched first, so a declared plane that reuses a template name is
        // never returned by this lookup.
        return TemplatePlanes.FirstOrDefault(p => p.Name == name) ?? AllPlanes.FirstOrDefault(p => p.Name == name);
    }

    /// <summary>The opening's driving parameters.</summary>
    public const string OpeningWidth = "Width";
    public const string OpeningHeight = "Height";
    public const string SillHeight = "Default Sill Height";

    /// <summary>The parameters a hosted family drives its opening with. A door has no
    /// Default Sill Height; a window always has one.</summary>
    public IEnumerable<string> OpeningParameters => IsHosted
        ? (IsWindow ? new[] { OpeningWidth, OpeningHeight, SillHeight } : new[] { OpeningWidth, OpeningHeight })
        : Enumerable.Empty<string>();

    /// <summary>
    /// The lines a hosted family's opening closes on: Left and Right by the Width, Head and
    /// Sill by the opening's height parameters.
    /// </summary>
    public List<(string name, string axis, double? offset, string min)> OpeningPlanes()
    {
        // Each tuple holds the plane name, its axis, its offset (null when a driving value is
        // missing), and a wording of that offset for messages.
        var lines = new List<(string, string, double?, string)>();
        if (!IsHosted)
        {
            return lines;
        }

        // A missing parameter or one without a value leaves the related offsets null instead of
        // guessing a size.
        double? width = Parameter(OpeningWidth)?.Value;
        double? height = Parameter(OpeningHeight)?.Value;
        double? sill = Parameter(SillHeight)?.Value;

        // The opening is centred on x = 0: a Width of 900 puts Left at -450 and Right at +450.
        lines.Add((FbPlane.OpeningLeft, "x", width.HasValue ? -width.Value / 2 : (double?)null, "minus half the Width"));
        lines.Add((FbPlane.OpeningRight, "x", width.HasValue ? width.Value / 2 : (double?)null, "half the Width"));

        if (IsWindow)
        {
            lines.Add((FbPlane.OpeningSill, "z", sill, "the Default Sill Height"));
            // A window's Head sits above its Sill: sill 900 and Height 1200 put Head at z = 2100,
            // and a missing value on either side leaves it null.
            lines.Add((FbPlane.OpeningHead, "z", (sill.HasValue && height.HasValue) ? sill.Value + height.Value : (double?)null,
                       "the Default Sill Height plus the Height"));
        }
        else
        {
            // A door has no sill, so its Head is measured from the level and equals the Height.
            lines.Add((FbPlane.OpeningHead, "z", height, "the Height"));
        }

        return lines;
    }

    /// <summary>
    /// The dimensions a hosted family gets for free, driving the opening's lines by its
    /// parameters.
    /// </summary>
    public List<FbDimension> OpeningDimensions()
    {
        var dims = new List<FbDimension>();
        if (!IsHosted)
        {
            return dims;
        }

        // The opening's width, kept centred.
        dims.Add(new FbDimension { Planes = new List<string> { FbPlane.OpeningLeft, FbPlane.OpeningRight }, Label = OpeningWidth });
        // Equal segments from Left through the centre plane to Right keep the opening symmetric as
        // Width changes.
        dims.Add(new FbDimension { Planes = new List<string> { FbPlane.OpeningLeft, FbPlane.CenterLeftRight, FbPlane.OpeningRight }, Equal = true });

        if (IsWindow)
        {
            // The window's height is chained from Ref. Level through Sill to Head, so Height
            // labels only the Sill-to-Head segment.
            dims.Add(new FbDimension { Planes = new List<string> { FbPlane.RefLevel, FbPlane.OpeningSill }, Label = SillHeight });
            dims.Add(new FbDimension { Planes = new List<string> { FbPlane.OpeningSill, FbPlane.OpeningHead }, Label = OpeningHeight });
        }
        else
        {
            dims.Add(new FbDimension { Planes = new List<string> { FbPlane.RefLevel, FbPlane.OpeningHead }, Label = OpeningHeight });
        }

        return dims;
    }

    public FbView View(string name)
    {
        // Only the four literal lowercase view names match; anything else, or a draft with no
        // views block, gives null.
        switch (name)
        {
            case "front":
                return Views?.Front;
            case "side":
                return Views?.Side;
            case "top":
                return Views?.Top;
            case "profile":
                return Views?.Profile;
            default:
                return null;
        }
    }

    public FbSketch Sketch(FbSketchRef reference)
    {
        // Returns the first sketch whose Id matches; a null reference, an unknown view, or a view
        // without sketches all give null.
        return reference == null ? null : View(reference.View)?.Sketches?.FirstOrDefault(s => s.Id == reference.Sketch);
    }

    /// <summary>
    /// The family categories a draft may name.
    /// </summary>
    public static readonly string[] KnownCategories =
    {
        "Furniture", "Casework", "Generic Models", "Furniture Systems",
        "Specialty Equipment", "Plumbing Fixtures", "Lighting Fixtures",
        "Doors", "Windows"
    };

    // ---------------------------------------------------------------------------------
    // Reading and writing
    // ---------------------------------------------------------------------------------

    /// <summary>
    /// Reads a draft. Every reason a draft is refused is reported as an FbDraftException.
    /// </summary>
    public static FbDraft Parse(string json)
    {
        // Whitespace-only text is refused here, before the serializer can report it in a less
        // readable way.
        if (string.IsNullOrWhiteSpace(json))
        {
            throw new FbDraftException("The file is empty.");
        }

        try
        {
            // The text is re-encoded to UTF-8 bytes because DataContractJsonSerializer reads from
            // a stream.
            using var stream = new MemoryStream(Encoding.UTF8.GetBytes(json));
            var serializer = new DataContractJsonSerializer(typeof(FbDraft));
            var draft = (FbDraft)serializer.ReadObject(stream);

            // A JSON document that is just null deserializes to a null object instead of throwing.
            if (draft == null)
            {
                throw new FbDraftException("The file holds no draft.");
            }

            return draft;
        }
        catch (SerializationException ex)
        {
            // Clean shortens the serializer's detail so the dialog stays readable.
            throw new FbDraftException("The file is not a readable GardanorBuilder draft. Check the JSON: "
                + Clean(ex));
        }
        catch (InvalidCastException)
        {
            // Caught so that this case also reaches the caller as an FbDraftException, in line
            // with Parse's summary.
            throw new FbDraftException("The file is not a GardanorBuilder draft: its top level must be a JSON object.");
        }
    }

    public string ToJson()
    {
        using var stream = new MemoryStream();
        var serializer = new DataContractJsonSerializer(typeof(FbDraft));
        // Uses the same serializer type as Parse, so DataMember names and EmitDefaultValue
        // settings decide the output; unset optional members are left out.
        serializer.WriteObject(stream, this);
        return Encoding.UTF8.GetString(stream.ToArray());
    }

    private static string Clean(Exception ex)
    {
        // The inner exception usually names the actual JSON fault; a 450-character message becomes
        // its first 300 characters plus an ellipsis.
        string message = (ex.InnerException ?? ex).Message;
        return message.Length > 300 ? message[..300] + "…" : message;
    }

    /// <summary>
    /// The command's open dialog filters on this double extension, and on plain .json files as a
    /// second choice.
    /// </summary>
    public const string Extension = ".fbdraft.json";
}

/// <summary>A draft that could not be read. The message is for the person who wrote the file.</summary>
internal sealed class FbDraftException : Exception
{
    public FbDraftException(string message) : base(message) { }
}

/// <summary>
/// The wall a hosted family is designed for.
/// </summary>
[DataContract]
internal sealed class FbWall
{
    /// <summary>
    /// Nullable, so an empty wall object and a missing one both fall back to the default thickness.
    /// </summary>
    [DataMember(Name = "thickness", Order = 0, EmitDefaultValue = false)]
    public double? Thickness;
}

/// <summary>
/// A named input of the family.
/// </summary>
[DataContract]
internal sealed class FbParameter
{
    [DataMember(Name = "name", Order = 0)]
    public string Name;

    [DataMember(Name = "kind", Order = 1)]
    public string Kind;

    /// <summary>
    /// Nullable so a parameter without a value can be told apart from one whose value is 0.
    /// </summary>
    [DataMember(Name = "value", Order = 2, EmitDefaultValue = false)]
    public double? Value;

    [DataMember(Name = "text", Order = 3, EmitDefaultValue = false)]
    public string Text;

    /// <summary>Instance parameters are the ones a family offers for each use of it.
    /// Everything else is a type parameter.</summary>
    [DataMember(Name = "instance", Order = 4, EmitDefaultValue = false)]
    public bool Instance;

    /// <summary>The Revit formula, e.g. "Depth + 2 * Setback_Side".</summary>
    [DataMember(Name = "formula", Order = 5, EmitDefaultValue = false)]
    public string Formula;

    /// <summary>
    /// The kind names a draft may use.
    /// </summary>
    public static readonly string[] Kinds =
    {
        "length", "angle", "number", "integer", "yesno", "material", "text"
    };
}

/// <summary>
/// A work plane: a line the family can be dimensioned against and parts can be locked to.
/// Normal names an axis of the model; an angled plane is placed by a view, a point it passes
/// through and an angle.
/// </summary>
[DataContract]
internal sealed class FbPlane
{
    [DataMember(Name = "name", Order = 0)]
    public string Name;

    [DataMember(Name = "normal", Order = 1, EmitDefaultValue = false)]
    public string Normal;

    /// <summary>
    /// Stored as nullable so a missing offset is omitted on write; Offset reads it as 0.
    /// </summary>
    [DataMember(Name = "offset", Order = 2, EmitDefaultValue = false)]
    public double? OffsetValue;

    /// <summary>The view whose (u,v) frame through/angle are in.</summary>
    [DataMember(Name = "view", Order = 3, EmitDefaultValue = false)]
    public string View;

    /// <summary>[u,v] of a point the line passes.</summary>
    [DataMember(Name = "through", Order = 4, EmitDefaultValue = false)]
    public double[] Through;

    /// <summary>The line's direction, in degrees inside the view's (u,v) frame.</summary>
    [DataMember(Name = "angle", Order = 5, EmitDefaultValue = false)]
    public double? Angle;

    public double Offset
    {
        // A plane with no offset lies on its axis through the origin.
        get => OffsetValue ?? 0.0;
        set => OffsetValue = value;
    }

    /// <summary>True for a plane placed by a view's frame rather than on a model axis.</summary>
    public bool IsAngled => View != null || Through != null || Angle != null;

    // The template's own planes.
    public const string CenterLeftRight = "Center (Left/Right)";
    public const string CenterFrontBack = "Center (Front/Back)";
    public const string RefLevel = "Ref. Level";

    // The two planes a hosted family gets for free: the faces of the wall it is placed in.
    public const string WallExterior = "Wall Exterior";
    public const string WallInterior = "Wall Interior";

    // The four lines a hosted family's opening closes on.
    public const string OpeningLeft = "Left";
    public const string OpeningRight = "Right";
    public const string OpeningHead = "Head";
    public const string OpeningSill = "Sill";

    /// <summary>The template's generic planes.</summary>
    public static readonly FbPlane[] TemplatePlanes =
    {
        new FbPlane { Name = CenterLeftRight, Normal = "x", Offset = 0 },
        new FbPlane { Name = CenterFrontBack, Normal = "y", Offset = 0 },
        new FbPlane { Name = RefLevel, Normal = "z", Offset = 0 }
    };

    /// <summary>The model axes a view shows, or null for a view without them.</summary>
    public static string[] AxesOf(string view)
    {
        switch (view)
        {
            case "front":
                return new[] { "x", "z" };
            case "side":
                return new[] { "y", "z" };
            case "top":
                return new[] { "x", "y" };
            default:
                return null;
        }
    }

    /// <summary>Where this plane sits in a view: the point its line passes and the direction
    /// it runs. Returns false when the plane cannot be seen as a line in that view.</summary>
    public bool LineIn(string view, out FbPoint point, out double angle)
    {
        point = default;
        angle = 0.0;

        // An angled plane carries its own line, but only in the view it was drawn in; it is not
        // projected into other views.
        if (IsAngled)
        {
            // All three placement fields are needed, and through must hold exactly [u, v].
            if (View != view || Through == null || Through.Length != 2 || Angle == null)
            {
                return false;
            }

            point = FbPoint.Of(Through);
            angle = Angle.Value;
            return true;
        }

        // Profile and unknown views have no model axes, so an axis plane can't be placed in them.
        string[] axes = AxesOf(view);
        if (axes == null)
        {
            return false;
        }

        // A normal along the view's u axis shows as a vertical line at u = offset: a plane normal
        // to "x" with offset 300 lies at (300, 0), angle 90 in the front view.
        if (Normal == axes[0])
        {
            point = new FbPoint(Offset, 0);
            angle = 90.0; // along v
            return true;
        }

        // A normal along v shows as a horizontal line at v = offset, running along u.
        if (Normal == axes[1])
        {
            point = new FbPoint(0, Offset);
            angle = 0.0; // along u
            return true;
        }

        // The normal is the view's depth axis, so the plane is seen face-on and is not a line; a
        // "y" plane in the front view lands here.
        return false;
    }

    /// <summary>The angle between two directions, modulo 180 degrees.</summary>
    public static double Between(double first, double second)
    {
        // C#'s % keeps the dividend's sign, so first 170 and second 10 give -160, and adding 180
        // turns it into 20.
        double between = (second - first) % 180.0;
        if (between < 0.0)
        {
            between += 180.0;
        }

        // Results that round up to 180 are folded to 0, so nearly parallel directions count as
        // parallel, such as 0 and 180.
        return between >= 179.999999999 ? 0.0 : between;
    }

    /// <summary>The distance from a point to a line given by a point on it and its angle.</summary>
    public static double DistanceToLine(FbPoint p, FbPoint through, double angle)
    {
        double radians = angle * Math.PI / 180.0;

        // The cross product of the offset with the unit direction (cos, sin): for angle 0 through
        // (0,0), point (5,3) gives |3 - 0| = 3; for angle 90 it gives |0 - 5| = 5.
        return Math.Abs(Math.Cos(radians) * (p.V - through.V) - Math.Sin(radians) * (p.U - through.U));
    }
}

/// <summary>
/// A dimension: an ordered run of planes.
/// </summary>
[DataContract]
internal sealed class FbDimension
{
    [DataMember(Name = "planes", Order = 0)]
    public List<string> Planes;

    /// <summary>The parameter the dimension is labelled with.</summary>
    [DataMember(Name = "label", Order = 1, EmitDefaultValue = false)]
    public string Label;

    /// <summary>True: the segments of the run are kept equal.</summary>
    [DataMember(Name = "equal", Order = 2, EmitDefaultValue = false)]
    public bool Equal;

    /// <summary>Names the dimension for an error, whichever way it was addressed.</summary>
    public string Describe()
    {
        // With no label and no planes this yields "dimension " followed by nothing, since the null
        // list is joined as empty.
        return Label != null
            ? "dimension '" + Label + "'"
            : "dimension " + string.Join(" / ", Planes ?? new List<string>());
    }
}

/// <summary>The four views, each holding the sketches drawn in it.</summary>
[DataContract]
internal sealed class FbViews
{
    [DataMember(Name = "front", Order = 0, EmitDefaultValue = false)]
    public FbView Front;

    [DataMember(Name = "side", Order = 1, EmitDefaultValue = false)]
    public FbView Side;

    [DataMember(Name = "top", Order = 2, EmitDefaultValue = false)]
    public FbView Top;

    [DataMember(Name = "profile", Order = 3, EmitDefaultValue = false)]
    public FbView Profile;
}

[DataContract]
internal sealed class FbView
{
    [DataMember(Name = "sketches", Order = 0)]
    public List<FbSketch> Sketches;
}

/// <summary>
/// One sketch: closed loops, or an open path.
/// </summary>
[DataContract]
internal sealed class FbSketch
{
    [DataMember(Name = "id", Order = 0)]
    public string Id;

    [DataMember(Name = "loops", Order = 1, EmitDefaultValue = false)]
    public List<FbLoop> Loops;

    /// <summary>An open chain of segments.</summary>
    [DataMember(Name = "path", Order = 2, EmitDefaultValue = false)]
    public List<FbSegment> Path;
}

[DataContract]
internal sealed class FbLoop
{
    [DataMember(Name = "segments", Order = 0)]
    public List<FbSegment> Segments;
}

/// <summary>
/// One segment: a line, an arc through three points, or a circle.
/// </summary>
[DataContract]
internal sealed class FbSegment
{
    [DataMember(Name = "type", Order = 0)]
    public string Type;

    [DataMember(Name = "from", Order = 1, EmitDefaultValue = false)]
    public double[] From;

    [DataMember(Name = "mid", Order = 2, EmitDefaultValue = false)]
    public double[] Mid;

    [DataMember(Name = "to", Order = 3, EmitDefaultValue = false)]
    public double[] To;

    [DataMember(Name = "center", Order = 4, EmitDefaultValue = false)]
    public double[] Center;

    [DataMember(Name = "radius", Order = 5, EmitDefaultValue = false)]
    public double? Radius;

    public static FbSegment Line(double x1, double y1, double x2, double y2)
    {
        // Each factory fills only the fields its type uses, and EmitDefaultValue keeps the rest
        // out of the JSON.
        return new FbSegment { Type = "line", From = new[] { x1, y1 }, To = new[] { x2, y2 } };
    }

    public static FbSegment Arc(double x1, double y1, double mx, double my, double x2, double y2)
    {
        // The middle point sets which way the arc bends between from and to.
        return new FbSegment { Type = "arc", From = new[] { x1, y1 }, Mid = new[] { mx, my }, To = new[] { x2, y2 } };
    }
 
    public static FbSegment Circle(double cx, double cy, double r)
    {
        return new FbSegment { Type = "circle", Center = new[] { cx, cy }, Radius = r };
    }
}

/// <summary>A reference to a sketch in a view.</summary>
[DataContract]
internal sealed class FbSketchRef
{
    [DataMember(Name = "view", Order = 0)]
    public string View;

    [DataMember(Name = "sketch", Order = 1)]
    public string Sketch;

    public override string ToString()
    {
        // Used in messages to name the sketch a part refers to.
        return "sketch '" + Sketch + "' in the " + View + " view";
    }
}

/// <summary>A line, from one point to another.</summary>
[DataContract]
internal sealed class FbAxis
{
    [DataMember(Name = "from", Order = 0)]
    public double[] From;

    [DataMember(Name = "to", Order = 1)]
    public double[] To;
}

/// <summary>
/// A constraint a part declares about one of its faces: lock the face to a plane.
/// </summary>
[DataContract]
internal sealed class FbConstraint
{
    [DataMember(Name = "lock", Order = 0)]
    public string Lock;

    [DataMember(Name = "to", Order = 1)]
    public string To;

    public static readonly string[] Faces = { "left", "right", "front", "back", "bottom", "top" };

    /// <summary>A face's own axis, or null for an unknown face.</summary>
    public static string AxisOf(string face)
    {
        // Opposite faces share an axis, so "left" and "right" both map to "x", which matches
        // FbPlane.Normal values.
        switch (face)
        {
            case "left":
            case "right":
                return "x";
            case "front":
            case "back":
                return "y";
            case "bottom":
            case "top":
                return "z";
            default:
                return null;
        }
    }

    public const string Angled = "angled";
}
