/*
 * Turns the open Revit document into export rows and runs the export. ReadItems lists printable
 * sheets and views, taking each sheet's paper size from a title block, while ReadSets,
 * ReadDwgSetups and ReadParameterNames feed the dialog's choices and ValueOf and NameFor turn
 * field values into file names. Export writes the PDF items, singly or as one combined file, and
 * then the DWG items, passing every name through ChooseName with one used-name set per format. The
 * progress callback after each step can stop the run, and all outcomes collect in the returned
 * ExportResult.
 */
using Autodesk.Revit.DB;
using BIMEstimator.Core.Export;
using ApplicationException = Autodesk.Revit.Exceptions.ApplicationException;
using ArgumentException = Autodesk.Revit.Exceptions.ArgumentException;
using RevitParameter = Autodesk.Revit.DB.Parameter;

namespace JalvoBex.Revit;

/// <summary>
/// Everything the Export dialog reads and does.
///
/// A "sheet" is a ViewSheet; a "view" is any other printable view.
/// </summary>
internal sealed class SheetExporter
{
    // Revit measures lengths in feet.
    private const double MillimetresPerFoot = 304.8;

    // What a DWG can carry. Anything else (a schedule, a report, a walkthrough,
    // a rendering) is skipped for DWG.
    private static readonly HashSet<ViewType> DwgViewTypes = new()
    {
        ViewType.FloorPlan, ViewType.CeilingPlan, ViewType.AreaPlan,
        ViewType.Elevation, ViewType.Section, ViewType.Detail,
        ViewType.ThreeD, ViewType.EngineeringPlan, ViewType.DraftingView,
        ViewType.DrawingSheet, ViewType.Legend,
    };

    private readonly Document _document;

    public SheetExporter(Document document) => _document = document;

    public string ProjectName
    {
        get
        {
            // The ?. gives null when there is no project information, which the blank check treats
            // as unset, as it does the literal "Project Name"; both fall back to the document
            // title.
            var name = _document.ProjectInformation?.Name;
            if (string.IsNullOrWhiteSpace(name) || name == "Project Name")
                name = _document.Title;
            return name;
        }
    }

    /// <summary>Sheets first, sheet number after sheet number; then the loose views, name after name.</summary>
    public List<ExportItem> ReadItems()
    {
        // Keyed by the title block's owner view, which is the sheet's id; only the first title
        // block found on a sheet sets its size, and a sheet without one later gets an empty Size.
        var sizes = new Dictionary<ElementId, string>();
        foreach (var titleBlock in new FilteredElementCollector(_document)
                     .OfCategory(BuiltInCategory.OST_TitleBlocks).WhereElementIsNotElementType().OfType<FamilyInstance>())
        {
            if (sizes.ContainsKey(titleBlock.OwnerViewId))
                continue;

            // Lengths come back in feet, so a 1.5 ft width reaches PaperSizeName as 457.2 mm; a
            // missing size arrives as 0.
            var width = Length(titleBlock, BuiltInParameter.SHEET_WIDTH);
            var height = Length(titleBlock, BuiltInParameter.SHEET_HEIGHT);
            sizes[titleBlock.OwnerViewId] =
                ExportNaming.PaperSizeName(width * MillimetresPerFoot, height * MillimetresPerFoot);
        }

        var items = new List<ExportItem>();

        foreach (var view in new FilteredElementCollector(_document).OfClass(typeof(View)).Cast<View>())
        {
            if (view.IsTemplate || !view.CanBePrinted)
                continue;

            if (view is ViewSheet sheet)
            {
                if (sheet.IsPlaceholder)
                    continue;

                // Null text becomes empty so sorting, naming and Describe never meet null;
                // Revision is empty when the sheet has no current revision.
                items.Add(new ExportItem
                {
                    Id = sheet.Id,
                    View = sheet,
                    IsSheet = true,
                    SheetNumber = sheet.SheetNumber ?? "",
                    SheetName = sheet.Name ?? "",
                    Revision = sheet.get_Parameter(BuiltInParameter.SHEET_CURRENT_REVISION)?.AsString() ?? "",
                    Size = sizes.TryGetValue(sheet.Id, out var size) ? size : "",
                });
            }
            else
            {
                items.Add(new ExportItem
                {
                    Id = view.Id,
                    View = view,
                    SheetName = view.Name ?? "",
                });
            }
        }

        // The 0/1 key keeps every sheet ahead of every view; items whose sheet numbers compare
        // equal, which includes all loose views, are then ordered by name.
        return items
            .OrderBy(i => i.IsSheet ? 0 : 1)
            .ThenBy(i => i.SheetNumber, NaturalComparer.Instance)
            .ThenBy(i => i.SheetName, NaturalComparer.Instance)
            .ToList();
    }

    /// <summary>
    /// Tries the instance parameter, then the element's type when the instance lacks the parameter
    /// or a value; with neither the result is 0.
    /// </summary>
    private static double Length(Element element, BuiltInParameter parameter)
    {
        var measured = element.get_Parameter(parameter);
        if (measured is null || !measured.HasValue)
            measured = element.Document.GetElement(element.GetTypeId())?.get_Parameter(parameter);
        return measured is null || !measured.HasValue ? 0 : measured.AsDouble();
    }

    public List<ExportSet> ReadSets()
        => new FilteredElementCollector(_document).OfClass(typeof(ViewSheetSet)).Cast<ViewSheetSet>()
            .Select(set => new ExportSet
            {
                Name = set.Name,
                Members = new HashSet<ElementId>(set.Views.Cast<View>().Select(v => v.Id)),
            })
            .OrderBy(s => s.Name, NaturalComparer.Instance)
            .ToList();

    /// <summary>The DWG setups that were authored in this project.</summary>
    public List<string> ReadDwgSetups()
    {
        try
        {
            // A Revit ApplicationException is answered with an empty list, as if the project had
            // no setups.
            return BaseExportOptions.GetPredefinedSetupNames(_document).OrderBy(n => n, NaturalComparer.Instance).ToList();
        }
        catch (ApplicationException)
        {
            return new List<string>();
        }
    }

    /// <summary>The field names on offer: those of the first sheet, the first view and the project, plus the sheet number, sheet name and date.</summary>
    public List<string> ReadParameterNames(IEnumerable<ExportItem> items)
    {
        // The three fixed names are always offered because ValueOf answers them itself; the
        // ordinal set keeps names differing only in case apart.
        var names = new HashSet<string>(StringComparer.Ordinal) { "Sheet Number", "Sheet Name", "Date" };
        var sheet = items.FirstOrDefault(i => i.IsSheet);
        var view = items.FirstOrDefault(i => !i.IsSheet);
        // Only the first sheet, first view and project information are sampled, so a field found
        // only on later items is not offered; unnamed or StorageType.None parameters are dropped.
        foreach (var owner in new Element?[] { sheet?.View, view?.View, _document.ProjectInformation })
        {
            if (owner is null)
                continue;

            foreach (RevitParameter parameter in owner.Parameters)
            {
                var name = parameter.Definition?.Name;
                if (!string.IsNullOrWhiteSpace(name) && parameter.StorageType != StorageType.None)
                    names.Add(name);
            }
        }

        return names.OrderBy(n => n, NaturalComparer.Instance).ToList();
    }

    /// <summary>What a sheet or a view carries against a field's name.</summary>
    public string ValueOf(ExportItem item, string parameterName)
    {
        // The invariant culture keeps the digits and separators the same on every machine's
        // regional settings.
        if (parameterName == "Date")
            return DateTime.Now.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
        if (parameterName == "Sheet Number")
            return item.SheetNumber;
        if (parameterName == "Sheet Name")
            return item.SheetName;

        // The item's own parameter wins over a same-named one on the project information; finding
        // neither gives an empty string.
        var parameter = item.View.LookupParameter(parameterName)
                        ?? _document.ProjectInformation?.LookupParameter(parameterName);
        return Text(parameter);
    }

    private static string Text(RevitParameter? parameter)
    {
        if (parameter is null || !parameter.HasValue)
            return "";
        // Text is returned as stored; other storage types go through AsValueString, the text Revit
        // displays for them.
        return parameter.StorageType == StorageType.String
            ? parameter.AsString() ?? ""
            : parameter.AsValueString() ?? "";
    }

    /// <summary>
    /// The outer CleanFileName's second argument is built from the item, such as "A101 - Plan" for
    /// sheet A101 named Plan or the bare view name, and is itself cleaned with "Untitled" as its
    /// second argument.
    /// </summary>
    public string NameFor(ExportItem item, IList<NamePart> parts)
        => ExportNaming.CleanFileName(
            ExportNaming.Build(parts, p => ValueOf(item, p)),
            ExportNaming.CleanFileName(
                item.IsSheet ? item.SheetNumber + " - " + item.SheetName : item.SheetName, "Untitled"));

    /// <summary>Why a sheet or view can't be exported to DWG, or null when it can.</summary>
    public static string? DwgSkipReason(ExportItem item)
    {
        // Any type outside DwgViewTypes gets a message from Describe and Plain, so a schedule view
        // named Doors reads "View Doors: a schedule can't be exported to DWG."
        if (DwgViewTypes.Contains(item.View.ViewType))
            return null;
        return Describe(item) + ": a " + Plain(item.View.ViewType) + " can't be exported to DWG.";
    }

    // -----------------------------------------------------------------
    // exporting
    // -----------------------------------------------------------------

    /// <summary>Exports the chosen sheets and views in the formats on offer and reports the outcome.</summary>
    public ExportResult Export(
        IList<ExportItem> pdfItems, IList<ExportItem> dwgItems,
        ExportSettings settings, Func<int, int, bool> progress)
    {
        var folder = settings.Output.Folder;

        // Two formats: each gets its own folder unless that is switched off.
        var pdfFolder = settings.ExportDwg && settings.ExportPdf && settings.Output.SeparateFolders
            ? Path.Combine(folder, "PDF") : folder;
        var dwgFolder = settings.ExportDwg && settings.ExportPdf && settings.Output.SeparateFolders
            ? Path.Combine(folder, "DWG") : folder;

        var result = new ExportResult { Folder = folder };

        if (!settings.ExportPdf)
            pdfItems = new List<ExportItem>();
        if (!settings.ExportDwg)
            dwgItems = new List<ExportItem>();

        // A combined PDF counts as one step, or none with no PDF items: 5 combined PDF items plus
        // 3 DWG items make 4 steps, or 8 with separate PDFs.
        var steps = (settings.Pdf.Combine ? Math.Min(1, pdfItems.Count) : pdfItems.Count) + dwgItems.Count;
        var done = 0;

        bool Step() => progress(++done, steps);

        if (pdfItems.Count > 0)
        {
            Directory.CreateDirectory(pdfFolder);
            // Compared without regard to case, as Windows file names are, so two items with the
            // same custom name in one run get different files.
            var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            if (settings.Pdf.Combine)
            {
                var name = ExportNaming.CleanFileName(
                    ExportNaming.ExpandTokens(settings.Pdf.CombinedName, DateTime.Now, ProjectName), "Untitled");

                ExportPdf(
                    pdfItems.Select(i => i.Id).ToList(), name, pdfFolder, settings, used, result,
                    $"{pdfItems.Count:N0} sheet(s) and view(s)");

                // Cancelling is checked only after an export returns, so a running export is never
                // cut short; the partial result goes back marked Cancelled.
                if (!Step())
                {
                    result.Cancelled = true;
                    return result;
                }
            }
            else
            {
                foreach (var item in pdfItems)
                {
                    ExportPdf(
                        new List<ElementId> { item.Id }, item.CustomName, pdfFolder, settings, used, result,
                        Describe(item));

                    if (!Step())
                    {
                        result.Cancelled = true;
                        return result;
                    }
                }
            }
        }

        if (dwgItems.Count > 0)
        {
            Directory.CreateDirectory(dwgFolder);
            var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Built once and shared by every DWG item; a missing setup is noted in Skipped and the
            // run continues with plain options.
            var options = DwgOptions(settings.Dwg, out var changed);
            if (changed is not null)
                result.Skipped.Add(changed);

            foreach (var item in dwgItems)
            {
                // An unsupported view is reported as skipped yet still counts as a step, so done
                // still reaches steps.
                var skip = DwgSkipReason(item);
                if (skip is null)
                    ExportDwg(item, options, dwgFolder, settings.Output.Overwrite, used, result);
                else
                    result.Skipped.Add(skip);

                if (!Step())
                {
                    result.Cancelled = true;
                    return result;
                }
            }
        }

        return result;
    }

    private void ExportPdf(
        IList<ElementId> ids, string name, string folder, ExportSettings settings,
        HashSet<string> used, ExportResult result, string what)
    {
        // A name ChooseName refuses, because the old file could not be deleted, is already in
        // Failed.
        if (!ChooseName(ref name, folder, ".pdf", settings.Output.Overwrite, used, result, what))
            return;

        try
        {
            using var options = PdfOptions(settings);
            // Combine is set on every call, so the single-item and combined paths alike produce
            // one file named by FileName.
            options.Combine = true;
            options.FileName = name;
            // A false return and a Revit, argument or invalid-operation exception each become a
            // Failed entry; other exception types reach the caller.
            if (_document.Export(folder, ids, options))
                result.Made.Add(Path.Combine(folder, name + ".pdf"));
            else
                result.Failed.Add(what + ": Revit didn't make the PDF.");
        }
        catch (Exception error) when (
            error is ApplicationException or ArgumentException or InvalidOperationException)
        {
            result.Failed.Add(what + ": " + error.Message);
        }
    }

    private void ExportDwg(
        ExportItem item, DWGExportOptions options, string folder, bool overwrite,
        HashSet<string> used, ExportResult result)
    {
        var name = item.CustomName;
        if (!ChooseName(ref name, folder, ".dwg", overwrite, used, result, Describe(item)))
            return;

        try
        {
            if (_document.Export(folder, name, new List<ElementId> { item.Id }, options))
                result.Made.Add(Path.Combine(folder, name + ".dwg"));
            else
                result.Failed.Add(Describe(item) + ": Revit didn't make the DWG.");
        }
        catch (Exception error) when (
            error is ApplicationException or ArgumentException or InvalidOperationException)
        {
            result.Failed.Add(Describe(item) + ": " + error.Message);
        }
    }

    /// <summary>Makes the name fresh: no file and no name already handed out in this run.</summary>
    private static bool ChooseName(
        ref string name, string folder, string extension, bool overwrite,
        HashSet<string> used, ExportResult result, string what)
    {
        // A name is taken when handed out earlier in this run or, with overwrite off, when its
        // file exists; Unique moves off a taken name, so with overwrite on an existing file keeps
        // its name and is replaced.
        name = ExportNaming.Unique(name,
            n => used.Contains(n) || (!overwrite && File.Exists(Path.Combine(folder, n + extension))));
        // Recorded before the export runs, so the name stays reserved even if the export then
        // fails.
        used.Add(name);

        var path = Path.Combine(folder, name + extension);
        // Deleting up front lets a locked file be reported in plain words instead of the export
        // being tried.
        if (overwrite && File.Exists(path))
        {
            try
            {
                File.Delete(path);
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                result.Failed.Add($"{what}: {name}{extension} is open in another program, so it couldn't be replaced.");
                return false;
            }
        }

        return true;
    }

    private static PDFExportOptions PdfOptions(ExportSettings settings)
    {
        var p = settings.Pdf;
        // Every choice arrives as text and goes through Parse with a fallback; Resolution 600
        // becomes "DPI600", and text naming no PDFExportQualityType member gives DPI300.
        var options = new PDFExportOptions
        {
            PaperFormat = Parse(settings.Output.PaperSize, ExportPaperFormat.Default),
            PaperOrientation = Parse(settings.Output.Orientation, PageOrientationType.Auto),
            PaperPlacement = Parse(p.Placement, PaperPlacementType.Center),
            ZoomType = Parse(p.Zoom, ZoomType.FitToPage),
            AlwaysUseRaster = p.Raster,
            RasterQuality = Parse(p.RasterQuality, RasterQualityType.High),
            ExportQuality = Parse("DPI" + p.Resolution.ToString(System.Globalization.CultureInfo.InvariantCulture),
                PDFExportQualityType.DPI300),
            ColorDepth = Parse(p.Colors, ColorDepthType.Color),
            HideReferencePlane = p.HideReferencePlanes,
            HideUnreferencedViewTags = p.HideUnreferencedViewTags,
            HideScopeBoxes = p.HideScopeBoxes,
            HideCropBoundaries = p.HideCropBoundaries,
            ReplaceHalftoneWithThinLines = p.ReplaceHalftone,
            ViewLinksInBlue = p.LinksInBlue,
            MaskCoincidentLines = p.MaskCoincidentLines,
            StopOnError = false, // one bad sheet does not end the batch
        };

        // ZoomPercentage is set only for ZoomType.Zoom; other zoom types leave it as it is.
        if (options.ZoomType == ZoomType.Zoom)
            options.ZoomPercentage = p.ZoomPercent;
        return options;
    }

    private DWGExportOptions DwgOptions(DwgExportSettings s, out string? problem)
    {
        problem = null;

        // A project setup is the surest path: it is name mapping, xref handling
        // and all. Built-in settings take over when no setup is chosen or the
        // chosen one is not in the project.
        if (!string.IsNullOrEmpty(s.Setup))
        {
            DWGExportOptions? options = null;
            try
            {
                // An ApplicationException and a null return are handled alike: both lead to the
                // message and the plain options.
                options = DWGExportOptions.GetPredefinedOptions(_document, s.Setup);
            }
            catch (ApplicationException) { }

            if (options is not null)
                return options;

            problem = "This project has no DWG export setup named \"" + s.Setup + "\", " +
                      "so the plain DWG options were used.";
        }

        // MergedViews is the inverse of ViewsAsXrefs, and enum text that names no member takes the
        // fallback given beside it.
        return new DWGExportOptions
        {
            FileVersion = Parse(s.Version, ACADVersion.R2018),
            TargetUnit = Parse(s.TargetUnit, ExportUnit.Default),
            SharedCoords = s.SharedCoordinates,
            MergedViews = !s.ViewsAsXrefs,
            Colors = Parse(s.Colors, ExportColorMode.IndexColors),
            ExportOfSolids = Parse(s.Solids, SolidGeometry.Polymesh),
            LayerMapping = s.Layers,
            HideScopeBox = s.HideScopeBoxes,
            HideReferencePlane = s.HideReferencePlanes,
            HideUnreferenceViewTags = s.HideUnreferencedViewTags,
        };
    }

    // -----------------------------------------------------------------

    private static T Parse<T>(string value, T fallback) where T : struct
        => Enum.TryParse<T>(value, ignoreCase: true, out var parsed) && Enum.IsDefined(typeof(T), parsed)
            ? parsed : fallback;

    /// <summary>
    /// Trimming drops the space an empty name leaves, so sheet A101 with no name reads "Sheet
    /// A101".
    /// </summary>
    private static string Describe(ExportItem item)
        => item.IsSheet ? ("Sheet " + item.SheetNumber + " " + item.SheetName).Trim() : "View " + item.SheetName;

    /// <summary>
    /// Schedule, report, rendering and walkthrough types get plain words; any other uses its enum
    /// name plus " view", such as "ProjectBrowser view".
    /// </summary>
    private static string Plain(ViewType type) => type switch
    {
        ViewType.Schedule or ViewType.PanelSchedule or ViewType.ColumnSchedule => "schedule",
        ViewType.Rendering => "rendered image",
        ViewType.Walkthrough => "walkthrough",
        ViewType.Report or ViewType.CostReport or ViewType.LoadsReport => "report",
        _ => type + " view",
    };
}
