/*
 * Runs checks in a fixed order and collects every failure instead of stopping at the first: header
 * fields, levels, materials, types, then walls, floors, ceilings, roofs, doors and windows, stairs
 * and railings. A single id set is shared by all of these checks. Element checks resolve levels,
 * types and materials through the plan and compare categories. Geometry checks rely on
 * PlanGeometry for distances, outlines, opening spans, wall tops and stair layouts. When an
 * element is too broken for a later check, that check is skipped for it, so one fault yields one
 * message rather than a cascade.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BIMEstimator.Core.Drawings.Plans;

namespace JalvoBex.Revit
{
   internal static class FpChecker
   {
      /// <summary>
      /// All sizes are in mm. MinWall also sets the shortest railing piece, the smallest baluster
      /// spacing and the end clearance for openings. MinArea is in mm², so a 100 × 100 outline just
      /// passes. MaxSlope is in degrees, and MaxCoord bounds every coordinate and level elevation.
      /// </summary>
      public const double MinWall = 50;
      public const double MinArea = 10000;
      public const double MaxSlope = 75;
      public const double MaxCoord = 10000000;

      // Every reason a plan can't be read. An empty list means it can.
      public static List<FpIssue> Errors(FpPlan plan)
      {
         var issues = new List<FpIssue>();
         // Adds an issue to the shared list; the id is left out for plan-wide problems.
         void add(string m, string? id = null) => issues.Add(new FpIssue(m, id));

         if (plan.Format is not FpPlan.FormatName) add("This is not a Gardanor plan.");
         if (plan.Version is not FpPlan.CurrentVersion) add($"This plan is version {plan.Version}; the plugin reads version 1.");
         if (string.IsNullOrEmpty(plan.Id)) add("The plan has no id.");
         if (plan.Units is not "mm") add("Plans are in mm.");

         // One set covers every kind, so a level and a wall with the same id clash. Only the
         // second holder of an id is flagged; the first passes silently.
         var ids = new HashSet<string>();
         void has(string? id, string what)
         {
            // An empty id is reported but never added, so several id-less elements don't also
            // count as duplicates.
            if (string.IsNullOrEmpty(id)) { add($"A {what} has no id."); return; }
            if (!ids.Add(id)) add($"Two things share the id {id}.", id);
         }

         if (plan.Levels.Count is 0) add("The plan needs at least one level.");

         foreach (var l in plan.Levels)
         {
            has(l.Id, "level");
            bool named(string name) => !string.IsNullOrWhiteSpace(name) && name.Length <= 100;
            if (!named(l.Name)) add("A level has no name, or one longer than 100 letters.", l.Id);
            // The same message covers both NaN/infinite values and values beyond ±MaxCoord.
            if (!Finite(l.Elevation) || Math.Abs(l.Elevation) > MaxCoord) add($"Level \"{l.Name}\" has no elevation.", l.Id);
            if (!Finite(l.Height) || l.Height <= 0) add($"Level \"{l.Name}\" needs a height above 0.", l.Id);
         }
         // Names are compared with ordinal equality, so "Level 1" and "level 1" count as
         // different.
         if (plan.Levels.GroupBy(l => l.Name).Any(g => g.Count() > 1)) add("Two levels have the same name.");

         foreach (var m in plan.Materials)
         {
            has(m.Id, "material");
            bool named(string name) => !string.IsNullOrWhiteSpace(name) && name.Length <= 100;
            if (!named(m.Name)) add("A material has no name, or one longer than 100 letters.", m.Id);
         }

         foreach (var t in plan.Types)
         {
            has(t.Id, "type");
            bool named(string name) => !string.IsNullOrWhiteSpace(name) && name.Length <= 100;
            if (!named(t.Name)) add("A type has no name, or one longer than 100 letters.", t.Id);
            // Openings, stairs and railings are matched before the category lookup, so the
            // known-category test and the layer rules apply only to layered types.
            if (t.IsOpening)
            {
               if (!Finite(t.Width) || t.Width < 300 || t.Width > 6000) add($"Type \"{t.Name}\" needs a width from 300 to 6000 mm.", t.Id);
               if (!Finite(t.Height) || t.Height < 300 || t.Height > 6000) add($"Type \"{t.Name}\" needs a height from 300 to 6000 mm.", t.Id);
               if (!Finite(t.Sill) || t.Sill < 0) add($"Type \"{t.Name}\" needs a sill height of 0 or more.", t.Id);
               if (t.Leaves is < 1 or > 4) add($"Type \"{t.Name}\" needs 1 to 4 leaves.", t.Id);
               // Each material reference is checked only when set; null means none is used.
               foreach (var materialId in new[] { t.Frame, t.Panel })
                  if (materialId is not null && plan.Material(materialId) is null) add($"Type \"{t.Name}\" uses a material that isn't in the plan.", t.Id);
            }
            else if (t.Category is "stair")
            {
               if (!Finite(t.Riser) || t.Riser < 100 || t.Riser > 250) add($"Type \"{t.Name}\" needs a riser from 100 to 250 mm.", t.Id);
               if (!Finite(t.Tread) || t.Tread < 150 || t.Tread > 500) add($"Type \"{t.Name}\" needs a tread from 150 to 500 mm.", t.Id);
               if (t.Material is not null && plan.Material(t.Material) is null) add($"Type \"{t.Name}\" uses a material that isn't in the plan.", t.Id);
            }
            else if (t.Category is "railing")
            {
               if (!Finite(t.Height) || t.Height < 300 || t.Height > 2000) add($"Type \"{t.Name}\" needs a height from 300 to 2000 mm.", t.Id);
               // The lower bound reuses MinWall, which matches the 50 mm in the message.
               if (!Finite(t.Spacing) || t.Spacing < MinWall || t.Spacing > 2000) add($"Type \"{t.Name}\" needs balusters 50 to 2000 mm apart.", t.Id);
               if (t.Material is not null && plan.Material(t.Material) is null) add($"Type \"{t.Name}\" uses a material that isn't in the plan.", t.Id);
            }
            else if (!FpType.Categories.Contains(t.Category)) add($"Type \"{t.Name}\" has an unknown category \"{t.Category}\".", t.Id);
            else if (t.Layers.Count is 0) add($"Type \"{t.Name}\" needs at least one layer.", t.Id);
            else
            {
               foreach (var l in t.Layers)
               {
                  if (!FpLayer.Functions.Contains(l.Function)) add($"Type \"{t.Name}\" has a layer with an unknown function \"{l.Function}\".", t.Id);
                  // The else-if chain applies the membrane and minimum-thickness rules only to
                  // thicknesses already in range. A non-membrane layer may be exactly 0 or 1 mm
                  // and up, so 0.5 is rejected.
                  if (!Finite(l.Thickness) || l.Thickness < 0 || l.Thickness > 5000) add($"Type \"{t.Name}\" has a layer thickness that isn't between 0 and 5000 mm.", t.Id);
                  else if (l.Function is "membrane" && l.Thickness is not 0) add($"Type \"{t.Name}\": a membrane layer is 0 mm thick.", t.Id);
                  else if (l.Function is not "membrane" && l.Thickness > 0 && l.Thickness < 1) add($"Type \"{t.Name}\": layers are at least 1 mm thick.", t.Id);
                  if (l.Material is not null && plan.Material(l.Material) is null) add($"Type \"{t.Name}\" uses a material that isn't in the plan.", t.Id);
               }
               if (t.Thickness <= 0) add($"Type \"{t.Name}\" has no thickness.", t.Id);
               // The structure layer must have positive thickness; a 0 mm structure layer doesn't
               // count.
               if (!t.Layers.Any(l => l.Function is "structure" && l.Thickness > 0)) add($"Type \"{t.Name}\" needs a structure layer.", t.Id);
            }
         }
         // The key includes the category, so a wall type and a floor type may share a name.
         if (plan.Types.GroupBy(t => t.Category + ":" + t.Name).Any(g => g.Count() > 1)) add("Two types of the same kind have the same name.");

         // Shared by walls, floors, ceilings, roofs, stairs and railings. A wrong-category type is
         // reported only when the type exists. A paint entry on an unknown face is reported
         // without checking its material.
         void owner(FpElement e)
         {
            if (plan.Level(e.Level) is null) add($"A {e.Kind} is on a level that isn't in the plan.", e.Id);
            var t = plan.Type(e.Type);
            if (t is null) add($"A {e.Kind} has a type that isn't in the plan.", e.Id);
            else if (t.Category != e.Kind) add($"A {e.Kind} has the {t.Category} type \"{t.Name}\".", e.Id);
            if (e.Paint is not null) foreach (var p in e.Paint)
               {
                  if (!e.Faces.Contains(p.Key)) add($"A {e.Kind} has paint on a face called \"{p.Key}\".", e.Id);
                  else if (plan.Material(p.Value) is null) add($"A {e.Kind} is painted with a material that isn't in the plan.", e.Id);
               }
         }

         foreach (var w in plan.Walls)
         {
            has(w.Id, "wall");
            owner(w);
            // Owner checks run before this, so a wall without points still gets its level and type
            // reported. The continue skips the length and height checks, which need both points.
            if (!IsPoint(w.Start) || !IsPoint(w.End)) { add("A wall has no start or end point.", w.Id); continue; }
            if (PlanGeometry.Dist(w.Start, w.End) < MinWall) add($"A wall is shorter than {MinWall} mm.", w.Id);
            if (!Finite(w.Height) || w.Height < 10) add("A wall needs a height of at least 10 mm.", w.Id);
            if (!Finite(w.BaseOffset)) add("A wall has no base offset.", w.Id);
         }
         foreach (var f in plan.Floors)
         {
            has(f.Id, "floor");
            owner(f);
            outlineOf(f, f.Outline);
         }
         foreach (var c in plan.Ceilings)
         {
            has(c.Id, "ceiling");
            owner(c);
            outlineOf(c, c.Outline);
         }
         foreach (var r in plan.Roofs)
         {
            has(r.Id, "roof");
            owner(r);
            // The slope count is compared only for a usable outline, e.g. 4 corners need 4 slopes.
            // The else branch checks slope values whenever the count check doesn't fire, including
            // when the outline was rejected.
            if (outlineOf(r, r.Outline) && r.Slopes.Count != r.Outline.Count) add("A roof needs one slope for each edge.", r.Id);
            else if (r.Slopes.Any(s => !Finite(s) || s < 0 || s > MaxSlope)) add($"A roof's slopes must be between 0° and {MaxSlope}°.", r.Id);
         }

         // Spans already seen per host wall id, used to detect overlaps.
         var wallSpans = new Dictionary<string, List<(double, double)>>();
         foreach (var o in plan.Openings)
         {
            var word = o.Kind is "door" ? "door" : "window";
            has(o.Id, o.Kind is "opening" ? "generic opening" : word);
            // Openings that aren't doors or windows get no further checks.
            if (o.Kind is "opening") { add($"An opening is a \"{o.OpeningKind}\", not a door or window.", o.Id); continue; }
            var t = plan.Type(o.Type);
            if (t is null) { add($"A {word} has a type that isn't in the plan.", o.Id); continue; }
            if (t.Category != o.Kind) { add($"A {word} has the {t.Category} type \"{t.Name}\".", o.Id); continue; }
            var w = plan.Wall(o.Wall);
            if (w is null) { add($"A {word} is in a wall that isn't in the plan.", o.Id); continue; }
            if (!Finite(o.At) || !Finite(o.Sill) || o.Sill < 0) { add($"A {word} has no position or sill height.", o.Id); continue; }
            // No message here: bad wall points are reported by the wall loop, and a missing level
            // by owner.
            if (!IsPoint(w.Start) || !IsPoint(w.End) || plan.Level(w.Level) is null) continue;

            var span = PlanGeometry.OpeningSpan(plan, o);
            // Half the host wall's thickness plus MinWall, or just MinWall if the wall type can't
            // be found. For a 200 mm wall on a 3000 mm run, margin is 150, so the span must lie
            // within 150..2850, with 0.5 mm slack.
            var margin = (plan.Type(w.Type)?.Thickness ?? 0) / 2 + MinWall;
            if (span.From < margin - 0.5 || span.To > span.Length - margin + 0.5)
               add($"A {word} ({t.Name}) doesn't fit in its wall: it needs to stay {Math.Round(margin)} mm from the wall's ends.", o.Id);
            // Samples the wall top at the span's ends, quarters and middle and takes the lowest,
            // so a sloped wall top is measured at its low side.
            var topAt = new[] { 0.0, .25, .5, .75, 1.0 }.Min(k => PlanGeometry.WallTopAt(plan, w, span.From + (span.To - span.From) * k));
            // The opening's top must be at least 10 mm below the wall top. Sill 900 plus height
            // 2100 gives 3000; against a 3000 wall top, 3000 > 2990.5, so it is rejected.
            if (o.Sill + t.Height > topAt - 10 + 0.5) add($"A {word} ({t.Name}) is taller than its wall: its top is at {Math.Round(o.Sill + t.Height)} mm, the wall at {Math.Round(topAt)} mm.", o.Id);

            if (!wallSpans.TryGetValue(w.Id, out var spans)) wallSpans[w.Id] = spans = [];
            // Overlap is strict with 0.5 mm slack: spans 100–1000 and 1000–1800 touch and pass.
            // The span is added even when it overlaps, so later openings are tested against it
            // too.
            if (spans.Any(x => span.From < x.Item2 - 0.5 && span.To > x.Item1 + 0.5)) add($"A {word} overlaps another door or window in the same wall.", o.Id);
            spans.Add((span.From, span.To));
         }

         foreach (var s in plan.Stairs)
         {
            has(s.Id, "stair");
            owner(s);
            if (plan.Level(s.Top) is null) { add("A stair goes up to a level that isn't in the plan.", s.Id); continue; }
            if (s.Path is null || s.Path.Count < 2 || s.Path.Count > 8 || !s.Path.All(IsPoint)) { add("A stair needs a path of 2 to 8 points.", s.Id); continue; }
            if (!Finite(s.Width) || s.Width < 600 || s.Width > 4000) { add("A stair needs a width from 600 to 4000 mm.", s.Id); continue; }
            // Because of Skip(1), index i points at the previous point, so each pair of
            // neighbouring points is compared.
            if (s.Path.Skip(1).Where((p, i) => PlanGeometry.Dist(p, s.Path[i]) < 100).Any()) { add("A stair has two points of its path on top of each other.", s.Id); continue; }
            if (s.Railings is not "both" and not "none") add("A stair's railings are \"both\" or \"none\".", s.Id);
            if (s.Railing is not null && plan.Type(s.Railing)?.Category != "railing") add("A stair has a railing type that isn't in the plan.", s.Id);
            // Layout needs a real stair type and base level; both faults are already reported by
            // owner.
            if (plan.Type(s.Type)?.Category != "stair" || plan.Level(s.Level) is null) continue;
            var layout = PlanGeometry.StairLayout(plan, s);
            // The first letter is lowered so the problem reads on after the colon.
            if (layout.Problem is not null) add($"A stair can't be built: {char.ToLowerInvariant(layout.Problem[0])}{layout.Problem[1..]}", s.Id);
            else if (layout.Risers > 40) add($"A stair has {layout.Risers} risers; 40 is the most in one stair.", s.Id);
         }

         foreach (var r in plan.Railings)
         {
            has(r.Id, "railing");
            owner(r);
            // The continue keeps the segment-length check away from a missing or bad path.
            if (r.Path is null || r.Path.Count < 2 || r.Path.Count > 200 || !r.Path.All(IsPoint)) { add("A railing needs a path of 2 to 200 points.", r.Id); continue; }
            if (r.Path.Skip(1).Where((p, i) => PlanGeometry.Dist(p, r.Path[i]) < MinWall).Any()) add($"A railing has a piece shorter than {MinWall} mm.", r.Id);
            if (!Finite(r.BaseOffset)) add("A railing has no base offset.", r.Id);
         }

         // outlineOf below is a local function; C# allows it after the return.
         return issues;

         // Returns true only when the outline is usable, so roofs compare slope counts only then.
         // Tests run in order and stop at the first failure. The area check takes the absolute
         // value, so either winding works.
         bool outlineOf(FpElement e, List<double[]>? pts)
         {
            if (pts is null || pts.Count < 3 || !pts.All(IsPoint))
            { add($"A {e.Kind} needs an outline of at least 3 corners.", e.Id); return false; }
            if (pts.Count > 500) { add($"A {e.Kind} has more than 500 corners.", e.Id); return false; }
            if (!PlanGeometry.IsSimple(pts)) { add($"A {e.Kind}'s outline crosses itself or has a corner twice.", e.Id); return false; }
            if (Math.Abs(PlanGeometry.SignedArea(pts)) < MinArea) { add($"A {e.Kind} is too small.", e.Id); return false; }
            return true;
         }
      }

      static bool Finite(double v) => !double.IsNaN(v) && !double.IsInfinity(v);
      /// <summary>
      /// A point is exactly two coordinates, each finite and within ±MaxCoord.
      /// </summary>
      static bool IsPoint(double[]? p) => p is not null && p.Length is 2 && Finite(p[0]) && Finite(p[1])
         && Math.Abs(p[0]) <= MaxCoord && Math.Abs(p[1]) <= MaxCoord;
   }
}
