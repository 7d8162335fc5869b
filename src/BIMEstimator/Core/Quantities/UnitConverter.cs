namespace BIMEstimator.Core.Quantities;

/// <summary>Converts Revit's internal feet into the estimate's metric units.</summary>
public sealed class UnitConverter
{
}
