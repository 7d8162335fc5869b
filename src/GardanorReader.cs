/*
 * Reads an open Revit family document into an FbDraft measured in millimetres, and fills three
 * lists of plain-English text: what each form became, what was left out and why, and further
 * notes. Read runs fixed steps in order, and later steps depend on earlier ones. The sample wall's
 * middle shifts every front-to-back position. Plane names are keyed by element id before
 * dimensions and locks look them up. The part boxes, form map and sketch-line owners built while
 * reading forms are how a lock finds the side of the part it touches. Empty parameter, plane and
 * dimension lists are set to null only at the very end.
 */
using Autodesk.Revit.DB;

namespace JalvoBex.Revit;

/// <summary>
/// Reads the open family document and returns the GardanorBuilder draft that would
/// rebuild it, along with notes on everything that had to be left out.
/// </summary>
internal sealed class GardanorReader
{
    /// <summary>
    /// Revit keeps lengths in feet internally, and one foot is exactly 304.8 mm, so every model
    /// coordinate is multiplied by this.
    /// </summary>
    private const double MmPerFoot = 304.8;
    /// <summary>
    /// In millimetres. When a spline or ellipse is broken into lines, a tessellated point closer
    /// than this to the last kept point takes that point's place instead of adding a new one.
    /// </summary>
    private const double ShortestPiece = 1.5;

    /// <summary>
    /// The family being read. The reader only queries it and never changes it.
    /// </summary>
    private readonly Document _doc;
    private readonly FbDraft _draft;
    /// <summary>
    /// The sample wall's middle along Y, in millimetres. Position subtracts it from every y
    /// coordinate and Unflat adds it back. It stays 0 unless ReadWall reads the wall.
    /// </summary>
    private double _wallMiddle;

    // Everything the reader recognised, so a constraint or dimension can be matched to
    // what it refers to by element id.
    private readonly Dictionary<ElementId, string> _planeNames = [];
    /// <summary>
    /// Form id to one box per part the form became. An extrusion whose sketch splits into several
    /// shapes gives several boxes.
    /// </summary>
    private readonly Dictionary<ElementId, List<PartBox>> _parts = [];
    /// <summary>
    /// Only forms that were read successfully end up here. Lock matching and IsRevolutionAxis look
    /// forms up in this map.
    /// </summary>
    private readonly Dictionary<ElementId, GenericForm> _forms = [];
    /// <summary>
    /// Scratch list that is cleared before each form. ReadExtrusion fills it only when the sketch
    /// splits, and ReadForms copies it out before the next form.
    /// </summary>
    readonly List<PartBox> _split = [];
    /// <summary>
    /// Sketch line id to the form that owns it, so a lock made on a sketch line can be traced to
    /// its part.
    /// </summary>
    private readonly Dictionary<ElementId, ElementId> _curveOwner = [];
    /// <summary>
    /// Part names already used, passed to FbRead.Unique so each new part name can be checked
    /// against them.
    /// </summary>
    private readonly HashSet<string> _partNames = [];
    /// <summary>
    /// Sketch ids already used across every view, including path and profile sketches.
    /// </summary>
    private readonly HashSet<string> _sketchIds = [];
    /// <summary>
    /// Stays InvalidElementId unless ReadWall finds a wall with readable faces. PlaneName compares
    /// references against it.
    /// </summary>
    private ElementId _wallId = ElementId.InvalidElementId;

    /// <summary>Each part's box in the draft's axes and millimetres, so a lock can tell
    /// which side of the part it touches.</summary>
    private sealed class PartBox
    {
        /// <summary>
        /// Set through the object initialiser in every place a PartBox is made.
        /// </summary>
        public FbPart Part = null!;
        /// <summary>
        /// Indexed 0 = x, 1 = y, 2 = z. It is null when the form had no bounding box, and ReadLock
        /// then skips the box.
        /// </summary>
        public double[]? Min;
        public double[]? Max;
    }

    /// <summary>The number of alignment locks carried into the draft.</summary>
    public int Locks { get; private set; }

    /// <summary>What each form that was read became.</summary>
    public readonly List<string> PartNotes = [];

    /// <summary>Why each thing the build will not bring came out.</summary>
    public readonly List<string> Skipped = [];

    /// <summary>Extra things worth knowing about the file.</summary>
    public readonly List<string> Notes = [];

    /// <summary>
    /// The draft is seeded here with empty lists so each Read step can add to them. A family with
    /// no category is treated as "Generic Models".
    /// </summary>
    public GardanorReader(Document family, string name)
    {
        _doc = family;
        _draft = new FbDraft
        {
            Format = "GardanorBuilder draft",
            Version = FbDraft.CurrentVersion,
            Name = name,
            Category = family.OwnerFamily?.FamilyCategory?.Name ?? "Generic Models",
            Units = "mm",
            Parameters = [],
            Planes = [],
            Dimensions = [],
            Views = new FbViews(),
            Parts = []
        };
    }

    /// <summary>
    /// Runs every step in order and returns the same draft object the constructor made.
    /// </summary>
    public FbDraft Read()
    {
        // Only a note is added. The category string is still kept in the draft as it is.
        if (!FbDraft.KnownCategories.Contains(_draft.Category))
            Notes.Add(
                $"The family's category is {_draft.Category}. GardanorBuilder has no template for it yet, " +
                "so Build family would make a Generic Model.");

        // A hosted draft measures front to back from the sample wall's middle, which ReadWall
        // works out next.
        if (_draft.IsHosted)
            Notes.Add(
                "Doors and windows sit in the template's sample wall. The draft keeps the wall's " +
                "thickness and measures front to back from its middle; Build family uses Revit's " +
                "own door or window template, whose wall and opening follow Width and Height.");

        // ReadParameters and ReadWall must run before ReadPlanes, because plane positions along y
        // subtract the wall middle. ReadForms must run before ReadDimensionsAndLocks, which needs
        // _parts, _forms and _curveOwner.
        ReadParameters();
        ReadWall();
        ReadPlanes();
        ReadForms();
        ReadDimensionsAndLocks();
        CountTheRest();

        // This runs after every step that adds to the lists, so a list emptied here is never added
        // to again.
        if (_draft.Parameters.Count == 0) _draft.Parameters = null;
        if (_draft.Planes.Count == 0) _draft.Planes = null;
        if (_draft.Dimensions.Count == 0) _draft.Dimensions = null;
        return _draft;
    }

    // ----------------------------------------------------------------------- parameters

    private void ReadParameters()
    {
        // Values are read only from the current type. Other types are mentioned only by count, in
        // a note at the end.
        var manager = _doc.FamilyManager;
        var type = manager.CurrentType;   // never null inside a Family document

        foreach (FamilyParameter fp in manager.GetParameters())
        {
            // The definition name is used both as the draft parameter's name and to match opening
            // parameters.
            var name = fp.Definition.Name;

            // Revit's own built-in parameters have no place as a user parameter in a
            // draft, except the opening's own.
            if (fp.Definition is InternalDefinition idef && idef.BuiltInParameter != BuiltInParameter.INVALID
                && !_draft.OpeningParameters.Contains(name))
                continue;

            // A parameter with exactly this name is never put in the draft and is not reported
            // either.
            if (name == "Gardanor License ID") continue;
            // KindOf gives null for any data type outside its seven kinds. The parameter is then
            // reported as skipped along with its type id.
            var kind = KindOf(fp.Definition.GetDataType());
            if (kind == null)
            {
                Skipped.Add($"Parameter '{name}': its type ({fp.Definition.GetDataType()?.TypeId ?? "unknown"}) isn't one a draft can hold.");
                continue;
            }

            var p = new FbParameter { Name = name, Kind = kind, Instance = fp.IsInstance };
            // The formula is carried as it stands. An empty or null formula leaves the field
            // unset.
            if (!string.IsNullOrEmpty(fp.Formula)) p.Formula = fp.Formula;

            // Read the stored value whenever the type has one, formula or not.
            if (type != null && type.HasValue(fp))
            {
                switch (kind)
                {
                    case "length":
                        // Internal feet become millimetres. For example, an internal value of 2.0
                        // becomes 609.6. A missing double reads as 0.
                        p.Value = FbRead.Round(UnitUtils.ConvertFromInternalUnits(type.AsDouble(fp) ?? 0, UnitTypeId.Millimeters));
                        break;
                    case "angle":
                        // Internal radians become degrees. For example, π/2 becomes 90.
                        p.Value = FbRead.Round(UnitUtils.ConvertFromInternalUnits(type.AsDouble(fp) ?? 0, UnitTypeId.Degrees));
                        break;
                    case "number":
                        // Unitless numbers are only rounded, with no conversion.
                        p.Value = FbRead.Round(type.AsDouble(fp) ?? 0);
                        break;
                    case "yesno":
                    case "integer":
                        // Yes/no values are stored by Revit as integers, so they share the integer
                        // path.
                        p.Value = type.AsInteger(fp) ?? 0;
                        break;
                    case "text":
                        p.Text = type.AsString(fp);
                        break;
                    case "material":
                        // The material is kept by name. If the id doesn't resolve to a Material,
                        // the text is null.
                        p.Text = (_doc.GetElement(type.AsElementId(fp)) as Material)?.Name;
                        break;
                }
            }

            _draft.Parameters.Add(p);
        }

        // Types.Size counts every type. More than one means the other types' values are lost.
        if (manager.Types.Size > 1)
            Notes.Add($"The family has {manager.Types.Size} types. The draft keeps the values of the current one, '{type?.Name}'.");
    }

    /// <summary>
    /// Maps a parameter's spec to the draft's kind string by exact comparison. A null spec, or any
    /// spec not listed, gives null.
    /// </summary>
    private static string? KindOf(ForgeTypeId? spec)
    {
        if (spec == null) return null;
        if (spec == SpecTypeId.Length) return "length";
        if (spec == SpecTypeId.Angle) return "angle";
        if (spec == SpecTypeId.Number) return "number";
        if (spec == SpecTypeId.Int.Integer) return "integer";
        if (spec == SpecTypeId.Boolean.YesNo) return "yesno";
        if (spec == SpecTypeId.String.Text) return "text";
        if (spec == SpecTypeId.Reference.Material) return "material";
        return null;
    }


    // ----------------------------------------------------------------------------- wall

    private void ReadWall()
    {
        // Only hosted drafts have a wall. Otherwise _wallMiddle stays 0 and positions are plain
        // model coordinates.
        if (!_draft.IsHosted) return;

        // A door or window template carries the Sample Wall it was made with. Its two
        // outside faces are the ends the planes "Wall Interior" and "Wall Exterior" were
        // named after, so their middle is where the draft measures front to back from.
        var wall = new FilteredElementCollector(_doc).OfClass(typeof(Wall)).Cast<Wall>().FirstOrDefault();
        var exterior = wall == null ? null : SideFace(wall, ShellLayerType.Exterior);
        var interior = wall == null ? null : SideFace(wall, ShellLayerType.Interior);
        // Both side faces must be planar, and the exterior face's normal must run along ±Y within
        // 1e-6. Otherwise the wall middle stays 0 and the wall id stays invalid.
        if (exterior == null || interior == null || Math.Abs(Math.Abs(exterior.FaceNormal.Y) - 1) > 1e-6)
        {
            Notes.Add("The sample wall couldn't be read, so the draft uses a 200 mm wall centred on the origin. Check the parts' depths.");
            return;
        }

        // Recorded so PlaneName can recognise dimension references to the wall's faces.
        _wallId = wall!.Id;
        // Example: an exterior face at Y = 0.5 ft and an interior face at Y = −0.156 ft give
        // (0.344 / 2) × 304.8 ≈ 52.4 mm as the middle.
        _wallMiddle = (exterior.Origin.Y + interior.Origin.Y) / 2 * MmPerFoot;
        // For the same faces, the thickness is |0.656| × 304.8 ≈ 199.9 mm, measured between the
        // two face origins along Y.
        _draft.Wall = new FbWall { Thickness = FbRead.Round(Math.Abs(exterior.Origin.Y - interior.Origin.Y) * MmPerFoot) };
        // A negative Y normal means the exterior points toward −Y, the opposite of the drafts'
        // convention.
        if (exterior.FaceNormal.Y < 0)
            Notes.Add(
                "In this family the wall's outside faces the front (−Y). Drafts have it at the back, " +
                "and Build family turns the wall that way, so check the parts' front and back.");
    }

    /// <summary>
    /// Takes the first side-face reference on that side. It returns null when there is none or the
    /// face isn't planar.
    /// </summary>
    private static PlanarFace? SideFace(Wall wall, ShellLayerType side)
    {
        var reference = HostObjectUtils.GetSideFaces(wall, side).FirstOrDefault();
        return reference == null ? null : wall.GetGeometryObjectFromReference(reference) as PlanarFace;
    }

    // --------------------------------------------------------------------------- planes

    private void ReadPlanes()
    {
        // Straight planes and levels are collected first so that FbRead.NamePlanes can name them
        // all together.
        var planes = new List<(ElementId id, string revitName, string axis, double position)>();
        var angled = new List<(ReferencePlane plane, string view)>();

        // Levels are always horizontal, so each becomes a z plane at its elevation in millimetres.
        foreach (Level level in new FilteredElementCollector(_doc).OfClass(typeof(Level)).Cast<Level>())
            planes.Add((level.Id, level.Name, "z", FbRead.Round(level.Elevation * MmPerFoot)));

        foreach (ReferencePlane plane in new FilteredElementCollector(_doc).OfClass(typeof(ReferencePlane)).Cast<ReferencePlane>())
        {
            var normal = plane.Normal;
            // A plane whose normal FbRead.AxisOf ties to one model axis is positioned by its
            // bubble end along that axis. Otherwise, if FbRead.StandsOn names a view for it, it is
            // kept as an angled plane. Anything else is reported as skipped.
            var axis = FbRead.AxisOf(normal.X, normal.Y, normal.Z);
            if (axis != null)
                planes.Add((plane.Id, plane.Name, axis, FbRead.Round(Position(plane.BubbleEnd, axis))));
            else if (FbRead.StandsOn(normal.X, normal.Y, normal.Z) is { } view)
                angled.Add((plane, view));
            else
                Skipped.Add($"Reference plane '{(string.IsNullOrEmpty(plane.Name) ? "(no name)" : plane.Name)}' " +
                            "leans two ways at once. Drafts only have planes that stand straight up from the front, side or top view.");
        }

        // Planes that share a position in one axis share one name, and a plane that sits
        // on a template plane takes the template plane's name.
        List<(string name, bool keep)> names = FbRead.NamePlanes(planes.Select(p => (p.revitName, p.axis, p.position)).ToList(), _draft.TemplatePlanes);
        var renamed = 0;
        // Every plane id gets a name, even when its plane isn't kept. A dimension on a coincident
        // duplicate then still resolves to the shared name.
        for (var i = 0; i < planes.Count; i++)
        {
            _planeNames[planes[i].id] = names[i].name;
            // Kept planes go into the draft. A dropped plane only counts as renamed when its
            // shared name differs from its own Revit name.
            if (names[i].keep)
                _draft.Planes.Add(new FbPlane { Name = names[i].name, Normal = planes[i].axis, Offset = planes[i].position });
            else if (names[i].name != planes[i].revitName)
                renamed++;
        }
        if (renamed > 0)
            Notes.Add($"{renamed} plane(s) sat exactly on another plane or on a template plane under another name, so they share its name in the draft.");
        // This runs after the straight planes are in the draft and before the used-name set is
        // built, so angled planes can't take an opening parameter's name.
        NameOpeningPlanes();

        // An angled reference plane is kept as the point its bubble end sits at in its view
        // and the angle its line makes there, in degrees.
        var used = new HashSet<string>(_draft.Planes.Select(p => p.Name).Concat(_draft.TemplatePlanes.Select(p => p.Name)));
        var anonymous = 0;
        foreach (var (plane, view) in angled)
        {
            // Both ends are flattened into the plane's own view. The bubble end becomes the stored
            // Through point.
            var b = Flat(view, plane.BubbleEnd);
            var f = Flat(view, plane.FreeEnd);
            // The angle comes from the direction running from the bubble end to the free end, in
            // view coordinates.
            var angle = FbRead.Round(FbRead.Degrees(f.U - b.U, f.V - b.V));
            // Only blank names use the counter, so unnamed planes become "Angled plane 1", "Angled
            // plane 2" and so on, in the order they were met.
            var name = FbRead.Unique(string.IsNullOrWhiteSpace(plane.Name) ? $"Angled plane {++anonymous}" : plane.Name, used);
            _planeNames[plane.Id] = name;
            _draft.Planes.Add(new FbPlane
            {
                Name = name,
                View = view,
                Through = [FbRead.Round(b.U), FbRead.Round(b.V)],
                Angle = angle
            });
        }

        // A plane that sits where an opening parameter puts one takes that parameter's
        // name, so dimensions and locks on it refer to it by that name.
        void NameOpeningPlanes()
        {
            // The offset is null when the opening parameter sits at its default. A plane is
            // matched by the same normal and an offset within 0.01 mm. The first match takes the
            // parameter's name.
            foreach (var (name, normal, offset, _) in _draft.OpeningPlanes())
            {
                if (offset == null || _draft.Planes.Any(p => p.Name == name)) continue;   // at its default, or already named
                var plane = _draft.Planes.FirstOrDefault(p => p.Normal == normal && Math.Abs(p.Offset - offset.Value) < 0.01);
                if (plane == null) continue;
                var old = plane.Name;
                plane.Name = name;
                // ToList takes a snapshot first, because assigning into _planeNames while
                // enumerating it would throw. Every id that carried the old name is moved to the
                // new one.
                foreach (var id in _planeNames.Where(kv => kv.Value == old).Select(kv => kv.Key).ToList())
                    _planeNames[id] = name;
            }
        }
    }

    /// <summary>A point's coordinate along a model axis.</summary>
    private static double Coordinate(XYZ p, string axis) => axis switch { "x" => p.X, "y" => p.Y, _ => p.Z };

    /// <summary>
    /// Position in millimetres, measuring front to back (y) from the wall's middle so a
    /// draft and a wall it hosts agree on where that is.
    /// </summary>
    private double Position(XYZ p, string axis)
        => Coordinate(p, axis) * MmPerFoot - (axis == "y" ? _wallMiddle : 0d);

    // ----------------------------------------------------------------------------- parts

    private void ReadForms()
    {
        // Counts every form met, including ones skipped, so "Form 3" in a message is the third
        // form in collector order.
        var count = 0;
        foreach (var form in new FilteredElementCollector(_doc).OfClass(typeof(GenericForm)).Cast<GenericForm>())
        {
            count++;
            // Free forms are left out before any name is taken for them.
            if (form is FreeFormElement)
            {
                Skipped.Add($"Form {count} is a free form (an imported or edited solid). Drafts can't hold those.");
                continue;
            }

            // The name is made unique against earlier parts, so two forms in one subcategory get
            // different names.
            var name = FbRead.Unique(NameOf(form), _partNames);
            // Solid is left null for a solid and set to false for a void.
            var part = new FbPart { Name = name, Solid = form.IsSolid ? null : false };

            var shapeNotes = new List<string>();
            // Records the reason and returns false, so the switch's fallback arm yields an unread
            // form that carries a message.
            bool Unreadable(string why)
            {
                shapeNotes.Add(why);
                return false;
            }

            // This must be cleared here. Otherwise boxes from an earlier split extrusion would be
            // attached to this form.
            _split.Clear();
            bool read;
            try
            {
                read = form switch
                {
                    Extrusion e => ReadExtrusion(e, part, shapeNotes),
                    Blend b => ReadBlend(b, part, shapeNotes),
                    Revolution r => ReadRevolution(r, part, shapeNotes),
                    Sweep s => ReadSweep(s, part, shapeNotes),
                    SweptBlend s => ReadSweptBlend(s, part, shapeNotes),
                    _ => Unreadable($"it is a {form.GetType().Name}, which drafts can't hold")
                };
            }
            catch (Exception ex) when (ex is Autodesk.Revit.Exceptions.ApplicationException or InvalidOperationException or ArgumentException)
            {
                shapeNotes.Add("Revit couldn't tell its shape: " + ex.Message);
                read = false;
            }

            // For example, a void extrusion named "Cut" gives "Cut (extrusion, void)".
            var how = $"{name} ({FormName(form)}{(form.IsSolid ? "" : ", void")})";
            if (!read)
            {
                Skipped.Add($"{how}: {string.Join("; ", shapeNotes)}");
                continue;
            }

            // A split extrusion uses its sketch-based boxes. Any other form gets one box from its
            // model bounding box.
            var parts = _split.Count > 0 ? _split.ToList() : [BoxOf(form, part)];
            foreach (var box in parts)
            {
                // Each part from a split gets the same material reading as its form.
                ReadMaterial(form, box.Part);
                _draft.Parts.Add(box.Part);
            }
            if (parts.Count > 1)
                shapeNotes.Add($"its sketch has {parts.Count} separate shapes, so it became {parts.Count} parts: " +
                               $"{string.Join(", ", parts.Select(b => b.Part.Name))}");
            ReadVisibility(form, name);
            // These three registrations are what ReadLock and ReadAngledLock use later to find a
            // part from a face or sketch line.
            _parts[form.Id] = parts;
            _forms[form.Id] = form;
            foreach (var id in form.GetDependentElements(new ElementClassFilter(typeof(CurveElement))))
                _curveOwner[id] = form.Id;
            // Every form that was read produces exactly one PartNotes line, however many parts it
            // became.
            PartNotes.Add(shapeNotes.Count == 0 ? how : how + ": " + string.Join("; ", shapeNotes));
        }
    }

    /// <summary>A part's name: the form's subcategory, or else the kind of form it is,
    /// with a capital.</summary>
    private string NameOf(GenericForm form)
    {
        // A non-blank subcategory name is used as it is. Otherwise the kind is capitalised, so
        // "swept blend" becomes "Swept blend".
        var subcategory = form.Subcategory?.Name;
        if (!string.IsNullOrWhiteSpace(subcategory)) return subcategory;
        var kind = FormName(form);
        return char.ToUpperInvariant(kind[0]) + kind[1..];
    }

    /// <summary>
    /// Lower-case kind names used both in notes and, through NameOf, as fallback part names.
    /// </summary>
    private static string FormName(GenericForm form) => form switch
    {
        Extrusion => "extrusion",
        Blend => "blend",
        Revolution => "revolution",
        Sweep => "sweep",
        SweptBlend => "swept blend",
        _ => "form"
    };

    private bool ReadExtrusion(Extrusion form, FbPart part, List<string> notes)
    {
        // The sketch plane decides the view. A slanted plane gets a note from ViewOf and the form
        // is left out.
        var plane = form.Sketch.SketchPlane.GetPlane();
        var view = ViewOf(plane, notes, "its sketch");
        if (view == null) return false;

        // Depth is the sketch plane's position along the view's own axis, with y measured from the
        // wall middle.
        var depth = Depth(view, plane.Origin);
        // The offsets run along the plane normal, so this sign turns them into view-axis
        // millimetres.
        var outward = Math.Sign(Coordinate(plane.Normal, AxisOfView(view)));
        // Example: a front-view sketch at depth 0 whose normal is −Y gives outward = −1.
        // StartOffset 0 and EndOffset 0.5 ft then give a = 0 and b = −152.4, so Start = −152.4 and
        // End = 0.
        var a = depth + outward * form.StartOffset * MmPerFoot;
        var b = depth + outward * form.EndOffset * MmPerFoot;

        // AddShapes returns null when the sketch has no closed loop. The note it leaves explains
        // why.
        var shapes = AddShapes(view, part.Name, Curves(form.Sketch), notes);
        if (shapes == null) return false;

        part.Form = "extrusion";
        part.Start = FbRead.Round(Math.Min(a, b));
        part.End = FbRead.Round(Math.Max(a, b));
        for (var i = 0; i < shapes.Count; i++)
        {
            // The first shape keeps the part itself. Each further shape gets a copy with a unique
            // name and the same extent.
            var p = i == 0 ? part : new FbPart
            {
                Name = FbRead.Unique(part.Name, _partNames),
                Form = part.Form, Solid = part.Solid, Start = part.Start, End = part.End
            };
            p.Profile = shapes[i].sketch;
            // Boxes go into _split only when there is more than one shape, so a single-shape
            // extrusion falls back to BoxOf.
            if (shapes.Count > 1) _split.Add(SketchBox(view, p, shapes[i].outline, part.Start.Value, part.End.Value));
        }
        notes.Add($"sketched in the {view} view at {FbRead.Round(depth)} mm, extruded from {part.Start} to {part.End} mm");
        return true;
    }

    /// <summary>
    /// What a split extrusion is measured at.
    /// </summary>
    private static PartBox SketchBox(string view, FbPart part, List<FbPoint> points, double start, double end)
    {
        // The outline's extent in the view is mapped onto model axes, and the extrusion's span
        // fills the view's depth axis. In the front view, u goes to x, v to z, and start to end to
        // y.
        var u0 = points.Min(p => p.U); var u1 = points.Max(p => p.U);
        var v0 = points.Min(p => p.V); var v1 = points.Max(p => p.V);
        return view switch
        {
            "front" => new PartBox { Part = part, Min = [u0, start, v0], Max = [u1, end, v1] },
            "side" => new PartBox { Part = part, Min = [start, u0, v0], Max = [end, u1, v1] },
            _ => new PartBox { Part = part, Min = [u0, v0, start], Max = [u1, v1, end] }
        };
    }

    /// <summary>The part's box, taken from the form's bounding box.</summary>
    private PartBox BoxOf(GenericForm form, FbPart part)
    {
        // A null view gives the model bounding box. Without one, the box has no Min or Max and
        // locks can't match it.
        var b = form.get_BoundingBox(null);
        if (b == null) return new PartBox { Part = part };
        return new PartBox
        {
            Part = part,
            Min = [Position(b.Min, "x"), Position(b.Min, "y"), Position(b.Min, "z")],
            Max = [Position(b.Max, "x"), Position(b.Max, "y"), Position(b.Max, "z")]
        };
    }

    private bool ReadBlend(Blend form, FbPart part, List<string> notes)
    {
        var bottomPlane = form.BottomSketch.SketchPlane.GetPlane();
        var view = ViewOf(bottomPlane, notes, "its base sketch");
        if (view == null) return false;

        // Like an extrusion, the blend's two offsets are measured along the base sketch's normal
        // from the base plane's depth.
        var depth = Depth(view, bottomPlane.Origin);
        var outward = Math.Sign(Coordinate(bottomPlane.Normal, AxisOfView(view)));
        var a = depth + outward * form.BottomOffset * MmPerFoot;
        var b = depth + outward * form.TopOffset * MmPerFoot;

        // Each sketch of a blend is held to a single loop.
        var bottom = AddLoops(view, part.Name, "-base", Curves(form.BottomSketch), notes, singleLoop: true);
        var top = AddLoops(view, part.Name, "-top", Curves(form.TopSketch), notes, singleLoop: true);
        if (bottom == null || top == null) return false;

        part.Form = "blend";
        // The draft's Profile is always the base, so put in whichever sits lower.
        if (a > b) (bottom, top, a, b) = (top, bottom, b, a);
        part.Profile = bottom;
        part.EndProfile = top;
        part.Start = FbRead.Round(a);
        part.End = FbRead.Round(b);
        notes.Add($"blends in the {view} view from {part.Start} to {part.End} mm");
        return true;
    }

    private bool ReadRevolution(Revolution form, FbPart part, List<string> notes)
    {
        var plane = form.Sketch.SketchPlane.GetPlane();
        var view = ViewOf(plane, notes, "its sketch");
        if (view == null) return false;

        // The sketch plane's depth becomes the part's At value. A rounded 0 is left unset.
        var depth = Depth(view, plane.Origin);
        var sketch = AddLoops(view, part.Name, "", Curves(form.Sketch), notes);
        if (sketch == null) return false;

        // The axis must be a straight line. Anything else, or no axis at all, leaves the form out.
        if (form.Axis?.GeometryCurve is not Line axis)
        {
            notes.Add("its axis couldn't be read");
            return false;
        }

        part.Form = "revolution";
        part.Profile = sketch;
        part.At = FbRead.Round(depth) == 0 ? null : FbRead.Round(depth);
        // The axis ends are flattened into the same view as the profile, so both share one 2D
        // frame.
        var from = Flat(view, axis.GetEndPoint(0));
        var to = Flat(view, axis.GetEndPoint(1));
        part.Axis = new FbAxis { From = [FbRead.Round(from.U), FbRead.Round(from.V)], To = [FbRead.Round(to.U), FbRead.Round(to.V)] };
        // Radians become degrees. Start is stored only when it isn't 0, and End only when it isn't
        // 360, so a default full turn stores neither.
        var start = FbRead.Round(form.StartAngle * 180 / Math.PI);
        var end = FbRead.Round(form.EndAngle * 180 / Math.PI);
        if (start != 0) part.StartAngle = start;
        if (end != 360) part.EndAngle = end;
        // A span of at least 359.99° counts as a full turn. For example, 0 to 360 is full, while 0
        // to 180 is not.
        var full = Math.Abs(end - start) >= 359.99;

        // A sketch plane facing the other way turns the part the other way round. A full
        // circuit looks the same either way.
        if (!full && Coordinate(plane.Normal, AxisOfView(view)) < 0)
            notes.Add("its sketch plane faces the other way, so check which way the part turns");
        notes.Add($"sketched in the {view} view at {FbRead.Round(depth)} mm, turned {(full ? "all the way round" : $"from {start}° to {end}°")}");
        return true;
    }

    private bool ReadSweep(Sweep form, FbPart part, List<string> notes)
    {
        // A sweep's path may be picked edges and its cross-section a profile family; a
        // draft holds only sketches, so either leaves the part out.
        if (form.PathSketch == null)
        {
            notes.Add("its path is made of picked 3D edges, not a sketch");
            return false;
        }
        if (form.ProfileSketch == null)
        {
            notes.Add("its cross-section is a profile family, not a sketch");
            return false;
        }

        // The path is read first, because each cross-section is measured from the path end it sits
        // nearest.
        if (!ReadPath(form.PathSketch, part, notes, out var ends, out var view)) return false;

        var plane = form.ProfileSketch.SketchPlane.GetPlane();
        // Nearest picks the path end closest to the profile's plane, measured along that plane's
        // normal.
        var start = Nearest(ends, plane);
        var profile = AddProfile(part.Name, "-section", Curves(form.ProfileSketch), plane, start, notes);
        if (profile == null) return false;

        // The draft builds from the end the path is drawn from, so the path is turned
        // round when the cross-section sits at its far end.
        if (ends.Count > 0 && start.DistanceTo(ends[0]) > 1e-6)
            ReversePath(part);

        part.Form = "sweep";
        part.Profile = profile;
        notes.Add($"path sketched in the {view} view; cross-section read relative to the path's start " +
                  "(check which way it faces)");
        return true;
    }

    private bool ReadSweptBlend(SweptBlend form, FbPart part, List<string> notes)
    {
        if (form.BottomSketch == null || form.TopSketch == null)
        {
            notes.Add("one of its cross-sections is a profile family, not a sketch");
            return false;
        }

        if (!ReadPath(form.PathSketch, part, notes, out var ends, out var view)) return false;
        // After ReadPath has stored the path sketch, it is looked up again to count its segments.
        // Anything other than exactly one segment leaves the part out.
        if (part.Path is { } path)
        {
            var sketch = _draft.Sketch(path);
            if (sketch == null || sketch.Path?.Count != 1)
            {
                notes.Add("its path has more than one line or arc; a draft's swept blend follows one");
                return false;
            }
        }

        var bottomPlane = form.BottomSketch.SketchPlane.GetPlane();
        var topPlane = form.TopSketch.SketchPlane.GetPlane();
        // The start and end sections are matched separately, each to the path end nearest its own
        // plane.
        var start = Nearest(ends, bottomPlane);
        var end = Nearest(ends, topPlane);
        var bottom = AddProfile(part.Name, "-start", Curves(form.BottomSketch), bottomPlane, start, notes);
        var top = AddProfile(part.Name, "-end", Curves(form.TopSketch), topPlane, end, notes);
        if (bottom == null || top == null) return false;

        // As for the sweep, the path is turned round when the start cross-section sits
        // at its far end.
        if (ends.Count > 0 && start.DistanceTo(ends[0]) > 1e-6)
            ReversePath(part);

        part.Form = "sweptblend";
        part.Profile = bottom;
        part.EndProfile = top;
        notes.Add($"path sketched in the {view} view; cross-sections read relative to the path's ends " +
                  "(check which way they face)");
        return true;
    }

    /// <summary>
    /// Reads a path sketch into the draft's sketches and returns its two ends in model
    /// feet, so the cross-sections can be matched to them. <see cref="ReversePath"/>
    /// turns the stored order round when needed.
    /// </summary>
    private bool ReadPath(Sketch? sketch, FbPart part, List<string> notes, out List<XYZ> ends, out string? view)
    {
        // Both outs are set first, so every failure return leaves an empty list and, where no view
        // was found, a null view.
        ends = [];
        view = null;
        if (sketch == null)
        {
            notes.Add("its path couldn't be read");
            return false;
        }

        var plane = sketch.SketchPlane.GetPlane();
        view = ViewOf(plane, notes, "its path");
        if (view == null) return false;

        var depth = Depth(view, plane.Origin);
        // An out parameter can't be used inside a lambda in C#, so the view is copied into a local
        // first.
        var v = view;
        var pieces = FbRead.Path(Pieces(Curves(sketch),
            p => Flat(v, p), notes), null);
        if (pieces == null)
        {
            notes.Add("its path isn't one connected line (it branches, has gaps or is closed)");
            return false;
        }

        // The path sketch id is the part's slug plus "-path", made unique against every sketch id
        // used so far.
        var id = FbRead.Unique(FbRead.Slug(part.Name) + "-path", _sketchIds);
        SketchesOf(view).Add(new FbSketch { Id = id, Path = pieces.Select(p => p.Segment()).ToList() });
        part.Path = new FbSketchRef { View = view, Sketch = id };
        // The path plane's depth is stored on the part, and a rounded 0 is left unset, just as for
        // a revolution.
        part.At = FbRead.Round(depth) == 0 ? null : FbRead.Round(depth);

        // The first piece's start and the last piece's end are turned back into model feet, so
        // they can be compared with sketch planes in Nearest.
        ends.Add(Unflat(view, pieces[0].A, depth));
        ends.Add(Unflat(view, pieces[^1].B, depth));
        return true;
    }

    /// <summary>
    /// Turns the stored path round, each segment drawn from its other end.
    /// </summary>
    private void ReversePath(FbPart part)
    {
        // Reverses both the order of the segments and each segment's direction, so lines A→B then
        // B→C become C→B then B→A. An arc keeps its middle point.
        var sketch = _draft.Sketch(part.Path)!;
        sketch.Path = sketch.Path!.AsEnumerable().Reverse().Select(s => s.Type == "arc"
            ? FbSegment.Arc(s.To![0], s.To[1], s.Mid![0], s.Mid[1], s.From![0], s.From[1])
            : FbSegment.Line(s.To![0], s.To[1], s.From![0], s.From[1])).ToList();
    }

    /// <summary>
    /// An empty list gives null from FirstOrDefault, and the plane's own origin is used instead.
    /// </summary>
    private static XYZ Nearest(List<XYZ> points, Plane plane)
        => points.OrderBy(p => Math.Abs((p - plane.Origin).DotProduct(plane.Normal))).FirstOrDefault() ?? plane.Origin;

    /// <summary>
    /// A cross-section read on its own sketch plane, measured from the point of the path
    /// it sits at.
    /// </summary>
    private FbSketchRef? AddProfile(string partName, string suffix, IEnumerable<Curve> curves,
        Plane plane, XYZ origin, List<string> notes)
    {
        // Projects a point's offset from the path point onto the plane's X and Y directions, in
        // millimetres. For example, 0.1 ft along XVec gives U = 30.48.
        FbPoint Across(XYZ p) { var v = p - origin; return new FbPoint(v.DotProduct(plane.XVec) * MmPerFoot, v.DotProduct(plane.YVec) * MmPerFoot); }
        // The "profile" view name sends these sketches to Views.Profile through SketchesOf's
        // fallback arm.
        return AddLoops("profile", partName, suffix, curves, notes,
            singleLoop: false,
            local: Across);
    }

    /// <summary>
    /// Reads a sketch's closed loops into a new sketch in the given view.
    /// </summary>
    private FbSketchRef? AddLoops(string view, string partName, string suffix, IEnumerable<Curve> curves,
        List<string> notes, bool singleLoop = false, Func<XYZ, FbPoint>? local = null)
    {
        // Unless a local projection is given, points are flattened into the named view. Lines that
        // don't close a loop are only counted.
        var loops = FbRead.Loops(Pieces(curves, local ?? (p => Flat(view, p)), notes), out var dangling);
        if (dangling > 0)
            notes.Add($"{dangling} sketch line(s) that don't close a loop were left out");
        if (loops.Count == 0)
        {
            notes.Add("its sketch has no closed loop");
            return null;
        }
        // When only one loop is allowed, the first loop FbRead.Loops returned is the one kept.
        if (singleLoop && loops.Count > 1)
        {
            notes.Add($"its sketch has {loops.Count} loops; only the biggest was kept");
            loops = loops.Take(1).ToList();
        }
        // The sketch id starts from the part's slug plus a suffix such as "-base" or "-top".
        // AddSketch makes it unique.
        return AddSketch(view, FbRead.Slug(partName) + suffix, loops);
    }

    /// <summary>
    /// Reads an extrusion's sketch as it was drawn: what remains comes back once per
    /// shape, with the outline it was drawn around.
    /// </summary>
    private List<(FbSketchRef sketch, List<FbPoint> outline)>? AddShapes(string view, string partName,
        IEnumerable<Curve> curves, List<string> notes)
    {
        // Same loop reading as AddLoops, except that every loop is kept so FbRead.Shapes can group
        // them.
        var loops = FbRead.Loops(Pieces(curves, p => Flat(view, p), notes), out var dangling);
        if (dangling > 0)
            notes.Add($"{dangling} sketch line(s) that don't close a loop were left out");
        if (loops.Count == 0)
        {
            notes.Add("its sketch has no closed loop");
            return null;
        }
        var slug = FbRead.Slug(partName);
        // The first shape's sketch id is the bare slug and later ones get "-2", "-3" and so on.
        // Each outline comes from the shape's first loop.
        return FbRead.Shapes(loops)
            .Select((shape, i) => (AddSketch(view, i == 0 ? slug : $"{slug}-{i + 1}", shape), FbRead.Outline(shape[0])))
            .ToList();
    }

    private FbSketchRef AddSketch(string view, string id, List<List<FbReadPiece>> loops)
    {
        // Ids are unique across every view, so a reference made from the view and id can't be
        // ambiguous.
        id = FbRead.Unique(id, _sketchIds);
        SketchesOf(view).Add(new FbSketch
        {
            Id = id,
            Loops = loops.Select(l => new FbLoop { Segments = l.Select(p => p.Segment()).ToList() }).ToList()
        });
        return new FbSketchRef { View = view, Sketch = id };
    }

    /// <summary>
    /// Creates the view and its sketch list the first time they are needed. Any name other than
    /// front, side or top goes to the Profile view.
    /// </summary>
    private List<FbSketch> SketchesOf(string view) => (view switch
    {
        "front" => _draft.Views.Front ??= new FbView(),
        "side" => _draft.Views.Side ??= new FbView(),
        "top" => _draft.Views.Top ??= new FbView(),
        _ => _draft.Views.Profile ??= new FbView()
    }).Sketches ??= [];

    /// <summary>
    /// Every curve in the sketch, loop by loop.
    /// </summary>
    private static IEnumerable<Curve> Curves(Sketch? sketch)
    {
        // A missing sketch or profile yields no curves, so callers then report that there is no
        // closed loop.
        if (sketch?.Profile == null) yield break;
        foreach (CurveArray loop in sketch.Profile)
            foreach (Curve c in loop)
                yield return c;
    }

    /// <summary>
    /// Each piece of a sketch, lines, arcs and circles kept as what they were drawn as,
    /// each taken flat onto its plane. Anything that isn't one of those is an ellipse or a
    /// spline, which the draft has no kind for, so it is broken into short lines.
    /// </summary>
    private static List<FbReadPiece> Pieces(IEnumerable<Curve> curves, Func<XYZ, FbPoint> flat, List<string> notes)
    {
        // Each curve maps to one piece, except a spline or ellipse, which maps to many lines.
        var pieces = new List<FbReadPiece>();
        var broken = 0;
        foreach (var curve in curves)
        {
            switch (curve)
            {
                case Line line:
                    pieces.Add(FbReadPiece.Line(flat(line.GetEndPoint(0)), flat(line.GetEndPoint(1))));
                    break;

                // An unbound arc is a full circle. It has no end points, so it is kept as a centre
                // and a radius in millimetres.
                case Arc arc when !arc.IsBound:
                    // A whole circle keeps its centre and size.
                    pieces.Add(FbReadPiece.Circle(flat(arc.Center), arc.Radius * MmPerFoot));
                    break;

                case Arc arc:
                    // A bound arc is kept as start, middle and end. The middle is found by
                    // evaluating at normalised parameter 0.5.
                    pieces.Add(FbReadPiece.Arc(flat(arc.GetEndPoint(0)), flat(arc.Evaluate(0.5, true)), flat(arc.GetEndPoint(1))));
                    break;

                default:
                    broken++;
                    var points = new List<FbPoint>();
                    foreach (var p in curve.Tessellate())
                    {
                        var q = flat(p);
                        // A point that is at least ShortestPiece from the last kept point is
                        // added. A closer one replaces the last kept point.
                        if (points.Count == 0 || points[^1].DistanceTo(q) >= ShortestPiece) points.Add(q);
                        else points[^1] = q;
                    }
                    // Consecutive kept points become straight pieces, so n points give n − 1
                    // lines.
                    for (var i = 1; i < points.Count; i++) pieces.Add(FbReadPiece.Line(points[i - 1], points[i]));
                    break;
            }
        }
        if (broken > 0)
            notes.Add($"{broken} spline or ellipse curve(s) were turned into short straight lines");
        return pieces;
    }

    // ---------------------------------------------------------------------------- views

    /// <summary>The view a plane stands in, or null if it is slanted.</summary>
    private string? ViewOf(Plane plane, List<string> notes, string what)
    {
        // FbRead.ViewOf decides from the normal alone. A null result gets a note naming what was
        // on the slanted plane.
        var view = FbRead.ViewOf(plane.Normal.X, plane.Normal.Y, plane.Normal.Z);
        if (view == null) notes.Add($"{what} is on a slanted plane; drafts only have front, side and top views");
        return view;
    }

    /// <summary>The model axis a view looks along.</summary>
    private static string AxisOfView(string view) => view switch { "front" => "y", "side" => "x", _ => "z" };

    /// <summary>Model feet taken flat onto their view's plane, in millimetres.</summary>
    private FbPoint Flat(string view, XYZ p)
        => FbRead.Flatten(view, Position(p, "x"), Position(p, "y"), Position(p, "z"), out _);

    /// <summary>
    /// Flattens with the same positions as Flat, but keeps only the depth along the view's axis.
    /// </summary>
    private double Depth(string view, XYZ p)
    {
        FbRead.Flatten(view, Position(p, "x"), Position(p, "y"), Position(p, "z"), out var depth);
        return depth;
    }

    /// <summary>Back from a view's plane to a model position in feet.</summary>
    private XYZ Unflat(string view, FbPoint p, double depth)
    {
        // Reverses Position: the wall middle is added back on y, and then millimetres are divided
        // back into feet. For example, front view U = 100, V = 200 and depth 50 with a middle of 0
        // gives (100, 50, 200) / 304.8 ft.
        var centre = new XYZ(0, _wallMiddle, 0);
        return view switch
        {
            "front" => (new XYZ(p.U, depth, p.V) + centre) / MmPerFoot,
            "side" => (new XYZ(depth, p.U, p.V) + centre) / MmPerFoot,
            _ => (new XYZ(p.U, p.V, depth) + centre) / MmPerFoot
        };
    }

    // ------------------------------------------------------------------------ materials

    private void ReadMaterial(GenericForm form, FbPart part)
    {
        // Voids get no material.
        if (!form.IsSolid) return;

        var p = form.get_Parameter(BuiltInParameter.MATERIAL_ID_PARAM);
        if (p == null) return;

        // A material driven by a family parameter is recorded by the parameter's name and takes
        // the place of the fixed material.
        var driver = _doc.FamilyManager.GetAssociatedFamilyParameter(p);
        if (driver != null)
        {
            part.MaterialParameter = driver.Definition.Name;
            return;
        }

        // Otherwise a fixed Material is kept by its name. Any other element, or none, leaves the
        // part without a material.
        if (_doc.GetElement(p.AsElementId()) is Material m)
            part.Material = m.Name;
    }

    private void ReadVisibility(GenericForm form, string name)
    {
        // Visibility driven by a parameter is only reported. The part itself is still put in the
        // draft.
        var p = form.get_Parameter(BuiltInParameter.IS_VISIBLE_PARAM);
        if (p != null && _doc.FamilyManager.GetAssociatedFamilyParameter(p) is { } driver)
            Notes.Add($"{name} is shown or hidden by the parameter '{driver.Definition.Name}'. Drafts can't do that yet.");
    }

    // ---------------------------------------------------------------- dimensions & locks

    private void ReadDimensionsAndLocks()
    {
        // skipped counts dimensions that were reported, and locksLeftOut counts alignment locks that
        // weren't carried. Each gets one summary note.
        var skipped = 0;
        var locksLeftOut = 0;

        foreach (var dim in new FilteredElementCollector(_doc).OfClass(typeof(Dimension)).Cast<Dimension>())
        {
            // The references are in the dimension's own order, which becomes the order of the
            // draft's planes.
            var refs = dim.References.Cast<Reference>().ToList();

            // An alignment lock between two references becomes a lock on a part when one
            // of them is a plane; any other is left out and counted.
            if (dim.Category?.BuiltInCategory == BuiltInCategory.OST_Constraints)
            {
                // Only a lock with exactly two references can be carried. Carried locks raise the
                // public Locks count.
                if (refs.Count == 2 && ReadLock(refs[0], refs[1])) Locks++;
                else locksLeftOut++;
                continue;
            }

            // Read once, so that both the angular and linear branches below can mention or keep
            // the label.
            var label = LabelOf(dim);

            // An angular dimension between two planes, one of them angled, is kept when it
            // carries a label.
            if (dim.DimensionShape == DimensionShape.Angular && refs.Count == 2)
            {
                var pair = refs.Select(PlaneName).ToList();
                // Both references must name different planes and at least one of them must be
                // angled. Without a label such a dimension is dropped silently, without being
                // counted.
                if (pair.All(n => n != null) && pair[0] != pair[1] && pair.Any(n => _draft.Plane(n)!.IsAngled))
                {
                    if (label != null) _draft.Dimensions.Add(new FbDimension { Planes = pair, Label = label });
                    continue;
                }
            }

            // Angular, diameter, arc length and point-to-point dimensions measure something
            // else, and a draft's dimensions are straight lines between two planes.
            if (dim.DimensionShape != DimensionShape.Linear)
            {
                // Any shape other than linear that reaches here is counted and listed, whether or
                // not it has a label.
                skipped++;
                Skipped.Add($"A {dim.DimensionShape.ToString().ToLowerInvariant()} dimension" +
                            (label != null ? $" labelled '{label}'" : "") +
                            ": drafts only have straight dimensions between planes.");
                continue;
            }

            // PlaneName gives null for a reference to an edge or a face of a form, which sends the
            // dimension to the skipped branch below.
            var planes = refs.Select(PlaneName).ToList();
            if (planes.Count < 2 || planes.Any(p => p == null))
            {
                skipped++;
                if (label != null)
                    Skipped.Add($"The dimension labelled '{label}' measures to a shape's edge or face, " +
                                "not between reference planes. Drafts only dimension planes.");
                continue;
            }

            // The same plane twice says the same thing twice.
            planes = planes.Where((p, i) => i == 0 || p != planes[i - 1]).ToList();
            // Only neighbouring repeats are removed, so [A, A, B] becomes [A, B]. A dimension left
            // with one plane says nothing and is dropped.
            if (planes.Count < 2) continue;

            var equal = false;
            // Equality is only asked of multi-segment dimensions. If Revit refuses to answer,
            // equal stays false.
            try { equal = dim.NumberOfSegments > 1 && dim.AreSegmentsEqual; } catch (Autodesk.Revit.Exceptions.InvalidOperationException) { }
            // An unlabelled dimension whose segments aren't equal is dropped without a note.
            if (label == null && !equal) continue;   // a measurement nothing states, left to build itself from the planes

            // Equal is stored even when a label is also present.
            _draft.Dimensions.Add(new FbDimension { Planes = planes, Label = label, Equal = equal });
        }

        if (skipped > 0) Notes.Add($"{skipped} dimension(s) couldn't be put in the draft (see above).");
        if (locksLeftOut > 0) Notes.Add($"{locksLeftOut} lock(s) between other things (plane to plane, or to a curved face or an inner sketch line) were left out.");
    }

    /// <summary>The name of the parameter a dimension is labelled with, if any.</summary>
    private static string? LabelOf(Dimension dim)
    {
        // Revit throws for dimensions that can't carry a label, and that case counts as having no
        // label.
        try { return dim.FamilyLabel?.Definition?.Name; }
        catch (Autodesk.Revit.Exceptions.InvalidOperationException) { return null; }
    }

    /// <summary>The name of the plane a reference points at: a reference plane or level,
    /// or one of the sample wall's two faces.</summary>
    private string? PlaneName(Reference reference)
    {
        // Reference planes and levels resolve through the names given in ReadPlanes, including
        // shared names for duplicates.
        if (_planeNames.TryGetValue(reference.ElementId, out var name)) return name;
        // A face of the sample wall counts only when it faces ±Y. A face on the +Y side of the
        // wall middle is "Wall Exterior", and one on the other side is "Wall Interior".
        if (reference.ElementId == _wallId && _doc.GetElement(_wallId)?.GetGeometryObjectFromReference(reference) is PlanarFace face
            && Math.Abs(Math.Abs(face.FaceNormal.Y) - 1) < 1e-6)
            return Position(face.Origin, "y") > 0 ? "Wall Exterior" : "Wall Interior";
        return null;
    }

    /// <summary>
    /// An alignment lock between a plane and a part's face or sketch line becomes a lock
    /// on the side of the part that sits on that plane.
    /// </summary>
    private bool ReadLock(Reference a, Reference b)
    {
        // The plane reference may come in either position. If only b is a plane, the references
        // are swapped so that a is the plane and b is the part.
        var plane = PlaneName(a);
        if (plane == null)
        {
            plane = PlaneName(b);
            if (plane == null) return false;
            (a, b) = (b, a);
        }

        // A lock to an angled plane takes its own path, because an angled plane has no single
        // axis.
        if (_draft.Plane(plane!)?.IsAngled == true) return ReadAngledLock(plane!, b);

        // A straight plane's normal axis picks which coordinate is compared with the part boxes.
        var axis = PlaneAxis(plane!);
        if (axis == null) return false;

        // Which form it is on, and where along the plane's axis the face or line sits.
        var id = b.ElementId;
        string? face = null;
        double position;
        if (_forms.TryGetValue(id, out var form))
        {
            // A face lock needs a planar face. FbRead.SideOf names the side its normal points to,
            // and the face origin gives the position along the axis.
            if (form.GetGeometryObjectFromReference(b) is not PlanarFace f) return false;
            face = FbRead.SideOf(f.FaceNormal.X, f.FaceNormal.Y, f.FaceNormal.Z);
            position = Position(f.Origin, axis);
        }
        else if (_curveOwner.TryGetValue(id, out var owner) && _forms.ContainsKey(owner)
            && _doc.GetElement(b.ElementId) is CurveElement curve
            && curve.GeometryCurve is Line line)
        {
            // A sketch line counts only if both of its ends sit at the same coordinate within 0.01
            // mm, which means the line lies along the plane.
            position = Position(line.GetEndPoint(0), axis);
            if (Math.Abs(position - Position(line.GetEndPoint(1), axis)) > 0.01) return false;
            id = owner;
        }
        else return false;

        // A face must point along the plane's axis. For example, a top face locked to an x plane
        // is rejected.
        if (face != null && FbConstraint.AxisOf(face) != axis) return false;
        // The axis becomes an index into Min and Max: x is 0, y is 1 and z is 2.
        var n = axis == "x" ? 0 : axis == "y" ? 1 : 2;

        foreach (var box in _parts[id])
        {
            if (box.Min == null) continue;   // no box to tell a side by
            // Being within 0.5 mm of a box's low or high side counts as touching that side.
            var atMin = Math.Abs(position - box.Min[n]) < 0.5;
            var atMax = Math.Abs(position - box.Max![n]) < 0.5;
            // A sketch line has no facing, so a box where it touches both sides or neither is
            // skipped.
            if (face == null && atMin == atMax) continue;
            // For a line, the side comes from whichever end of the box it touches.
            // NegativeSide("x", true) gives "left" for the low end.
            var found = face ?? NegativeSide(axis, atMin);
            // The named side must actually be the one touched. For example, a "back" face must sit
            // at the box's Max in y.
            if (!(found == NegativeSide(axis, true) ? atMin : atMax)) continue;

            var p = box.Part;
            p.Constraints ??= [];
            // A lock that is already present still counts as carried, but it isn't added twice.
            if (p.Constraints.Any(c => c.Lock == found && c.To == plane)) return true;
            p.Constraints.Add(new FbConstraint { Lock = found, To = plane });
            return true;
        }
        // No box of the form touched the plane on a matching side, so the lock counts as left out.
        return false;
    }

    /// <summary>
    /// A lock to an angled plane becomes a constraint on an extrusion or blend drawn in the
    /// plane's own view that has an edge on that plane.
    /// </summary>
    private bool ReadAngledLock(string plane, Reference b)
    {
        // The reference may be the form itself or one of its sketch lines, and a sketch line is
        // traced to its owning form.
        var id = b.ElementId;
        if (!_forms.ContainsKey(id))
        {
            if (!_curveOwner.TryGetValue(id, out var owner) || !_forms.ContainsKey(owner)) return false;
            id = owner;
        }
        var p = _draft.Plane(plane)!;
        // The first suitable part of the form takes the lock.
        foreach (var box in _parts[id])
        {
            var part = box.Part;
            // Only extrusions and blends drawn in the angled plane's own view can take such a
            // lock.
            if (part.Form is not ("extrusion" or "blend")) continue;
            if (part.Profile?.View != p.View) continue;   // the plane is across the sketch
            // FbValidator.HasEdgeOn decides whether the part has an edge on the plane. Parts
            // without one are passed over.
            if (!FbValidator.HasEdgeOn(_draft, part, p)) continue;
            part.Constraints ??= [];
            // Repeated locks to the same plane are treated as carried without adding another
            // constraint.
            if (part.Constraints.Any(c => c.Lock == "angled" && c.To == plane)) return true;
            part.Constraints.Add(new FbConstraint { Lock = "angled", To = plane });
            return true;
        }
        return false;
    }

    /// <summary>The model axis a straight plane's normal runs along.</summary>
    private string? PlaneAxis(string name) => _draft.Plane(name)?.Normal;

    /// <summary>
    /// Names the low or high side for an axis. For example, ("y", true) gives "front" and ("z",
    /// false) gives "top".
    /// </summary>
    private static string NegativeSide(string axis, bool negative) => (axis, negative) switch
    {
        ("x", true) => "left",
        ("x", false) => "right",
        ("y", true) => "front",
        ("y", false) => "back",
        (_, true) => "bottom",
        _ => "top"
    };

    // --------------------------------------------------------------------------- rest

    private void CountTheRest()
    {
        // FamilyInstance elements inside a family are nested families, so they are only counted.
        var nested = new FilteredElementCollector(_doc).OfClass(typeof(FamilyInstance)).GetElementCount();
        if (nested > 0)
            Notes.Add($"{nested} nested famil{(nested == 1 ? "y" : "ies")} placed in this family. Drafts can't hold nested families, so they're left out.");

        // Imported CAD instances are only counted.
        var cad = new FilteredElementCollector(_doc).OfClass(typeof(ImportInstance)).GetElementCount();
        if (cad > 0)
            Notes.Add($"{cad} imported CAD file(s) left out.");

        // Sketch lines and a revolution's axis are model or symbolic lines too, which
        // would otherwise count as left out.
        var sketchLines = new HashSet<ElementId>();
        // Curves owned by any form are gathered here, including forms that failed to read, not
        // only those in _curveOwner.
        foreach (var form in new FilteredElementCollector(_doc).OfClass(typeof(GenericForm)).Cast<GenericForm>())
            sketchLines.UnionWith(form.GetDependentElements(new ElementClassFilter(typeof(CurveElement))));

        // Only model and symbolic curves are counted, leaving out sketch lines and revolution
        // axes, so reference lines and other curve kinds never appear here.
        var lines = new FilteredElementCollector(_doc).OfClass(typeof(CurveElement)).Cast<CurveElement>()
            .Count(c => (c.CurveElementType == CurveElementType.ModelCurve || c.CurveElementType == CurveElementType.SymbolicCurve)
                        && !sketchLines.Contains(c.Id)
                        && !IsRevolutionAxis(c));
        // The count appears only as a note. No line is ever turned into a part.
        if (lines > 0)
            Notes.Add($"{lines} model or symbolic line(s) left out (drafts only hold solids and voids).");
    }

    /// <summary>Whether a line is the axis of one of the revolutions read.</summary>
    private bool IsRevolutionAxis(CurveElement c) => _forms.Values.OfType<Revolution>().Any(r => r.Axis?.Id == c.Id);
}
