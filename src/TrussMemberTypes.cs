/*
 * The framing types chosen for the chords and webs, and the counts TrussPlacer reports back.
 */
using Autodesk.Revit.DB;

namespace JalvoBex.Revit;

internal sealed class TrussMemberTypes
{
    public FamilySymbol Top { get; set; }
    public FamilySymbol Bottom { get; set; }
    public FamilySymbol Web { get; set; }

    public FamilySymbol For(TrussRole role) => role switch
    {
        TrussRole.TopChord => Top,
        TrussRole.BottomChord => Bottom,
        _ => Web,
    };

    /// <summary>The structural framing types loaded in the project, by family and type name.</summary>
    public static IEnumerable<FamilySymbol> Loaded(Document doc) =>
        new FilteredElementCollector(doc).OfClass(typeof(FamilySymbol)).OfCategory(BuiltInCategory.OST_StructuralFraming)
            .Cast<FamilySymbol>().OrderBy(s => s.FamilyName).ThenBy(s => s.Name);

    /// <summary>The material filter name a type falls under: Timber, Steel or Other.</summary>
    public static string Material(FamilySymbol symbol) => symbol.Family?.StructuralMaterialType switch
    {
        StructuralMaterialType.Wood => "Timber",
        StructuralMaterialType.Steel => "Steel",
        _ => "Other",
    };
}

internal sealed class TrussBuildResult
{
    public int Trusses { get; set; }
    public int Members { get; set; }
    public int Failed { get; set; }
    public string? GroupName { get; set; }
}
