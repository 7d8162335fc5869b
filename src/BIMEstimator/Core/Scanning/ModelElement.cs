namespace BIMEstimator.Core.Scanning;

/// <summary>One model element as a scan records it.</summary>
public sealed record ModelElement(string UniqueId, long ElementId, string Category, string Name);

/// <summary>What the model source read: which document, and its elements.</summary>
public sealed record ModelSnapshot(string DocumentKey, string DocumentName, IReadOnlyList<ModelElement> Elements);

/// <summary>Reads the open model; the Revit side implements it.</summary>
public interface IModelSource
{
    Task<ModelSnapshot> ReadAsync();
}
