using System.Text.Json;

namespace BIMEstimator.Core.Export;

/// <summary>
/// Every option of the Export dialog: the formats, the name parts, the PDF and DWG options and
/// the output. Saved as JSON, to the last-used file or to a settings file to share.
/// </summary>
public sealed class ExportSettings
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true, PropertyNameCaseInsensitive = true };

    public bool ExportPdf { get; set; } = true;
    public bool ExportDwg { get; set; }
    public List<NamePart> NameParts { get; set; } = new()
    {
        new NamePart { Parameter = "Sheet Number", Separator = " - " },
        new NamePart { Parameter = "Sheet Name" },
    };
    public PdfExportSettings Pdf { get; set; } = new();
    public DwgExportSettings Dwg { get; set; } = new();
    public OutputSettings Output { get; set; } = new();

    /// <summary>A copy with nothing missing: null parts and groups become defaults, and numbers out of range fall back.</summary>
    public ExportSettings Tidy()
    {
        var copy = JsonSerializer.Deserialize<ExportSettings>(JsonSerializer.Serialize(this, Json), Json)!;
        copy.NameParts = (copy.NameParts ?? new()).Where(p => p is not null).Select(p => new NamePart
        {
            Parameter = p.Parameter ?? "", Prefix = p.Prefix ?? "", Suffix = p.Suffix ?? "", Separator = p.Separator ?? "",
        }).ToList();
        copy.Pdf ??= new();
        copy.Dwg ??= new();
        copy.Output ??= new();
        copy.Pdf.CombinedName ??= new PdfExportSettings().CombinedName;
        if (copy.Pdf.ZoomPercent is < 10 or > 1000) copy.Pdf.ZoomPercent = 100;
        if (!PdfExportSettings.Resolutions.Contains(copy.Pdf.Resolution)) copy.Pdf.Resolution = 300;
        copy.Dwg.Setup ??= "";
        copy.Output.Folder ??= "";
        return copy;
    }

    /// <summary>Reads a settings file; text that isn't export settings throws InvalidDataException.</summary>
    public static ExportSettings Load(string path)
    {
        try
        {
            return JsonSerializer.Deserialize<ExportSettings>(File.ReadAllText(path), Json)
                   ?? throw new InvalidDataException("The file holds no export settings.");
        }
        catch (JsonException error)
        {
            throw new InvalidDataException("The file isn't a settings file: " + error.Message, error);
        }
    }

    /// <summary>Writes the settings; without keepFolder the folder is left out, so the file suits any project.</summary>
    public static void Save(string path, ExportSettings settings, bool keepFolder)
    {
        var copy = settings.Tidy();
        if (!keepFolder) copy.Output.Folder = "";
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        File.WriteAllText(path, JsonSerializer.Serialize(copy, Json));
    }
}

/// <summary>One part of a custom file name: a field's value with its prefix and suffix, then the separator before the next part.</summary>
public sealed class NamePart
{
    public string Parameter { get; set; } = "";
    public string Prefix { get; set; } = "";
    public string Suffix { get; set; } = "";
    public string Separator { get; set; } = "";
}

/// <summary>The PDF options; enum choices are kept as the Revit enum member names.</summary>
public sealed class PdfExportSettings
{
    /// <summary>The resolutions Revit's PDF export offers, in dots per inch.</summary>
    public static readonly int[] Resolutions = { 72, 144, 300, 600, 1200, 2400 };

    public bool Combine { get; set; }
    public string CombinedName { get; set; } = "{project} {date}";
    public string Placement { get; set; } = "Center";
    public string Zoom { get; set; } = "FitToPage";
    public int ZoomPercent { get; set; } = 100;
    public bool Raster { get; set; }
    public string RasterQuality { get; set; } = "High";
    public int Resolution { get; set; } = 300;
    public string Colors { get; set; } = "Color";
    public bool HideReferencePlanes { get; set; } = true;
    public bool HideUnreferencedViewTags { get; set; } = true;
    public bool HideScopeBoxes { get; set; } = true;
    public bool HideCropBoundaries { get; set; } = true;
    public bool ReplaceHalftone { get; set; }
    public bool LinksInBlue { get; set; }
    public bool MaskCoincidentLines { get; set; } = true;
}

/// <summary>The DWG options: a project setup by name, or the plain options when Setup is empty.</summary>
public sealed class DwgExportSettings
{
    public string Setup { get; set; } = "";
    public string Version { get; set; } = "R2018";
    public string TargetUnit { get; set; } = "Default";
    public bool SharedCoordinates { get; set; }
    public bool ViewsAsXrefs { get; set; } = true;
    public string Colors { get; set; } = "IndexColors";
    public string Solids { get; set; } = "Polymesh";
    public string Layers { get; set; } = "AIA";
    public bool HideScopeBoxes { get; set; } = true;
    public bool HideReferencePlanes { get; set; } = true;
    public bool HideUnreferencedViewTags { get; set; } = true;
}

/// <summary>Where the files go, and the paper for PDF.</summary>
public sealed class OutputSettings
{
    public string Folder { get; set; } = "";
    public bool SeparateFolders { get; set; } = true;
    public bool Overwrite { get; set; }
    public string PaperSize { get; set; } = "Default";
    public string Orientation { get; set; } = "Auto";
}
