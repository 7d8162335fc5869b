/*
 * Makes the realistic picture of an item at a given size, places it in a view, and keeps it on
 * disc for reuse. Ensure renders the figure to a PNG and writes the figure's extent to a text file
 * beside it; on later calls it reads both back instead of rendering again. Type finds or creates
 * one ImageType per PNG file name. Place then creates an image at the picked point and sizes it to
 * the saved extent. Type and Place change the document, so they must be called inside an open
 * transaction.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;

namespace JalvoBex.Revit;

// The realistic style's picture: made as a PNG and placed in the view as an image.
internal static class Picture2D
{
    /// <summary>
    /// One foot is 304.8 mm; figure extents are in millimetres.
    /// </summary>
    private const double FeetPerMm = 1 / 304.8; // Revit's unit for every length

    // Made once and cached beside the families, under the same name, so that the size it's
    // drawn at is the size of the family it stands in for. Nothing reads the image once it's
    // back in the project, so its extent is saved alongside it, as plain text, and read back
    // from there.
    public static string Ensure(Item2D item, double size, string folder, out V2 min, out V2 max)
    {
        Directory.CreateDirectory(folder);
        var name = Family2DBuilder.SafeName(item.FamilyName(size));
        var png = Path.Combine(folder, name + ".png");
        var info = Path.ChangeExtension(png, ".txt");

        // Both files must exist to skip rendering. If the text file doesn't hold exactly four
        // numbers, the picture is drawn again and both files are rewritten.
        if (File.Exists(png) && File.Exists(info))
        {
            try
            {
                var extent = File.ReadAllText(info).Split(' ').Select(s => double.Parse(s, CultureInfo.InvariantCulture)).ToArray();
                if (extent.Length == 4) { min = new(extent[0], extent[1]); max = new(extent[2], extent[3]); return png; }
            }
            catch (FormatException) { }
        }

        Render2D.SavePng(Realistic.Picture(item.FigureAt(size), 1600, out min, out max), png);
        // "R" writes each double so that it parses back to the same value, keeping the extent
        // identical between runs.
        File.WriteAllText(info, string.Join(" ", new[] { min.X, min.Y, max.X, max.Y }.Select(d => d.ToString("R", CultureInfo.InvariantCulture))));
        return png;
    }

    // One image type per file on disc, so that copies placed of the same part share one
    // type. A type already in the project is found by its file name rather than by the full
    // path it names.
    public static ImageType Type(Document doc, string png)
    {
        // Matching on the file name alone, ignoring case, lets a project reuse an image type whose
        // stored path points at another folder, as long as the name is the same.
        var name = Path.GetFileName(png);
        return new FilteredElementCollector(doc).OfClass(typeof(ImageType)).Cast<ImageType>()
                   .FirstOrDefault(t => string.Equals(Path.GetFileName(t.Path ?? ""), name, StringComparison.OrdinalIgnoreCase))
               ?? ImageType.Create(doc, new ImageTypeOptions(png, false, ImageTypeSource.Import));
    }

    // Placed so that the picture's origin lands on the point picked, at the size of its
    // saved extent.
    public static ImageInstance Place(Document doc, View view, ImageType type, V2 min, V2 max, XYZ at)
    {
        // Example: min (-3000, 0) and max (3000, 8000) give a middle of (0, 4000). The image's
        // centre goes 4000 mm up the view from the click, so the figure's origin at its base lands
        // on the picked point.
        var middle = (min + max) / 2;
        var centre = at + view.RightDirection * (middle.X * FeetPerMm)
                       + view.UpDirection * (middle.Y * FeetPerMm);

        var image = ImageInstance.Create(doc, view, type.Id, new ImagePlacementOptions(centre, BoxPlacement.Center));
        // Unlocked so that width and height can each be set from the extent without one resizing
        // the other.
        image.LockProportions = false;
        image.Width = (max.X - min.X) * FeetPerMm;
        image.Height = (max.Y - min.Y) * FeetPerMm;
        return image;
    }
}
