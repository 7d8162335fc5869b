using Autodesk.Revit.DB;

namespace BIMEstimator.Core.Export;

/// <summary>What an export run made, skipped and failed to make, and whether it was stopped.</summary>
public sealed class ExportResult
{
    public string Folder { get; set; } = "";
    public List<string> Made { get; } = new();
    public List<string> Skipped { get; } = new();
    public List<string> Failed { get; } = new();
    public bool Cancelled { get; set; }
}

/// <summary>A saved sheet set of the project: its name and the ids of its sheets and views.</summary>
public sealed class ExportSet
{
    public string Name { get; set; } = "";
    public HashSet<ElementId> Members { get; set; } = new();

    public override string ToString() => Name;
}
