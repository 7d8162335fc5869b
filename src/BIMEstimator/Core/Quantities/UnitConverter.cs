namespace BIMEstimator.Core.Quantities;

/// <summary>Converts Revit's internal feet into the estimate's metric units.</summary>
public sealed class UnitConverter
{
    private const double Metre = 0.3048;

    public double Length(double feet) => feet * Metre;
    public double Area(double squareFeet) => squareFeet * Metre * Metre;
    public double Volume(double cubicFeet) => cubicFeet * Metre * Metre * Metre;
}
