/*
 * Builds plant symbols as Figure objects. Each public plan or elevation method starts from New,
 * which fills the colour roles for a palette, then adds filled outlines and detail strokes whose
 * shapes come from Geo helpers and the shared Rng, so the same Rng state gives the same plant.
 * Plans are drawn around O at tree radius R or shrub radius S; elevations stand with their base on
 * y = 0 and grow upward. The builders work in fixed absolute sizes, and the Fit methods rescale a
 * finished figure afterwards. Private helpers such as ArcMarks, Canopy, Bumpy, Frond and Branches
 * add their results straight into the figure or piece passed in.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace JalvoBex.Revit;

/// <summary>
/// Plant symbol library: procedural plans (top views) and elevations (side views) of trees,
/// palms, shrubs, hedges and grasses. Every plant is a handful of large outlines (foliage,
/// trunk, stems), each with its own colour role, plus a few light detail strokes.
/// </summary>
internal static class Plants2D
{
    /// <summary>Origin of every plan; elevations stand on it.</summary>
    static readonly V2 O = default;
    /// <summary>
    /// Tree plan radius; many literal sizes below are fixed fractions of it, e.g. 2340 = 0.78 R and
    /// 1080 = 0.36 R.
    /// </summary>
    const double R = 3000;   // tree canopy radius (plan)
    /// <summary>
    /// Shrub plan radius, a quarter of R; e.g. 450 = 0.6 S and 97.5 = 0.13 S in ShrubPlan.
    /// </summary>
    const double S = 750;    // shrub canopy radius

    #region Palette and fitting

    /// <summary>
    /// Creates an empty figure and fills its colour table; a palette name not matched below falls
    /// back to the last set. Builders may overwrite entries afterwards, as MinimalPlan and
    /// GrassElevation do.
    /// </summary>
    static Figure New(string palette, bool plan, string texture = "leaf")
    {
        var f = new Figure { Plan = plan, Texture = texture };
        // Each row lists four colours in a fixed order: main fill, second fill, light fill, line
        // colour.
        string[] fills = palette switch
        {
            "deep" => new[] { "5E8C4A", "3F6B35", "8DB56E", "24401F" },
            "sage" => new[] { "A3BA94", "7C976F", "CBDABF", "46583F" },
            "olive" => new[] { "8E9C50", "68763B", "B8C27D", "3D4622" },
            "lime" => new[] { "AFCF62", "86AA44", "D8E9A2", "4A6422" },
            "autumn" => new[] { "E0A24E", "C4712C", "F1CD88", "7A4318" },
            "blossom" => new[] { "EBAFC4", "D2809F", "F7D7E3", "8A3E5E" },
            "conifer" => new[] { "4F7D5B", "355E43", "7FA585", "1F3A28" },
            "teal" => new[] { "73AE9C", "4F8C7A", "A9D2C4", "2A5A4C" },
            "palm" => new[] { "7DAA4F", "5B8A3A", "A9CB7A", "2F4F1E" },
            "cactus" => new[] { "7FA35A", "5F8443", "A9C584", "34502A" },
            _ => new[] { "9CC46B", "6E9E47", "C5DE97", "3E5F2A" },           // fresh
        };
        f.Colours["leaf"] = Rgb.Hex(fills[0]);
        f.Colours["leaf2"] = Rgb.Hex(fills[1]);
        f.Colours["leaf3"] = Rgb.Hex(fills[2]);
        f.Colours["line"] = Rgb.Hex(fills[3]);
        // The branch colour is derived from the second fill rather than listed, so it follows
        // whichever palette was picked.
        f.Colours["branch"] = Rgb.Hex(fills[1]).Darker(0.35);
        f.Colours["trunk"] = Rgb.Hex("7A5A3A");
        f.Colours["bark"] = Rgb.Hex("E9E5DA");
        // Only the blossom palette gets a different flower colour; every other palette shares one.
        f.Colours["flower"] = Rgb.Hex(palette == "blossom" ? "FFFFFF" : "F2C94C");
        f.Colours["flower2"] = Rgb.Hex("E4708A");
        return f;
    }

    /// <summary>Centre + scale a plan so its larger extent equals this size.</summary>
    public static Figure FitPlan(Figure f, double size)
    {
        // Centres on the middle of the bounding box rather than on the origin, so lopsided plans
        // such as ClusterPlan still end up centred.
        f.Bounds(out var min, out var max);
        var centre = (min + max) / 2;
        // Dividing by the larger side makes the result fit a size-by-size square; e.g. bounds 6000
        // wide by 5400 high with size 3000 give k = 0.5, or 3000 by 2700. A figure with no extent
        // on either axis gives an infinite or NaN scale.
        var k = size / Math.Max(max.X - min.X, max.Y - min.Y);
        return f.Copy(p => (p - centre) * k);
    }

    /// <summary>Scale + shift an elevation so it stands on the ground line with this height.</summary>
    public static Figure FitHeight(Figure f, double height)
    {
        // Only the vertical extent sets k; width uses the same k, so proportions are kept.
        f.Bounds(out var min, out var max);
        var k = height / (max.Y - min.Y);
        var cx = (min.X + max.X) / 2;
        // Subtracting min.Y before scaling puts the lowest point, not the origin, on y = 0, so a
        // clipped shrub or a flared trunk base lands on the ground line; X is recentred on the box
        // middle. Example: Y bounds 0 to 10000 fitted to height 5000 give k = 0.5.
        return f.Copy(p => new V2((p.X - cx) * k, (p.Y - min.Y) * k));
    }

    /// <summary>Scale an elevation to a width span, keep its feet on the ground line, centre it on X.</summary>
    public static Figure FitWidth(Figure f, double width)
    {
        f.Bounds(out var min, out var max);
        // Same mapping as FitHeight, but k comes from the horizontal extent; e.g. a crown 9200
        // wide fitted to 4600 gives k = 0.5 and halves the height too.
        var k = width / (max.X - min.X);
        var cx = (min.X + max.X) / 2;
        return f.Copy(p => new V2((p.X - cx) * k, (p.Y - min.Y) * k));
    }

    #endregion
    #region Detail helpers

    /// <summary>Short arcs sprinkled over a mass — the hand-drawn "sparkle" of a canopy.
    /// Arcs whose centre falls outside <paramref name="inside"/> are skipped.</summary>
    static void ArcMarks(Piece part, Rng rng, IList<V2>? inside, V2 centre, double reach, int count,
                         double size, string role = "leaf2")
    {
        // Each pass draws one candidate and rejected ones are not retried, so fewer than count
        // arcs appear when the reach disc spills past the outline.
        for (var i = 0; i < count; i++)
        {
            // Taking the square root of a draw uniform in [0, 1) spreads centres evenly by area
            // over the disc of radius reach instead of crowding them at the middle.
            var c = centre + V2.Polar(reach * Math.Sqrt(rng.D()), rng.R(0, 2 * Math.PI));
            // Only the arc centre is tested, so an arc near the rim may still cross the outline.
            if (inside != null && !Geo.Inside(inside, c)) continue;
            var r = size * rng.R(0.7, 1.25);
            var a0 = rng.R(0, 2 * Math.PI);
            // The sweep is Geo.Rad of a draw between 140 and 210, so each mark is an open arc
            // rather than a full circle.
            var sweep = Geo.Rad(rng.R(140, 210));
            part.Detail(Geo.Arc(c, r, a0, a0 + sweep, 7), false, true, role);
        }
    }

    /// <summary>Short curvy lines — for woolly, airy forms.</summary>
    static void Squiggles(Piece part, Rng rng, IList<V2>? inside, V2 centre, double reach, int count,
                          double step, string role = "leaf2")
    {
        // Each squiggle starts at a point in the reach disc and takes up to four steps, turning by
        // up to 1.6 radians at each.
        for (var i = 0; i < count; i++)
        {
            // Uses the same area-even sampling as ArcMarks; the start point itself is not tested
            // against the outline.
            var p = centre + V2.Polar(reach * Math.Sqrt(rng.D()), rng.R(0, 2 * Math.PI));
            var a = rng.R(0, 2 * Math.PI);
            var pts = new List<V2> { p };
            for (var k = 0; k < 4; k++)
            {
                a += rng.R(-1.6, 1.6);
                p += V2.Polar(step * rng.R(0.6, 1.2), a);
                // Stops at the first step that leaves the outline, so a line never continues after
                // it exits.
                if (inside != null && !Geo.Inside(inside, p)) break;
                pts.Add(p);
            }
            // Three points means at least two steps stayed inside; shorter stubs are dropped.
            if (pts.Count >= 3) part.Detail(pts, false, true, role);
        }
    }

    /// <summary>Blobby canopy loop: an ellipse whose radius is scalloped into lobes and gently
    /// wobbled round the rim.</summary>
    static List<V2> Canopy(Rng rng, V2 centre, double rx, double ry, int scallops, double depth,
                           double wobble = 0.04, int samples = 220)
    {
        // The scallop and wobble functions are drawn once per call, so every sample of this loop
        // shares one lobe pattern.
        var sc = Geo.Scallops(rng, scallops, 0.35);
        var wob = Geo.Wobble(rng, 2, 5);
        return Geo.Radial(centre, samples, a =>
        {
            var ca = Math.Cos(a);
            var sa = Math.Sin(a);
            // Polar radius of an axis-aligned ellipse: at a = 0 it gives rx and at a = π/2 it
            // gives ry; e.g. rx 1700 and ry 3000 in OvalTreeElevation give a loop taller than it
            // is wide.
            var ell = rx * ry / Math.Sqrt(ry * ry * ca * ca + rx * rx * sa * sa);
            // The scallop term scales the radius between 1 - depth and 1 as sc(a) runs from 0 to
            // 1, e.g. 0.91 to 1 for depth 0.09, and the factor 1 + wobble × wob(a) is applied on
            // top.
            return ell * (1 - depth + depth * sc(a)) * (1 + wobble * wob(a));
        }, 0);
    }

    /// <summary>Resample a closed loop to a near-uniform spacing.</summary>
    static List<V2> Resample(IList<V2> loop, double spacing)
    {
        // Walks every edge, including the closing edge from the last point back to the first, and
        // emits a point every spacing along the way.
        var outPts = new List<V2>();
        var n = loop.Count;
        var carry = 0.0;
        for (var i = 0; i < n; i++)
        {
            var a = loop[i];
            var b = loop[(i + 1) % n];
            var len = (b - a).Length;
            // carry is how far into this edge the first point falls, left over from the previous
            // edge; it is never negative because d stops at or beyond len.
            var d = carry;
            // Example: spacing 10, carry 0 and an edge of 25 emit points at 0, 10 and 20; d ends
            // at 30, so carry is 5 and the next edge starts 5 in. A zero-length edge emits
            // nothing, so len is never divided by zero.
            for (; d < len; d += spacing) outPts.Add(V2.Lerp(a, b, d / len));
            carry = d - len;
        }
        // An empty loop, or one whose points all coincide, returns an empty list.
        return outPts;
    }

    /// <summary>Wavy loop from a closed one: push points outward along the local normal by a
    /// sine‑arched, per‑bump randomised amount.</summary>
    static List<V2> Bumpy(Rng rng, IList<V2> loop, double period, double height, bool keepBottom)
    {
        // Resampling at an eighth of the period gives each bump about eight samples; making the
        // loop anticlockwise first is what makes the right-hand normal point outward.
        var src = Resample(Geo.Anticlockwise(loop.ToList()), period / 8);
        var n = src.Count;
        var pts = new List<V2>(n);
        // acc is the distance into the current bump and next is that bump's length, drawn between
        // 0.75 and 1.25 periods so bumps vary in width.
        double acc = 0, next = period * rng.R(0.75, 1.25);
        for (var i = 0; i < n; i++)
        {
            // The difference between the two neighbours gives a smoother tangent than a single
            // edge and wraps round the closed loop at both ends.
            var d = src[(i + 1) % n] - src[(i - 1 + n) % n];
            var outward = new V2(d.Y, -d.X).Unit;              // CCW loop => outward is to the right
            acc += period / 8;
            // Once the running distance passes the bump length, the excess carries into a fresh
            // bump with a new random length.
            if (acc > next) { acc -= next; next = period * rng.R(0.75, 1.25); }
            // The sine rises from 0 to 1 and back over one bump, and the square root fattens the
            // crest; e.g. a quarter into a bump sin is 0.71 and h is 0.84 of height. Max keeps the
            // root's argument non-negative.
            var h = height * Math.Sqrt(Math.Max(0, Math.Sin(Math.PI * acc / next)));
            // With keepBottom, points whose outward normal points mostly down (Y below -0.6) get
            // no bump, which keeps the bottom edge of HedgeElevation straight.
            if (keepBottom && outward.Y < -0.6) h = 0;          // leave the straight edge flat
            pts.Add(src[i] + outward * h);
        }
        return pts;
    }

    /// <summary>Width of a leaf blade at <paramref name="t"/> along its length.
    /// <paramref name="widest"/> is where it is fattest along its length.</summary>
    static double LeafWidth(double t, double width, double widest) =>
        width / 2 * (t < widest
            ? Math.Sin(Math.PI / 2 * t / widest)                  // fills in from the base
            : Math.Cos(Math.PI / 2 * (t - widest) / (1 - widest)));// tapers to the tip

    /// <summary>A leaf that is its own mass: one filled blade with a midrib and paired vein strokes.</summary>
    static Piece VeinedLeaf(Figure f, string role, List<V2> spine, double width,
                            double widest, int veins, bool mask = true)
    {
        // The blade from Geo.Leaf is the piece's outline; the midrib and veins are detail strokes
        // on that same piece.
        var p = f.Add(role, Geo.Leaf(spine, width, widest), false, mask);
        // Dropping the last spine point stops the midrib short of the tip.
        p.Detail(spine.Take(spine.Count - 1).ToList(), false, true, "line");               // midrib
        var n = spine.Count;
        for (var i = 1; i <= veins; i++)
        {
            // Veins sit at even fractions 1/(veins + 1), 2/(veins + 1) and so on, e.g. 1/7 to 6/7
            // for six veins; with veins = 0, as in RosettePlan, none are drawn.
            var ti = (double)i / (veins + 1);
            // Clamping to n - 2 keeps at + 1 a valid index for the forward direction.
            var at = Math.Min(n - 2, (int)(ti * (n - 1)));
            var fwd = (spine[at + 1] - spine[at]).Unit;
            var side = fwd.Perp;
            // Vein reach is 0.8 of the blade's half-width at that fraction, so veins shorten
            // toward the base and the tip.
            var h = LeafWidth(ti, width, widest) * 0.8;
            // One stroke each side, out sideways by h and forward by 0.7 h, so both veins of a
            // pair slant toward the tip.
            foreach (var s in new[] { 1, -1 })
                p.Detail(new List<V2> { spine[at], spine[at] + side * (s * h) + fwd * (h * 0.7) }, false, false, "line");
        }
        return p;
    }

    /// <summary>Palm/fern fronds: alternating leaflets either side of a spine, filled as one outline.
    /// <paramref name="ribDetail"/> adds the spine as a detail stroke.</summary>
    static Piece Frond(Figure f, string role, List<V2> spine, double width,
                       bool mask = true, bool ribDetail = true)
    {
        // The left and right edges are built point by point along the spine, then joined into one
        // closed outline.
        var n = spine.Count;
        var ls = new List<V2>();
        var rs = new List<V2>();
        for (var i = 0; i < n; i++)
        {
            var u = (double)i / (n - 1);
            // The last point has no successor, so it reuses the previous segment's direction.
            var fwd = (i < n - 1 ? spine[i + 1] - spine[i] : spine[i] - spine[i - 1]).Unit;
            var side = fwd.Perp;
            // The sine arch reaches zero once u × 1.15 reaches 1, about 87% along, so the final
            // stretch carries no leaflets; even points get full height and odd ones 0.45 of it,
            // which forms the teeth.
            var h = width / 2 * Math.Sin(Math.PI * Math.Min(1, u * 1.15)) *
                    (i % 2 == 0 ? 1 : 0.45);                       // alternate leaflets, a bit shorter
            // Only even points are pulled forward by 0.18 of the width, slanting each leaflet
            // toward the tip.
            var pull = fwd * (i % 2 == 0 ? width * 0.18 : 0);      // and swept towards the tip
            ls.Add(spine[i] + side * h + pull);
            rs.Add(spine[i] - side * h + pull);
        }
        // Reversing the right edge makes left-out and right-back a single loop; near the tip both
        // edges fall onto the spine plus pull, and Dedupe with tolerance 0.5 runs over the joined
        // loop.
        rs.Reverse();
        var all = new List<V2>(ls);
        all.AddRange(rs);
        var p = f.Add(role, Geo.Dedupe(all, true, 0.5), true, mask);
        // As in VeinedLeaf, the rib stroke leaves out the last spine point.
        if (ribDetail) p.Detail(spine.Take(n - 1).ToList(), false, true, "line");
        return p;
    }

    /// <summary>Recursive forking branches, tapering ribbons along bent spines; end points go to
    /// <paramref name="tips"/>.</summary>
    static void Branches(Figure f, Rng rng, V2 start, double dir, double length, double width,
                         int depth, double spread, double shrink, string role,
                         double lineBelow, bool mask, List<V2>? tips = null, double bendRange = 0.3)
    {
        // One call adds one limb, a bent spine with a ribbon outline whose width tapers from width
        // to 0.62 × width, then recurses from its tip until depth reaches 0.
        var spine = Geo.Bend(start, dir, length, rng.R(-bendRange, bendRange), 6);
        double w0 = width, w1 = width * 0.62;
        // Ribbon takes a half-width, hence the division by 2.
        var p = f.Add(role, Geo.Ribbon(spine, t => (w0 + (w1 - w0) * t) / 2), false, mask);
        p.Spine = spine;
        // Traced for BranchingPlan (width 210, lineBelow 90, depth 3): widths by level are 210,
        // 130.2, 80.7 and 50.0, so only the first limb is heavy, level 1 keeps a plain outline and
        // levels 2 and 3 become spine lines.
        if (width < lineBelow) p.Line = LineMode.Spine;     // thin twigs are drawn as a single line
        p.Heavy = width >= lineBelow * 2;                   // heavy outline only on big boughs
        var tip = spine[^1];
        // Only limbs at depth 0 report their tips, and only when a tips list was passed.
        if (depth <= 0) { tips?.Add(tip); return; }
        // Three forks on a 30% chance; with two forks every time, a call at depth d adds 2^(d+1) -
        // 1 limbs.
        var forks = rng.Chance(0.3) ? 3 : 2;
        for (var k = 0; k < forks; k++)
        {
            // Two forks go to -1 and +1 times spread, three go to -1, 0 and +1; each offset is
            // scaled by a fresh 0.6 to 1.2 draw, so forks are not symmetric.
            var a = dir + (forks == 2 ? (k == 0 ? -1 : 1) : (k - 1)) * spread * rng.R(0.6, 1.2);
            // Each child starts at this tip with w1 as its base width, matching the parent's end
            // width, and is shorter by shrink times a 0.85 to 1.1 draw.
            Branches(f, rng, tip, a, length * shrink * rng.R(0.85, 1.1), w1, depth - 1, spread, shrink,
                     role, lineBelow, mask, tips, bendRange);
        }
    }

    #endregion
    #region Plans — 2D top views

    /// <summary>
    /// Fresh-palette canopy of 15 shallow lobes (depth 0.1) with 30 arc marks kept inside it, plus
    /// a small trunk circle flagged not rendered.
    /// </summary>
    public static Figure CloudPlan(Rng rng)
    {
        var f = New("fresh", true);
        var canopy = Canopy(rng, O, R, R, 15, 0.1);
        ArcMarks(f.Add("leaf", canopy, false, false), rng, canopy, O, 2340, 30, 270);
        f.Add("trunk", Geo.Circle(O, 150, 20), false, false).Rendered = false;
        return f;
    }

    public static Figure BranchingPlan(Rng rng)
    {
        var f = New("deep", true);
        // 42 scallops at depth 0.035 give a fine, nearly round edge, and the 300 samples keep the
        // many lobes smooth.
        var canopy = Canopy(rng, O, R, R, 42, 0.035, 0.03, 300);
        f.Add("leaf", canopy, false, false);
        const int limbs = 6;
        for (var i = 0; i < limbs; i++)
        {
            // Six limbs 60° apart, each jittered by up to ±0.25 rad and starting 90 out from the
            // centre.
            var a = 2 * Math.PI * i / limbs + rng.R(-0.25, 0.25);
            Branches(f, rng, V2.Polar(90, a), a, 1080, R * 0.07, 3, 0.45, 0.68, "branch", 90, false);
        }
        // Every branch piece, including all recursive forks, is flagged Rendered = false once the
        // whole tree exists.
        foreach (var p in f.Parts.Where(p => p.Role == "branch")) p.Rendered = false;
        f.Add("trunk", Geo.Circle(O, R * 0.07, 20), false, false).Rendered = false;
        return f;
    }

    public static Figure SpikyPlan(Rng rng)
    {
        // Alternates outer and inner radii, each scaled by 0.95 to 1.05, round a full turn;
        // dividing the jitter by points means jitter 2 moves a vertex by at most 1/π, about 0.32,
        // of one angular step.
        List<V2> Zigzag(double outer, double inner, int points, double jitter)
        {
            var pts = new List<V2>();
            for (var i = 0; i < points; i++)
            {
                var a = 2 * Math.PI * i / points + rng.R(-jitter, jitter) / points;
                var r = (i % 2 == 0 ? outer : inner) * rng.R(0.95, 1.05);
                pts.Add(V2.Polar(r, a));
            }
            return pts;
        }

        var f = New("olive", true, "needle");
        // Three nested rings shrinking inward: 3000/2520 with 160 points, 1860/1380 with 110 and
        // 780/450 with 40; every count is even, so the alternation closes cleanly.
        f.Add("leaf", Zigzag(R, 2520, 160, 2), true, false);
        f.Add("leaf2", Zigzag(1860, 1380, 110, 2), true, false);
        f.Add("leaf3", Zigzag(780, 450, 40, 1.5), true, false);
        return f;
    }

    public static Figure PalmPlan(Rng rng)
    {
        var f = New("palm", true, "palm");
        const int fronds = 9;
        var turn = rng.R(0, 2 * Math.PI);
        // Shuffling the index order randomises the order in which fronds are added, while angle
        // and role still come from i.
        foreach (var i in Enumerable.Range(0, fronds).OrderBy(_ => rng.D()))
        {
            var a = turn + 2 * Math.PI * i / fronds + rng.R(-0.15, 0.15);
            // Each frond starts 180 from the centre and reaches 0.86 to 1 R with a random bend of
            // up to ±0.5.
            var spine = Geo.Bend(V2.Polar(180, a), a, R * rng.R(0.86, 1), rng.R(-0.5, 0.5), 22);
            Frond(f, i % 2 == 0 ? "leaf" : "leaf2", spine, 1080);
        }
        f.Add("trunk", Geo.Circle(O, R * 0.07, 20), false, true).Rendered = false;
        return f;
    }

    public static Figure FanPalmPlan(Rng rng)
    {
        var f = New("teal", true, "palm");
        // A disc under the fans, with its outline turned off.
        f.Add("leaf2", Geo.Circle(O, 1260, 48), false, true).Line = LineMode.None;
        const int fans = 9;
        var turn = rng.R(0, 2 * Math.PI);
        foreach (var i in Enumerable.Range(0, fans).OrderBy(_ => rng.D()))
        {
            var a = turn + 2 * Math.PI * i / fans + rng.R(-0.12, 0.12);
            var hub = V2.Polar(900, a);
            // Each fan opens over Geo.Rad of a draw between 62 and 78, centred on a.
            var spread = Geo.Rad(rng.R(62, 78));
            const int ribs = 9;
            var outline = new List<V2> { hub };
            var tips = new List<V2>();
            for (var j = 0; j < ribs; j++)
            {
                // Nine rib tips span the fan evenly; between neighbouring tips a notch at radius
                // 2220 sits at the mid angle, so the outline runs hub, tip, notch, tip and ends on
                // the last tip.
                var b = a - spread / 2 + spread * j / (ribs - 1);
                var tip = V2.Polar(R * rng.R(0.9, 1), b);
                tips.Add(tip);
                outline.Add(tip);
                if (j < ribs - 1) outline.Add(V2.Polar(2220, b + spread / (ribs - 1) / 2));
            }
            var fan = f.Add(i % 2 == 0 ? "leaf" : "leaf2", outline, true, true);
            foreach (var tip in tips)
                fan.Detail(new List<V2> { hub, V2.Lerp(hub, tip, 0.93) }, false, false, "line");
            // The stalk stroke runs from radius 180 out to the hub at 900.
            fan.Detail(new List<V2> { V2.Polar(180, a), hub }, false, false, "line", true);
        }
        f.Add("trunk", Geo.Circle(O, 240, 20), false, true).Rendered = false;
        return f;
    }

    public static Figure ConiferPlan(Rng rng)
    {
        // Emits 2 × points vertices stepping by π/points, even ones on a jittered outer radius and
        // odd ones on the fixed inner radius; turn rotates the whole star.
        List<V2> Star(double outer, double inner, int points, double turn)
        {
            var pts = new List<V2>();
            for (var i = 0; i < points * 2; i++)
                pts.Add(V2.Polar(i % 2 == 0 ? outer * rng.R(0.93, 1.03) : inner,
                                 turn + Math.PI * i / points + rng.R(-0.04, 0.04)));
            return pts;
        }

        var f = New("conifer", true, "needle");
        var star = Star(R, 1800, 18, 0);
        var p = f.Add("leaf", star, true, false);
        // Even indices are the outer points, so each stroke runs from 12% to 86% of the way out to
        // a star tip.
        for (var i = 0; i < star.Count; i += 2)
            p.Detail(new List<V2> { V2.Lerp(O, star[i], 0.12), V2.Lerp(O, star[i], 0.86) }, false, false, "leaf2");
        // Two smaller stars with fewer points, turned by 0.12 and 0.3, form the inner tiers.
        f.Add("leaf2", Star(1980, 1140, 14, 0.12), true, false);
        f.Add("leaf3", Star(960, 480, 9, 0.3), true, false);
        return f;
    }

    public static Figure RosettePlan(Rng rng)
    {
        var f = New("lime", true);
        // Outer ring: 20 veinless leaves starting at radius 1260, each 0.52 to 0.6 R (1560 to
        // 1800) long.
        for (var i = 0; i < 20; i++)
        {
            var a = 2 * Math.PI * i / 20 + rng.R(-0.06, 0.06);
            var spine = Geo.Bend(V2.Polar(1260, a), a, R * rng.R(0.52, 0.6), rng.R(-0.3, 0.3), 10);
            VeinedLeaf(f, "leaf", spine, 660, 0.45, 0);
        }
        for (var i = 0; i < 12; i++)
        {
            // Inner ring: 12 leaves offset by half a step, starting close to the centre at 240.
            var a = 2 * Math.PI * (i + 0.5) / 12 + rng.R(-0.08, 0.08);
            var spine = Geo.Bend(V2.Polar(240, a), a, R * rng.R(0.46, 0.54), rng.R(-0.3, 0.3), 10);
            VeinedLeaf(f, "leaf2", spine, 600, 0.45, 0);
        }
        // A small central disc in the light fill.
        f.Add("leaf3", Geo.Circle(O, 360, 24), false, true);
        return f;
    }

    public static Figure RingsPlan(Rng rng)
    {
        var f = New("sage", true);
        var roles = new[] { "leaf", "leaf2", "leaf", "leaf2", "leaf3" };
        for (var i = 0; i < 5; i++)
        {
            // k drops by 0.19 per ring, giving base radii 3000, 2430, 1860, 1290 and 720; rings
            // also get fewer scallops (26 down to 10) with a fixed scallop amplitude of 90.
            var k = 1 - i * 0.19;
            var wob = Geo.Wobble(rng, 3, 7);
            var sc = Geo.Scallops(rng, 26 - i * 4, 0.25);
            f.Add(roles[i], Geo.Radial(O, 200, a => R * k * (1 + 0.035 * wob(a)) + 90 * sc(a), 0), false, false);
        }
        return f;
    }

    public static Figure ClusterPlan(Rng rng)
    {
        var f = New("deep", true);
        // Offsets and sizes are fractions of R, e.g. the first dome is centred at (-960, -480)
        // with radius 1800.
        var domes = new (V2 Offset, double Size)[]
        {
            (new V2(-0.32, -0.16), 0.6), (new V2(0.36, -0.22), 0.55),
            (new V2(0.04, 0.4), 0.58), (new V2(0.05, 0.02), 0.42),
        };
        var roles = new[] { "leaf2", "leaf", "leaf3", "leaf" };
        for (var i = 0; i < domes.Length; i++)
        {
            var centre = domes[i].Offset * R;
            var r = domes[i].Size * R;
            var canopy = Canopy(rng, centre, r, r, 10, 0.12);
            // Each dome gets nine line-coloured arc marks within 0.7 of its radius, sized 0.14 of
            // its radius.
            ArcMarks(f.Add(roles[i], canopy, false, true), rng, canopy, centre, r * 0.7, 9, r * 0.14, "line");
        }
        return f;
    }

    public static Figure LeafyBranchesPlan(Rng rng)
    {
        var f = New("fresh", true);
        var tips = new List<V2>();
        const int limbs = 7;
        for (var i = 0; i < limbs; i++)
        {
            var a = 2 * Math.PI * i / limbs + rng.R(-0.2, 0.2);
            // lineBelow is R × 0.035 = 105 and depth is 2, so widths by level are 180, 111.6 and
            // 69.2: no limb is heavy, the first two levels keep outlines and the last becomes a
            // line; tip positions collect in tips.
            Branches(f, rng, V2.Polar(120, a), a, 1260, 180, 2, 0.5, 0.7, "branch", R * 0.035, false, tips);
        }
        foreach (var tip in tips)
        {
            var r = R * rng.R(0.16, 0.21);
            var turn = rng.R(0, 2 * Math.PI);
            // |cos(2.5(a - turn))| repeats every 72°, giving five lobes whose radius swings
            // between 0.3 r and r; the exponent 1.6 narrows the lobes.
            var star = Geo.Radial(tip, 60,
                a => r * (0.3 + 0.7 * Math.Pow(Math.Abs(Math.Cos(2.5 * (a - turn))), 1.6)), 0);
            var leaf = f.Add(rng.Chance(0.5) ? "leaf" : "leaf3", star, false, true);
            for (var k = 0; k < 5; k++)
                leaf.Detail(new List<V2> { tip, tip + V2.Polar(r * 0.75, turn + k * 2 * Math.PI / 5) }, false, false, "line");
        }
        // Texture is cleared after building, where New set the default.
        f.Texture = null;
        return f;
    }

    public static Figure MinimalPlan(Rng rng)
    {
        var f = New("sage", true);
        // The light fill replaces the main fill before the disc is added, so the disc comes out
        // pale.
        f.Colours["leaf"] = f.Colours["leaf3"];
        var disc = f.Add("leaf", Geo.Circle(O, R, 96), false, false);
        // Inner ring at 0.82 R and a cross of half-length S, all attached as details of the disc.
        disc.Detail(Geo.Circle(O, 2460, 96), true, true, "leaf2");
        disc.Detail(new List<V2> { new V2(-S, 0), new V2(S, 0) }, false, false, "line");
        disc.Detail(new List<V2> { new V2(0, -S), new V2(0, S) }, false, false, "line");
        f.Add("trunk", Geo.Circle(O, 240, 24), false, false).Rendered = false;
        f.Texture = null;
        return f;
    }

    public static Figure ScribblePlan(Rng rng)
    {
        var f = New("fresh", true);
        var wob = Geo.Wobble(rng, 2, 6);
        var sc = Geo.Scallops(rng, 34, 0.5);
        // The radius stays near 0.86 R, varied by wobble and scallops in shares of 0.08 and 0.06.
        var loop = Geo.Radial(O, 300, a => R * (0.86 + 0.08 * wob(a) + 0.06 * sc(a)), 0);
        // Sixty squiggles with a step of R × 0.07 = 210, kept within the loop.
        Squiggles(f.Add("leaf", loop, false, false), rng, loop, O, 2340, 60, R * 0.07);
        return f;
    }

    public static Figure BigLeavesPlan(Rng rng)
    {
        var f = New("teal", true);
        const int leaves = 7;
        var turn = rng.R(0, 2 * Math.PI);
        foreach (var i in Enumerable.Range(0, leaves).OrderBy(_ => rng.D()))
        {
            var a = turn + 2 * Math.PI * i / leaves + rng.R(-0.15, 0.15);
            // Seven wide leaves (1320) fattest at mid-length with six vein pairs each, added in
            // shuffled order as in PalmPlan.
            var spine = Geo.Bend(V2.Polar(150, a), a, R * rng.R(0.85, 1), rng.R(-0.35, 0.35), 14);
            VeinedLeaf(f, i % 2 == 0 ? "leaf" : "leaf2", spine, 1320, 0.5, 6);
        }
        return f;
    }

    public static Figure FernPlan(Rng rng)
    {
        var f = New("lime", true);
        const int fronds = 12;
        foreach (var i in Enumerable.Range(0, fronds).OrderBy(_ => rng.D()))
        {
            var a = 2 * Math.PI * i / fronds + rng.R(-0.12, 0.12);
            var spine = Geo.Bend(V2.Polar(120, a), a, R * rng.R(0.85, 1), rng.R(-0.6, 0.6), 26);
            // Every third index uses the second fill; the fronds are narrower than the palm's and
            // bend more.
            Frond(f, i % 3 == 0 ? "leaf2" : "leaf", spine, 600);
        }
        return f;
    }

    public static Figure BlossomPlan(Rng rng)
    {
        var f = New("blossom", true);
        var canopy = Canopy(rng, O, R, R, 22, 0.08, 0.05);
        f.Add("leaf", canopy, false, false);
        for (var i = 0; i < 26; i++)
        {
            // Flower centres are spread by area over a 2400 disc (0.8 R) and are not tested
            // against the canopy.
            var at = V2.Polar(2400 * Math.Sqrt(rng.D()), rng.R(0, 2 * Math.PI));
            var r = R * rng.R(0.05, 0.08);
            var turn = rng.R(0, 2 * Math.PI);
            // Five-lobed outline whose radius swings between 0.55 r and r; about half use the
            // light fill instead of the flower colour.
            f.Add(rng.Chance(0.5) ? "leaf3" : "flower",
                  Geo.Radial(at, 40, a => r * (0.55 + 0.45 * Math.Abs(Math.Cos(2.5 * (a - turn)))), 0), false, false);
        }
        return f;
    }

    public static Figure AutumnPlan(Rng rng)
    {
        var f = New("autumn", true);
        var canopy = Canopy(rng, O, R, R, 12, 0.14, 0.06);
        f.Add("leaf", canopy, false, false);
        for (var i = 0; i < 3; i++)
        {
            // Three inner lobes at radius 960, 120° apart and turned by 0.4 rad; the middle one
            // uses the light fill.
            var centre = V2.Polar(960, 2 * Math.PI * i / 3 + 0.4);
            var lobe = Canopy(rng, centre, 1260, 1260, 8, 0.15);
            f.Add(i == 1 ? "leaf3" : "leaf2", lobe, false, false);
        }
        // The marks go on the figure's line piece from Lines, but are tested against the outer
        // canopy and spread over 0.85 R.
        ArcMarks(f.Lines("line"), rng, canopy, O, 2550, 26, 240, "line");
        return f;
    }

    public static Figure ShrubPlan(Rng rng)
    {
        var f = New("deep", true);
        // CloudPlan's recipe at shrub size S, with fewer, deeper lobes and eight marks.
        var canopy = Canopy(rng, O, S, S, 9, 0.16);
        ArcMarks(f.Add("leaf", canopy, false, false), rng, canopy, O, 450, 8, 97.5);
        return f;
    }

    public static Figure FloweringShrubPlan(Rng rng)
    {
        var f = New("fresh", true);
        var canopy = Canopy(rng, O, S, S, 14, 0.1, 0.05);
        f.Add("leaf", canopy, false, false);
        for (var i = 0; i < 11; i++)
        {
            var at = V2.Polar(540 * Math.Sqrt(rng.D()), rng.R(0, 2 * Math.PI));
            var r = S * rng.R(0.1, 0.14);
            var turn = rng.R(0, 2 * Math.PI);
            // Every third flower (indices 0, 3, 6 and 9) uses the second flower colour, and each
            // gets a centre dot of 0.22 r.
            f.Add(i % 3 == 0 ? "flower2" : "flower",
                  Geo.Radial(at, 40, a => r * (0.45 + 0.55 * Math.Abs(Math.Cos(2.5 * (a - turn)))), 0), false, false)
             .Detail(Geo.Circle(at, r * 0.22, 10), true, true, "line");
        }
        return f;
    }

    public static Figure GrassTuftPlan(Rng rng)
    {
        var f = New("lime", true);
        // Outline-free base disc that the blades radiate from.
        f.Add("leaf2", Geo.Circle(O, 165, 24), false, false).Line = LineMode.None;
        for (var i = 0; i < 40; i++)
        {
            var a = rng.R(0, 2 * Math.PI);
            var spine = Geo.Bend(V2.Polar(60, a), a, S * rng.R(0.55, 1), rng.R(-0.6, 0.6), 8);
            // Half-width S × 0.035 = 26.25 at the base tapers linearly to zero at the tip; the
            // blade is drawn as its spine line and is never heavy.
            var blade = f.Add(i % 3 == 0 ? "leaf2" : "leaf", Geo.Ribbon(spine, t => S * 0.035 * (1 - t)), false, false);
            blade.Spine = spine;
            blade.Line = LineMode.Spine;
            blade.Heavy = false;
        }
        return f;
    }

    public static Figure AgavePlan(Rng rng)
    {
        var f = New("teal", true);
        for (var ring = 0; ring < 2; ring++)
        {
            // Two rings: 12 long outer leaves (0.9 to 1 S) and 8 shorter inner ones (0.55 to 0.62
            // S) offset by half a step.
            var count = ring == 0 ? 12 : 8;
            for (var i = 0; i < count; i++)
            {
                var a = 2 * Math.PI * (i + ring * 0.5) / count + rng.R(-0.08, 0.08);
                var length = S * (ring == 0 ? rng.R(0.9, 1) : rng.R(0.55, 0.62));
                var spine = Geo.Bend(V2.Polar(37.5, a), a, length, rng.R(-0.15, 0.15), 10);
                // The detail stroke skips the first spine point and the last two, so it stays off
                // the base and short of the tip.
                f.Add(ring == 0 ? "leaf" : "leaf3", Geo.Leaf(spine, S * (ring == 0 ? 0.26 : 0.22), 0.28), false, true)
                 .Detail(spine.Skip(1).Take(spine.Count - 3).ToList(), false, true, "leaf2");
            }
        }
        return f;
    }

    public static Figure GroundCoverPlan(Rng rng)
    {
        var f = New("olive", true);
        var wob = Geo.Wobble(rng, 2, 5);
        var sc = Geo.Scallops(rng, 30, 0.5);
        var loop = Geo.Radial(O, 260, a =>
        {
            var ca = Math.Cos(a);
            var sa = Math.Sin(a);
            // Ellipse factor with axis ratio 0.6: 1 at a = 0 and 0.6 at a = π/2, so the mat is
            // about 1500 across by 900 deep as half-extents before wobble and scallops.
            var ell = 0.6 / Math.Sqrt(0.36 * ca * ca + sa * sa);
            return 1500 * ell * (0.92 + 0.1 * wob(a)) + 37.5 * sc(a);
        }, 0);
        var p = f.Add("leaf", loop, false, false);
        for (var i = 0; i < 70; i++)
        {
            // Seventy dots placed with Geo.RandomInside against the loop, every fourth in the
            // light fill.
            var at = Geo.RandomInside(rng, loop, O);
            p.Detail(Geo.Circle(at, S * rng.R(0.035, 0.06), 10), true, true, i % 4 == 0 ? "leaf3" : "leaf2");
        }
        return f;
    }

    public static Figure HedgePlan(Rng rng)
    {
        var f = New("deep", true);
        // keepBottom is false, so every side of the rounded rectangle is made bumpy.
        var loop = Bumpy(rng, Geo.RoundedRect(O, R, 800, 380, 8), 260, 70, false);
        ArcMarks(f.Add("leaf", loop, false, false), rng, loop, O, 1500, 40, 70);
        return f;
    }

    #endregion
    #region Elevations — 2D side views

    /// <summary>Tapering trunk standing on <paramref name="foot"/>, with a flared base.</summary>
    static Piece Trunk(Figure f, Rng rng, V2 foot, double height, double bottom, double top,
                       double lean = 0, string role = "trunk")
    {
        // The spine rises from the foot at π/2 plus lean, with a random bend of up to ±0.12.
        var spine = Geo.Bend(foot, Math.PI / 2 + lean, height, rng.R(-0.12, 0.12), 12);
        // Half-width tapers linearly from bottom / 2 to top / 2, and over the first 6% of height
        // adds a flare of (0.06 - t) × bottom × 3; e.g. bottom 380 gives 190 + 68.4 = 258.4 at the
        // foot.
        var p = f.Add(role, Geo.Ribbon(spine, t =>
            (bottom + (top - bottom) * t) / 2 + (t < 0.06 ? (0.06 - t) * bottom * 3 : 0)), false, true);
        p.Spine = spine;
        return p;
    }

    public static Figure RoundTreeElevation(Rng rng)
    {
        var f = New("fresh", false);
        Trunk(f, rng, O, 4700, 380, 200);
        // A canopy centred at 5200 with vertical radius 2600 reaches down to about 2600, so the
        // 4700 trunk top lies inside the crown outline.
        var canopy = Canopy(rng, new V2(0, 5200), 2700, 2600, 17, 0.09);
        ArcMarks(f.Add("leaf", canopy, false, true), rng, canopy, new V2(0, 5300), 2200, 28, 240);
        return f;
    }

    public static Figure OvalTreeElevation(Rng rng)
    {
        var f = New("deep", false);
        Trunk(f, rng, O, 3000, 300, 170);
        // Tall, narrow crown 1700 by 3000 centred at 5300; its base near 2300 lies below the 3000
        // trunk top.
        var canopy = Canopy(rng, new V2(0, 5300), 1700, 3000, 18, 0.08);
        ArcMarks(f.Add("leaf", canopy, false, true), rng, canopy, new V2(0, 5300), 1500, 22, 190);
        return f;
    }

    public static Figure SpreadingTreeElevation(Rng rng)
    {
        var f = New("olive", false);
        Trunk(f, rng, O, 2300, 480, 330);
        foreach (var end in new[] { new V2(-2600, 4300), new V2(200, 4700), new V2(2700, 4200) })
        {
            // All three limbs start from one fork 2200 up the trunk; each midpoint is jittered
            // sideways and lifted 150 before smoothing.
            var fork = new V2(0, 2200);
            var limb = Geo.Smooth(new List<V2> { fork, V2.Lerp(fork, end, 0.5) + new V2(rng.R(-200, 200), 150), end }, false, 6);
            f.Add("trunk", Geo.Ribbon(limb, t => 150 - 80 * t), false, true).Spine = limb;
        }
        var sc = Geo.Scallops(rng, 22, 0.35);
        var wob = Geo.Wobble(rng, 2, 5);
        var crown = Geo.Radial(new V2(0, 5000), 260, a =>
        {
            var rx = 4600.0;
            // Y grows upward here, so a positive sine is the top half; a radius of 900 below the
            // centre at 5000 puts the underside near 4100.
            var ry = Math.Sin(a) > 0 ? 2100.0 : 900.0;            // flatter underside
            var ca = Math.Cos(a);
            var sa = Math.Sin(a);
            // The same ellipse radius as Canopy with a separate ry per half, then scallops between
            // 0.9 and 1 and a 4% wobble.
            return rx * ry / Math.Sqrt(ry * ry * ca * ca + rx * rx * sa * sa) * (0.9 + 0.1 * sc(a)) * (1 + 0.04 * wob(a));
        }, 0);
        ArcMarks(f.Add("leaf", crown, false, true), rng, crown, new V2(0, 5300), 3800, 34, 230);
        return f;
    }

    public static Figure CypressElevation(Rng rng)
    {
        var f = New("conifer", false, "needle");
        Trunk(f, rng, O, 600, 200, 160);
        var wobLeft = Geo.Wobble(rng, 6, 14);
        var wobRight = Geo.Wobble(rng, 6, 14);
        var right = new List<V2>();
        var left = new List<V2>();
        const int steps = 80;
        for (var i = 0; i <= steps; i++)
        {
            var t = (double)i / steps;
            // (1 - t)^0.85 narrows the column to zero at the top, and the min term starts at
            // 0.25^0.6 ≈ 0.44 and reaches 1 at t = 0.075, rounding the bottom; e.g. t = 0 gives
            // about 900 × 0.44 × 1.08 ≈ 423.
            var w = 900 * Math.Pow(1 - t, 0.85) * Math.Pow(Math.Min(1, t / 0.1 + 0.25), 0.6) * 1.08;
            // The outline spans y 350 to 10150, starting below the 600 trunk top.
            var y = 350 + t * 9800;
            // Separate wobble functions per side make the two edges differ; each runs through one
            // full cycle over the height.
            right.Add(new V2(w * (1 + 0.08 * wobRight(t * 2 * Math.PI)), y));
            left.Add(new V2(-w * (1 + 0.08 * wobLeft(t * 2 * Math.PI)), y));
        }
        left.Reverse();
        // The right edge runs up and the reversed left edge runs down; skipping left's first point
        // drops the apex that both share, since w is zero at t = 1.
        var outline = Geo.Dedupe(right.Concat(left.Skip(1)).ToList(), true, 1);
        var p = f.Add("leaf", outline, false, true);
        for (var i = 0; i < 46; i++)
        {
            // 46 chevron marks placed inside the outline, each running from lower left through a
            // knee to a point above, sized 120 to 220.
            var at = Geo.RandomInside(rng, outline, new V2(0, 3000));
            var s = rng.R(120, 220);
            p.Detail(new List<V2> { at + new V2(-s * 0.5, -s), at + new V2(-s * 0.15, -s * 0.2), at + new V2(0, s * 0.3) },
                     false, true, "leaf2");
        }
        return f;
    }

    public static Figure ConiferElevation(Rng rng)
    {
        var f = New("conifer", false, "needle");
        Trunk(f, rng, O, 1400, 300, 200);
        for (var tier = 0; tier < 7; tier++)
        {
            // Tier bases rise from 900 in steps of 6900/7 ≈ 986; each tip sits 2600 above its base
            // minus 700 × t, and the top tier's tip is pinned at 9000.
            var t = tier / 7.0;
            var baseY = 900 + t * 6900;
            var tipY = baseY + 2600 - t * 700;
            if (tier == 6) tipY = 9000;
            // Half-width shrinks from 2500 at the bottom tier to about 679 at the top (t = 6/7).
            var half = 2500 * (1 - t * 0.85);
            var pts = new List<V2> { new V2(0, tipY), new V2(-half, baseY - 120) };
            // One tooth per 380 of half-width with at least three, e.g. 6 for the bottom tier and
            // 3 for the top; the 2 × teeth - 1 inner points alternate between raised (220 to 300)
            // and near the base line (-60 to 40).
            var teeth = Math.Max(3, (int)(half / 380));
            for (var j = 1; j < teeth * 2; j++)
            {
                var x = -half + 2 * half * j / (teeth * 2);
                pts.Add(new V2(x, baseY + (j % 2 == 1 ? 220 + rng.R(0, 80) : rng.R(-60, 40))));
            }
            pts.Add(new V2(half, baseY - 120));
            // The outline runs tip, left corner, teeth left to right, right corner; tiers
            // alternate between the main and second fills.
            var p = f.Add(tier % 2 == 0 ? "leaf" : "leaf2", pts, true, true);
            for (var k = 0; k < 3; k++)
            {
                var x = rng.R(-half * 0.5, half * 0.5);
                // Three random strokes per tier run from 35% of the way down from the tip to 260
                // above the base.
                p.Detail(new List<V2> { new V2(x * 0.35, tipY - (tipY - baseY) * 0.35), new V2(x, baseY + 260) }, false, false, "line");
            }
        }
        return f;
    }

    public static Figure WillowElevation(Rng rng)
    {
        var f = New("lime", false);
        Trunk(f, rng, O, 3600, 520, 340, 0.05);
        var outline = new List<V2>();
        // A unit arc from 0 to π about (0, 4700) is stretched to 3900 wide and 3200 tall, so the
        // dome runs from the right side over its top at 7900 to the left side.
        foreach (var p in Geo.Arc(new V2(0, 4700), 1, 0, Math.PI, 40))
            outline.Add(new V2(p.X * 3900, (p.Y - 4700) * 3200 + 4700));
        outline.Add(new V2(-3850, 2600));
        const int strands = 26;
        var tips = new List<V2>();
        for (var i = 0; i <= strands; i++)
        {
            // 27 hanging points from x = -3700 to 3700: even indices are low strand tips and odd
            // ones are higher gaps between them.
            var x = -3700 + 7400.0 * i / strands;
            // spread is 1 at the centre and about 0.1 at x = ±3700, so (1 - spread) lifts tips at
            // the sides by up to about 1260 and gaps by about 810.
            var spread = 1 - Math.Pow(Math.Abs(x) / 3900, 2);
            var y = i % 2 == 0
                ? rng.R(700, 1300) + (1 - spread) * 1400
                : rng.R(1900, 2400) + (1 - spread) * 900;
            outline.Add(new V2(x, y));
            if (i % 2 == 0) tips.Add(new V2(x, y));
        }
        // The closing point mirrors the one added before the strands, so the outline returns to
        // the right side of the dome.
        outline.Add(new V2(3850, 2600));
        var leaf = f.Add("leaf", outline, false, true);
        foreach (var tip in tips)
        {
            // Each strand starts below a dome profile of height 2400 rather than 3200, lowered by
            // a further 500 to 1200 and pulled in to 0.75 of the tip's x, and ends 150 above its
            // tip.
            var top = 4700 + 2400 * Math.Sqrt(Math.Max(0, 1 - Math.Pow(tip.X / 3900, 2))) - rng.R(500, 1200);
            leaf.Detail(Geo.Smooth(new List<V2>
            {
                new V2(tip.X * 0.75, top),
                new V2(tip.X * 0.92 + rng.R(-100, 100), (top + tip.Y) / 2),
                tip + new V2(0, 150),
            }, false, 5), false, true, "leaf2");
        }
        return f;
    }

    public static Figure BirchElevation(Rng rng)
    {
        var f = New("lime", false);
        var tops = new[] { new V2(-1500, 6900), new V2(100, 8200), new V2(1600, 7000) };
        var feet = new[] { new V2(-220, 0), new V2(0, 0), new V2(240, 0) };
        for (var i = 0; i < 3; i++)
        {
            // Three stems run from slightly spread feet to splayed tops, with a jittered midpoint
            // before smoothing.
            var stem = Geo.Smooth(new List<V2> { feet[i], V2.Lerp(feet[i], tops[i], 0.5) + new V2(rng.R(-150, 150), 0), tops[i] }, false, 8);
            var bark = f.Add("bark", Geo.Ribbon(stem, t => 85 - 50 * t), false, true);
            bark.Spine = stem;
            for (var k = 0; k < 9; k++)
            {
                // Bark marks sit between 5% and 70% along the straight line from a stem's foot to
                // its top, not along the smoothed curve.
                var at = V2.Lerp(stem[0], stem[^1], rng.R(0.05, 0.7));
                bark.Detail(new List<V2> { at + new V2(-50, 0), at + new V2(rng.R(0, 40), rng.R(-25, 25)) }, false, false, "line", true);
            }
        }
        var clumps = new[]
        {
            new V2(-1400, 6300), new V2(-500, 7600), new V2(600, 8000), new V2(1400, 6500),
            new V2(0, 5600), new V2(-1100, 4700), new V2(1200, 5000),
        };
        for (var i = 0; i < clumps.Length; i++)
        {
            var r = rng.R(850, 1150);
            // Seven clumps, each a bit flatter than round (ry 0.85 r), with roles cycling second,
            // main and light fill.
            var clump = Canopy(rng, clumps[i], r, r * 0.85, 9, 0.14);
            ArcMarks(f.Add(i % 3 == 0 ? "leaf2" : i % 3 == 1 ? "leaf" : "leaf3", clump, false, true),
                     rng, clump, clumps[i], r * 0.6, 5, 130);
        }
        return f;
    }

    public static Figure BareTreeElevation(Rng rng)
    {
        var f = New("fresh", false);
        // Width 420, lineBelow 90 and depth 5 give widths by level of 420, 260, 161, 100, 62 and
        // 38, so the first two levels are heavy, the next two plain outlines and the last two
        // lines; mask is true here, unlike the plan branches.
        Branches(f, rng, O, Math.PI / 2, 2600, 420, 5, 0.42, 0.74, "trunk", 90, true, null, 0.2);
        f.Texture = null;
        return f;
    }

    public static Figure DatePalmElevation(Rng rng)
    {
        var f = New("palm", false, "palm");
        // The lean of 0.06 and the bend of -0.16 are fixed, so only the fronds vary between date
        // palms.
        var stem = Geo.Bend(O, Math.PI / 2 + 0.06, 7200, -0.16, 18);
        var trunk = f.Add("trunk", Geo.Ribbon(stem, t => 150 - 30 * t), false, true);
        trunk.Spine = stem;
        for (var i = 1; i < stem.Count - 1; i++)
        {
            var dir = (stem[i + 1] - stem[i - 1]).Unit;
            var side = dir.Perp;
            // A chevron at every interior stem point, from one side across with a 60 dip to the
            // other, builds a stacked pattern up the trunk.
            trunk.Detail(new List<V2> { stem[i] - side * 140, stem[i] + side * 70 + new V2(0, -60), stem[i] + side * 140 },
                         false, true, "line");
        }
        var crown = stem[^1];
        var fronds = new List<(double Lean, List<V2> Spine)>();
        for (var i = 0; i < 13; i++)
        {
            // 13 fronds fan from 15° to 165° in 12.5° steps with ±6° jitter.
            var a = Geo.Rad(15 + 150.0 * i / 12 + rng.R(-6, 6));
            // The bend's sign flips either side of vertical and its size grows with |cos a + 0.3|,
            // so fronds further from vertical bend more; the +0.3 makes the two sides unequal.
            var bend = (a < Math.PI / 2 ? -1 : 1) * rng.R(0.9, 1.5) * Math.Abs(Math.Cos(a) + 0.3);
            fronds.Add((Math.Abs(a - Math.PI / 2), Geo.Bend(crown, a, rng.R(2600, 3300), bend, 22)));
        }
        var k = 0;
        foreach (var frond in fronds.OrderByDescending(x => x.Lean))   // drooping fronds first, upright on top
            Frond(f, k++ % 2 == 0 ? "leaf" : "leaf2", frond.Spine, 620);
        return f;
    }

    public static Figure FanPalmElevation(Rng rng)
    {
        var f = New("teal", false, "palm");
        // A near-straight stem 9000 tall.
        var stem = Geo.Bend(O, Math.PI / 2, 9000, rng.R(-0.05, 0.05), 14);
        f.Add("trunk", Geo.Ribbon(stem, t => 170 - 40 * t), false, true).Spine = stem;
        var top = stem[^1];
        // The skirt hangs from 200 above the stem top down to roughly 1500 to 1680 below it.
        var skirt = new List<V2>
        {
            top + new V2(-260, 200), top + new V2(260, 200), top + new V2(330, -1500), top + new V2(180, -1650),
            top + new V2(0, -1560), top + new V2(-180, -1680), top + new V2(-330, -1500),
        };
        var skirtPiece = f.Add("trunk", skirt, true, true);
        for (var i = 0; i < 7; i++)
            skirtPiece.Detail(new List<V2> { top + new V2(-220 + i * 73, 150), top + new V2(-290 + i * 97, -1450) }, false, false, "line");
        // Nine angles from 12° to 168°, ordered so the largest deviation from vertical comes
        // first, as in DatePalmElevation.
        var angles = Enumerable.Range(0, 9)
            .Select(i => Geo.Rad(12 + 156.0 * i / 8 + rng.R(-6, 6)))
            .OrderBy(a => -Math.Abs(a - Math.PI / 2))
            .ToList();
        var k = 0;
        foreach (var angle in angles)
        {
            var stalk = rng.R(900, 1300);
            var hub = top + new V2(0, 150) + V2.Polar(stalk, angle);
            // The petiole runs from 150 above the stem top to the hub, tapering from 40 to 25, and
            // is drawn as its spine line.
            var petiole = f.Add("leaf2", Geo.Ribbon(new List<V2> { top + new V2(0, 150), hub }, t => 40 - 15 * t), false, true);
            petiole.Line = LineMode.Spine;
            petiole.Spine = new List<V2> { top + new V2(0, 150), hub };
            var reach = rng.R(1300, 1600);
            var spread = Geo.Rad(110);
            var outline = new List<V2> { hub };
            var tips = new List<V2>();
            for (var j = 0; j < 11; j++)
            {
                // Eleven tips span 110° in equal tenths; the notches between them, at 0.72 of the
                // reach, sit at mid angle.
                var b = angle - spread / 2 + spread * j / 10;
                var tip = hub + V2.Polar(reach * rng.R(0.9, 1), b);
                tips.Add(tip);
                outline.Add(tip);
                if (j < 10) outline.Add(hub + V2.Polar(reach * 0.72, b + spread / 20));
            }
            var fan = f.Add(k++ % 2 == 0 ? "leaf" : "leaf3", outline, true, true);
            foreach (var tip in tips)
                fan.Detail(new List<V2> { hub, V2.Lerp(hub, tip, 0.9) }, false, false, "line");
        }
        return f;
    }

    public static Figure YoungTreeElevation(Rng rng)
    {
        var f = New("lime", false);
        // The stake outline is never heavy.
        f.Add("trunk", Geo.Rect(160, 0, 220, 2000), true, true).Heavy = false;   // support stake
        Trunk(f, rng, O, 2500, 110, 70);
        // Two tie strokes at heights 1150 and 1750 run from the trunk centre to x = 220.
        var ties = f.Lines("line");
        ties.Detail(new List<V2> { new V2(0, 1150), new V2(220, 1150) }, false, false, "line");
        ties.Detail(new List<V2> { new V2(0, 1750), new V2(220, 1750) }, false, false, "line");
        // A canopy at 3100 with radius 950 downward reaches to about 2150, below the 2500 trunk
        // top.
        var canopy = Canopy(rng, new V2(0, 3100), 1000, 950, 11, 0.12);
        ArcMarks(f.Add("leaf", canopy, false, true), rng, canopy, new V2(0, 3100), 750, 9, 110);
        return f;
    }

    public static Figure PoplarElevation(Rng rng)
    {
        var f = New("deep", false);
        Trunk(f, rng, O, 1500, 360, 250);
        var right = new List<V2>();
        var left = new List<V2>();
        const int steps = 60;
        for (var i = 0; i <= steps; i++)
        {
            var t = (double)i / steps;
            // Half-width 1600 × sin(π t^0.75) is zero at both ends and widest near t ≈ 0.4; past t
            // = 0.85 an extra factor falling to 0.7 sharpens the top.
            var w = 1600 * Math.Sin(Math.PI * Math.Pow(t, 0.75)) * (t > 0.85 ? 1 - (t - 0.85) * 2 : 1);
            right.Add(new V2(w, 1100 + t * 12800));
            left.Add(new V2(-w, 1100 + t * 12800));
        }
        left.Reverse();
        var outline = Geo.Dedupe(right.Concat(left.Skip(1)).ToList(), true, 1);
        // The column is bumped all round with waves 520 long and 120 high.
        var bumpy = Bumpy(rng, outline, 520, 120, false);
        // Marks centred at 6860 with reach 6000 cover y 860 to 12860, most of the 1100 to 13900
        // column.
        ArcMarks(f.Add("leaf", bumpy, false, true), rng, bumpy, new V2(0, 6860), 6000, 60, 190);
        return f;
    }

    public static Figure StonePineElevation(Rng rng)
    {
        var f = New("conifer", false, "needle");
        // An S-curved stem through four control points up to 8000.
        var stem = Geo.Smooth(new List<V2> { O, new V2(300, 3000), new V2(-200, 6000), new V2(200, 8000) }, false, 8);
        f.Add("trunk", Geo.Ribbon(stem, t => 230 - 90 * t), false, true).Spine = stem;
        foreach (var end in new[] { new V2(-2700, 8300), new V2(2600, 8200) })
        {
            var fork = new V2(0, 6600);
            var limb = Geo.Smooth(new List<V2> { fork, V2.Lerp(fork, end, 0.5) + new V2(0, 400), end }, false, 6);
            f.Add("trunk", Geo.Ribbon(limb, t => 110 - 60 * t), false, true).Spine = limb;
        }
        var sc = Geo.Scallops(rng, 20, 0.35);
        var wob = Geo.Wobble(rng, 2, 4);
        var crown = Geo.Radial(new V2(0, 8600), 260, a =>
        {
            var rx = 4500.0;
            // The crown is 4500 wide each way, 1400 above its centre and only 650 below, so the
            // underside sits near 7950.
            var ry = Math.Sin(a) > 0 ? 1400.0 : 650.0;            // flat umbrella underside
            var ca = Math.Cos(a);
            var sa = Math.Sin(a);
            return rx * ry / Math.Sqrt(ry * ry * ca * ca + rx * rx * sa * sa) * (0.88 + 0.12 * sc(a)) * (1 + 0.04 * wob(a));
        }, 0);
        ArcMarks(f.Add("leaf", crown, false, true), rng, crown, new V2(0, 8700), 3600, 30, 200);
        return f;
    }

    public static Figure OliveElevation(Rng rng)
    {
        var f = New("sage", false);
        // Short, twisting trunk up to 1900.
        var stem = Geo.Smooth(new List<V2> { O, new V2(110, 650), new V2(-40, 1300), new V2(100, 1900) }, false, 10);
        f.Add("trunk", Geo.Ribbon(stem, t => 260 - 80 * t), false, true).Spine = stem;
        var clumps = new (V2 Centre, double Radius)[]
        {
            (new V2(-1900, 3800), 1300), (new V2(1800, 4100), 1250),
            (new V2(0, 5000), 1350), (new V2(600, 3200), 1000),
        };
        // One limb per clump, from a shared fork near the trunk top to the clump centre; radii are
        // not used here.
        foreach (var (centre, _) in clumps)
        {
            var fork = new V2(100, 1850);
            var limb = Geo.Smooth(new List<V2> { fork, V2.Lerp(fork, centre, 0.5) + new V2(rng.R(-200, 200), 0), centre }, false, 6);
            f.Add("trunk", Geo.Ribbon(limb, t => 120 - 70 * t), false, true).Spine = limb;
        }
        var roles = new[] { "leaf2", "leaf", "leaf3", "leaf" };
        for (var i = 0; i < clumps.Length; i++)
        {
            var (centre, r) = clumps[i];
            // Clumps are 0.7 as tall as wide, each with eight line-coloured marks.
            var canopy = Canopy(rng, centre, r, r * 0.7, 12, 0.12);
            ArcMarks(f.Add(roles[i], canopy, false, true), rng, canopy, centre, r * 0.6, 8, 140, "line");
        }
        return f;
    }

    public static Figure BlossomElevation(Rng rng)
    {
        var f = New("blossom", false);
        Trunk(f, rng, O, 2600, 340, 230, 0.04);
        foreach (var end in new[] { new V2(-1800, 4200), new V2(1700, 4400) })
        {
            var fork = new V2(50, 2400);
            var limb = Geo.Smooth(new List<V2> { fork, V2.Lerp(fork, end, 0.5) + new V2(0, 200), end }, false, 6);
            f.Add("trunk", Geo.Ribbon(limb, t => 120 - 60 * t), false, true).Spine = limb;
        }
        var canopy = Canopy(rng, new V2(0, 4600), 3100, 2200, 20, 0.08);
        f.Add("leaf", canopy, false, true);
        for (var i = 0; i < 34; i++)
        {
            // Flower centres come from RandomInside over the canopy outline, unlike BlossomPlan's
            // disc sampling.
            var at = Geo.RandomInside(rng, canopy, new V2(0, 4600));
            var r = rng.R(150, 240);
            var turn = rng.R(0, 2 * Math.PI);
            f.Add(rng.Chance(0.5) ? "leaf3" : "flower",
                  Geo.Radial(at, 40, a => r * (0.55 + 0.45 * Math.Abs(Math.Cos(2.5 * (a - turn)))), 0), false, false);
        }
        return f;
    }

    public static Figure ShrubElevation(Rng rng)
    {
        var f = New("deep", false);
        // Centred at 450 with vertical radius 900, the canopy would dip to about -450; ClipY with
        // 0 and 5000 trims it at the ground line.
        var canopy = Geo.ClipY(Canopy(rng, new V2(0, 450), 850, 900, 12, 0.12), 0, 5000);
        ArcMarks(f.Add("leaf", canopy, false, true), rng, canopy, new V2(0, 600), 600, 10, 110);
        return f;
    }

    public static Figure HedgeElevation(Rng rng)
    {
        var f = New("deep", false);
        // keepBottom leaves downward-facing edges flat, and ClipY then trims anything below y = 0.
        var hedge = Bumpy(rng, Geo.RoundedRect(new V2(0, 720), 3000, 1440, 220, 6), 240, 70, true);
        hedge = Geo.ClipY(hedge, 0, 5000);
        ArcMarks(f.Add("leaf", hedge, false, true), rng, hedge, new V2(0, 750), 1500, 40, 80);
        return f;
    }

    public static Figure GrassElevation(Rng rng)
    {
        var f = New("lime", false);
        for (var i = 0; i < 46; i++)
        {
            // lean sets both the start angle, up to ±0.69 rad off vertical, and the bend, so
            // strongly leaning blades also curl more.
            var lean = rng.R(-1.15, 1.15);
            var spine = Geo.Bend(new V2(rng.R(-140, 140), 0), Math.PI / 2 + lean * 0.6, rng.R(650, 1250),
                                 lean * rng.R(0.5, 1.1), 10);
            var blade = f.Add(i % 3 == 0 ? "leaf2" : i % 3 == 1 ? "leaf" : "leaf3",
                              Geo.Ribbon(spine, t => 18 * (1 - t) + 1), false, false);
            blade.Spine = spine;
            blade.Line = LineMode.Spine;
            blade.Heavy = false;
        }
        for (var i = 0; i < 9; i++)
        {
            var lean = rng.R(-0.5, 0.5);
            // Nine seed stalks, straighter and taller (1050 to 1300) than the blades.
            var spine = Geo.Bend(new V2(rng.R(-80, 80), 0), Math.PI / 2 + lean * 0.4, rng.R(1050, 1300), lean * 0.6, 10);
            var stalk = f.Add("leaf2", Geo.Ribbon(spine, _ => 7), false, false);
            stalk.Spine = spine;
            stalk.Line = LineMode.Spine;
            stalk.Heavy = false;
            var tip = spine[^1];
            // The head continues in the stalk's final direction, taken from its last segment.
            var dir = (spine[^1] - spine[^2]).Angle;
            f.Add("flower", Geo.Leaf(Geo.Bend(tip, dir, 260, lean * 0.3, 8), 70, 0.45), false, false).Heavy = false;
        }
        // Overrides the palette's flower colour for this figure only, after the heads were added.
        f.Colours["flower"] = Rgb.Hex("D9C089");
        return f;
    }

    public static Figure FloweringShrubElevation(Rng rng)
    {
        var f = New("fresh", false);
        // Same ground clipping as ShrubElevation; the canopy centred at 420 with radius 850 would
        // otherwise reach about -430.
        var canopy = Geo.ClipY(Canopy(rng, new V2(0, 420), 950, 850, 15, 0.1), 0, 5000);
        f.Add("leaf", canopy, false, true);
        for (var i = 0; i < 18; i++)
        {
            var at = Geo.RandomInside(rng, canopy, new V2(0, 600));
            var r = rng.R(55, 85);
            var turn = rng.R(0, 2 * Math.PI);
            f.Add(i % 3 == 0 ? "flower2" : "flower",
                  Geo.Radial(at, 30, a => r * (0.5 + 0.5 * Math.Abs(Math.Cos(2.5 * (a - turn)))), 0), false, false).Heavy = false;
        }
        return f;
    }

    public static Figure CactusElevation(Rng rng)
    {
        var f = New("cactus", false);

        // Capsule body with three ribs across it at -0.5, 0 and 0.5 of the radius.
        void Column(V2 from, V2 to, double r, string role)
        {
            var p = f.Add(role, Geo.Capsule(from, r, to, r, 12), false, true);
            var dir = (to - from).Unit;
            var side = dir.Perp;
            // Each rib ends forward by 0.6 r × (1 - |k|): 0.6 r for the middle rib and 0.3 r for
            // the outer ones, following the rounded cap.
            foreach (var k in new[] { -0.5, 0, 0.5 })
                p.Detail(new List<V2> { from + side * (r * k), to + side * (r * k) + dir * (r * (1 - Math.Abs(k)) * 0.6) },
                         false, false, "line");
        }

        // Each arm is a vertical column plus a short capsule elbow joining its base toward the
        // main stem, which is added last.
        Column(new V2(-520, 1150), new V2(-520, 2000), 170, "leaf2");
        f.Add("leaf2", Geo.Capsule(new V2(-520, 1150), 170, new V2(-150, 1050), 170, 10), false, true);
        Column(new V2(560, 1550), new V2(560, 2350), 160, "leaf2");
        f.Add("leaf2", Geo.Capsule(new V2(560, 1550), 160, new V2(150, 1450), 160, 10), false, true);
        Column(new V2(0, 0), new V2(0, 2780), 230, "leaf");
        return f;
    }

    public static Figure YuccaElevation(Rng rng)
    {
        var f = New("teal", false);
        // 17 leaf angles from 14° to 166°, ordered outermost first.
        var angles = Enumerable.Range(0, 17)
            .Select(i => Geo.Rad(14 + 152.0 * i / 16 + rng.R(-4, 4)))
            .OrderByDescending(a => Math.Abs(a - Math.PI / 2))
            .ToList();
        var k = 0;
        foreach (var a in angles)
        {
            // Length peaks at 1150 for an upright leaf and falls to about 760 at 14°, before the
            // random factor.
            var length = 1150 * (0.55 + 0.45 * Math.Sin(a)) * rng.R(0.9, 1.05);
            // The bend's sign flips either side of vertical, so the two sides curve in opposite
            // directions.
            var spine = Geo.Bend(new V2(0, 40), a, length, (a < Math.PI / 2 ? -1 : 1) * rng.R(0.1, 0.35), 10);
            f.Add(k++ % 2 == 0 ? "leaf" : "leaf2", Geo.Leaf(spine, 150, 0.25), false, true)
             .Detail(spine.Skip(1).Take(spine.Count - 3).ToList(), false, true, "line");
        }
        return f;
    }

    #endregion
}
