/*
 * Gathers the import choices as public mutable fields, defaulting to page 1 and scale 1.0.
 */
#nullable enable
using System.Security.Cryptography;
using Autodesk.Revit.DB;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor;

namespace JalvoBex.Revit;

internal sealed class PdfImportSettings
{
    public int Page = 1;
    public double Scale = 1.0;
    public bool MatchTextSizes;
    public string? LineStyle;
    public bool StylePerThickness;
    /// <summary>
    /// Each settings object creates its own PdfReadOptions instance, so changing one object's read
    /// options leaves the others alone.
    /// </summary>
    public PdfReadOptions Read = new();
}
