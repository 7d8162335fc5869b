/*
 * Sorts the plan's elements into create, replace and keep against a map from each id already in
 * the model to the key it was built with, and lists stored ids the plan no longer has for removal.
 * Fingerprint writes everything that shapes an element into a text line and hashes it to a short
 * hex key. Walls take in the roof they follow, and openings take in the full key of their wall, so
 * a change to either one replaces what depends on it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace JalvoBex.Revit;

/// <summary>
/// What the model already holds against what the plan asks for: each element stands under
/// a key and the key answers for everything that changes the outcome. An element whose key
/// still answers is left alone, so none loses its Revit id.
/// </summary>
internal static class PlanDiff
{
    /// <summary>
    /// Create, Replace and Keep hold plan elements; Remove holds only stored ids, since those have
    /// no element in the plan.
    /// </summary>
    public sealed class Result
    {
        public List<FpElement> Create = new();
        public List<FpElement> Replace = new();
        public List<FpElement> Keep = new();
        public List<string> Remove = new();
    }

    public static Result Compare(FpPlan plan, IDictionary<string, string> existing)
    {
        var r = new Result();
        var seen = new HashSet<string>();
        foreach (var e in plan.Elements)
        {
            seen.Add(e.Id);
            // An id the model lacks is new; otherwise the stored key decides between keeping and
            // replacing.
            if (!existing.TryGetValue(e.Id, out string stamped)) { r.Create.Add(e); continue; }
            if (stamped == Fingerprint(plan, e)) r.Keep.Add(e); else r.Replace.Add(e);
        }
        // Ordinal sorting gives the same removal order on every run and culture.
        r.Remove.AddRange(existing.Keys.Where(k => !seen.Contains(k)).OrderBy(k => k, StringComparer.Ordinal));
        return r;
    }

    /// <summary>The rail that borders a stair from its own type, and one on the plan if not:
    /// the plan and the model have to settle on the same one or the two redraw one another.</summary>
    public static FpType StairRailingType(FpPlan plan, FpStair s)
    {
        var ownType = s.Railing == null ? null : plan.Type(s.Railing);
        // Falls back to the first railing type in the plan's list, and is null when the plan has
        // none.
        return ownType ?? plan.Types.FirstOrDefault(t => t.Category == "railing");
    }

    // Numbers go in too: a wall that only moves has to be replaced, not kept.
    private static string N(double v) => Math.Round(v, 1).ToString("0.#", CultureInfo.InvariantCulture);
    private static string Pt(double[] p) => p == null ? "-" : $"{N(p[0])},{N(p[1])}";
    private static string Pts(IEnumerable<double[]> pts) => pts == null ? "-" : string.Join(";", pts.Select(Pt));
    /// <summary>Which faces are painted, with what: a change of paint has to be replaced like
    /// any other change.</summary>
    private static string PaintText(FpPlan plan, FpElement e)
    {
        if (e.Paint == null) return "";
        // Faces come in the element's own face order; a face whose paint names no known material
        // is left out.
        return string.Join(";", e.Faces.Where(f => e.Paint.ContainsKey(f) && plan.Material(e.Paint[f]) != null)
            .Select(f => { var m = plan.Material(e.Paint[f]); return f + ":" + m.Name + m.Color; }));
    }

    private static string MaterialText(FpPlan plan, string id) { var m = plan.Material(id); return m == null ? "-" : m.Name + m.Color; }

    /// <summary>What of a type the key answers for, by category: a stair's riser, tread and
    /// material, a railing's height, spacing and material, an opening's size, leaves, frame
    /// and panel, and the layers of anything else.</summary>
    private static string TypeText(FpPlan plan, FpType t)
    {
        if (t == null) return "-";
        if (t.Category == "stair") return "stair|" + t.Name + "|" + N(t.Riser) + "/" + N(t.Tread) + "|" + MaterialText(plan, t.Material);
        if (t.Category == "railing") return "railing|" + t.Name + "|" + N(t.Height) + "|" + N(t.Spacing) + "|" + MaterialText(plan, t.Material);
        if (t.IsOpening) return t.Category + "|" + t.Name + "|" + N(t.Width) + "x" + N(t.Height) + "|"
            + t.Leaves + "|" + MaterialText(plan, t.Frame) + "|" + MaterialText(plan, t.Panel);
        // Layers go in by function, thickness and material, in their listed order.
        return t.Category + "|" + t.Name + "|" + string.Join(";", t.Layers.Select(l =>
        {
            var m = plan.Material(l.Material);
            return l.Function + ":" + N(l.Thickness) + ":" + (m == null ? "-" : m.Name + m.Color);
        }));
    }

    public static string Fingerprint(FpPlan plan, FpElement e)
    {
        var level = plan.Level(e.Level);
        var sb = new StringBuilder();
        // Level goes in by name and elevation, so raising a level replaces what stands on it.
        sb.Append(e.Kind).Append('|').Append(level == null ? "-" : level.Name + "@" + N(level.Elevation))
          .Append('|').Append(TypeText(plan, plan.Type(e.Type))).Append('|');
        string paint = PaintText(plan, e);
        if (paint.Length > 0) sb.Append("paint:").Append(paint).Append('|');
        switch (e)
        {
            case FpWall w:
                sb.Append(Pt(w.Start)).Append('>').Append(Pt(w.End)).Append('|').Append(N(w.Height))
                  .Append('|').Append(N(w.BaseOffset)).Append('|').Append(w.FollowsRoof);
                // The roof a wall follows shapes its top, so the roof's underside, outline and
                // slopes go into the wall's key.
                var roof = PlanGeometry.RoofOverWall(plan, w);
                if (roof != null) sb.Append("|roof:").Append(N(roof.Value.Underside)).Append(':')
                  .Append(Pts(roof.Value.R.Outline)).Append(':').Append(string.Join(",", roof.Value.R.Slopes.Select(N)));
                break;
            case FpFloor f: sb.Append(Pts(f.Outline)).Append('|').Append(N(f.Offset)); break;
            case FpCeiling c: sb.Append(Pts(c.Outline)).Append('|').Append(N(c.Height)); break;
            case FpRoof r: sb.Append(Pts(r.Outline)).Append('|').Append(N(r.BaseOffset)).Append('|').Append(string.Join(",", r.Slopes.Select(N))); break;
            case FpStair s:
                var top = plan.Level(s.Top);
                // The rail a stair gets is part of what is built.
                var stairRail = s.HasRailings ? StairRailingType(plan, s) : null;
                sb.Append(Pts(s.Path)).Append('|').Append(N(s.Width))
                  .Append("|up:").Append(top == null ? "-" : top.Name + "@" + N(top.Elevation))
                  .Append("|rail:").Append(s.HasRailings ? TypeText(plan, stairRail) : "none");
                break;
            case FpRailing g: sb.Append(Pts(g.Path)).Append('|').Append(N(g.BaseOffset)); break;
            case FpOpening o: // the wall is part of it: the opening is cut out of whatever the wall is built from
                var wall = plan.Wall(o.Wall);
                // The wall's whole key is nested here, so any change to the wall also changes the
                // key of every opening in it.
                sb.Append("in:").Append(wall == null ? "-" : Fingerprint(plan, wall)).Append('|').Append(N(o.At))
                    .Append('|').Append(N(o.Sill)).Append('|').Append(o.FlipHand).Append('|').Append(o.FlipFacing); break;
        }
        using var sha = SHA256.Create();
        // Only the first 12 bytes of the SHA-256 hash are kept, giving a 24-character hex key.
        return string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(sb.ToString())).Take(12).Select(b => b.ToString("x2")));
    }
}
