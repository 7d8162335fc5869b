/*
 * Draws one library item at one size into a new Detail Item family document, saves it as an .rfa
 * in a per-user cache folder, and loads that file into a project. Ensure checks the cache, opens
 * the template, runs Draw and saves only if at least one mark was drawn. Load then finds or loads
 * the family and activates a type. Draw first sets up the type, its parameters, fill types and
 * line styles in one transaction. It then draws fills, masks and pictures in chunks of 40, and
 * lines grouped by style in chunks of up to 400 curves, each chunk through Step. The counters and
 * the Problems list are shared state filled along the way, and the caller reads them as the
 * report.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;

namespace JalvoBex.Revit;

// Turns one Item2D at one size into a Revit Detail Item family: one filled region per filled
// shape, one styled detail line per line. Nothing is scaled or rotated — the shape comes out the
// size it is, which is the whole point of a library for detail work.
//
// Drawing goes in chunks, each in a transaction of its own. A chunk Revit rejects is drawn again
// one shape or line at a time, so a rejected shape costs only itself, and the counts report what
// was drawn against what failed.
internal sealed class Family2DBuilder
{
    /// <summary>
    /// Detail Item family template file names, the metric one listed first.
    /// </summary>
    public static readonly string[] TemplateNames = ["Metric Detail Item.rft", "Detail Item.rft"];
    /// <summary>
    /// Revit keeps lengths in feet and the drawing is in millimetres, so 304.8 mm make one foot:
    /// 100 mm becomes about 0.328 ft.
    /// </summary>
    private const double FeetPerMm = 1.0 / 304.8;

    /// <summary>
    /// Part of the cache folder path, so changing it sends new families to a fresh folder and no
    /// file from an earlier folder is reused.
    /// </summary>
    public const string CacheVersion = "v1";

    // Where the finished families live from one session to the next: a folder of the user's own,
    // one per cache version and Revit version, whose contents are disposable.
    public static string CacheFolder(string revitVersion) => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "JalvoBex", "2D Library", CacheVersion, revitVersion);

    /// <summary>
    /// The same cleaning is applied to the file name in Ensure and to the family name in Load, so
    /// the family found after loading matches the file it came from. For example, "Bolt: M12 [50]"
    /// becomes "Bolt M12 50".
    /// </summary>
    public static string SafeName(string name)
    {
        // Every forbidden character is removed rather than replaced, so a name made only of such
        // characters comes out empty.
        foreach (var c in Path.GetInvalidFileNameChars().Concat([':', '{', '}', '[', ']', '|', ';', '<', '>', '?', '`', '~', '\\']))
            name = name.Replace(c.ToString(), "");
        return name.Trim();
    }

    /// <summary>
    /// _doc is the family document being drawn into; _source is the project it is made for, may be
    /// null, and is read only to borrow a filled region type.
    /// </summary>
    private readonly Document _doc, _source;
    private View _view;
    /// <summary>
    /// Fill type ids keyed by type name, so each colour's type is looked up or made once.
    /// </summary>
    private readonly Dictionary<string, ElementId> _fillTypes = [];
    /// <summary>
    /// Graphics styles keyed by style name; a name whose subcategory was not found maps to null.
    /// </summary>
    private readonly Dictionary<string, GraphicsStyle> _styles = [];
    private ElementId _invisible;   // a filled region draws its boundary in its own line style, so
                                    // every region is put on the empty one to leave only the fill
    private FilledRegionType _fillToCopy;
    private ElementId _solidFill;
    /// <summary>
    /// Fills, Masks, Lines and Images count marks drawn, and Failed counts marks that produced
    /// nothing after every fallback. A mark split into several regions still counts once.
    /// </summary>
    public int Fills, Masks, Lines, Images, Failed;
    public int Drawn => Fills + Masks + Lines + Images;
    /// <summary>
    /// Every writer stops adding at 20 messages, so a long failing run cannot grow the list without
    /// bound.
    /// </summary>
    public readonly List<string> Problems = [];

    // The detail finer than which a line is simplified, and the smallest distance, in millimetres,
    // between two points that are kept apart.
    private double _detailMm, _gapMm;
    /// <summary>
    /// Only Ensure makes a builder, so each instance works on exactly one new family document.
    /// </summary>
    private Family2DBuilder(Document familyDocument, Document source)
    {
        _doc = familyDocument;
        _source = source;
    }

    // The .rfa a 2D row loads from, drawing it first if there is none. A file that is already
    // there is reused as it is and never rewritten in place.
    public static string Ensure(Autodesk.Revit.ApplicationServices.Application app, Item2D item,
                                double size, string template, string folder, Document source, out Family2DBuilder report)
    {
        // When the file is reused, report stays null and the caller gets no counts for it.
        report = null;
        // The file name comes from the item's name at this size, so each size is cached as a file
        // of its own.
        var path = Path.Combine(folder, SafeName(item.FamilyName(size)) + ".rfa");
        if (File.Exists(path)) return path;

        Directory.CreateDirectory(folder);
        var doc = app.NewFamilyDocument(template);
        try
        {
            var builder = new Family2DBuilder(doc, source);
            builder.Draw(item, size, folder);
            // A family with nothing in it is treated as a failure, and the first three problems go
            // into the message.
            if (builder.Drawn == 0)
                throw new InvalidOperationException("Revit didn't accept any of the shapes. " +
                                                    string.Join(" ", builder.Problems.Take(3)));
            // Backups are limited to one so saving does not leave numbered copies in the cache
            // folder.
            doc.SaveAs(path, new SaveAsOptions { OverwriteExistingFile = true, MaximumBackups = 1 });
            report = builder;
            return path;
        }
        catch
        {
            // A part-drawn file is not left behind: the next attempt would reuse it, and a shape
            // Revit rejected would stay out of every project that loads it.
            try { if (File.Exists(path)) File.Delete(path); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            throw;
        }
        finally
        {
            // The document is always closed without saving: on success it has already been saved,
            // and on failure nothing of it should be kept.
            doc.Close(false);
        }
    }

    public static FamilySymbol Load(Document doc, string path, string familyName, string typeName)
    {
        familyName = SafeName(familyName);
        // The whole load happens in one transaction, which is rolled back if no family can be
        // found afterwards.
        using var t = new Transaction(doc, "Load 2D library element");
        t.Start();
        // A family with this name that is already in the project is used as it is, and the file is
        // not loaded again.
        var family = Find(doc, familyName);
        if (family is null)
        {
            doc.LoadFamily(path, new LoadOptions(), out family);
            // LoadFamily can leave family null even after loading, so the project is searched once
            // more by name.
            family ??= Find(doc, familyName);
        }
        if (family is null)
        {
            t.RollBack();
            return null;
        }
        var symbols = family.GetFamilySymbolIds().Select(id => doc.GetElement(id)).OfType<FamilySymbol>().ToList();
        // The type with the requested name is preferred; otherwise the first type of the family is
        // taken.
        var symbol = symbols.FirstOrDefault(s => s.Name == typeName) ?? symbols.FirstOrDefault();
        // A type must be active before instances of it can be placed.
        if (symbol != null && !symbol.IsActive) symbol.Activate();
        t.Commit();
        return symbol;
    }

    private sealed class LoadOptions : IFamilyLoadOptions
    {
        /// <summary>
        /// Reloading over a family already in the project is allowed, and the project keeps its own
        /// parameter values.
        /// </summary>
        public bool OnFamilyFound(bool familyInUse, out bool overwriteParameterValues)
        { overwriteParameterValues = false; return true; }
        public bool OnSharedFamilyFound(Autodesk.Revit.DB.Family sharedFamily, bool familyInUse,
            out FamilySource source, out bool overwriteParameterValues)
        {
            // For a nested shared family, the version already in the project is kept.
            source = FamilySource.Project; overwriteParameterValues = false; return true;
        }
    }

    private static Autodesk.Revit.DB.Family Find(Document doc, string name) =>
        new FilteredElementCollector(doc).OfClass(typeof(Autodesk.Revit.DB.Family)).Cast<Autodesk.Revit.DB.Family>()
            .FirstOrDefault(f => f.Name == name);

    // ---------- drawing ----------

    private void Draw(Item2D item, double size, string folder)
    {
        // Detail lines and filled regions must be drawn in a view: the template's own plan view,
        // or failing that a drafting view.
        _view = new FilteredElementCollector(_doc).OfClass(typeof(ViewPlan)).Cast<View>()
                    .FirstOrDefault(v => !v.IsTemplate)
                ?? new FilteredElementCollector(_doc).OfClass(typeof(View)).Cast<View>()
                    .FirstOrDefault(v => !v.IsTemplate && v.ViewType == ViewType.DraftingView)
                ?? throw new InvalidOperationException("The Detail Item template has no plan view to draw in. Choose another template.");
        // The smallest gap between kept points is one and a half times Revit's short-curve
        // tolerance, converted to millimetres, and never less than 1 mm. A tolerance of 0.5 mm
        // would give 0.75, raised to 1.
        _gapMm = Math.Max(1, _doc.Application.ShortCurveTolerance / FeetPerMm * 1.5);

        var figure = item.FigureAt(size);
        // Simplification grows with the size, but never below the gap: a size of 2000 gives 2.4,
        // while a size of 100 gives 0.12, which is raised to the gap.
        _detailMm = Math.Max(_gapMm, size * 0.0012);
        // The item's figure at this size, drawn in the item's style, with lines that would be
        // hidden removed before anything reaches Revit.
        var sketch = figure.Draw(item.Style).WithoutHiddenLines();
        Step("Set up the family", () =>
        {
            var fm = _doc.FamilyManager;
            var name = item.TypeName(size);
            // A template may start with no type at all, so one is created; otherwise its current
            // type is renamed.
            if (fm.CurrentType is null) fm.NewType(name); else fm.RenameCurrentType(name);
            // What this family is and where it came from, on the family's own Properties box, which
            // is where someone placing one looks first.
            SetText(fm, BuiltInParameter.ALL_MODEL_DESCRIPTION, $"{item.Shelf}: {item.Name}, {item.StyleName}. JalvoBex 2D library.");
            SetText(fm, BuiltInParameter.ALL_MODEL_URL, "https://jalvobex.example");
            SetText(fm, BuiltInParameter.ALL_MODEL_MANUFACTURER, "JalvoBex");

            // Fill types and line styles are made before anything is drawn.
            PrepareFills();
            // Subcategories are created here with create: true, inside the setup transaction, so
            // they exist before any line is drawn.
            foreach (var line in sketch.Marks.OfType<LineMark>())
                StyleName(line.Heavy, line.Colour, create: true);
            foreach (var fill in sketch.Marks.OfType<FillMark>().Where(f => !f.Mask))
                FillType(fill.Colour);
        });

        // Once setup has committed, each line style's graphics style is looked up and cached, so
        // Style finds the subcategories just made.
        foreach (var line in sketch.Marks.OfType<LineMark>())
            Style(line.Heavy, line.Colour);

        // Regions and pictures are committed a chunk at a time. A chunk Revit rejects is rolled
        // back, its counts restored, and its shapes drawn again one by one, so a rejected shape
        // does not take the others with it.
        const int regionsPerCommit = 40;
        // Fills, masks and pictures are handled in the order the sketch lists them; lines are
        // drawn separately after them.
        var forRegions = sketch.Marks.Where(mark => mark is not LineMark).ToList();
        for (int first = 0; first < forRegions.Count; first += regionsPerCommit)
        {
            var chunk = forRegions.Skip(first).Take(regionsPerCommit).ToList();
            // Mark raises the counters before the chunk commits, so they are saved here and put
            // back if the chunk is rolled back.
            var before = (Fills, Masks, Lines, Images, Failed);
            if (!Step("Draw", () =>
            {
                foreach (var mark in chunk) Mark(mark, folder);
            }))
            {
                (Fills, Masks, Lines, Images, Failed) = before;
                // Each mark of a rejected chunk gets a transaction of its own, and each one that
                // fails there has its counts restored and adds one to Failed.
                foreach (var mark in chunk)
                {
                    var one = (Fills, Masks, Lines, Images, Failed);
                    if (!Step("Draw one shape", () => Mark(mark, folder))) { (Fills, Masks, Lines, Images, Failed) = one; Failed++; }
                }
            }
        }

        // Lines are grouped by style name, with create: false so names are only computed, and
        // every line in a batch shares one graphics style.
        foreach (var batch in sketch.Marks.OfType<LineMark>().GroupBy(l => StyleName(l.Heavy, l.Colour, create: false)))
        {
            var l = batch.First();
            var graphics = Style(l.Heavy, l.Colour);
            // Curves are built before any transaction starts; a line that yields no curves is
            // dropped without being counted as drawn or failed.
            var lineCurves = new List<(LineMark Line, List<Curve> Curves)>();
            foreach (var line in batch)
            {
                var curves = CurvesFor(line);
                if (curves.Count > 0)
                    lineCurves.Add((line, curves));
            }

            const int curvesPerCommit = 400;
            // Lines are packed into a chunk until the next one would push it past 400 curves, but
            // a chunk always takes at least one line. Lines of 150, 200 and 100 curves give a
            // chunk of 350 and then a chunk of 100.
            for (int index = 0; index < lineCurves.Count; )
            {
                var chunk = new List<(LineMark Line, List<Curve> Curves)>();
                int curves = 0;
                while (index < lineCurves.Count
                    && (chunk.Count == 0 || curves + lineCurves[index].Curves.Count <= curvesPerCommit))
                {
                    curves += lineCurves[index].Curves.Count;
                    chunk.Add(lineCurves[index++]);
                }

                // A whole chunk goes to Revit as one curve array, and Lines counts the line marks
                // in it, not the curves.
                if (Step("Draw lines", () => DrawCurves(chunk.SelectMany(c => c.Curves).ToList(), graphics)))
                {
                    Lines += chunk.Count;
                    continue;
                }

                // If the chunk is rejected, each line is retried in a transaction of its own, so
                // one bad line costs only itself.
                foreach (var one in chunk)
                {
                    if (Step("Draw one line", () => DrawCurves(one.Curves, graphics))) Lines++;
                    else Failed++;
                }
            }
        }
    }

    // Written through the family manager; a parameter the template lacks or that does not hold
    // text is left alone.
    private static void SetText(FamilyManager fm, BuiltInParameter which, string value)
    {
        try
        {
            // A missing parameter gives null, and the null check skips it without an exception.
            var param = fm.get_Parameter(which);
            if (param?.StorageType == StorageType.String)
                fm.Set(param, value);
        }
        catch (Autodesk.Revit.Exceptions.ApplicationException) { }
    }

    private void Mark(Mark2D mark, string folder)
    {
        // A mark of any other type falls through and is counted neither as drawn nor as failed.
        switch (mark)
        {
            case FillMark fill: AddFill(fill); break;
            case LineMark line: AddLine(line); break;
            case PictureMark picture: AddPicture(picture, folder); break;
        }
    }

    // ---------- fills ----------

    private void PrepareFills()
    {
        // The first solid fill pattern in the family document, or null if the template has none.
        _solidFill = new FilteredElementCollector(_doc).OfClass(typeof(FillPatternElement))
            .Cast<FillPatternElement>().FirstOrDefault(p => p.GetFillPattern().IsSolidFill)?.Id;
        // Any filled region type will do here, because FillType only duplicates it and then
        // overwrites its pattern and colour.
        _fillToCopy = new FilteredElementCollector(_doc).OfClass(typeof(FilledRegionType)).Cast<FilledRegionType>().FirstOrDefault();
        // A template without a solid fill or a filled-region type borrows a solid-filled region
        // type from the project the family is made for.
        if (_fillToCopy is null || _solidFill is null)
        {
            // Only a project type whose foreground is a solid fill pattern is borrowed.
            var withFill = _source is null ? null : new FilteredElementCollector(_source).OfClass(typeof(FilledRegionType))
                .Cast<FilledRegionType>()
                .FirstOrDefault(t => _source.GetElement(t.ForegroundPatternId) is FillPatternElement p && p.GetFillPattern().IsSolidFill);
            if (withFill is not null)
            {
                // Copied inside the setup transaction, so a failure here rolls back setup along
                // with everything else in it.
                var copied = ElementTransformUtils.CopyElements(_source, [withFill.Id], _doc,
                    Transform.Identity, new CopyPasteOptions())
                    .Select(id => _doc.GetElement(id)).OfType<FilledRegionType>().FirstOrDefault();
                _fillToCopy = copied ?? _fillToCopy;
                // An existing solid fill is kept; only a missing one is taken from the copied
                // type's foreground.
                _solidFill = _solidFill ?? _fillToCopy?.ForegroundPatternId;
            }
        }
        // The first style that is either in the invisible-lines category or has "Invisible" in its
        // name is used; if there is none, _invisible stays null and regions keep their default
        // boundary style.
        foreach (var id in FilledRegion.GetValidLineStyleIdsForFilledRegion(_doc))
        {
            if (_doc.GetElement(id) is GraphicsStyle style
                && (style.GraphicsStyleCategory?.Id.Equals(new ElementId(BuiltInCategory.OST_InvisibleLines)) == true
                    || style.Name.IndexOf("Invisible", StringComparison.OrdinalIgnoreCase) >= 0))
            { _invisible = id; break; }
        }
    }

    // The drawing knows one colour per shape, so every colour it uses gets a filled region type
    // of its own: the solid pattern in that colour.
    private ElementId FillType(Rgb colour)
    {
        // The cached id is checked against the document because a type made inside a chunk that
        // was later rolled back no longer exists.
        var name = "Gardanor 2D " + colour.HexText;
        if (_fillTypes.TryGetValue(name, out var cached) && _doc.GetElement(cached) is not null)
            return cached;
        // A type with this name already in the document, for instance made in an earlier step, is
        // reused instead of duplicated.
        var existing = new FilteredElementCollector(_doc).OfClass(typeof(FilledRegionType))
                           .FirstOrDefault(t => t.Name == name)?.Id;
        if (existing is null)
        {
            if (_fillToCopy is null || _solidFill is null)
                throw new InvalidOperationException("This template has no filled region type or solid fill to start from.");
            // The duplicate takes the solid pattern, the shape's colour and no background pattern.
            var type = (FilledRegionType)_fillToCopy.Duplicate(name);
            type.ForegroundPatternId = _solidFill;
            type.ForegroundPatternColor = new Color(colour.R, colour.G, colour.B);
            type.BackgroundPatternId = ElementId.InvalidElementId;
            type.IsMasking = true;   // covers whatever it is drawn over, the way a shape is drawn
            type.LineWeight = 1;
            existing = type.Id;
        }
        return _fillTypes[name] = existing;
    }

    private void AddFill(FillMark fill)
    {
        // The colour is in the type, which was made first. A shape drawn in one tone is one
        // region over its whole outer edge, with any holes cut out as loops.
        var loops = fill.Loops.Select(l => Loop(l, 0)).Where(l => l is not null).ToList();
        if (loops.Count == 0) { Failed++; return; }
        var region = TryRegion(fill, loops);
        // A shape with a hole that touches its outer edge is one boundary as far as Revit is
        // concerned, and it is rejected. As a plain filled region a shape without its hole is the
        // closest the family gets to it.
        if (region is null && loops.Count > 1)
            region = TryRegion(fill, loops.Take(1).ToList());
        // Failing that, the outer edge alone, simplified to a hundredth of its size, and then
        // unsimplified with its spikes taken out.
        if (region is null)
        {
            // The simplifying tolerance is 1% of the larger side of the outer edge's bounding box:
            // a box of 200 by 50 gives 2.
            Geo.Bounds(fill.Loops[0], out var low, out var high);
            var extent = Math.Max(high.X - low.X, high.Y - low.Y);
            var round = Loop(fill.Loops[0], extent * 0.01);
            if (round is not null) region = TryRegion(fill, [round]);
        }
        if (region is null)
        {
            var round = Loop(fill.Loops[0], simplify: 0, despike: true);
            if (round is not null) region = TryRegion(fill, [round]);
        }

        // As a last resort the outer edge is untangled into pieces, and each piece is drawn as a
        // region of its own, plain first and then simplified.
        var regions = new List<FilledRegion>();
        if (region is not null)
        {
            regions.Add(region);
        }
        else
        {
            Geo.Bounds(fill.Loops[0], out var low, out var high);
            // Epsilon scales with the area of the bounding box: 200 by 50 gives 10000 × 0.0001 =
            // 1.
            var epsilon = (high.X - low.X) * (high.Y - low.Y) * 0.0001;
            foreach (var piece in Geo.Untangle(Geo.Despike(Geo.Dedupe(fill.Loops[0], true, _gapMm)), epsilon))
            {
                var one = Loop(piece, 0, despike: true);
                var made = one is null ? null : TryRegion(fill, [one]);
                if (made is null)
                {
                    Geo.Bounds(piece, out var la, out var ha);
                    // A piece Revit rejects is tried once more, simplified to 2% of its larger
                    // bounding side.
                    one = Loop(piece, Math.Max(ha.X - la.X, ha.Y - la.Y) * 0.02, despike: true);
                    made = one is null ? null : TryRegion(fill, [one]);
                }
                if (made is not null) regions.Add(made);
            }
        }

        // Only when no region at all could be made is the shape a failure; a mark is counted once
        // however many pieces it became.
        if (regions.Count == 0) { Failed++; return; }
        if (fill.Mask) Masks++; else Fills++;
        // The boundary style is changed after creation, and a region that refuses it keeps its
        // own.
        if (_invisible is not null)
            foreach (var r in regions)
                try { r.SetLineStyleId(_invisible); }
                catch (Autodesk.Revit.Exceptions.ApplicationException) { }
    }

    private FilledRegion TryRegion(FillMark fill, IList<CurveLoop> loops)
    {
        try
        {
            // Masks use Revit's masking region and need no colour type; other fills use the type
            // for their colour, which is made on demand.
            return fill.Mask
                ? FilledRegion.CreateMaskingRegion(_doc, _view.Id, loops)
                : FilledRegion.Create(_doc, FillType(fill.Colour), _view.Id, loops);
        }
        catch (Autodesk.Revit.Exceptions.ApplicationException e)
        {
            if (Problems.Count < 20) Problems.Add(e.Message);
            return null;
        }
    }

    /// <summary>
    /// A closed loop of straight segments from the points after removing close points, then
    /// optional simplifying and spike removal, or null if fewer than three points remain or Revit
    /// rejects a segment.
    /// </summary>
    private CurveLoop Loop(List<V2> points, double simplify, bool despike = false)
    {
        var pts = Geo.Dedupe(points, true, _gapMm);
        if (simplify > 0) pts = Geo.Dedupe(Geo.Simplify(pts, true, simplify), true, _gapMm);
        if (despike) pts = Geo.Despike(pts);
        if (pts.Count < 3) return null;
        var loop = new CurveLoop();
        try
        {
            for (int i = 0; i < pts.Count; i++)
                loop.Append(Line.CreateBound(Xyz(pts[i]), Xyz(pts[(i + 1) % pts.Count])));
            return loop;
        }
        catch (Autodesk.Revit.Exceptions.ApplicationException) { return null; }
    }

    /// <summary>
    /// Millimetre points become feet on the z = 0 plane, where detail elements are drawn.
    /// </summary>
    private static XYZ Xyz(V2 p) => new(p.X * FeetPerMm, p.Y * FeetPerMm, 0);

    // ---------- lines ----------

    // Weight and colour live on the style, so there is one subcategory of the family's own
    // category per distinct pair: black lines share the two plain outline and detail styles, and
    // any other colour gets one of its own.
    private string StyleName(bool heavy, Rgb colour, bool create)
    {
        // Only pure black (0, 0, 0) shares the two plain names; every other colour's name carries
        // its hex text.
        bool black = colour.R == 0 && colour.G == 0 && colour.B == 0;
        var name = black
            ? (heavy ? "Gardanor 2D outline" : "Gardanor 2D detail")
            : "Gardanor 2D " + (heavy ? "outline" : "line") + " " + colour.HexText;
        // With create: false, or when the style is already cached, only the name is returned.
        if (!create || _styles.ContainsKey(name)) return name;
        var parent = _doc.OwnerFamily.FamilyCategory;
        // A subcategory of that name already in the family, such as one from the template, is used
        // without changing its colour or weight.
        if (parent.SubCategories.Cast<Category>().Any(c => c.Name == name)) return name;
        var sub = _doc.Settings.Categories.NewSubcategory(parent, name);
        sub.LineColor = new Color(colour.R, colour.G, colour.B);
        // Outlines take pen weight 2, every other line 1.
        sub.SetLineWeight(heavy ? 2 : 1, GraphicsStyleType.Projection);
        return name;
    }

    private GraphicsStyle Style(bool heavy, Rgb colour)
    {
        var name = StyleName(heavy, colour, create: false);
        // Looked up once per name; a name with no subcategory is cached as null, and DrawCurves
        // then leaves the lines in their default style.
        if (_styles.TryGetValue(name, out var s)) return s;
        var category = _doc.OwnerFamily.FamilyCategory.SubCategories.Cast<Category>().FirstOrDefault(c => c.Name == name);
        return _styles[name] = category?.GetGraphicsStyle(GraphicsStyleType.Projection);
    }

    private void AddLine(LineMark line)
    {
        var curves = CurvesFor(line);
        // A line with no curves is not counted as drawn.
        if (curves.Count == 0) return;
        DrawCurves(curves, Style(line.Heavy, line.Colour));
        Lines++;
    }

    private void DrawCurves(List<Curve> curves, GraphicsStyle style)
    {
        var array = new CurveArray();
        foreach (var curve in curves)
            array.Append(curve);
        var made = _doc.FamilyCreate.NewDetailCurveArray(_view, array);
        // An empty result is turned into an exception so that Step rolls the transaction back and
        // the caller retries or counts a failure.
        if (made is null || made.Size == 0)
            throw new InvalidOperationException("Revit made no lines.");
        if (style != null)
            foreach (DetailCurve d in made)
                if (d != null) d.LineStyle = style;
    }

    private List<Curve> CurvesFor(LineMark line)
    {
        var curves = new List<Curve>();
        var points = Geo.Dedupe(line.Points, line.Closed, _gapMm);
        // An open line needs two points and a closed one three; below that there is nothing to
        // draw.
        if (points.Count < 2 || (line.Closed && points.Count < 3)) return curves;
        // Detail finer than _detailMm is simplified away, unless that leaves too few points.
        var simplified = Geo.Dedupe(Geo.Simplify(points, line.Closed, _detailMm), line.Closed, _gapMm);
        // Simplifying is used only when it leaves at least the same minimum of points.
        if (simplified.Count >= (line.Closed ? 3 : 2)) points = simplified;
        if (line.Smooth && points.Count >= 3)
        {
            // Geo.Runs splits the points into runs; when it reports wrapped, the whole point list
            // is passed on so Spline can find each end's neighbours.
            foreach (var run in Geo.Runs(points, line.Closed, out var wrapped))
            {
                Curve curve = null;
                if (run.Count > 2)   // smaller than that, a straight row is the same shape cheaper
                {
                    // A spline Revit rejects is noted and its run is drawn as straight segments
                    // instead.
                    try { curve = Spline(run, wrapped ? points : null); }
                    catch (Autodesk.Revit.Exceptions.ApplicationException e) { Note($"Spline: {e.Message}"); }
                    catch (ArgumentException e) { Note($"Spline: {e.Message}"); }
                }
                if (curve is not null) curves.Add(curve);
                else Straight(run, false, curves);
            }
            return curves;
        }
        Straight(points, line.Closed, curves);
        return curves;
    }

    private void Straight(List<V2> points, bool closed, List<Curve> into)
    {
        // A closed line has as many segments as points, the last one running back to the start; an
        // open line has one fewer.
        int count = closed ? points.Count : points.Count - 1;
        for (int i = 0; i < count; i++)
        {
            // A segment Revit rejects, such as one too short, is skipped silently and the rest are
            // still drawn.
            try { into.Add(Line.CreateBound(Xyz(points[i]), Xyz(points[(i + 1) % points.Count]))); }
            catch (Autodesk.Revit.Exceptions.ApplicationException) { }
        }
    }

    private Curve Spline(List<V2> run, List<V2> loop)
    {
        XYZ Tangent(V2 p)
        {
            // IndexOf finds the first equal point in the loop, and the tangent runs from its
            // previous to its next neighbour: neighbours at (0,0) and (2,2) give the direction
            // (1,1)/√2.
            int i = loop.IndexOf(p);
            var prev = loop[(i - 1 + loop.Count) % loop.Count];
            var next = loop[(i + 1) % loop.Count];
            return new XYZ(next.X - prev.X, next.Y - prev.Y, 0).Normalize();
        }
        var pts = run.Select(Xyz).ToList();
        // A run on a closed line takes the direction at each end from the points either side of
        // it on the whole loop; any other run leaves its end directions to Revit.
        var spline = loop != null && run.Count >= 2
            ? HermiteSpline.Create(pts, false, new HermiteSplineTangents { StartTangent = Tangent(run[0]), EndTangent = Tangent(run[^1]) })
            : HermiteSpline.Create(pts, false);
        // The Hermite spline is converted into a NURBS curve, which is what gets drawn.
        return NurbSpline.CreateCurve(spline);
    }

    private void Note(string problem)
    {
        // The same message is kept only once.
        if (Problems.Count < 20 && !Problems.Contains(problem)) Problems.Add(problem);
    }

    // ---------- pictures ----------

    private void AddPicture(PictureMark mark, string folder)
    {
        // A uniquely named temporary file in the cache folder, so pictures drawn in turn never
        // share a file.
        var path = Path.Combine(folder, "picture-" + Guid.NewGuid().ToString("N") + ".png");
        try
        {
            // The figure is rendered to a bitmap, and its bounds come back in low and high, which
            // are used in millimetres below.
            var png = Realistic.Picture(mark.Figure, 1600, out var low, out var high);
            Render2D.SavePng(png, path);
            var type = ImageType.Create(_doc, new ImageTypeOptions(path, false, ImageTypeSource.Import));
            // The image is centred on the figure and stretched to its bounds: low (0,0) and high
            // (100,50) give a centre of (50,25) and a width of 100 mm, about 0.328 ft.
            var centre = (low + high) / 2;
            var image = ImageInstance.Create(_doc, _view, type.Id, new ImagePlacementOptions(Xyz(centre), BoxPlacement.Center));
            // Unlocking the proportions lets width and height be set separately, so the picture
            // covers its bounds exactly.
            image.LockProportions = false;
            image.Width = (high.X - low.X) * FeetPerMm;
            image.Height = (high.Y - low.Y) * FeetPerMm;
            Images++;
        }
        finally
        {
            // The project's copy is the image now.
            try { if (File.Exists(path)) File.Delete(path); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }

    // ---------- transactions ----------

    // Warnings are deleted. Errors are resolved the way Revit offers by default, and an error
    // with no resolution rolls the transaction back. What the errors said is kept for the report.
    private sealed class Quiet : IFailuresPreprocessor
    {
        public readonly List<string> Errors = [];
        public FailureProcessingResult PreprocessFailures(FailuresAccessor accessor)
        {
            // errors records an error that has no default resolution; resolved records that at
            // least one error was resolved.
            bool errors = false, resolved = false;
            foreach (var f in accessor.GetFailureMessages())
            {
                if (f.GetSeverity() == FailureSeverity.Warning)
                {
                    // A warning changes nothing that is built.
                    accessor.DeleteWarning(f);
                    continue;
                }
                Errors.Add(f.GetDescriptionText());
                if (f.HasResolutions() && f.GetDefaultResolutionCaption() is not null)
                { accessor.ResolveFailure(f); resolved = true; }
                else errors = true;
            }
            // One unresolvable error rolls back the whole transaction, even if others were
            // resolved; only resolved errors commit; warnings alone let processing continue.
            return errors ? FailureProcessingResult.ProceedWithRollBack
                 : resolved ? FailureProcessingResult.ProceedWithCommit
                 : FailureProcessingResult.Continue;
        }
    }

    private bool Step(string name, Action action)
    {
        // Each step gets its own preprocessor, so its error list holds only that step's errors.
        var quiet = new Quiet();
        using var t = new Transaction(_doc, "2D library: " + name);
        var options = t.GetFailureHandlingOptions();
        options.SetFailuresPreprocessor(quiet);
        // Failures are cleared after a rollback so they do not reach the user as messages.
        options.SetClearAfterRollback(true);
        t.SetFailureHandlingOptions(options);
        t.Start();
        // Only these exception types become a failed step; any other exception escapes, and
        // disposing the started transaction rolls it back.
        try { action(); }
        catch (Exception e) when (e is Autodesk.Revit.Exceptions.ApplicationException
                                       or ArgumentException or InvalidOperationException or IOException)
        {
            t.RollBack();
            if (Problems.Count < 20) Problems.Add($"{name}: {e.Message}");
            return false;
        }
        // Commit can still fail after the action ran, for example when the preprocessor asks for a
        // rollback, and the collected error texts then become the problem message.
        if (t.Commit() != TransactionStatus.Committed)
        {
            if (Problems.Count < 20) Problems.Add($"{name}: {string.Join(" ", quiet.Errors.Distinct())}".Trim());
            return false;
        }
        return true;
    }
}
