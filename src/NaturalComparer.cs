/*
 * Orders strings by handing both to the shell's StrCmpLogicalW, which compares runs of digits by
 * value; null counts as empty, so nulls sort with empty strings.
 */
using System.Runtime.InteropServices;

namespace JalvoBex.Revit;

/// <summary>
/// Puts "A2" before "A10", the way Windows Explorer orders files.
/// Plain string ordering stacks "A10" / "A2" / "A20" / "A3" one after another.
/// </summary>
internal sealed class NaturalComparer : IComparer<string?>
{
    public static readonly NaturalComparer Instance = new();

    [DllImport("shlwapi.dll", CharSet = CharSet.Unicode)]
    private static extern int StrCmpLogicalW(string x, string y);

    public int Compare(string? x, string? y) => StrCmpLogicalW(x ?? "", y ?? "");
}
