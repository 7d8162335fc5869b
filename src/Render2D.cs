/*
 * Turns a figure into a square bitmap thumbnail. The figure's sketch marks are fitted into the
 * square with a margin, and model Y is flipped so it runs down the bitmap. Each mark is then drawn
 * as a filled shape, a stroked line or an embedded realistic drawing placed through the same
 * mapping. Small helpers build the frozen brushes, colours and even-odd path geometry that the
 * realistic renderer also uses, and a bitmap can be written out as a PNG file.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace JalvoBex.Revit;

/// <summary>Renders a figure's sketch to bitmaps and PNG files.</summary>
internal static class Render2D
{
    /// <summary>A rendered thumbnail of the figure's sketch.</summary>
    public static BitmapSource Thumbnail(Figure figure, Style2D style, int pixels, bool groundLine)
    {
        var sketch = figure.Draw(style);
        figure.Bounds(out var min, out var max);
        // Realistic pictures draw shadows beyond the figure itself, so the bounds are widened
        // before fitting to keep those shadows inside the square.
        if (style == Style2D.Realistic) Realistic.Padded(figure, ref min, ref max);
        double pad = pixels * 0.08;
        // Fits the larger extent into the square less an 8% margin on each side; the 1e-6 floor
        // avoids dividing by zero for a degenerate figure. Example: 100 pixels with extents 200 by
        // 100 give pad 8, scale 84/200 = 0.42, ox 8 and oy 29.
        double scale = (pixels - 2 * pad) / Math.Max(1e-6, Math.Max(max.X - min.X, max.Y - min.Y));
        double ox = (pixels - (max.X - min.X) * scale) / 2;
        double oy = (pixels - (max.Y - min.Y) * scale) / 2;
        // Subtracts from pixels because model Y points up while bitmap Y points down; in the
        // example above, (min.X, min.Y) lands at pixel (8, 71).
        Point Px(V2 p) => new(ox + (p.X - min.X) * scale, pixels - (oy + (p.Y - min.Y) * scale));

        var visual = new DrawingVisual();
        using (var dc = visual.RenderOpen())
        {
            dc.DrawRectangle(Brushes.White, null, new Rect(0, 0, pixels, pixels));
            // The ground line sits at model height zero and is drawn only for elevation figures,
            // not plan ones.
            if (groundLine && !figure.Plan)
            {
                double y = Px(new V2(0, 0)).Y;
                dc.DrawLine(new Pen(new SolidColorBrush(Color.FromRgb(200, 204, 210)), 1), new Point(pad * 0.5, y), new Point(pixels - pad * 0.5, y));
            }
            // Stroke widths grow with the bitmap but never drop below 0.9 and 0.45 pixels; 220
            // pixels give 2 and about 0.85.
            double heavy = Math.Max(0.9, pixels / 110.0);
            double thin = Math.Max(0.45, pixels / 260.0);
            DrawSketch(dc, sketch, Px, heavy, thin, scale, min, max, pixels);
        }
        var bitmap = new RenderTargetBitmap(pixels, pixels, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        bitmap.Freeze();
        return bitmap;
    }

    private static void DrawSketch(DrawingContext dc, Sketch2D sketch, Func<V2, Point> toPx,
        double heavy, double thin, double scale, V2 min, V2 max, int pixels)
    {
        foreach (var mark in sketch.Marks)
        {
            switch (mark)
            {
                case FillMark fill:
                    // Mask fills are painted white so they hide marks drawn earlier instead of
                    // adding colour.
                    dc.DrawGeometry(fill.Mask ? Brushes.White : Brush(fill.Colour), null,
                        Shape(fill.Loops.Select(l => l.Select(toPx).ToList()), true));
                    break;
                case LineMark line:
                    var pen = new Pen(Brush(line.Colour), line.Heavy ? heavy : thin)
                    { LineJoin = PenLineJoin.Round, StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
                    dc.DrawGeometry(null, pen, Shape(new[] { line.Points.Select(toPx).ToList() }, line.Closed));
                    break;
                case PictureMark picture:
                    var c = toPx(new V2(0, 0));
                    // This matrix equals Px, because Px(p) is Px(0,0) plus (p.X·scale,
                    // −p.Y·scale), so the realistic drawing in model units lines up with the
                    // sketch marks.
                    dc.PushTransform(new MatrixTransform(scale, 0, 0, -scale, c.X, c.Y));
                    dc.DrawDrawing(Realistic.Draw(picture.Figure));
                    dc.Pop();
                    break;
            }
        }
    }

    // helpers
    internal static SolidColorBrush Brush(Rgb c, double alpha = 1)
    {
        var b = new SolidColorBrush(Color.FromArgb((byte)Math.Round(255 * alpha), c.R, c.G, c.B));
        b.Freeze();
        return b;
    }

    /// <summary>
    /// Unlike Brush, this clamps alpha to 0..1 before converting it to a byte.
    /// </summary>
    internal static Color Wpf(Rgb c, double alpha = 1) =>
        Color.FromArgb((byte)Math.Round(255 * Geo.Clamp(alpha, 0, 1)), c.R, c.G, c.B);

    internal static StreamGeometry Shape(IEnumerable<IList<Point>> loops, bool closed)
    {
        // Even-odd filling lets inner loops cut holes in outer ones.
        var geometry = new StreamGeometry { FillRule = FillRule.EvenOdd };
        using (var gc = geometry.Open())
        {
            foreach (var loop in loops)
            {
                if (loop.Count < 2) continue;
                // Loops with fewer than two points were skipped above; closed sets both filling
                // and the closing segment, so open line marks are neither filled nor joined back
                // to their start.
                gc.BeginFigure(loop[0], closed, closed);
                gc.PolyLineTo(loop.Skip(1).ToList(), true, true);
            }
        }
        geometry.Freeze();
        return geometry;
    }

    /// <summary>
    /// Model coordinates become points without any scaling; the caller's transform places them.
    /// </summary>
    internal static StreamGeometry ModelShape(IEnumerable<List<V2>> loops, bool closed = true) =>
        Shape(loops.Select(l => l.Select(p => new Point(p.X, p.Y)).ToList()), closed);

    public static void SavePng(BitmapSource bitmap, string path)
    {
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        // File.Create replaces any existing file at the path.
        using var stream = System.IO.File.Create(path);
        encoder.Save(stream);
    }
}
