/*
 * Describes one catalogue entry: where it is shelved, its style, and the size its figure is built
 * at. The figure is built once at the default size, and other sizes are that figure scaled by the
 * ratio to the default. Family and type names carry the size rounded to a whole number.
 */
using System;

namespace JalvoBex.Revit;

// One entry of the 2D catalogue: a figure at a default size, the range its size
// may take, and how its family and type are named.
internal sealed class Item2D
{
    public string Shelf;
    public string Group;
    public bool Plan;                 // a plan, not an elevation
    public string Name;
    public Style2D Style;

    public string SizeName;
    public double DefaultSize;
    /// <summary>
    /// Nothing in this class clamps a size to this range.
    /// </summary>
    public double MinSize, MaxSize;   // the range the size may take

    /// <summary>
    /// Asking FigureAt for the default size returns this cached figure itself, since a factor of
    /// one is not copied.
    /// </summary>
    public Lazy<Figure> Figure;       // built at the default size on first use
    public string Note;               // what the figure leaves out

    public string StyleName => Style == Style2D.Colour ? "Colour" : Style.ToString();

    // The figure at another size: the default figure, scaled.
    public Figure FigureAt(double size) => Figure.Value.Scaled(size / DefaultSize);

    // The family name carries group, plan or elevation, name, style and size.
    public string FamilyName(double size) =>
        $"Gardanor 2D - {Group} {(Plan ? "plan" : "elevation")} - {Name} - {StyleName} - {Math.Round(size):0}";

    /// <summary>
    /// Math.Round rounds half to even, so 600.5 gives "600 mm" and 601.5 gives "602 mm".
    /// </summary>
    public string TypeName(double size) => $"{SizeName} {Math.Round(size):0} mm";

    // The lowercased text the search matches against.
    public string Search => $"{Shelf} {Name} {StyleName}".ToLowerInvariant();
}
