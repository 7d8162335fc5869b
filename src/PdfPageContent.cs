/*
 * Reads one page of a PDF with PdfPig into strokes, fills, pictures and text lines, in page points
 * with the origin at the page's bottom-left corner. Curves are flattened into short strokes, which
 * PdfLineJoiner then joins and fits with arcs; PdfAnnotationFinder takes out the dimensions and
 * leaders. A file PdfPig cannot open is reported as an InvalidDataException.
 */
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Graphics.Colors;

namespace JalvoBex.Revit;

/// <summary>What one page holds, as the importer draws it.</summary>
internal sealed class PdfPageContent
{
    public List<PdfStroke> Strokes = new List<PdfStroke>();
    public List<PdfFill> Fills = new List<PdfFill>();
    public List<PdfPicture> Pictures = new List<PdfPicture>();
    public List<PdfTextLine> Texts = new List<PdfTextLine>();
    public List<PdfDimension> Dimensions = new List<PdfDimension>();
    /// <summary>Zero when the dimensions suggest no scale.</summary>
    public double SuggestedScale;
    public int SuggestedScaleVotes;
    public int UnmatchedDimensions;
    public int SkippedPictures;
    public int SkippedFills;

    /// <summary>The number of pages in the file.</summary>
    public static int CountPages(string path)
    {
        using (var document = Open(path))
            return document.NumberOfPages;
    }

    /// <summary>Reads page number page (from 1), keeping only what the options ask for.</summary>
    public static PdfPageContent Read(string path, int page, PdfReadOptions options)
    {
        var content = new PdfPageContent();
        using (var document = Open(path))
        {
            if (page < 1 || page > document.NumberOfPages)
                throw new InvalidDataException($"The PDF has no page {page}.");
            var source = document.GetPage(page);
            foreach (var path2 in source.Paths)
            {
                if (path2.IsFilled && options.Fills)
                {
                    // A fill by pattern or shading has no single colour to give a filled region.
                    if (path2.FillColor == null || path2.FillColor.ColorSpace == ColorSpace.Pattern)
                        content.SkippedFills++;
                    else
                    {
                        var (r, g, b) = path2.FillColor.ToRGBValues();
                        var loops = path2.Select(sub => Pieces(sub, 0, null)).Where(loop => loop.Count > 0).ToList();
                        if (loops.Count > 0)
                            content.Fills.Add(new PdfFill { Loops = loops, Red = (byte)(r * 255), Green = (byte)(g * 255), Blue = (byte)(b * 255) });
                    }
                }
                if (path2.IsStroked && options.Lines)
                {
                    var dash = path2.LineDashPattern is { Array.Count: > 0 } pattern
                        ? pattern.Array.Select(length => length).ToArray() : null;
                    foreach (var sub in path2)
                        content.Strokes.AddRange(Pieces(sub, path2.LineWidth, dash));
                }
            }
            if (options.Pictures)
                foreach (var image in source.GetImages())
                {
                    if (!image.TryGetPng(out var png))
                    {
                        content.SkippedPictures++;
                        continue;
                    }
                    var box = image.Bounds;
                    content.Pictures.Add(new PdfPicture
                    {
                        Bytes = png, Extension = ".png", CentreX = box.Centroid.X, CentreY = box.Centroid.Y,
                        Width = box.Width, Height = box.Height, Rotation = box.Rotation * Math.PI / 180
                    });
                }
            if (options.Text)
                content.Texts = TextLines(source.GetWords().ToList());
        }
        if (options.JoinLines)
            content.Strokes = PdfLineJoiner.Join(content.Strokes);
        if (options.Dimensions || options.Leaders)
            PdfAnnotationFinder.Find(content, options);
        return content;
    }

    /// <summary>
    /// The circle through three points. Returns false when they lie on one line.
    /// </summary>
    public static bool Circle(PdfPoint a, PdfPoint b, PdfPoint c, out PdfPoint centre, out double radius)
    {
        var d = 2 * (a.X * (b.Y - c.Y) + b.X * (c.Y - a.Y) + c.X * (a.Y - b.Y));
        centre = default;
        radius = 0;
        if (Math.Abs(d) < 1e-12)
            return false;
        var aa = a.X * a.X + a.Y * a.Y;
        var bb = b.X * b.X + b.Y * b.Y;
        var cc = c.X * c.X + c.Y * c.Y;
        centre = new PdfPoint((aa * (b.Y - c.Y) + bb * (c.Y - a.Y) + cc * (a.Y - b.Y)) / d,
            (aa * (c.X - b.X) + bb * (a.X - c.X) + cc * (b.X - a.X)) / d);
        radius = Math.Sqrt((a.X - centre.X) * (a.X - centre.X) + (a.Y - centre.Y) * (a.Y - centre.Y));
        return true;
    }

    private static UglyToad.PdfPig.PdfDocument Open(string path)
    {
        try
        {
            return UglyToad.PdfPig.PdfDocument.Open(path);
        }
        catch (PdfDocumentFormatException error)
        {
            throw new InvalidDataException("This file is not a PDF that can be read, or it is damaged.", error);
        }
    }

    // A subpath as straight strokes: each curve is cut into eight pieces, and a closed subpath
    // gets its closing side.
    private static List<PdfStroke> Pieces(PdfSubpath sub, double width, double[] dash)
    {
        var strokes = new List<PdfStroke>();
        PdfPoint start = default, at = default;
        void To(PdfPoint next)
        {
            if (next.X != at.X || next.Y != at.Y)
                strokes.Add(new PdfStroke
                {
                    X1 = at.X, Y1 = at.Y, X2 = next.X, Y2 = next.Y,
                    MidX = (at.X + next.X) / 2, MidY = (at.Y + next.Y) / 2, Width = width, Dash = dash
                });
            at = next;
        }
        foreach (var command in sub.Commands)
        {
            switch (command)
            {
                case PdfSubpath.Move move: start = at = move.Location; break;
                case PdfSubpath.Line line: at = line.From; To(line.To); break;
                case PdfSubpath.BezierCurve curve:
                    foreach (var piece in curve.ToLines(8)) To(piece.To);
                    break;
                case PdfSubpath.Close: To(start); break;
            }
        }
        return strokes;
    }

    // Words that follow on along one baseline, less than a text height apart, make one line.
    private static List<PdfTextLine> TextLines(List<Word> words)
    {
        var lines = new List<PdfTextLine>();
        PdfTextLine last = null;
        PdfPoint end = default;
        foreach (var word in words)
        {
            var first = word.Letters[0];
            var final = word.Letters[word.Letters.Count - 1];
            var rotation = Math.Atan2(first.EndBaseLine.Y - first.StartBaseLine.Y, first.EndBaseLine.X - first.StartBaseLine.X);
            var size = first.PointSize;
            var gapX = first.StartBaseLine.X - end.X;
            var gapY = first.StartBaseLine.Y - end.Y;
            if (last != null && Math.Abs(rotation - last.Rotation) < 0.01 && Math.Abs(size - last.Size) < 0.01
                && Math.Abs(gapX * Math.Cos(rotation) + gapY * Math.Sin(rotation)) < size
                && Math.Abs(-gapX * Math.Sin(rotation) + gapY * Math.Cos(rotation)) < 0.1 * size)
            {
                last.Text += " " + word.Text;
            }
            else
            {
                last = new PdfTextLine { Text = word.Text, X = first.StartBaseLine.X, Y = first.StartBaseLine.Y, Rotation = rotation, Size = size };
                lines.Add(last);
            }
            end = final.EndBaseLine;
            last.Length = Math.Sqrt((end.X - last.X) * (end.X - last.X) + (end.Y - last.Y) * (end.Y - last.Y));
        }
        return lines;
    }
}
