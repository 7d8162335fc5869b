namespace BIMEstimator.Core.Scanning;

/// <summary>Reads the open model; the Revit side implements it.</summary>
public interface IModelSource
{
}
