/*
 * Reads plan JSON into data-contract classes and tidies the result so callers can look things up
 * without null checks. Parse reads the text and rejects it when the format tag doesn't match or
 * the version is above CurrentVersion. It then replaces each missing list with an empty one and
 * copies each opening's level from its host wall. The lookup helpers and Elements read the lists
 * directly, so they rely on Parse having run first. Building elements share FpElement, whose Kind
 * and Faces drive handling by category, and they refer to levels, types and walls by id string.
 */
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;

namespace JalvoBex.Revit;

/* .fbplan.json — the shared plan contract, written by the planner and read here.
 * Colour is "#rrggbb". */
[DataContract]
internal sealed class FpPlan
{
    public const string FormatName = "Gardanor plan";
    public const int CurrentVersion = 1;
    public const string Extension = ".fbplan.json";

    [DataMember(Name = "format")] public string Format;
    [DataMember(Name = "version")] public int Version;
    [DataMember(Name = "id")] public string Id;
    [DataMember(Name = "name")] public string Name;
    [DataMember(Name = "units")] public string Units;

    [DataMember(Name = "levels")] public List<FpLevel> Levels;
    [DataMember(Name = "materials")] public List<FpMaterial> Materials;
    [DataMember(Name = "types")] public List<FpType> Types;
    [DataMember(Name = "walls")] public List<FpWall> Walls;
    [DataMember(Name = "floors")] public List<FpFloor> Floors;
    [DataMember(Name = "ceilings")] public List<FpCeiling> Ceilings;
    [DataMember(Name = "roofs")] public List<FpRoof> Roofs;
    [DataMember(Name = "openings")] public List<FpOpening> Openings;
    [DataMember(Name = "stairs")] public List<FpStair> Stairs;
    [DataMember(Name = "railings")] public List<FpRailing> Railings;

    /// <summary>
    /// Each lookup returns the first entry with a matching id, so a duplicate id resolves to the
    /// earlier one, and returns null when none matches.
    /// </summary>
    public FpLevel? Level(string id) => Levels.FirstOrDefault(l => l.Id == id);
    public FpType? Type(string id) => Types.FirstOrDefault(t => t.Id == id);
    public FpMaterial? Material(string id) => Materials.FirstOrDefault(m => m.Id == id);
    public FpWall? Wall(string id) => Walls.FirstOrDefault(w => w.Id == id);

    /// <summary>
    /// Yields walls, then floors, ceilings, roofs, openings, stairs and railings, keeping list
    /// order within each kind.
    /// </summary>
    public IEnumerable<FpElement> Elements =>
        Walls.Cast<FpElement>().Concat(Floors).Concat(Ceilings)
            .Concat(Roofs).Concat(Openings).Concat(Stairs).Concat(Railings);

    public static FpPlan Parse(string json)
    {
        FpPlan? plan;
        try
        {
            using var ms = new MemoryStream(Encoding.UTF8.GetBytes(json ?? ""));
            // Simple dictionary format lets a JSON object such as {"a":"b"} fill the Paint
            // dictionaries directly, rather than requiring an array of key/value pairs.
            var ser = new DataContractJsonSerializer(typeof(FpPlan),
                new DataContractJsonSerializerSettings { UseSimpleDictionaryFormat = true });
            plan = (FpPlan?)ser.ReadObject(ms);
        }
        catch (Exception ex) when (ex is SerializationException or InvalidCastException or ArgumentException or FormatException)
        {
            throw new FpPlanException("This file is not a Gardanor plan: it can't be read as one.");
        }
        // A missing format field deserializes as null, so it fails this check too.
        if (plan == null || plan.Format != FormatName)
            throw new FpPlanException("This file is not a Gardanor plan.");
        // Older and equal versions are accepted, and a missing version field reads as 0 and
        // passes.
        if (plan.Version > CurrentVersion)
            throw new FpPlanException($"This plan was made by a newer planner (version {plan.Version}). Update the JalvoBex plugin to import it.");

        // Absent lists arrive as null; replacing them here lets Elements, the lookups and
        // importers enumerate them without null checks.
        plan.Levels = plan.Levels ?? [];
        plan.Materials = plan.Materials ?? [];
        plan.Types = plan.Types ?? [];
        plan.Walls = plan.Walls ?? [];
        plan.Floors = plan.Floors ?? [];
        plan.Ceilings = plan.Ceilings ?? [];
        plan.Roofs = plan.Roofs ?? [];
        plan.Openings = plan.Openings ?? [];
        plan.Stairs = plan.Stairs ?? [];
        plan.Railings = plan.Railings ?? [];
        foreach (var t in plan.Types) t.Layers = t.Layers ?? [];
        // Any level written on an opening is overwritten with its host wall's level, and becomes
        // null if the wall id matches no wall. This must follow the Walls fix-up above, because
        // Wall() enumerates that list.
        foreach (var o in plan.Openings) o.Level = plan.Wall(o.Wall)?.Level;
        foreach (var r in plan.Roofs) r.Slopes = r.Slopes ?? [];
        return plan;
    }
}

/* A plan that can't be read. The message is written for the user. */
internal sealed class FpPlanException(string message) : Exception(message);

[DataContract]
internal sealed class FpLevel
{
    [DataMember(Name = "id")] public string Id;
    [DataMember(Name = "name")] public string Name;
    [DataMember(Name = "elevation")] public double Elevation;
    [DataMember(Name = "height")] public double Height;
}

[DataContract]
internal sealed class FpMaterial
{
    [DataMember(Name = "id")] public string Id;
    [DataMember(Name = "name")] public string Name;
    [DataMember(Name = "color")] public string Color;  // "#rrggbb"

    public (byte R, byte G, byte B) Rgb
    {
        get
        {
            // Only seven characters, '#' plus six hex digits, are parsed. For example, "#ff8000"
            // gives v = 0xFF8000, and the byte casts keep the low eight bits, so R = 0xFF, G =
            // 0x80 and B = 0x00. Anything else, a null colour included, yields the grey (187, 187,
            // 187).
            var color = Color ?? "";
            if (color.Length == 7 && color[0] == '#' &&
                int.TryParse(color.AsSpan(1), System.Globalization.NumberStyles.HexNumber,
                    System.Globalization.CultureInfo.InvariantCulture, out var v))
                return ((byte)(v >> 16), (byte)(v >> 8), (byte)v);
            return (187, 187, 187);
        }
    }
}

[DataContract]
internal sealed class FpType
{
    public static readonly string[] Categories = ["wall", "floor", "ceiling", "roof"];
    public static readonly string[] OpeningCategories = ["door", "window"];
    public static readonly string[] StairCategories = ["stair", "railing"];

    [DataMember(Name = "id")] public string Id;
    [DataMember(Name = "category")] public string Category;
    [DataMember(Name = "name")] public string Name;
    [DataMember(Name = "layers")] public List<FpLayer> Layers;
    [DataMember(Name = "width")] public double Width;
    [DataMember(Name = "height")] public double Height;
    [DataMember(Name = "sill")] public double Sill;
    [DataMember(Name = "leaves")] public int Leaves;
    [DataMember(Name = "frame")] public string Frame;
    [DataMember(Name = "panel")] public string Panel;
    [DataMember(Name = "riser")] public double Riser;
    [DataMember(Name = "tread")] public double Tread;
    [DataMember(Name = "spacing")] public double Spacing;
    [DataMember(Name = "material")] public string Material;

    /// <summary>
    /// False for a null or unlisted category, since the match is exact and case-sensitive.
    /// </summary>
    public bool IsOpening => OpeningCategories.Contains(Category);
    public bool IsStairKind => StairCategories.Contains(Category);
    /// <summary>
    /// Sum of the layer thicknesses, and 0 for a type with no layers. Layers must not be null,
    /// which Parse ensures for each type in the plan.
    /// </summary>
    public double Thickness => Layers.Sum(l => l.Thickness);
}

[DataContract]
internal sealed class FpLayer
{
    public static readonly string[] Functions = ["finish1", "finish2", "structure", "substrate", "insulation", "membrane"];

    [DataMember(Name = "function")] public string Function;
    [DataMember(Name = "thickness")] public double Thickness;
    [DataMember(Name = "material")] public string Material;
}

[DataContract]
internal abstract class FpElement
{
    [DataMember(Name = "id")] public string Id;
    [DataMember(Name = "level")] public string Level;
    [DataMember(Name = "type")] public string Type;
    /// <summary>
    /// Nullable and not defaulted by Parse, so callers must handle a missing paint map.
    /// </summary>
    [DataMember(Name = "paint")] public Dictionary<string, string>? Paint;

    public abstract string Kind { get; }

    /// <summary>
    /// Walls paint two sides, openings, stairs and railings none, and floors, ceilings and roofs
    /// their top and bottom.
    /// </summary>
    public string[] Faces => Kind == "wall"
        ? ["left", "right"]
        : this is FpOpening or FpStair or FpRailing ? [] : ["top", "bottom"];
}

[DataContract]
internal sealed class FpWall : FpElement
{
    [DataMember(Name = "start")] public double[] Start;
    [DataMember(Name = "end")] public double[] End;
    [DataMember(Name = "height")] public double Height;
    [DataMember(Name = "baseOffset")] public double BaseOffset;
    /// <summary>
    /// Null means the field was absent. FollowsRoof treats that as true, so only an explicit false
    /// stops the wall following the roof.
    /// </summary>
    [DataMember(Name = "topToRoof")] public bool? TopToRoof;

    public override string Kind => "wall";
    public bool FollowsRoof => TopToRoof != false;
}

[DataContract]
internal sealed class FpFloor : FpElement
{
    [DataMember(Name = "outline")] public List<double[]> Outline;
    [DataMember(Name = "offset")] public double Offset;

    public override string Kind => "floor";
}

[DataContract]
internal sealed class FpCeiling : FpElement
{
    [DataMember(Name = "outline")] public List<double[]> Outline;
    [DataMember(Name = "height")] public double Height;

    public override string Kind => "ceiling";
}

[DataContract]
internal sealed class FpRoof : FpElement
{
    [DataMember(Name = "outline")] public List<double[]> Outline;
    [DataMember(Name = "baseOffset")] public double BaseOffset;
    /// <summary>
    /// Parse defaults this to an empty list when absent, but it does not default the outline and
    /// path lists.
    /// </summary>
    [DataMember(Name = "slopes")] public List<double> Slopes;

    public override string Kind => "roof";
}

[DataContract]
internal sealed class FpOpening : FpElement
{
    [DataMember(Name = "kind")] public string OpeningKind;   // door | window
    [DataMember(Name = "wall")] public string Wall;
    [DataMember(Name = "at")] public double At;
    [DataMember(Name = "sill")] public double Sill;
    [DataMember(Name = "open")] public bool Open;
    [DataMember(Name = "flipHand")] public bool FlipHand;
    [DataMember(Name = "flipFacing")] public bool FlipFacing;

    /// <summary>
    /// Any value other than exactly "door" or "window", null included, maps to the generic
    /// "opening" kind.
    /// </summary>
    public override string Kind => OpeningKind == "door" ? "door" : OpeningKind == "window" ? "window" : "opening";
}

[DataContract]
internal sealed class FpStair : FpElement
{
    [DataMember(Name = "top")] public string Top;
    [DataMember(Name = "path")] public List<double[]> Path;
    [DataMember(Name = "width")] public double Width;
    [DataMember(Name = "railings")] public string Railings;
    [DataMember(Name = "railing")] public string Railing;

    public override string Kind => "stair";
    /// <summary>
    /// Only the exact string "none" turns railings off, so a missing value (null) counts as having
    /// railings.
    /// </summary>
    public bool HasRailings => Railings != "none";
}

[DataContract]
internal sealed class FpRailing : FpElement
{
    [DataMember(Name = "path")] public List<double[]> Path;
    [DataMember(Name = "baseOffset")] public double BaseOffset;

    public override string Kind => "railing";
}
