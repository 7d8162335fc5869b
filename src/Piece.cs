/*
 * One part of a figure: its role, its outline loops, how its edge is drawn, and the detail strokes
 * drawn on it.
 */
using System.Collections.Generic;

namespace JalvoBex.Revit;

// A part of a figure.
internal sealed class Piece
{
    public string Role;
    public readonly List<List<V2>> Loops = new();
    public LineMode Line;
    public bool Mask = true;
    public bool Sharp;
    public bool Back;               // behind the rest, drawn a shade darker
    public bool Heavy = true;       // outline drawn heavy in the line style
    public bool Rendered = true;    // part of the realistic picture
    public List<V2> Spine;          // the single line a Spine-mode part is drawn as
    public List<V2> Edge;           // an open path stroked instead of the loops
    public readonly List<Stroke2D> Details = new();

    // Add a detail stroke; a null role takes the figure's line colour.
    public Piece Detail(List<V2> points, bool closed = false, bool smooth = true, string role = null, bool heavy = false)
    {
        Details.Add(new Stroke2D { Points = points, Closed = closed, Smooth = smooth, Role = role, Heavy = heavy });
        return this;
    }
}

// A stroked path on a part.
internal sealed class Stroke2D
{
    public List<V2> Points;
    public bool Closed, Smooth, Heavy;
    public string Role;
}
