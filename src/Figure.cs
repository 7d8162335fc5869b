/*
 * Keeps a 2D figure as an ordered list of parts plus a role-to-colour map, and turns it into
 * sketch marks in one of four styles. Copy rebuilds every part through a point function, and both
 * Scaled and Append go through it. Draw walks Parts in order, so a later part's fill lands after,
 * and so above, an earlier part's marks. The line style emits mask fills and then black strokes.
 * The colour style emits role-coloured fills and edges, the silhouette style emits fills only, and
 * the realistic style emits a single picture mark over the figure's bounds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using BIMEstimator.Core;
using Line = Autodesk.Revit.DB.Line;

namespace JalvoBex.Revit;

// A 2D figure: a list of parts, each with a role, outlines, structure lines and
// details, plus a colour per role. Draw turns it into a sketch in one style.
internal sealed class Figure
{
    /// <summary>
    /// Order is drawing order: a part added later lies over the parts before it.
    /// </summary>
    public readonly List<Piece> Parts = new();
    /// <summary>
    /// The "line" entry gives the colour-style edge colour and is the last fallback in Colour.
    /// </summary>
    public readonly Dictionary<string, Rgb> Colours = new();
    /// <summary>
    /// When false, the colour style draws fills and details but no outline edges.
    /// </summary>
    public bool ColourEdges = true;
    public bool Plan;
    public string Texture;

    // Add a figure part: its role, its outline and how it is drawn.
    public Piece Add(string role, List<V2> outline, bool sharp = false, bool mask = true)
    {
        var piece = new Piece { Role = role, Sharp = sharp, Mask = mask };
        // A null outline or one with fewer than three points adds no loop, so the part is still
        // listed but never filled or masked.
        if (outline != null && outline.Count >= 3)
            piece.Loops.Add(Geo.Anticlockwise(outline));
        Parts.Add(piece);
        return piece;
    }

    // Add structure, drawn as strokes and never filled or masked.
    public Piece Lines(string role = "line")
    {
        // The piece starts with no loops and no Edge, so only its Details, or a Spine once Line is
        // set to Spine, ever produce strokes.
        var piece = new Piece { Role = role, Line = LineMode.None, Mask = false };
        Parts.Add(piece);
        return piece;
    }

    public Rgb Colour(string role)
    {
        // Lookup order: the exact role, then the role minus one trailing digit, then "line", then
        // black. For example, unlisted "roof2" takes "roof", while "roof12" tries only "roof1".
        if (role != null && Colours.TryGetValue(role, out var colour)) return colour;
        // A digit suffix is a further shade of a role; an unlisted one
        // falls back to the base role's colour.
        if (role != null && role.Length > 1 && char.IsDigit(role[role.Length - 1])
                         && Colours.TryGetValue(role.Substring(0, role.Length - 1), out colour))
            return colour;
        return Colours.TryGetValue("line", out colour) ? colour : Rgb.Black;
    }

    // The same figure with every point moved.
    public Figure Copy(Func<V2, V2> move)
    {
        // The colour map is copied entry by entry, so later colour changes on the copy do not
        // reach this figure.
        var copy = new Figure { ColourEdges = ColourEdges, Plan = Plan, Texture = Texture };
        foreach (var pair in Colours) copy.Colours[pair.Key] = pair.Value;
        foreach (var piece in Parts)
        {
            var moved = new Piece
            {
                Role = piece.Role, Line = piece.Line, Mask = piece.Mask, Sharp = piece.Sharp,
                Back = piece.Back, Heavy = piece.Heavy, Rendered = piece.Rendered,
                Spine = piece.Spine?.Select(move).ToList(),
                Edge = piece.Edge?.Select(move).ToList()
            };
            foreach (var loop in piece.Loops) moved.Loops.Add(loop.Select(move).ToList());
            foreach (var d in piece.Details)
                moved.Details.Add(new Stroke2D
                {
                    Points = d.Points.Select(move).ToList(), Closed = d.Closed, Smooth = d.Smooth,
                    Heavy = d.Heavy, Role = d.Role
                });
            copy.Parts.Add(moved);
        }
        return copy;
    }

    // The same figure at another scale about its own origin.
    public Figure Scaled(double factor)
    {
        // A factor within 1e-9 of one returns this same instance, not a copy.
        if (Math.Abs(factor - 1) < 1e-9) return this;
        return Copy(p => p * factor);
    }

    // Another figure's parts, moved by an offset and added to this one. Its
    // colours are added only for roles this figure does not colour yet.
    public void Append(Figure other, V2 offset)
    {
        // Copying first keeps the other figure's parts untouched when this figure's parts are
        // later changed.
        var moved = other.Copy(p => p + offset);
        Parts.AddRange(moved.Parts);
        foreach (var pair in moved.Colours)
            if (!Colours.ContainsKey(pair.Key)) Colours[pair.Key] = pair.Value;
    }

    // Where the figure stands: the bounds of its outlines and structure.
    public void Bounds(out V2 min, out V2 max)
    {
        // Edge paths are not counted, only loops, spines and detail strokes.
        var points = Parts.SelectMany(p => p.Loops.SelectMany(l => l)
            .Concat(p.Spine ?? Enumerable.Empty<V2>())
            .Concat(p.Details.SelectMany(d => d.Points))).ToList();
        // An empty figure reports both corners as default(V2).
        if (points.Count == 0) { min = max = default(V2); return; }
        Geo.Bounds(points, out min, out max);
    }

    // The figure as a sketch at one style.
    // A realistic figure is not geometry and becomes a picture mark.
    public Sketch2D Draw(Style2D style)
    {
        var sketch = new Sketch2D();
        // The picture mark refers to this figure itself, not to a copy.
        if (style == Style2D.Realistic) { Bounds(out var a, out var b); sketch.Marks.Add(new PictureMark { Figure = this, Min = a, Max = b }); return sketch; }

        var edge = Colour("line");
        foreach (var part in Parts)
        {
            bool enclosed = part.Loops.Count > 0;
            switch (style)
            {
                case Style2D.Line:
                    // Black lines only; a masked area hides the lines beneath it.
                    if (enclosed && part.Mask)
                        sketch.Marks.Add(new FillMark { Loops = part.Loops, Mask = true });
                    // Heavy is honoured only here; the colour style always strokes edges light.
                    AddEdges(sketch, part, Rgb.Black, part.Heavy);
                    // A part's structure is stroked, never filled.
                    foreach (var d in part.Details) sketch.Marks.Add(new LineMark(d, Rgb.Black));
                    break;
                case Style2D.Colour:
                    var colour = Colour(part.Role);
                    // Back parts are drawn 0.14 darker than their role colour, so they read as
                    // behind.
                    if (part.Back) colour = colour.Darker(0.14);
                    if (enclosed) sketch.Marks.Add(new FillMark { Loops = part.Loops, Colour = colour });
                    // Spine-mode parts get no stroke in the colour style; each detail uses its own
                    // role's colour.
                    if (ColourEdges && part.Line == LineMode.Outline) AddEdges(sketch, part, edge, false);
                    foreach (var d in part.Details) sketch.Marks.Add(new LineMark(d, Colour(d.Role)));
                    break;
                case Style2D.Silhouette:
                    // The silhouette style draws no edges or details, only fills.
                    if (enclosed) sketch.Marks.Add(new FillMark { Loops = part.Loops, Colour = Rgb.Silhouette });
                    break;
            }
        }
        return sketch;
    }

    /// <summary>
    /// An Edge path wins over the loops. Without one, each loop is stroked closed. A spine needs at
    /// least two points and is always smooth, while the other strokes are smooth unless the part is
    /// Sharp.
    /// </summary>
    private static void AddEdges(Sketch2D sketch, Piece part, Rgb colour, bool heavy)
    {
        if (part.Line == LineMode.Outline && part.Edge != null)
            sketch.Marks.Add(new LineMark { Points = part.Edge, Smooth = !part.Sharp, Heavy = heavy, Colour = colour });
        else if (part.Line == LineMode.Outline)
            foreach (var loop in part.Loops)
                sketch.Marks.Add(new LineMark { Points = loop, Closed = true, Smooth = !part.Sharp, Heavy = heavy, Colour = colour });
        else if (part.Line == LineMode.Spine && part.Spine != null && part.Spine.Count >= 2)
            sketch.Marks.Add(new LineMark { Points = part.Spine, Smooth = true, Heavy = heavy, Colour = colour });
    }
}
