/*
 * Spaces truss positions in millimetres from 0 to the length, either in equal gaps no wider than
 * spacing or at fixed spacing with a shorter last gap.
 */
namespace JalvoBex.Revit;

public static class TrussLayout
{
    public static IReadOnlyList<double> Positions(double length, double spacing, bool evenGaps)
    {
        if (!(length >= 0) || !(spacing > 0)) throw new ArgumentOutOfRangeException(nameof(spacing));

        var positions = new List<double> { 0d };
        if (length < 1) return positions;

        if (evenGaps)
        {
            // 6000 at 600 gives 10 gaps, and the tolerance keeps rounding from adding an eleventh.
            int gaps = Math.Max(1, (int)Math.Ceiling(length / spacing - 1e-6));
            for (int i = 1; i <= gaps; i++) positions.Add(length * i / gaps);
        }
        else
        {
            for (double at = spacing; at < length - 1; at += spacing) positions.Add(at);
            positions.Add(length);
        }
        return positions;
    }
}

internal sealed class FramingChoice
{
    public Autodesk.Revit.DB.ElementId Id { get; set; }
    public string Name { get; set; }
    public string Material { get; set; }
    public override string ToString() => Name;
}
