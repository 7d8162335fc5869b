/*
 * Defines the kinds, measuring modes, sides and EQ display styles that auto-dimension setups use,
 * and saves the setups as JSON. Each group of string constants has an All list, which is checked
 * when values are read back, and Label methods that fall back to a default text. DimStringSpec and
 * AutoDimensionSetup are data contracts. The JSON serializer skips their constructors, so their
 * deserializing hooks restore defaults and repair values that are out of range.
 * AutoDimensionSetups keeps every named setup in one JSON array file and rewrites the whole file
 * on each save or delete, after reading it through Load.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.IO;
using System.Text;
namespace JalvoBex.Revit
{
    /// <summary>
    /// Element-kind ids as stored in JSON; the order of All also ranks the kinds, with walls first.
    /// </summary>
    internal static class DimKinds
    {
        public const string Walls = "walls";
        public const string Doors = "doors";
        public const string Windows = "windows";
        public const string Columns = "columns";
        public const string OtherFamilies = "families";
        public const string Grids = "grids";
        public const string ReferencePlanes = "refplanes";
        public const string Lines = "lines";
        public const string FilledRegions = "regions";
        public const string SlabEdges = "slabs";
        public const string Patterns = "patterns";
        /// <summary>
        /// The order here is more than display: Priority returns the index, and DimLayout.Merge
        /// keeps the lowest index among coincident points, so a wall face wins over a pattern line
        /// at the same spot.
        /// </summary>
        public static readonly (string Id, string Label, string Description)[] All =
        {
            (Walls, "Walls", "Wall faces or centrelines"),
            (Doors, "Doors", "Door edges or centres"),
            (Windows, "Windows", "Window edges or centres"),
            (Columns, "Columns", "Architectural and structural columns"),
            (OtherFamilies, "Other families", "Furniture, casework, generic models, fixtures, beams and any other family"),
            (Grids, "Grids", "Straight grid lines"),
            (ReferencePlanes, "Reference planes", "Reference planes seen in the view"),
            (Lines, "Model and detail lines", "Straight lines"),
            (FilledRegions, "Filled regions", "The edges of filled regions"),
            (SlabEdges, "Floor, ceiling and roof edges", "The outline of floors, ceilings and roofs"),
            (Patterns, "Pattern lines", "Model pattern lines on floors, ceilings, walls and filled regions (tiles, boards, panels)")
        };
        /// <summary>
        /// An unknown id finds the default tuple, whose Label is null, so the id itself is shown;
        /// for example Label("stairs") returns "stairs".
        /// </summary>
        public static string Label(string kind) => All.FirstOrDefault(k => k.Id == kind).Label ?? kind;
        /// <summary>
        /// Returns the index in All, so Walls is 0 and Patterns 10; an unknown kind gets
        /// All.Length, which ranks it below every known kind.
        /// </summary>
        public static int Priority(string kind)
        {
            for (var i = 0; i < All.Length; i++) if (All[i].Id == kind) return i;
            return All.Length;
        }
    }
    /// <summary>How wall locations are taken.</summary>
    internal static class WallMeasure
    {
        public const string Faces = "faces";
        public const string Exterior = "exterior";
        public const string Interior = "interior";
        public const string Centreline = "centreline";
        /// <summary>
        /// Used to check values read from JSON; any other value is reset to Faces.
        /// </summary>
        public static readonly string[] All = { Faces, Exterior, Interior, Centreline };
        /// <summary>
        /// Faces and any unrecognised value read as "Both faces".
        /// </summary>
        public static string Label(string value) => value switch
        {
            Exterior => "Exterior faces",
            Interior => "Interior faces",
            Centreline => "Centrelines",
            _ => "Both faces",
        };
        /// <summary>True when this setting takes the dimensioned side.</summary>
        public static bool Wants(string setting, string side) =>
            setting == Faces ? side == Exterior || side == Interior : setting == side;
    }
    /// <summary>How furniture, door and window locations are taken.</summary>
    internal static class FamilyMeasure
    {
        public const string Edges = "edges";
        public const string Centre = "centre";
        public const string Both = "both";
        /// <summary>
        /// Values read from JSON are checked against this list; an unknown one falls back to Edges.
        /// </summary>
        public static readonly string[] All = { Edges, Centre, Both };
        public static string Label(string value) => value switch
        {
            Centre => "Centres",
            Both => "Edges and centres",
            _ => "Edges",
        };
    }
    /// <summary>How an EQ-spaced string is displayed.</summary>
    internal static class EqDisplay
    {
        public const string Value = "value";
        public const string EqText = "eq";
        public const string Formula = "formula";
        /// <summary>
        /// Values read from JSON are checked against this list; an unknown one is replaced by
        /// EqText, not by the Formula default that a new setup gets.
        /// </summary>
        public static readonly string[] All = { EqText, Formula, Value };
        public static string Label(string value) => value switch
        {
            Value => "The total length",
            Formula => "Count text, such as \"5 EQ SPACED TILES\"",
            _ => "EQ",
        };
    }
    /// <summary>
    /// Side names of a setup; values read from JSON that are not in All are dropped.
    /// </summary>
    internal static class DimSides
    {
        public const string Left = "left";
        public const string Right = "right";
        public const string Top = "top";
        public const string Bottom = "bottom";
        public static readonly string[] All = { Left, Right, Top, Bottom };
        /// <summary>
        /// Title-cases the stored id, so "left" becomes "Left".
        /// </summary>
        public static string Label(string side) =>
            System.Globalization.CultureInfo.InvariantCulture.TextInfo.ToTitleCase(side);
    }
    /// <summary>
    /// One string of a dimension setup: what it dimensions and how walls and
    /// families are measured.
    /// </summary>
    [DataContract]
    internal sealed class DimStringSpec
    {
        /// <summary>
        /// DimKinds ids gathered into this string; Describe lists them in this order.
        /// </summary>
        [DataMember(Name = "kinds")]
        public List<string> Kinds { get; set; } = new List<string>();
        [DataMember(Name = "walls")]
        public string WallsTo { get; set; } = WallMeasure.Faces;
        [DataMember(Name = "families")]
        public string FamiliesTo { get; set; } = FamilyMeasure.Edges;
        [DataMember(Name = "overall")]
        public bool OverallOnly { get; set; }
        [DataMember(Name = "eq")]
        public bool Eq { get; set; }
        /// <summary>
        /// Copies Kinds into a new list, so editing the copy's kinds leaves this spec's kinds
        /// untouched.
        /// </summary>
        public DimStringSpec Copy() => new DimStringSpec
        {
            Kinds = Kinds.ToList(),
            WallsTo = WallsTo,
            FamiliesTo = FamiliesTo,
            OverallOnly = OverallOnly,
            Eq = Eq,
        };
        /// <summary>
        /// The JSON serializer runs neither constructors nor property initializers, so members
        /// missing from the file arrive null. This restores an empty Kinds list and resets unknown
        /// or missing measuring modes to Faces and Edges.
        /// </summary>
        [OnDeserialized]
        private void AfterReading(StreamingContext context)
        {
            Kinds = Kinds ?? new List<string>();
            if (!WallMeasure.All.Contains(WallsTo)) WallsTo = WallMeasure.Faces;
            if (!FamilyMeasure.All.Contains(FamiliesTo)) FamiliesTo = FamilyMeasure.Edges;
        }
        /// <summary>What this string does, in a line, for the list of strings.</summary>
        public string Describe()
        {
            // Example: Kinds walls and patterns with Eq set gives "Walls, Pattern lines (EQ)";
            // with OverallOnly also set it reads "Overall: Walls, Pattern lines (EQ)".
            if (Kinds.Count == 0) return "Nothing chosen";
            var what = string.Join(", ", Kinds.Select(DimKinds.Label));
            if (OverallOnly) what = "Overall: " + what;
            if (Eq && Kinds.Contains(DimKinds.Patterns)) what += " (EQ)";
            return what;
        }
    }
    /// <summary>
    /// A named dimensioning setup: the strings, the sides, the settings and
    /// the dimension types, saved to JSON.
    /// </summary>
    [DataContract]
    internal sealed class AutoDimensionSetup
    {
        /// <summary>
        /// Field initializers run first and SetDefaults then overwrites them, so a new setup holds
        /// the stock values rather than the initializer values.
        /// </summary>
        public AutoDimensionSetup() => SetDefaults();
        /// <summary>
        /// Deserialization skips the constructor, so defaults are applied here first and each
        /// member present in the JSON then overwrites its own. A file without "strings" therefore
        /// gets the four default strings.
        /// </summary>
        [OnDeserializing]
        private void BeforeReading(StreamingContext context) => SetDefaults();
        /// <summary>
        /// Repairs what the JSON held: null strings are removed, sides are cut to known names
        /// without repeats, an unknown EqDisplay becomes EqText, a negative first offset becomes 0
        /// and a gap of zero or less becomes 8.
        /// </summary>
        [OnDeserialized]
        private void AfterReading(StreamingContext context)
        {
            Strings = (Strings ?? new List<DimStringSpec>()).Where(s => s != null).ToList();
            // Example: ["left","left","up"] becomes ["left"]; a list with no known side ends up
            // empty.
            Sides = (Sides ?? new List<string>()).Where(DimSides.All.Contains).Distinct().ToList();
            if (!JalvoBex.Revit.EqDisplay.All.Contains(EqDisplay)) EqDisplay = JalvoBex.Revit.EqDisplay.EqText;
            if (FirstOffsetMm < 0) FirstOffsetMm = 0;
            if (GapMm <= 0) GapMm = 8;
        }
        /// <summary>
        /// Shared by the constructor and BeforeReading, so new and loaded setups start from the
        /// same values.
        /// </summary>
        private void SetDefaults()
        {
            Name = "";
            Strings = DefaultStrings();
            Sides = new List<string> { DimSides.Left };
            PickLine = false;
            OuterOnly = true;
            FirstOffsetMm = 10;
            GapMm = 8;
            EqDisplay = JalvoBex.Revit.EqDisplay.Formula;
            // The {n} marks where the count goes; see DimLayout.CountText for how the text is
            // split around it.
            EqText = "{n} EQ SPACED TILES";
            DimensionType = "";
            EqDimensionType = "";
        }
        [DataMember(Name = "name")]
        public string Name { get; set; } = "";
        [DataMember(Name = "strings")]
        public List<DimStringSpec> Strings { get; set; } = new List<DimStringSpec>();
        [DataMember(Name = "sides")]
        public List<string> Sides { get; set; } = new List<string>();
        [DataMember(Name = "pickLine")]
        public bool PickLine { get; set; }
        [DataMember(Name = "outerOnly")]
        public bool OuterOnly { get; set; }
        /// <summary>
        /// Paper millimetres before the first string; a negative value read from JSON becomes 0.
        /// </summary>
        [DataMember(Name = "firstOffsetMm")]
        public double FirstOffsetMm { get; set; }
        /// <summary>
        /// Paper millimetres between successive strings; zero or less read from JSON becomes 8.
        /// </summary>
        [DataMember(Name = "gapMm")]
        public double GapMm { get; set; }
        [DataMember(Name = "eqDisplay")]
        public string EqDisplay { get; set; }
        [DataMember(Name = "eqText")]
        public string EqText { get; set; }
        [DataMember(Name = "dimensionType")]
        public string DimensionType { get; set; }
        [DataMember(Name = "eqDimensionType")]
        public string EqDimensionType { get; set; }
        /// <summary>The stock setting.</summary>
        public static AutoDimensionSetup Default() => new AutoDimensionSetup();
        /// <summary>The strings a new setup starts with.</summary>
        private static List<DimStringSpec> DefaultStrings() => new List<DimStringSpec>
        {
            new DimStringSpec { Kinds = { DimKinds.Walls, DimKinds.Patterns }, Eq = true },
            new DimStringSpec { Kinds = { DimKinds.Walls, DimKinds.Doors, DimKinds.Windows },
                                FamiliesTo = FamilyMeasure.Both },
            new DimStringSpec { Kinds = { DimKinds.Walls } },
            new DimStringSpec { Kinds = { DimKinds.Walls }, OverallOnly = true },
        };
        /// <summary>
        /// Deep copy: each string spec and the sides list are new, so the copy can be edited apart
        /// from this setup. Passing a name renames the copy; null keeps the name.
        /// </summary>
        public AutoDimensionSetup Copy(string name = null) => new AutoDimensionSetup
        {
            Name = name ?? Name,
            Strings = Strings.Select(s => s.Copy()).ToList(),
            Sides = Sides.ToList(),
            PickLine = PickLine,
            OuterOnly = OuterOnly,
            FirstOffsetMm = FirstOffsetMm,
            GapMm = GapMm,
            EqDisplay = EqDisplay,
            EqText = EqText,
            DimensionType = DimensionType,
            EqDimensionType = EqDimensionType,
        };
        /// <summary>The setup as JSON.</summary>
        public string ToJson()
        {
            // Serializes into memory and decodes the bytes as UTF-8, the encoding the serializer
            // writes to a stream.
            using (var stream = new MemoryStream())
            {
                new DataContractJsonSerializer(typeof(AutoDimensionSetup)).WriteObject(stream, this);
                return Encoding.UTF8.GetString(stream.ToArray());
            }
        }
        /// <summary>
        /// Returns null for malformed JSON instead of throwing; only SerializationException is
        /// caught. A null argument is read as an empty string.
        /// </summary>
        public static AutoDimensionSetup FromJson(string json)
        {
            try
            {
                using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(json ?? "")))
                    return new DataContractJsonSerializer(typeof(AutoDimensionSetup)).ReadObject(stream) as AutoDimensionSetup;
            }
            catch (System.Runtime.Serialization.SerializationException) { return null; }
        }
    }
    /// <summary>The saved dimensioning setups.</summary>
    internal static class AutoDimensionSetups
    {
        /// <summary>
        /// One JSON array holds every setup, under the user's roaming application-data folder; the
        /// property is settable so another location can be used.
        /// </summary>
        public static string FilePath { get; set; } =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                         "JalvoBex", "auto-dimension-setups.json");
        /// <summary>The name the last used settings are saved under.</summary>
        public const string LastUsed = "(last used)";
        /// <summary>
        /// Returns an empty list when the file is missing, cannot be read or is not valid JSON. It
        /// drops entries without a name, so callers never receive an unnamed setup.
        /// </summary>
        public static List<AutoDimensionSetup> Load()
        {
            try
            {
                if (!File.Exists(FilePath)) return new List<AutoDimensionSetup>();
                using (var stream = File.OpenRead(FilePath))
                    return ((AutoDimensionSetup[])new DataContractJsonSerializer(typeof(AutoDimensionSetup[]))
                        .ReadObject(stream))
                        .Where(s => s != null && !string.IsNullOrWhiteSpace(s.Name)).ToList();
            }
            catch (Exception e) when (e is IOException
                || e is UnauthorizedAccessException
                || e is System.Runtime.Serialization.SerializationException)
            { return new List<AutoDimensionSetup>(); }
        }
        /// <summary>Adds a setup, replacing one with the same name.</summary>
        public static void Save(AutoDimensionSetup setup)
        {
            // Names are matched exactly and case-sensitively, so "Plan" and "plan" are kept as two
            // setups.
            var setups = Load().Where(s => s.Name != setup.Name).ToList();
            setups.Add(setup);
            // The last-used entry is written first, then the others by name, ignoring case.
            Write(setups.OrderBy(s => s.Name == LastUsed ? 0 : 1)
                        .ThenBy(s => s.Name, System.StringComparer.CurrentCultureIgnoreCase));
        }
        /// <summary>
        /// Reads, filters and rewrites the whole file; a name that matches nothing rewrites the
        /// same list.
        /// </summary>
        public static void Delete(string name) => Write(Load().Where(s => s.Name != name));
        private static void Write(IEnumerable<AutoDimensionSetup> setups)
        {
            // Creates the folder on first save; File.Create then replaces any existing file.
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            using (var stream = File.Create(FilePath))
                new DataContractJsonSerializer(typeof(AutoDimensionSetup[])).WriteObject(stream, setups.ToArray());
        }
    }
}
