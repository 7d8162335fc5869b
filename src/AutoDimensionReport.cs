/*
 * Holds the data passed between measuring, placing and reporting. AutoDimensionReport collects the
 * counts and messages that the command's summary dialog reads. DimCandidate pairs one reference
 * with its element, its kind and its position along the string's direction.
 */
using Autodesk.Revit.DB;

namespace JalvoBex.Revit;

/// <summary>
/// What a run of dimension placement achieved, for the message shown when it
/// is finished.
/// </summary>
internal sealed class AutoDimensionReport
{
    /// <summary>Lines for the summary shown when the run is finished.</summary>
    public List<string> Lines { get; } = new();
    /// <summary>The dimensions placed.</summary>
    public int Dimensions { get; set; }
    /// <summary>The segments across those dimensions.</summary>
    public int Segments { get; set; }
    /// <summary>The <c>EQ</c> dimensions placed.</summary>
    public int EqDimensions { get; set; }
    /// <summary>The selected or visible elements the run looked at.</summary>
    public int Elements { get; set; }
    /// <summary>Notes shown with the summary.</summary>
    public HashSet<string> Notes { get; } = new();
    /// <summary>What was not dimensioned and why.</summary>
    public List<string> Problems { get; } = new();
}

/// <summary>
/// One reference a string can measure from: an element, and where it lies
/// along the direction the string is laid out.
/// </summary>
internal sealed class DimCandidate
{
    /// <summary>
    /// The null-forgiving initializers mean whoever creates a candidate must set these properties
    /// before it is used.
    /// </summary>
    public Reference Reference { get; set; } = null!;
    /// <summary>What kind of element the reference belongs to.</summary>
    public string Kind { get; set; } = null!;
    public string RunKey { get; set; } = null!;
    /// <summary>The Revit element the reference points at.</summary>
    public ElementId Element { get; set; } = null!;
    /// <summary>Where the reference lies along the direction the string is measured in.</summary>
    public double Position { get; set; }
    /// <summary>
    /// Role defaults to an empty string rather than null, so it can be compared without a null
    /// check.
    /// </summary>
    public string Role { get; set; } = "";
}
