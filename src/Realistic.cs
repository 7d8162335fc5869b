/*
 * Builds shaded drawings of a figure in model units. A soft shadow is drawn first, then each
 * rendered part gets a role-based fill, clipped extras such as leaf texture, glass glint, body
 * sheen and detail lines, and finally a translucent outline. Draw returns a memoised drawing for
 * embedding in thumbnails, while Picture renders a fresh one straight to a bitmap. Padded widens a
 * figure's bounds by the room the shadows need, and callers apply it before fitting so shadows are
 * not cut off. Random choices come from a generator seeded by the figure's size and part count, so
 * repeated renders match.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace JalvoBex.Revit;

/// <summary>Photo-realistic renderings that WPF composites from a figure's geometry.</summary>
internal static class Realistic
{
    /// <summary>
    /// Memoised drawings keyed by figure as the dictionary compares them, guarded by locking on the
    /// dictionary itself.
    /// </summary>
    private static readonly Dictionary<Figure, Drawing> Cache = new();

    public static void Padded(Figure f, ref V2 min, ref V2 max)
    {
        double s = Math.Max(max.X - min.X, max.Y - min.Y);
        if (f.Plan)
        {
            // Plan shadows are shifted 4.5% of the size right and down and grown by up to 4%, 2% on
            // each side, so 6.5% of the larger extent on the right and bottom covers them.
            max = new V2(max.X + s * 0.065, max.Y);
            min = new V2(min.X, min.Y - s * 0.065);
        }
        else
        {
            double half = (max.X - min.X) * 0.55, cx = (min.X + max.X) / 2;
            // The elevation ground ellipse reaches 0.525 of the width either side of the centre
            // and 3.5% of the size below y = 0. Example: x 0..10 and y 0..20 become x −0.5..10.5
            // and y −0.8..20.
            min = new V2(Math.Min(min.X, cx - half), Math.Min(min.Y, -s * 0.04));
            max = new V2(Math.Max(max.X, cx + half), max.Y);
        }
    }

    public static Drawing Draw(Figure f)
    {
        lock (Cache)
        {
            if (Cache.TryGetValue(f, out var cached)) return cached;
            // When a figure is missing and more than 400 are held, the whole cache is emptied
            // rather than trimmed.
            if (Cache.Count > 400) Cache.Clear();
            return Cache[f] = Make(f);
        }
    }

    public static BitmapSource Picture(Figure f, int longestSide, out V2 min, out V2 max)
    {
        f.Bounds(out min, out max);
        Padded(f, ref min, ref max);
        double w = max.X - min.X, h = max.Y - min.Y;
        // k is pixels per model unit, and each side is at least 8 pixels; padded extents 10 by 20
        // with longestSide 400 give k = 20 and a 200 by 400 bitmap.
        double k = longestSide / Math.Max(w, h);
        int pw = Math.Max(8, (int)Math.Ceiling(w * k)), ph = Math.Max(8, (int)Math.Ceiling(h * k));
        var visual = new DrawingVisual();
        using (var dc = visual.RenderOpen())
        {
            // Maps min.X to the left edge and max.Y to the top row, flipping Y. Make is called
            // directly, so Picture bypasses the cache.
            dc.PushTransform(new MatrixTransform(k, 0, 0, -k, -min.X * k, max.Y * k));
            dc.DrawDrawing(Make(f));
            dc.Pop();
        }
        var bitmap = new RenderTargetBitmap(pw, ph, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        bitmap.Freeze();
        return bitmap;
    }

    private static Drawing Make(Figure f)
    {
        var group = new DrawingGroup();
        using (var dc = group.Open())
        {
            f.Bounds(out var min, out var max);
            double size = Math.Max(max.X - min.X, max.Y - min.Y);
            // The seed uses only the rounded size and the part count, so figures that share both
            // get the same texture pattern.
            var rng = new Rng($"realistic{size:0}{f.Parts.Count}");
            var parts = f.Parts.Where(p => p.Rendered && p.Loops.Count > 0).ToList();

            if (f.Plan)
            {
                var offset = new V2(size * 0.045, -size * 0.045);
                // Three stacked passes that shrink in size and grow in opacity build a soft-edged
                // shadow from each caster's first loop, scaled about its bounding-box centre and
                // then offset.
                foreach (var (grow, opacity) in new[] { (1.04, 0.07), (1.02, 0.08), (1.0, 0.12) })
                foreach (var p in parts.Where(IsShadowCaster))
                {
                    var c = Centre(p.Loops[0]);
                    dc.DrawGeometry(Render2D.Brush(Rgb.Black, opacity), null,
                        Render2D.ModelShape(new[] { p.Loops[0].Select(q => c + (q - c) * grow + offset).ToList() }));
                }
            }
            else
            {
                double width = (max.X - min.X) * 0.5;
                double cx = (min.X + max.X) / 2;
                var shading = new RadialGradientBrush(Color.FromArgb(90, 0, 0, 0), Color.FromArgb(0, 0, 0, 0));
                shading.Freeze();
                // The elevation shadow is a flat radial-faded ellipse centred on the ground line
                // under the figure.
                dc.DrawEllipse(shading, null, new Point(cx, 0), width * 1.05, size * 0.035);
            }

            // Parts are drawn after the shadows and in list order. That order sets the overlap and
            // also how the shared generator's values are used, so reordering parts changes the
            // textures.
            foreach (var p in parts)
                DrawPart(dc, f, p, rng, size);
        }
        group.Freeze();
        return group;
    }

    private static bool IsShadowCaster(Piece p) => p.Mask || p.Role.StartsWith("leaf") || p.Role == "body" || p.Role == "roof";

    private static V2 Centre(IList<V2> loop)
    {
        Geo.Bounds(loop, out var mn, out var mx);
        return (mn + mx) / 2;
    }

    private static void DrawPart(DrawingContext dc, Figure f, Piece p, Rng rng, double figureSize)
    {
        Rgb baseColour = f.Colour(p.Role);
        // Parts marked Back are darkened by 14% to read as further away.
        if (p.Back) baseColour = baseColour.Darker(0.14);
        var geometry = Render2D.ModelShape(p.Loops);
        // Bounds come only from the first loop; texture sampling, the glint and size use them.
        Geo.Bounds(p.Loops[0], out var mn, out var mx);
        double size = Math.Max(mx.X - mn.X, mx.Y - mn.Y);
        string role = p.Role;
        bool foliage = role.StartsWith("leaf") || role.StartsWith("flower");

        Brush fill;
        if (foliage)
        {
            // Brush coordinates span the part's bounding box with y following model y, so after
            // the flip larger values sit higher. This puts the foliage highlight at the upper
            // left, matching the texture's light direction.
            var radial = new RadialGradientBrush
            {
                GradientOrigin = new Point(0.32, 0.72), Center = new Point(0.42, 0.6), RadiusX = 0.75, RadiusY = 0.75,
            };
            radial.GradientStops.Add(new GradientStop(Render2D.Wpf(baseColour.Lighter(0.22)), 0));
            radial.GradientStops.Add(new GradientStop(Render2D.Wpf(baseColour), 0.55));
            radial.GradientStops.Add(new GradientStop(Render2D.Wpf(baseColour.Darker(0.32)), 1));
            fill = radial;
        }
        else if (role is "trunk" or "branch" or "bark")
        {
            // A horizontal dark–light–darker gradient gives trunks and branches a rounded look.
            var linear = new LinearGradientBrush { StartPoint = new Point(0, 0.5), EndPoint = new Point(1, 0.5) };
            linear.GradientStops.Add(new GradientStop(Render2D.Wpf(baseColour.Darker(0.25)), 0));
            linear.GradientStops.Add(new GradientStop(Render2D.Wpf(baseColour.Lighter(0.18)), 0.35));
            linear.GradientStops.Add(new GradientStop(Render2D.Wpf(baseColour.Darker(0.4)), 1));
            fill = linear;
        }
        else if (role == "glass")
        {
            // Glass, tyre and rim use fixed colours and ignore the figure's role colour.
            var glass = new LinearGradientBrush { StartPoint = new Point(0, 1), EndPoint = new Point(1, 0) };
            glass.GradientStops.Add(new GradientStop(Color.FromRgb(42, 54, 66), 0));
            glass.GradientStops.Add(new GradientStop(Color.FromRgb(109, 134, 156), 0.55));
            glass.GradientStops.Add(new GradientStop(Color.FromRgb(36, 47, 58), 1));
            fill = glass;
        }
        else if (role == "tyre")
            fill = new RadialGradientBrush(Color.FromRgb(58, 58, 60), Color.FromRgb(14, 14, 16));
        else if (role == "rim")
            fill = new RadialGradientBrush(Color.FromRgb(242, 243, 245), Color.FromRgb(140, 144, 150))
            { GradientOrigin = new Point(0.35, 0.7) };
        else
        {
            // Plan parts shade diagonally, while elevation parts shade vertically. Offset 0 is at
            // the top, so the lightest tone sits at the top.
            var gradient = f.Plan
                ? new LinearGradientBrush { StartPoint = new Point(0, 1), EndPoint = new Point(1, 0) }
                : new LinearGradientBrush { StartPoint = new Point(0.5, 1), EndPoint = new Point(0.5, 0) };
            gradient.GradientStops.Add(new GradientStop(Render2D.Wpf(baseColour.Lighter(0.3)), 0));
            gradient.GradientStops.Add(new GradientStop(Render2D.Wpf(baseColour), 0.45));
            gradient.GradientStops.Add(new GradientStop(Render2D.Wpf(baseColour.Darker(0.3)), 1));
            fill = gradient;
        }
        fill.Freeze();
        dc.DrawGeometry(fill, null, geometry);

        // Clipping keeps the texture, glint, sheen and details inside the part. The Pop after the
        // details comes before the outline, so the outline stroke is not clipped.
        dc.PushClip(geometry);
        if (foliage && f.Texture is not null)
            Foliage(dc, f.Texture, p, baseColour, rng, mn, mx, size);

        if (role == "glass")
        {
            double w = mx.X - mn.X;
            // The glint is a slanted band running from 15–38% of the width at the top to −10–12%
            // at the bottom; the clip trims the overhang.
            var glint = new List<V2>
            {
                new(mn.X + w * 0.15, mx.Y), new(mn.X + w * 0.38, mx.Y),
                new(mn.X + w * 0.12, mn.Y), new(mn.X - w * 0.10, mn.Y),
            };
            dc.DrawGeometry(Render2D.Brush(Rgb.White, 0.16), null, Render2D.ModelShape(new[] { glint }));
        }

        if (role is "body" or "roof")
        {
            // A translucent white band peaks a quarter of the way down from the top and fades out
            // by 42%.
            var sheen = new LinearGradientBrush { StartPoint = new Point(0.5, 1), EndPoint = new Point(0.5, 0) };
            sheen.GradientStops.Add(new GradientStop(Color.FromArgb(0, 255, 255, 255), 0));
            sheen.GradientStops.Add(new GradientStop(Color.FromArgb(70, 255, 255, 255), 0.25));
            sheen.GradientStops.Add(new GradientStop(Color.FromArgb(0, 255, 255, 255), 0.42));
            sheen.Freeze();
            dc.DrawGeometry(sheen, null, geometry);
        }
        // Detail line width in model units is 1/900 of the figure size, but at least 1; a figure
        // of size 3600 gives 4, and heavy details get 6.4.
        double detailWidth = Math.Max(figureSize / 900, 1);
        foreach (var d in p.Details)
        {
            // Foliage details use the darkened part colour at 35% opacity. Other parts use each
            // detail's own role colour, darkened, at 60%.
            var pen = new Pen(Render2D.Brush(foliage ? baseColour.Darker(0.45) : f.Colour(d.Role).Darker(0.2), foliage ? 0.35 : 0.6),
                d.Heavy ? detailWidth * 1.6 : detailWidth)
            { LineJoin = PenLineJoin.Round, StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
            pen.Freeze();
            dc.DrawGeometry(null, pen, Render2D.ModelShape(new[] { d.Points }, d.Closed));
        }
        dc.Pop();

        // Foliage outlines are fainter and wider: for size 4200 the width is 10 for foliage
        // against 6 for other parts.
        var edge = new Pen(Render2D.Brush(baseColour.Darker(0.6), foliage ? 0.28 : 0.45), Math.Max(figureSize / (foliage ? 420 : 700), 1));
        edge.Freeze();
        dc.DrawGeometry(null, edge, geometry);
    }

    /// <summary>Seeded marks across a leaf part; the texture name picks the mark shape.</summary>
    private static void Foliage(DrawingContext dc, string texture, Piece p, Rgb colour, Rng rng, V2 min, V2 max, double size)
    {
        var loop = p.Loops[0];
        double area = Math.Abs(Geo.SignedArea(loop));
        // Because unit is the square root of the area over 20 or 30, area/unit² is always 400 or
        // 900 for a nonzero area. Count is therefore 640, or 900 for palm after the 1440 is
        // clamped.
        double unit = Math.Sqrt(area) / (texture == "palm" ? 30 : 20);
        int count = (int)Geo.Clamp(area / (unit * unit) * 1.6, 40, 900);
        var centre = (min + max) / 2;
        var lightDir = new V2(-0.7, 0.7);
        for (int i = 0; i < count; i++)
        {
            var q = new V2(rng.R(min.X, max.X), rng.R(min.Y, max.Y));
            // Points are sampled across the bounding box and rejected outside the loop, so fewer
            // than count marks are drawn. Each rejected point still consumes two random values.
            if (!Geo.Inside(loop, q)) continue;
            // Shade projects the offset from the centre, in half-sizes, onto the upper-left light
            // direction, then adds jitter. Example: a point half a size left of and above the
            // centre gives 0.5 + 1.4·0.45 = 1.13 before jitter, which clamps to 1.
            double shade = Geo.Clamp(0.5 + ((q - centre) / (size / 2)).Dot(lightDir) * 0.45 + rng.Wiggle() * 0.25, 0, 1);
            // Shades above 0.5 lighten the colour by up to 0.35, and shades below darken it by up
            // to 0.4.
            var tint = shade > 0.5 ? colour.Lighter((shade - 0.5) * 0.7) : colour.Darker((0.5 - shade) * 0.8);
            // The needle texture draws short random strokes; any other texture draws rotated
            // translucent ellipses.
            if (texture == "needle")
            {
                double angle = rng.R(0, Math.PI * 2);
                double len = unit * rng.R(0.8, 1.6);
                var pen = new Pen(Render2D.Brush(tint, 0.75), Math.Max(unit * 0.18, 0.5));
                pen.Freeze();
                dc.DrawLine(pen, new Point(q.X, q.Y), new Point(q.X + Math.Cos(angle) * len, q.Y + Math.Sin(angle) * len));
            }
            else
            {
                double r = unit * rng.R(0.55, 1.15);
                dc.PushTransform(new RotateTransform(rng.R(0, 360), q.X, q.Y));
                dc.DrawEllipse(Render2D.Brush(tint, 0.55), null, new Point(q.X, q.Y), r, r * rng.R(0.45, 0.8));
                dc.Pop();
            }
        }
    }
}
