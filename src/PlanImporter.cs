/*
 * Reads a parsed plan and builds it into an open Revit project inside one transaction group, so
 * the import either lands as a whole or is rolled back. Run asks PlanDiff which plan elements are
 * new, changed, unchanged or gone, using fingerprints stored on elements built by earlier imports.
 * It then deletes the stale elements, prepares levels, types and materials in one step, and builds
 * hosts before their openings, then stairs and their railings. The caches of levels, types,
 * materials and walls are filled as it goes and read by later builders, so PrepareFor must run
 * before Make. Counts, new names, problems and warnings collect on the instance for Summary, and
 * Import and ShowResult wrap the whole run for a command.
 */
using System.Text;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;

namespace JalvoBex.Revit;

/// <summary>Builds a plan into a project. Revit works in feet.</summary>
internal sealed partial class PlanImporter(Document doc, FpPlan plan)
{
    /// <summary>
    /// Title of the result dialog.
    /// </summary>
    internal const string Title = "Import plan";

    /// <summary>
    /// Feet per millimetre: 3000 mm times Mm gives about 9.84 ft. It also serves as a 1 mm
    /// tolerance when comparing values in feet.
    /// </summary>
    private const double Mm = 1.0/304.8;

    private readonly Document _doc = doc;
    private readonly FpPlan _plan = plan;
    /// <summary>
    /// Filled by LevelFor. Make and MakeStair index it directly, so every level an element uses
    /// must be prepared first.
    /// </summary>
    private readonly Dictionary<string, Level> _levels = [];      // plan level id   -> Autodesk.Revit.DB.Level
    /// <summary>
    /// An entry of InvalidElementId means the project had nothing to start from. Builders then
    /// leave the element out rather than fail.
    /// </summary>
    private readonly Dictionary<string, ElementId> _types = [];   // plan type id    -> type in this project
    /// <summary>
    /// Only resolved materials are cached; a plan material that isn't found is looked up again each
    /// time.
    /// </summary>
    private readonly Dictionary<string, ElementId> _materials = []; // plan material id -> material in this project
    /// <summary>
    /// Holds walls built in this run and unchanged walls kept from an earlier import.
    /// </summary>
    private readonly Dictionary<string, Element> _walls = [];     // built walls, so a door can find its host
    /// <summary>
    /// Openings placed in this run, turned by Orient after the regenerate.
    /// </summary>
    private readonly List<(FamilyInstance Instance, FpOpening Opening)> _placed = [];

    /// <summary>
    /// Tallies read by Summary; Kept counts unchanged elements left as they are.
    /// </summary>
    public int Created, Rebuilt, Kept, Removed;
    /// <summary>
    /// Problems also receives Revit errors from FailureCollector, and Warnings receives its
    /// dismissed warnings; both are shown after the import.
    /// </summary>
    public readonly List<string> NewLevels = [], NewTypes = [], NewMaterials = [], Problems = [], Warnings = [];

    /// <summary>
    /// Identifies the extensible storage schema that holds the plan tags.
    /// </summary>
    private static readonly Guid SchemaId = new("6B1E3C52-9A7D-4F0B-8C2E-5D41A7F3B910");

    /// <summary>Remembers which plan element a model element was built from.</summary>
    internal static Schema GetSchema()
    {
        // Once the schema exists, the lookup returns it and later calls reuse it.
        var schema = Schema.Lookup(SchemaId);
        if (schema != null) return schema;

        var builder = new SchemaBuilder(SchemaId);
        builder.SetSchemaName("GardanorPlanElement");
        builder.SetDocumentation("Which Gardanor plan element this was built from, so the plan can be imported again.");
        builder.SetReadAccessLevel(AccessLevel.Public);
        builder.SetWriteAccessLevel(AccessLevel.Vendor);
        builder.SetVendorId("FMTB");
        // Three string fields: the plan's id, the plan element's id, and a fingerprint of that
        // element as last built.
        builder.AddSimpleField("PlanId", typeof(string));
        builder.AddSimpleField("ItemId", typeof(string));
        builder.AddSimpleField("Fingerprint", typeof(string));
        return builder.Finish();
    }

    /// <summary>Plan element id  ->  the model element built from it and that element's fingerprint.</summary>
    internal static Dictionary<string, (Element Element, string Fingerprint)> Existing(Document doc, string planId)
    {
        var schema = GetSchema();
        var found = new Dictionary<string, (Element, string)>();
        // Finds every element carrying this schema. Ordering by id text makes the choice stable
        // when two elements carry the same item id, because the first one seen is kept.
        var all = new FilteredElementCollector(doc).WherePasses(new ExtensibleStorageFilter(SchemaId)).OrderBy(x => x.Id.ToString());
        foreach (var element in all)
        {
            var entity = element.GetEntity(schema);
            // Elements tagged by other plans are skipped, so two plans can share a project and be
            // re-imported separately.
            if (!entity.IsValid() || entity.Get<string>("PlanId") != planId) continue;
            var item = entity.Get<string>("ItemId");
            // An element with an empty item id is ignored.
            if (!string.IsNullOrEmpty(item) && !found.ContainsKey(item)) found[item] = (element, entity.Get<string>("Fingerprint"));
        }
        return found;
    }

    private void Mark(Element e, FpElement item)
    {
        // The new entity replaces this schema's entity on the element, so the stored fingerprint
        // describes the version just built.
        var entity = new Entity(GetSchema());
        entity.Set("PlanId", _plan.Id);
        entity.Set("ItemId", item.Id);
        entity.Set("Fingerprint", PlanDiff.Fingerprint(_plan, item));
        e.SetEntity(entity);

        // A note in the element's own comments says which plan it came from, where that can be written.
        var comments = e.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
        // A missing or read-only comments parameter is skipped.
        if (comments is { IsReadOnly: false }) comments.Set("Gardanor plan: " + _plan.Name);
    }

    // ---------------------------------------------------------------- the import itself

    /// <summary>Returns true when everything could be built; on false, <see cref="Problems"/> says why.</summary>
    public bool Run()
    {
        var existing = Existing(_doc, _plan.Id);
        // The diff only needs fingerprints. The elements stay in existing so stale ones can be
        // deleted and kept walls reused.
        var diff = PlanDiff.Compare(_plan, existing.ToDictionary(x => x.Key, x => x.Value.Fingerprint));

        // Kept walls can still host the doors and windows built below.
        foreach (var e in diff.Keep.Where(e => e is FpWall)) _walls[e.Id] = existing[e.Id].Element;
        Kept = diff.Keep.Count;
        // With nothing to create, replace or remove, no transaction is opened and the project is
        // untouched.
        if (diff.Create.Count == 0 && diff.Replace.Count == 0 && diff.Remove.Count == 0) return true;

        // Everything is done inside one transaction group: a failure rolls the whole plan back rather than
        // leaving half of it in the project.
        using var group = new TransactionGroup(_doc, "Import plan " + _plan.Name);
        group.Start();

        // New and changed elements are built the same way; a replaced element has its old version
        // deleted first.
        var build = diff.Create.Concat(diff.Replace).ToList();

        // If preparation fails, for example on a layer stack Revit rejects, nothing is built.
        if (!Step("Plan levels, materials and types", () => PrepareFor(build))) { group.RollBack(); return false; }

        bool ok = Step("Plan elements", () =>
        {
            // Removed elements go, and so do the old versions of replaced ones.
            var old = diff.Remove.Select(id => existing[id].Element.Id)
                .Concat(diff.Replace.Select(e => existing[e.Id].Element.Id))
                .Where(id => _doc.GetElement(id) != null).ToList();
            // Ids no longer in the project are dropped first, because Delete receives the whole
            // list at once.
            if (old.Count > 0) _doc.Delete(old);
            // Only whole removals count here; a replaced element counts as Rebuilt once its new
            // version is made.
            Removed = diff.Remove.Count;

            // Elements with paint, painted after the regenerate below.
            var backgrounds = new List<(Element Element, FpElement Item)>();

            // Walls before their doors and windows: a door is cut into a wall that already exists.
            foreach (var item in build.Where(e => e is not FpStair).OrderBy(
                e => Array.IndexOf(new[] { "floor", "wall", "ceiling", "roof", "door", "window", "railing" }, e.Kind)))
            {
                // Kinds sort by their place in the list, so floor is 0, wall 1 and door 4; a kind
                // not listed gets -1 and comes first. A failure on one element is recorded and the
                // rest still build.
                try
                {
                    var made = Make(item);
                    // Null means the element was left out, for example because its type had no
                    // template. It is neither marked nor counted.
                    if (made == null) continue;
                    Mark(made, item);
                    // Registered before the doors that come later in the order, so MakeOpening can
                    // find its host.
                    if (item is FpWall) _walls[item.Id] = made;
                    if (item.Paint is { Count: > 0 }) backgrounds.Add((made, item));
                    if (diff.Replace.Contains(item)) Rebuilt++; else Created++;
                }
                catch (Exception ex) when (ex is Autodesk.Revit.Exceptions.ApplicationException or ArgumentException or InvalidOperationException)
                {
                    Problems.Add($"The {item.Kind} {item.Id} couldn't be built: {ex.Message}");
                }
            }

            // Doors and windows are turned, and faces painted, once the model has the new elements.
            if (backgrounds.Count > 0 || _placed.Count > 0) _doc.Regenerate();
            foreach (var p in _placed) Orient(p.Instance, p.Opening);
            foreach (var (element, item) in backgrounds) Paint(element, item);
        });

        // Stairs are built in edit scopes of their own, outside the steps.
        var stairs = new List<(Stairs Stairs, FpStair Plan)>();
        // Stairs use an edit scope that opens its own transaction, so they are built between
        // steps, and only if the elements committed.
        if (ok)
        {
            foreach (var item in build.OfType<FpStair>())
            {
                try
                {
                    var stair = MakeStair(item);
                    if (stair != null) stairs.Add((stair, item));
                }
                catch (Exception ex) when (ex is Autodesk.Revit.Exceptions.ApplicationException or ArgumentException or InvalidOperationException)
                {
                    Problems.Add($"The stair {item.Id} couldn't be built: {ex.Message}");
                }
            }
        }

        // Marking the stairs and setting their railings need a transaction, so this happens in a
        // step after the stairs exist.
        if (ok && stairs.Count > 0) ok = Step("Plan stairs' railings", () =>
        {
            foreach (var (stair, plan) in stairs)
            {
                Mark(stair, plan);
                StairRailings(stair, plan);
                if (diff.Replace.Contains(plan)) Rebuilt++; else Created++;
            }
        });
        // A failed step rolls back the group, undoing earlier committed steps and any stairs built
        // so far.
        if (!ok) { group.RollBack(); return false; }

        // Assimilate merges the committed steps into one undo entry.
        group.Assimilate();
        return true;
    }

    private bool Step(string name, Action work)
    {
        // Each step is its own transaction with a FailureCollector attached, so Revit's warnings
        // are noted and its errors make Commit roll back.
        using var t = new Transaction(_doc, name);
        var collector = new FailureCollector(Warnings, Problems);
        var options = t.GetFailureHandlingOptions();
        options.SetFailuresPreprocessor(collector);
        // Failure messages are cleared after a rollback, so Revit doesn't show them again.
        options.SetClearAfterRollback(true);
        t.SetFailureHandlingOptions(options);
        t.Start();
        // PlanImportException messages are added as they stand. Revit, argument and
        // invalid-operation errors are prefixed with the step's name, and other exception types
        // pass through uncaught.
        try { work(); }
        catch (PlanImportException ex) { Problems.Add(ex.Message); t.RollBack(); return false; }
        catch (Exception ex) when (ex is Autodesk.Revit.Exceptions.ApplicationException or ArgumentException or InvalidOperationException)
        {
            Problems.Add($"Revit refused a step ({name}): {ex.Message}");
            t.RollBack();
            return false;
        }
        // Commit returns something other than Committed when FailureCollector asked for a
        // rollback, and the step then reports failure.
        return t.Commit() == TransactionStatus.Committed;
    }

    /// <summary>
    /// Every level, material and type the plan uses, made before anything is built. Levels go in first.
    /// </summary>
    private void PrepareFor(List<FpElement> build)
    {
        // Stairs need their top level as well, so both ends of each stair are prepared.
        foreach (string id in build.Select(e => e.Level).Concat(build.OfType<FpStair>().Select(s => s.Top)).Distinct())
            LevelFor(_plan.Level(id));

        // A stair with railings needs its railing type as well.
        foreach (string id in build.Select(e => e.Type)
            .Concat(build.OfType<FpStair>().Where(s => s.HasRailings).Select(s => PlanDiff.StairRailingType(_plan, s)?.Id)
                .Where(id => id != null).Cast<string>())
            .Distinct())
        {
            // Opening types become family types, stair and railing categories get their own types,
            // and every other category becomes a layered host type.
            var t = _plan.Type(id);
            if (t.IsOpening) SymbolFor(t);
            else if (t.Category == "stair") StairsTypeFor(t);
            else if (t.Category == "railing") RailingTypeFor(t);
            else TypeFor(t);
        }

        // Paint materials are made here, before building, so Paint only has to look them up.
        foreach (string id in build.Where(e => e.Paint != null).SelectMany(e => e.Paint!.Values).Distinct())
            MaterialFor(id);
    }

    /// <summary>The Revit level for a plan level, making one if the project doesn't have it.</summary>
    private Level LevelFor(FpLevel pl)
    {
        if (_levels.TryGetValue(pl.Id, out var found)) return found;

        // A level within 1 mm of the plan's elevation is reused, preferring one with the plan's
        // name. For example, a plan level at 3000 mm matches a level at 2999.5 mm.
        var all = new FilteredElementCollector(_doc).OfClass(typeof(Level)).Cast<Level>().ToList();
        var match = all.Where(l => Math.Abs(l.ProjectElevation - pl.Elevation * Mm) < Mm)
                       .OrderByDescending(l => l.Name == pl.Name).FirstOrDefault();
        if (match == null)
        {
            // Otherwise a new level is made with a unique cleaned name, for example "Level 1 (2)"
            // when "Level 1" already exists at another height.
            match = Level.Create(_doc, pl.Elevation * Mm);
            match.Name = UniqueName(Clean(pl.Name), n => all.Any(l => l.Name == n));

            // A new level gets a floor plan view of its own.
            var plan = new FilteredElementCollector(_doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>()
                .FirstOrDefault(v => v.ViewFamily == ViewFamily.FloorPlan);
            // The first floor plan view type found is used. If Revit refuses the view, the level
            // is still kept.
            if (plan != null) try { ViewPlan.Create(_doc, plan.Id, match.Id); } catch (Autodesk.Revit.Exceptions.ApplicationException) { }

            NewLevels.Add(match.Name);
        }
        _levels[pl.Id] = match;
        return match;
    }

    /// <summary>The material a plan colour maps to, made in the project if it isn't there.</summary>
    private ElementId MaterialFor(string? id)
    {
        // A null or unknown id gives InvalidElementId, which callers read as "don't assign or
        // paint".
        if (id == null || _plan.Material(id) is not { } m) return ElementId.InvalidElementId;
        if (_materials.TryGetValue(id, out var found)) return found;

        // Materials are matched by cleaned name only, so an existing material of that name keeps
        // its own colour.
        var name = Clean(m.Name);
        var existing = new FilteredElementCollector(_doc).OfClass(typeof(Material)).Cast<Material>()
            .FirstOrDefault(x => x.Name == name);
        ElementId result;
        if (existing != null) result = existing.Id;
        else
        {
            // A new material takes the plan's colour.
            result = Material.Create(_doc, name);
            var a = (Material)_doc.GetElement(result);
            var (r, g, b) = m.Rgb;
            // The three parts of Rgb go straight into Revit's Color, which takes values from 0 to
            // 255.
            a.Color = new Color(r, g, b);
            a.SurfaceForegroundPatternColor = new Color(r, g, b);
            NewMaterials.Add(name);
        }
        _materials[id] = result;
        return result;
    }

    /// <summary>
    /// Maps the plan's layer functions to Revit's. Any other text, including "structure", becomes a
    /// structural layer.
    /// </summary>
    private static MaterialFunctionAssignment Function(string f) => f switch
    {
        "finish1" => MaterialFunctionAssignment.Finish1,
        "finish2" => MaterialFunctionAssignment.Finish2,
        "substrate" => MaterialFunctionAssignment.Substrate,
        "insulation" => MaterialFunctionAssignment.Insulation,
        "membrane" => MaterialFunctionAssignment.Membrane,
        _ => MaterialFunctionAssignment.Structure
    };

    /// <summary>
    /// The Revit layer stack a plan type describes. Revit's wall, floor, ceiling and roof types are all
    /// this same shape.
    /// </summary>
    private CompoundStructure StructureFor(FpType t)
    {
        // Layers keep the plan's order, with thickness converted to feet and each material
        // resolved or made.
        var layers = t.Layers
            .Select(l => new CompoundStructureLayer(l.Thickness * Mm, Function(l.Function), MaterialFor(l.Material)))
            .ToList();
        var structure = CompoundStructure.CreateSimpleCompoundStructure(layers);

        // The core runs from the first to the last structural layer; everything outside it is shell.
        int first = t.Layers.FindIndex(l => l.Function == "structure" && l.Thickness > 0);
        int last = t.Layers.FindLastIndex(l => l.Function == "structure" && l.Thickness > 0);
        // Revit orders layers from the exterior in, so the exterior shell is the layers before the
        // first structural layer of positive thickness and the interior shell those after the last.
        // For example, five layers with structure only at index 2 give 2 and 5 - 1 - 2 = 2.
        structure.SetNumberOfShellLayers(ShellLayerType.Exterior, first);
        structure.SetNumberOfShellLayers(ShellLayerType.Interior, layers.Count - 1 - last);

        // The first structural layer carries the structural material.
        structure.StructuralMaterialIndex = first;
        return structure;
    }

    private static bool SameStructure(CompoundStructure? a, CompoundStructure? b)
    {
        // A missing structure never counts as the same, so a type without layers is never reused.
        if (a == null || b == null) return false;
        var la = a.GetLayers();
        var lb = b.GetLayers();
        if (la.Count != lb.Count) return false;
        // Layers are compared in order by width (within 1e-6 ft), function and material, and both
        // shell counts must match as well.
        for (int i = 0; i < la.Count; i++)
            if (Math.Abs(la[i].Width - lb[i].Width) > 1e-6 || la[i].Function != lb[i].Function || la[i].MaterialId != lb[i].MaterialId) return false;
        return a.GetNumberOfShellLayers(ShellLayerType.Interior) == b.GetNumberOfShellLayers(ShellLayerType.Interior)
            && a.GetNumberOfShellLayers(ShellLayerType.Exterior) == b.GetNumberOfShellLayers(ShellLayerType.Exterior);
    }

    /// <summary>
    /// A Revit wall/floor/ceiling/roof type carrying the plan's layers: one of that name with the same layers
    /// is reused, otherwise the project's first layered type is copied.
    /// </summary>
    private ElementId TypeFor(FpType t)
    {
        if (_types.TryGetValue(t.Id, out var found)) return found;

        // Any category other than wall, floor or ceiling is treated as a roof. Only basic walls
        // and floors that aren't foundation slabs qualify as templates.
        List<HostObjAttributes> candidates = t.Category switch
        {
            "wall" => new FilteredElementCollector(_doc).OfClass(typeof(WallType)).Cast<WallType>()
                .Where(w => w.Kind == WallKind.Basic).Cast<HostObjAttributes>().ToList(),
            "floor" => new FilteredElementCollector(_doc).OfClass(typeof(FloorType)).Cast<FloorType>()
                .Where(f => !f.IsFoundationSlab).Cast<HostObjAttributes>().ToList(),
            "ceiling" => new FilteredElementCollector(_doc).OfClass(typeof(CeilingType)).Cast<HostObjAttributes>().ToList(),
            _ => new FilteredElementCollector(_doc).OfClass(typeof(RoofType)).Cast<HostObjAttributes>().ToList()
        };
        // Only types with a layer stack can take the plan's layers.
        candidates = candidates.Where(c => c.GetCompoundStructure() != null).ToList();

        // The project's first layered type becomes the template, so the collector's order decides
        // which one.
        var template = candidates.FirstOrDefault();
        if (template == null)
            throw new PlanImportException($"This project has no layered {t.Category} type to start from. Open a project made from one of Revit's templates and try again.");

        var wanted = StructureFor(t);

        // The template provides everything a layer list doesn't say.
        var keep = template.GetCompoundStructure();
        wanted.EndCap = keep.EndCap;
        wanted.OpeningWrapping = keep.OpeningWrapping;

        // The stack is checked before any type is touched, so a bad stack throws and the whole
        // preparation step rolls back.
        if (!wanted.IsValid(_doc, out var errors, out _))
            throw new PlanImportException($"Revit can't build the layers of the {t.Category} type \"{t.Name}\" ({string.Join(", ", errors.Values.Distinct())}). Check the order of its layers in GaltelixSketch.");

        string name = Clean(t.Name);

        // Tries the plain name, then "name (2)" up to "name (99)". A free name gets a fresh copy,
        // a taken name with identical layers is reused, and a taken name with other layers moves
        // on to the next number.
        for (int n = 1; n < 100; n++)
        {
            string candidate = n == 1 ? name : $"{name} ({n})";
            var existing = candidates.FirstOrDefault(c => c.Name == candidate);
            if (existing == null)
            {
                var made = (HostObjAttributes)template.Duplicate(candidate);
                made.SetCompoundStructure(wanted);
                NewTypes.Add(candidate + " (" + t.Category + ")");
                // The type is cached and returned in one statement.
                return _types[t.Id] = made.Id;
            }
            if (SameStructure(existing.GetCompoundStructure(), wanted)) return _types[t.Id] = existing.Id;
        }
        throw new PlanImportException($"Too many {t.Category} types are called \"{name}\". Rename the type in GaltelixSketch.");
    }

    /// <summary>
    /// A door or window family TYPE with the plan's size and frame-and-glass colours, found or copied.
    /// </summary>
    private ElementId SymbolFor(FpType t)
    {
        if (_types.TryGetValue(t.Id, out var found)) return found;

        // Only families with both size parameters qualify, because the copy must take the plan's
        // width and height.
        bool door = t.Category == "door";
        var all = new FilteredElementCollector(_doc).OfClass(typeof(FamilySymbol))
            .OfCategory(door ? BuiltInCategory.OST_Doors : BuiltInCategory.OST_Windows)
            .Cast<FamilySymbol>().Where(s => SizeParameter(s, true) != null && SizeParameter(s, false) != null).ToList();

        if (all.Count == 0)
        {
            // This is recorded but doesn't fail the step. The cached invalid id makes MakeOpening
            // skip openings of this type.
            Problems.Add($"This project has no {t.Category} family with a width and height to start from, so the {t.Category}s weren't placed. Load one (Insert › Load Family) and import again.");
            return _types[t.Id] = ElementId.InvalidElementId;
        }

        string name = Clean(t.Name);

        // Width and height must each agree within half a millimetre.
        bool matches(FamilySymbol s) => System.Math.Abs(SizeParameter(s, true)!.AsDouble() - t.Width * Mm) < Mm / 2
                                        && System.Math.Abs(SizeParameter(s, false)!.AsDouble() - t.Height * Mm) < Mm / 2;

        var symbol = all.FirstOrDefault(s => s.Name == name && matches(s));   // a plan already built here keeps its type
        // Otherwise a new type is copied, so a type with the plan's name but another size is left
        // as it is.
        if (symbol == null)
        {
            // Start from the family most like the opening: a door with as many leaves, then a single flush door
            // or a fixed window.
            var template = all
                .OrderByDescending(s => door && (t.Leaves >= 2) == IsDoubleLeaf(s))
                .ThenByDescending(s => s.Family.Name.IndexOf(door ? "Single-Flush" : "Fixed", StringComparison.OrdinalIgnoreCase) >= 0)
                .ThenBy(s => s.Family.Name, System.StringComparer.Ordinal)
                .First();

            // Named after the plan's type, unique within its family.
            string fresh = UniqueName(name, n => template.Family.GetFamilySymbolIds().Any(id => _doc.GetElement(id).Name == n));
            // Duplicate makes a new type in the template's family, and the size and material
            // changes below apply only to it.
            symbol = (FamilySymbol)template.Duplicate(fresh);

            SizeParameter(symbol, true)!.Set(t.Width * Mm);
            SizeParameter(symbol, false)!.Set(t.Height * Mm);
            // Frame, then panel or glass, each go to the first matching writable material
            // parameter; a family without one keeps its own.
            SetMaterial(symbol, t.Frame, "Frame Material", "Frame");
            SetMaterial(symbol, t.Panel, door
                ? new[] { "Door Material", "Panel Material", "Leaf Material" }
                : new[] { "Glass", "Glass Material", "Glazing Material" });
            NewTypes.Add($"{fresh} ({t.Category}, from {template.Family.Name})");
        }
        // A type must be active before an instance of it is placed, and the regenerate makes the
        // activation take effect.
        if (!symbol.IsActive)
        {
            symbol.Activate();
            _doc.Regenerate();
        }
        return _types[t.Id] = symbol.Id;
    }

    /// <summary>Whether the family's name says it is a double one.</summary>
    internal static bool IsDoubleLeaf(FamilySymbol s) => s.Family.Name.IndexOf("double", StringComparison.OrdinalIgnoreCase) >= 0;

    /// <summary>The stair TYPE with the plan's riser and going, found in the project or copied.</summary>
    private ElementId StairsTypeFor(FpType t)
    {
        if (_types.TryGetValue(t.Id, out var found)) return found;

        var all = new FilteredElementCollector(_doc).OfClass(typeof(StairsType)).Cast<StairsType>().ToList();
        if (all.Count == 0)
        {
            Problems.Add("This project has no stair type to start from, so the stairs weren't built. Open a project made from one of Revit's templates and import again.");
            return _types[t.Id] = ElementId.InvalidElementId;
        }

        string name = Clean(t.Name);
        // Riser height and tread depth must each agree within half a millimetre.
        bool matches(StairsType s) => Math.Abs(s.MaxRiserHeight - t.Riser * Mm) < Mm / 2 && Math.Abs(s.MinTreadDepth - t.Tread * Mm) < Mm / 2;

        var stairs = all.FirstOrDefault(s => s.Name == name && matches(s));
        if (stairs == null)
        {
            // Cast-in-place types come first, then the first by ordinal name.
            var template = all.OrderByDescending(s => s.ConstructionMethod == StairsConstructionMethod.CastInPlace).ThenBy(s => s.Name, System.StringComparer.Ordinal).First();
            string fresh = UniqueName(name, n => all.Any(s => s.Name == n));
            stairs = (StairsType)template.Duplicate(fresh);
            stairs.MaxRiserHeight = t.Riser * Mm;
            stairs.MinTreadDepth = t.Tread * Mm;
            NewTypes.Add(fresh + " (stair, from " + template.Name + ")");
        }
        return _types[t.Id] = stairs.Id;
    }

    /// <summary>The railing TYPE with the plan's top-rail height, found in the project or copied.</summary>
    private ElementId RailingTypeFor(FpType t)
    {
        if (_types.TryGetValue(t.Id, out var found)) return found;

        var all = new FilteredElementCollector(_doc).OfClass(typeof(RailingType)).Cast<RailingType>().ToList();
        if (all.Count == 0)
        {
            Problems.Add("This project has no railing type to start from, so the railings weren't built. Open a project made from one of Revit's templates and import again.");
            return _types[t.Id] = ElementId.InvalidElementId;
        }
        string name = Clean(t.Name);

        // A type of the plan's name is reused only at the plan's height, so railings of two heights don't share it.
        var railing = all.FirstOrDefault(r => r.Name == name && Math.Abs(r.TopRailHeight - t.Height * Mm) < Mm / 2);
        if (railing == null)
        {
            // Copy a railing rather than a handrail, the one closest to the plan's height.
            var template = all
                .OrderByDescending(r => r.Name.IndexOf("handrail", StringComparison.OrdinalIgnoreCase) < 0)
                .ThenBy(r => Math.Abs(r.TopRailHeight - t.Height * Mm)).ThenBy(r => r.Name, System.StringComparer.Ordinal).First();

            // The name is made unique among all railing types; for example, "Guard" already used
            // at another height becomes "Guard (2)".
            string fresh = UniqueName(name, n => all.Any(x => x.Name == n));
            railing = (RailingType)template.Duplicate(fresh);
            railing.TopRailHeight = t.Height * Mm;
            NewTypes.Add(fresh + " (railing, from " + template.Name + ")");
        }
        return _types[t.Id] = railing.Id;
    }

    private void SetMaterial(FamilySymbol s, string? materialId, params string[] names)
    {
        if (materialId == null) return;
        foreach (var name in names)
        {
            var p = s.LookupParameter(name);
            // Parameters that are missing, read-only or not element-typed are passed over.
            if (p is not { IsReadOnly: false, StorageType: StorageType.ElementId }) continue;
            if (MaterialFor(materialId) is { } id && id != ElementId.InvalidElementId) p.Set(id);
            // Only the first usable parameter is tried. The loop returns even when the material
            // can't be resolved, leaving that parameter as it was.
            return;
        }
    }

    /// <summary>One plan element, built. All lengths in the plan are millimetres, and Revit wants feet.</summary>
    private Element? Make(FpElement e)
    {
        // Openings are dispatched before the level and type lookups, because MakeOpening reads its
        // own.
        if (e is FpOpening o) return MakeOpening(o);

        var level = _levels[e.Level];
        var type = _types[e.Type];
        // In feet. Floors and ceilings are drawn at the level and raised by their offset
        // parameters.
        double z = level.ProjectElevation;

        switch (e)
        {
            case FpWall w: return MakeWall(w, level, type);

            case FpFloor f:
            {
                // The outline is put into anticlockwise order before it becomes the floor's
                // boundary.
                var (loop, _) = PlanGeometry.Anticlockwise(f.Outline, null);
                var floor = Floor.Create(_doc, new List<CurveLoop> { Loop(loop, z) }, type, level.Id);
                floor.get_Parameter(BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM)?.Set(f.Offset * Mm);
                return floor;
            }

            case FpCeiling c:
            {
                var (loop, _) = PlanGeometry.Anticlockwise(c.Outline, null);
                var ceiling = Ceiling.Create(_doc, new List<CurveLoop> { Loop(loop, z) }, type, level.Id);
                ceiling.get_Parameter(BuiltInParameter.CEILING_HEIGHTABOVELEVEL_PARAM)?.Set(c.Height * Mm);
                return ceiling;
            }

            case FpRoof r: return MakeRoof(r, level, type);

            case FpRailing rl:
            {
                if (type == ElementId.InvalidElementId) return null;      // no railing type: leave it out
                var loop = new CurveLoop();                                // open, not a closed profile
                // One line is made per consecutive pair of points, so a path of three points gives
                // two segments and the last point isn't joined back to the first.
                for (int i = 0; i + 1 < rl.Path.Count; i++)
                    loop.Append(Line.CreateBound(At(rl.Path[i], z), At(rl.Path[i + 1], z)));
                var rail = Railing.Create(_doc, loop, type, level.Id);
                rail.get_Parameter(BuiltInParameter.STAIRS_RAILING_HEIGHT_OFFSET)?.Set(rl.BaseOffset * Mm);
                return rail;
            }
        }
        // Any other element type isn't built here and returns null.
        return null;
    }

    /// <summary>A stair with one run for every run in the plan's layout, and a landing between runs.</summary>
    private Stairs? MakeStair(FpStair s)
    {
        var type = _types[s.Type];
        if (type == ElementId.InvalidElementId) return null;

        var bottom = _levels[s.Level];
        var top = _levels[s.Top];
        // The layout supplies the riser count, the tread depth, the runs and the landings.
        var layout = PlanGeometry.StairLayout(_plan, s);

        // Runs and landings are made in a stairs edit scope, inside a transaction of their own.
        ElementId id;
        using (var scope = new StairsEditScope(_doc, "Plan stair"))
        {
            // Start creates the stairs element between the two levels and returns its id.
            id = scope.Start(bottom.Id, top.Id);
            using (var t = new Transaction(_doc, "Plan stair runs"))
            {
                var options = t.GetFailureHandlingOptions();
                options.SetFailuresPreprocessor(new FailureCollector(Warnings, Problems));
                options.SetClearAfterRollback(true);
                t.SetFailureHandlingOptions(options);
                t.Start();

                var stairs = (Stairs)_doc.GetElement(id);
                stairs.ChangeTypeId(type);
                stairs.DesiredRisersNumber = layout.Risers;
                stairs.ActualTreadDepth = layout.Tread * Mm;

                var runs = new List<StairsRun>();
                foreach (var run in layout.Runs)
                {
                    // Each run sits at the bottom level's elevation plus its own start height from
                    // the layout, converted from millimetres.
                    double z = bottom.ProjectElevation + run.Z0 * Mm;
                    var line = Line.CreateBound(At(run.Start, z), At(run.End, z));
                    // Runs are centred on their line, and each is given the plan's width.
                    var made = StairsRun.CreateStraightRun(_doc, id, line, StairsRunJustification.Center);
                    made.ActualRunWidth = s.Width * Mm;
                    runs.Add(made);
                }
                // Landing i joins runs i and i+1, so the layout's landings are read as one per gap
                // between runs.
                for (int i = 0; i < layout.Landings.Count; i++)
                {
                    // Revit makes the landing between two runs where it can; otherwise it is sketched from the plan's outline.
                    if (StairsLanding.CanCreateAutomaticLanding(_doc, runs[i].Id, runs[i + 1].Id))
                        StairsLanding.CreateAutomaticLanding(_doc, runs[i].Id, runs[i + 1].Id);
                    else
                        StairsLanding.CreateSketchedLanding(_doc, id, Loop(layout.Landings[i].Outline, 0), layout.Landings[i].Z * Mm);
                }

                // If the run transaction didn't commit, this returns before scope.Commit, leaving
                // the edit scope uncommitted.
                if (t.Commit() != TransactionStatus.Committed) return null;
            }

            // Failures raised while Revit finishes the stair are also gathered into Problems and
            // Warnings.
            scope.Commit(new FailureCollector(Warnings, Problems));
        }

        return _doc.GetElement(id) as Stairs;
    }

    /// <summary>A stair's railings: removed when the plan has none, otherwise made or given the plan's type.</summary>
    private void StairRailings(Stairs stairs, FpStair s)
    {
        var attached = stairs.GetAssociatedRailings().ToList();
        if (!s.HasRailings)
        {
            if (attached.Count > 0) _doc.Delete(attached);
            return;
        }

        var type = PlanDiff.StairRailingType(_plan, s);
        // With no railing type found, or one the project couldn't provide, existing railings are
        // left as they are.
        if (type == null || !_types.TryGetValue(type.Id, out var typeId) || typeId == ElementId.InvalidElementId) return;

        if (attached.Count == 0)
        {
            // With none attached, one railing is made on the treads.
            Railing.Create(_doc, stairs.Id, typeId, RailingPlacementPosition.Treads);
            return;
        }
        // Existing railings keep their place and only take the plan's type.
        foreach (var id in attached) _doc.GetElement(id).ChangeTypeId(typeId);
    }

    /// <summary>Paints a wall's sides or a floor's, ceiling's or roof's top or bottom faces as the plan says.</summary>
    private void Paint(Element made, FpElement e)
    {
        // Only host objects have side, top and bottom faces to paint.
        if (made is not HostObject host) return;

        foreach (var (key, value) in e.Paint)
        {
            var material = MaterialFor(value);
            if (material == ElementId.InvalidElementId) continue;

            // For a floor, ceiling or roof, the key "top" paints the top faces and any other key
            // paints the bottom faces.
            IList<Reference> faces;
            if (made is Wall wall && e is FpWall w)
            {
                // The plan's left or right side, matched to the side the wall faces in the model.
                var along = At(w.End, 0) - At(w.Start, 0);
                // The plan's left is the wall direction turned a quarter anticlockwise, so a wall
                // from (0,0) to (1000,0) has its left at (0,1).
                var left = new XYZ(-along.Y, along.X, 0);
                bool facesLeft = wall.Orientation.DotProduct(left) > 0;
                // The orientation points to the exterior, so when it points to the plan's left,
                // "left" takes the exterior side faces and any other key the interior ones;
                // otherwise the choice is reversed.
                bool interior = (key == "left") != facesLeft;
                faces = HostObjectUtils.GetSideFaces(host, interior ? ShellLayerType.Interior : ShellLayerType.Exterior);
            }
            else faces = key == "top" ? HostObjectUtils.GetTopFaces(host) : HostObjectUtils.GetBottomFaces(host);

            // Each face is painted separately. A key counts as failed only when no face took the
            // paint.
            var done = 0;
            foreach (var reference in faces)
            {
                if (made.GetGeometryObjectFromReference(reference) is not Face face) continue;
                try { _doc.Paint(made.Id, face, material); done++; }
                catch (Autodesk.Revit.Exceptions.ArgumentException) { }            // Revit refuses some faces
            }
            if (done == 0) Problems.Add($"The {key} face of the {e.Kind} {e.Id} couldn't be painted.");
        }
    }

    /// <summary>millimetres -> Revit point, at elevation <paramref name="z"/> feet</summary>
    private static XYZ At(double[] p, double z) => new(p[0] * Mm, p[1] * Mm, z);

    /// <summary>
    /// The loop closes by joining the last point to the first, so four points give four lines, the
    /// last running from point 3 back to point 0.
    /// </summary>
    private static CurveLoop Loop(IList<double[]> outline, double z)
    {
        var loop = new CurveLoop();
        for (int i = 0; i < outline.Count; i++)
            loop.Append(Line.CreateBound(At(outline[i], z), At(outline[(i + 1) % outline.Count], z)));
        return loop;
    }

    /// <summary>
    /// A wall of the plan's height, or, under a roof, up to the roof: straight when the roof is level along
    /// it, otherwise built from a profile that follows the roof.
    /// </summary>
    private Wall MakeWall(FpWall w, Level level, ElementId type)
    {
        double z = level.ProjectElevation;
        var line = Line.CreateBound(At(w.Start, z), At(w.End, z));
        // Null when no roof covers the wall.
        var roof = PlanGeometry.RoofOverWall(_plan, w);
        var where = _plan.Level(w.Level);
        // In plan millimetres, measured from the plan's datum rather than from the level.
        double baseZ = where.Elevation + w.BaseOffset;

        if (roof == null)
            return Wall.Create(_doc, line, type, level.Id, w.Height * Mm, w.BaseOffset * Mm, false, false);

        // The top is a list of (distance along the wall, height) pairs, both in millimetres.
        var top = PlanGeometry.WallTop(_plan, w, roof.Value.Item1, roof.Value.Item2);
        // A top that varies by less than 1 mm is treated as level, and the wall is at least 10 mm
        // tall. For example, a roof at 2700 mm over a base at 3000 mm gives a 10 mm wall.
        if (top.All(p => Math.Abs(p.Item2 - top[0].Item2) < 1))
            return Wall.Create(_doc, line, type, level.Id, Math.Max(10, top[0].Item2 - baseZ) * Mm, w.BaseOffset * Mm, false, false);

        double len = PlanGeometry.Dist(w.Start, w.End);
        var start = At(w.Start, 0);
        var dir = (At(w.End, 0) - start).Normalize();
        double lift = z - where.Elevation * Mm;     // the plan's 0 is the level it's drawn on
        // lift makes up the difference between the Revit level and the plan level, which LevelFor
        // allows to be up to 1 mm. A point at baseZ then lands exactly at the wall's base offset
        // above the level.
        XYZ AlongWall(double t, double zMm) => start + dir * (t * Mm) + new XYZ(0, 0, zMm * Mm + lift);

        // The profile runs along the base from start to end, then back along the top from end to
        // start, with each top point at least 10 mm above the base. For example, a 4000 mm wall
        // with base 0 and tops (0, 2500) and (4000, 3500) gives (0,0), (4000,0), (4000,3500),
        // (0,2500).
        var pts = new List<XYZ> { AlongWall(0, baseZ), AlongWall(len, baseZ) };
        for (int i = top.Count - 1; i >= 0; i--) pts.Add(AlongWall(top[i].Item1, Math.Max(baseZ + 10, top[i].Item2)));

        // A wall that rises to nothing makes a zero-length closing side, which Revit won't take.
        var curves = new List<Curve>();
        for (int i = 0; i < pts.Count; i++)
        {
            var (p, q) = (pts[i], pts[(i + 1) % pts.Count]);
            // Sides shorter than Revit's short-curve tolerance are dropped, so the previous side
            // runs straight to the next point.
            if (p.DistanceTo(q) > _doc.Application.ShortCurveTolerance) curves.Add(Line.CreateBound(p, q));
        }

        // For a wall running along +X, X cross Z gives (0, -1, 0).
        var normal = dir.CrossProduct(XYZ.BasisZ).Normalize();     // normal of the profile's plane
        return Wall.Create(_doc, curves, type, level.Id, false, normal);
    }

    /// <summary>A door or window, placed along its wall.</summary>
    private Element? MakeOpening(FpOpening o)
    {
        var type = _types[o.Type];
        if (type == ElementId.InvalidElementId) return null;

        var w = _plan.Wall(o.Wall);
        // The throw lets Run record this opening as a problem and carry on with the rest.
        if (!_walls.TryGetValue(o.Wall, out var wall) || wall is not Wall revitWall || !wall.IsValidObject)
            throw new InvalidOperationException("its wall wasn't built");

        var level = _levels[o.Level];
        double z = level.ProjectElevation;
        var wallDir = (At(w.End, z) - (At(w.Start, z))).Normalize();
        // o.At is measured from the wall's start, so At = 900 on a wall from (0,0) to (4000,0)
        // places the opening at (900,0).
        var at = At(w.Start, z) + (wallDir * (o.At * Mm));

        var symbol = (FamilySymbol)_doc.GetElement(type);
        // The instance is hosted by the wall and placed at the level.
        var made = _doc.Create.NewFamilyInstance(at, symbol, revitWall, level, StructuralType.NonStructural);

        // The sill is measured from the wall's base.
        made.get_Parameter(BuiltInParameter.INSTANCE_SILL_HEIGHT_PARAM)?.Set((w.BaseOffset + o.Sill) * Mm);

        // The opening is turned later, once every new element exists and the model has been
        // regenerated.
        _placed.Add((made, o));     // oriented once they are all there: see Orient()
        return made;
    }

    /// <summary>
    /// Which side a door opens to and which hand its leaf is hung on, toggled to the plan. A window is
    /// turned to face the way its wall faces.
    /// </summary>
    private void Orient(FamilyInstance made, FpOpening o)
    {
        var w = _plan.Wall(o.Wall);
        var wallDir = (At(w.End, 0) - At(w.Start, 0)).Normalize();
        // The wall's left in the plan, computed as in Paint.
        var wallNormal = new XYZ(-wallDir.Y, wallDir.X, 0);

        if (o.Kind == "door")
        {
            // A door faces the wall's left unless the plan flips it. It is flipped only when it
            // currently faces the other way and the family allows a flip.
            var facing = o.FlipFacing ? wallNormal.Negate() : wallNormal;
            if (made.FacingOrientation.DotProduct(facing) < 0 && made.CanFlipFacing) made.flipFacing();

            // The hand points back along the wall unless the plan flips it, with the same check
            // before flipping.
            var hand = o.FlipHand ? wallDir : wallDir.Negate();
            if (made.HandOrientation.DotProduct(hand) < 0 && made.CanFlipHand) made.flipHand();
        }
        else if (made.Host is Autodesk.Revit.DB.Wall hostWall
                 && made.FacingOrientation.DotProduct(hostWall.Orientation) < 0
                 && made.CanFlipFacing)
        {
            made.flipFacing();
        }
    }

    private FootPrintRoof MakeRoof(FpRoof r, Level level, ElementId type)
    {
        // The slopes stay paired with their edges after the outline is reordered.
        var (loop, slopes) = PlanGeometry.Anticlockwise(r.Outline, r.Slopes);
        double z = level.ProjectElevation;

        var profile = new CurveArray();
        for (int i = 0; i < loop.Count; i++)
            profile.Append(Line.CreateBound(At(loop[i], z), At(loop[(i + 1) % loop.Count], z)));

        var curves = new ModelCurveArray();
        var roof = _doc.Create.NewFootPrintRoof(profile, level, (RoofType)_doc.GetElement(type), out curves);

        // Each footprint edge takes the slope at the same index. Edges past the end of the list,
        // or with a slope of 0, don't define a slope.
        for (int i = 0; i < curves.Size; i++)
        {
            var mc = curves[i];
            double slope = i < slopes.Count ? slopes[i] : 0;
            roof.set_DefinesSlope(mc, slope > 0);
            // Degrees are converted to rise over run, so 45° gives 1.0 and 30° about 0.577.
            if (slope > 0) roof.set_SlopeAngle(mc, Math.Tan(slope * Math.PI / 180));
        }
        roof.get_Parameter(BuiltInParameter.ROOF_LEVEL_OFFSET_PARAM)?.Set(r.BaseOffset * Mm);
        return roof;
    }

    /// <summary>
    /// A name Revit accepts: the characters \:{}[]|;&lt;&gt;?`~ become dashes.
    /// </summary>
    private static string Clean(string name)
    {
        var sb = new StringBuilder();
        foreach (char c in (name ?? "").Trim())
            sb.Append("\\:{}[]|;<>?`~".IndexOf(c) >= 0 ? '-' : c);
        // An empty or all-blank name becomes "Plan"; for example, "A:B" becomes "A-B".
        return sb.Length == 0 ? "Plan" : sb.ToString();
    }

    internal static string UniqueName(string name, Func<string, bool> taken)
    {
        // Tries "name (2)", "name (3)" and so on until the test reports a name as free; the
        // caller's test decides what counts as taken.
        if (!taken(name)) return name;
        for (int n = 2; ; n++)
            if (!taken($"{name} ({n})")) return $"{name} ({n})";
    }

    public string Summary()
    {
        if (Created + Rebuilt + Removed == 0 && Problems.Count == 0)
            return "\"" + _plan.Name + "\" is already up to date in this project: nothing changed since the last import.";

        var sb = new StringBuilder($"Imported \"{_plan.Name}\": ");
        var parts = new List<string>();
        if (Created > 0) parts.Add($"{Created} new");
        if (Rebuilt > 0) parts.Add($"{Rebuilt} updated");
        if (Removed > 0) parts.Add($"{Removed} removed");
        if (Kept > 0) parts.Add($"{Kept} unchanged");
        // For example, 3 created and 5 kept give "Imported "House": 3 new, 5 unchanged."
        sb.Append(string.Join(", ", parts)).Append('.');

        var added = new List<string>();
        if (NewLevels.Count > 0) added.Add(NewLevels.Count == 1 ? "level " + NewLevels[0] : $"{NewLevels.Count} levels");
        if (NewTypes.Count > 0)   added.Add($"{NewTypes.Count} type{(NewTypes.Count == 1 ? "" : "s")}");
        if (NewMaterials.Count > 0) added.Add($"{NewMaterials.Count} material{(NewMaterials.Count == 1 ? "" : "s")}");
        if (added.Count > 0) sb.Append(" Added ").Append(string.Join(", ", added)).Append('.');

        // Only the first three problems are quoted here; the dialog's details list them all.
        if (Problems.Count > 0) sb.Append($" {Problems.Count} problem{(Problems.Count == 1 ? "" : "s")}: ").Append(string.Join(" ", Problems.Take(3)));
        return sb.ToString();
    }

    /// <summary>Everything the command does, returning a message for the dialog.</summary>
    internal static (bool Ok, string Message, List<string>? Details) Import(Document doc, string json)
    {
        if (doc is null || doc.IsFamilyDocument)
            return (false, "Open a project first: plans are imported into projects, not families.", null);
        if (doc.IsReadOnly) return (false, "This project is read-only.", null);

        FpPlan plan;
        // A parse error becomes the message, and no import is started.
        try { plan = FpPlan.Parse(json); }
        catch (FpPlanException ex) { return (false, ex.Message, null); }

        // Checker errors stop the import before the project is touched, and are returned as
        // details.
        var errors = FpChecker.Errors(plan);
        if (errors.Count > 0)
            return (false, $"The plan has {errors.Count} problem{(errors.Count == 1 ? "" : "s")} to fix in GaltelixSketch first (Menu › Check the plan).",
                errors.Select(e => e.Message).ToList());

        var importer = new PlanImporter(doc, plan);
        bool ok = importer.Run();
        // Problems come first, then Revit's warnings with a prefix, together forming the dialog's
        // details.
        var notes = importer.Problems.Concat(importer.Warnings.Select(w => "Revit warned: " + w)).ToList();
        if (!ok)
            return (false, $"\"{plan.Name}\" couldn't be imported, so nothing was changed. " + string.Join(" ", importer.Problems.Take(2)), notes);
        return (true, importer.Summary(), notes);
    }

    internal static void ShowResult((bool Ok, string Message, List<string>? Details) result)
    {
        var dialog = new TaskDialog(Title)
        {
            MainInstruction = result.Ok ? "Plan imported" : "The plan wasn't imported",
            MainContent = result.Message
        };
        if (result.Details is { Count: > 0 })
            dialog.ExpandedContent = string.Join("\n", result.Details.Take(30)) + (result.Details.Count > 30 ? $"\n…and {result.Details.Count - 30} more." : "");
        dialog.Show();
    }

    /// <summary>Collects Revit's warnings and errors during a step; an error rolls the step back.</summary>
    private sealed class FailureCollector(List<string> warnings, List<string> errors) : IFailuresPreprocessor
    {
        public FailureProcessingResult PreprocessFailures(FailuresAccessor a)
        {
            bool hard = false;
            foreach (var f in a.GetFailureMessages())
            {
                string text = f.GetDescriptionText();
                if (f.GetSeverity() == FailureSeverity.Warning)
                {
                    // Warnings are deduplicated by text, but errors are not.
                    if (!warnings.Contains(text)) warnings.Add(text);
                    // Warnings are noted and dismissed.
                    a.DeleteWarning(f);
                    continue;
                }
                errors.Add("Revit: " + text);
                hard = true;
            }
            // Any non-warning failure makes Revit roll back the transaction being committed.
            return hard ? FailureProcessingResult.ProceedWithRollBack : FailureProcessingResult.Continue;
        }
    }

    /// <summary>
    /// Thrown for problems that must stop a step; Step adds its message as it stands.
    /// </summary>
    private sealed class PlanImportException(string message) : Exception(message) { }
}
