/*
 * Snapshots truss builder choices into TrussSetup records and keeps them as one JSON array in a
 * per-user file. Save and Delete each load the whole file, change the list in memory and rewrite
 * it in full through Write. A missing or unreadable file loads as an empty list, and a failed
 * write shows a message box instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Windows;

namespace JalvoBex.Revit;

/// <summary>
/// A saved set of truss choices, stored by name in truss-setups.json.
/// The shape is stored as a string and parsed back when applied.
/// </summary>
[DataContract]
internal sealed class TrussSetup
{
    /// <summary>
    /// Name is the key: Save and Delete match it with ordinal, case-sensitive equality.
    /// </summary>
    [DataMember(Name = "name")] public string Name { get; set; }
    [DataMember(Name = "shape")] public string Shape { get; set; }
    [DataMember(Name = "pitch")] public double Pitch { get; set; }
    [DataMember(Name = "heel")] public double Heel { get; set; }
    [DataMember(Name = "overhang")] public double Overhang { get; set; }
    [DataMember(Name = "panels")] public int Panels { get; set; }
    [DataMember(Name = "ceilingPitch")] public double CeilingPitch { get; set; }
    [DataMember(Name = "depth")] public double Depth { get; set; }
    [DataMember(Name = "spacing")] public double Spacing { get; set; }
    [DataMember(Name = "evenGaps")] public bool EvenGaps { get; set; }
    [DataMember(Name = "endInset")] public double EndInset { get; set; }
    [DataMember(Name = "material")] public string Material { get; set; }
    [DataMember(Name = "topType")] public string TopType { get; set; }
    [DataMember(Name = "bottomType")] public string BottomType { get; set; }
    [DataMember(Name = "webType")] public string WebType { get; set; }
    [DataMember(Name = "group")] public bool Group { get; set; }

    /// <summary>
    /// Shape is stored by enum member name, so Fink is saved as "Fink" and parsed back by ApplyTo.
    /// </summary>
    public static TrussSetup From(string name, TrussBuilderState s)
    {
        return new TrussSetup
        {
            Name = name,
            Shape = s.Design.Shape.ToString(),
            Pitch = s.Design.PitchDegrees,
            Heel = s.Design.HeelHeight,
            Overhang = s.Design.Overhang,
            Panels = s.Design.Panels,
            CeilingPitch = s.Design.BottomPitchDegrees,
            Depth = s.Design.Depth,
            Spacing = s.SpacingMm,
            EvenGaps = s.EvenGaps,
            EndInset = s.EndInsetMm,
            Material = s.Material,
            TopType = s.TopType,
            BottomType = s.BottomType,
            WebType = s.WebType,
            Group = s.Group,
        };
    }

    public void ApplyTo(TrussBuilderState s)
    {
        // If Shape is null or names no TrussShape member, TryParse fails and the builder keeps its
        // current shape, while every other value is still overwritten.
        if (System.Enum.TryParse(Shape, out TrussShape shape)) s.Design.Shape = shape;
        s.Design.PitchDegrees = Pitch;
        s.Design.HeelHeight = Heel;
        s.Design.Overhang = Overhang;
        s.Design.Panels = Panels;
        s.Design.BottomPitchDegrees = CeilingPitch;
        s.Design.Depth = Depth;
        s.SpacingMm = Spacing;
        s.EvenGaps = EvenGaps;
        s.EndInsetMm = EndInset;
        s.Material = Material;
        s.TopType = TopType;
        s.BottomType = BottomType;
        s.WebType = WebType;
        s.Group = Group;
    }
}

/// <summary>
/// truss-setups.json in %AppData%\JalvoBex. Written whole on every
/// change, which keeps the order alphabetical on disk as well as in the list.
/// </summary>
internal static class TrussSetups
{
    private static string FilePath => Path.Combine(
        System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData),
        "JalvoBex", "truss-setups.json");

    public static List<TrussSetup> Load()
    {
        try
        {
            // A missing file is the normal first-run case and gives an empty list, not an error.
            if (!File.Exists(FilePath)) return new List<TrussSetup>();
            using var stream = File.OpenRead(FilePath);
            return ((TrussSetup[])new DataContractJsonSerializer(typeof(TrussSetup[]))
                .ReadObject(stream)).ToList();
        }
        catch (System.Exception ex) when (
            ex is IOException or System.UnauthorizedAccessException or SerializationException)
        {
            // Locked or malformed files also give an empty list, so a later Save replaces their
            // contents with only the new setup.
            return new List<TrussSetup>();
        }
    }

    public static void Save(TrussSetup setup)
    {
        // Removing entries with the same name first makes Save replace an existing setup, so
        // re-saving "Attic" does not duplicate it. Because the match is case-sensitive, "attic"
        // would stay beside it.
        var all = Load().Where(s => s.Name != setup.Name).ToList();
        all.Add(setup);
        // The sort is case-insensitive in the current culture, so "beam" comes before "Ceiling",
        // although ordinal order would put it after.
        Write(all.OrderBy(s => s.Name, StringComparer.CurrentCultureIgnoreCase));
    }

    /// <summary>
    /// Remaining entries keep the order Save last wrote, which is already sorted. Deleting an
    /// absent name rewrites the file unchanged.
    /// </summary>
    public static void Delete(string name) =>
        Write(Load().Where(s => s.Name != name));

    private static void Write(IEnumerable<TrussSetup> setups)
    {
        try
        {
            // Creates the JalvoBex folder on first save and does nothing if it already exists.
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            // File.Create truncates any existing file, so the array written next becomes the whole
            // store.
            using var stream = File.Create(FilePath);
            new DataContractJsonSerializer(typeof(TrussSetup[])).WriteObject(stream, setups.ToArray());
        }
        catch (System.Exception ex) when (ex is IOException or System.UnauthorizedAccessException)
        {
            // The error is shown rather than thrown, so callers carry on as if the save succeeded.
            MessageBox.Show("The setups file couldn't be saved: " + ex.Message, "Truss builder");
        }
    }
}
