/*
 * The size parameters of door and window types, which SymbolFor reads to match a plan type and sets
 * on a copy.
 */
using Autodesk.Revit.DB;

namespace JalvoBex.Revit;

internal sealed partial class PlanImporter
{
    /// <summary>
    /// The type's writable length parameter "Width" (or "Height"), or null when the family has none.
    /// </summary>
    private static Parameter? SizeParameter(FamilySymbol s, bool width) =>
        s.LookupParameter(width ? "Width" : "Height") is { StorageType: StorageType.Double, IsReadOnly: false } p ? p : null;
}
