/*
 * One part of a draft: a solid or a void, made in one of five forms from sketches the draft's
 * views hold. Members that are absent in the JSON stay null, and the read-only properties give the
 * defaults a builder uses: a solid, a full turn for a revolution, depth 0, no constraints.
 */
using System.Runtime.Serialization;

namespace JalvoBex.Revit;

/// <summary>A part of the family: one form, solid or void.</summary>
[DataContract]
internal sealed class FbPart
{
    [DataMember(Name = "name", Order = 0)]
    public string Name;

    /// <summary>One of <see cref="Forms"/>.</summary>
    [DataMember(Name = "form", Order = 1)]
    public string Form;

    /// <summary>Null for a solid, false for a void.</summary>
    [DataMember(Name = "solid", Order = 2, EmitDefaultValue = false)]
    public bool? Solid;

    [DataMember(Name = "profile", Order = 3, EmitDefaultValue = false)]
    public FbSketchRef Profile;

    /// <summary>The other end of a blend or a swept blend.</summary>
    [DataMember(Name = "endProfile", Order = 4, EmitDefaultValue = false)]
    public FbSketchRef EndProfile;

    /// <summary>The path a sweep or a swept blend follows.</summary>
    [DataMember(Name = "path", Order = 5, EmitDefaultValue = false)]
    public FbSketchRef Path;

    /// <summary>The depths, in mm along the view's own axis, an extrusion or a blend spans.</summary>
    [DataMember(Name = "start", Order = 6, EmitDefaultValue = false)]
    public double? Start;

    [DataMember(Name = "end", Order = 7, EmitDefaultValue = false)]
    public double? End;

    /// <summary>The depth a revolution's or a path's sketch is drawn at.</summary>
    [DataMember(Name = "at", Order = 8, EmitDefaultValue = false)]
    public double? At;

    /// <summary>The line a revolution turns about, in its profile's view.</summary>
    [DataMember(Name = "axis", Order = 9, EmitDefaultValue = false)]
    public FbAxis Axis;

    /// <summary>In degrees; a revolution with neither turns all the way round.</summary>
    [DataMember(Name = "startAngle", Order = 10, EmitDefaultValue = false)]
    public double? StartAngle;

    [DataMember(Name = "endAngle", Order = 11, EmitDefaultValue = false)]
    public double? EndAngle;

    [DataMember(Name = "material", Order = 12, EmitDefaultValue = false)]
    public string Material;

    /// <summary>A material parameter that drives the part's material.</summary>
    [DataMember(Name = "materialParameter", Order = 13, EmitDefaultValue = false)]
    public string MaterialParameter;

    [DataMember(Name = "constraints", Order = 14, EmitDefaultValue = false)]
    public List<FbConstraint> Constraints;

    public static readonly string[] Forms = { "extrusion", "blend", "revolution", "sweep", "sweptblend" };

    public bool IsSolid => Solid ?? true;

    public double AngleFrom => StartAngle ?? 0.0;

    public double AngleTo => EndAngle ?? 360.0;

    public double SketchDepth => At ?? 0.0;

    public IEnumerable<FbConstraint> AllConstraints => Constraints ?? Enumerable.Empty<FbConstraint>();

    /// <summary>Names the part in messages.</summary>
    public string Label => "Part '" + Name + "'";
}
