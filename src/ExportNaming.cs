/*
 * The file-name rules shared by the exports: names built from parts, tokens filled in, characters
 * Windows refuses replaced, a taken name moved on to " (2)", " (3)" and so on, and a sheet's paper
 * size named from its millimetres.
 */
using BIMEstimator.Core.Export;

namespace JalvoBex.Revit;

internal static class ExportNaming
{
    private static readonly char[] Refused = "<>:\"/\\|?*".ToCharArray();

    // Width by height in millimetres, the short side first.
    private static readonly (string Name, double Short, double Long)[] Papers =
    {
        ("A0", 841, 1189), ("A1", 594, 841), ("A2", 420, 594), ("A3", 297, 420), ("A4", 210, 297),
        ("ANSI A", 215.9, 279.4), ("ANSI B", 279.4, 431.8), ("ANSI C", 431.8, 558.8),
        ("ANSI D", 558.8, 863.6), ("ANSI E", 863.6, 1117.6),
        ("ARCH A", 228.6, 304.8), ("ARCH B", 304.8, 457.2), ("ARCH C", 457.2, 609.6),
        ("ARCH D", 609.6, 914.4), ("ARCH E", 914.4, 1219.2), ("ARCH E1", 762, 1066.8),
    };

    /// <summary>"A1" for 841 by 594 either way round, "500 x 700 mm" for a size with no name, "" when either side is missing.</summary>
    public static string PaperSizeName(double widthMm, double heightMm)
    {
        if (widthMm <= 0 || heightMm <= 0)
            return "";
        double shortSide = Math.Min(widthMm, heightMm), longSide = Math.Max(widthMm, heightMm);
        foreach (var paper in Papers)
            if (Math.Abs(paper.Short - shortSide) < 2 && Math.Abs(paper.Long - longSide) < 2)
                return paper.Name;
        return FormattableString.Invariant($"{Math.Round(widthMm):0} x {Math.Round(heightMm):0} mm");
    }

    /// <summary>The name with the characters Windows refuses turned into "-", trimmed of spaces and end dots; the fallback when nothing is left.</summary>
    public static string CleanFileName(string? name, string fallback)
    {
        var chars = (name ?? "").Select(c => c < ' ' || Refused.Contains(c) ? '-' : c).ToArray();
        var clean = new string(chars).Trim().TrimEnd('.').Trim();
        return clean.Length == 0 ? fallback : clean;
    }

    /// <summary>
    /// Each part with a value gives prefix, value and suffix; a part's separator goes between it and
    /// the next part with a value. Parts with no value are left out, so no parts give "".
    /// </summary>
    public static string Build(IEnumerable<NamePart> parts, Func<string, string> valueOf)
    {
        var name = "";
        string? separator = null;
        foreach (var part in parts)
        {
            var value = valueOf(part.Parameter);
            if (string.IsNullOrEmpty(value))
                continue;
            name += separator + part.Prefix + value + part.Suffix;
            separator = part.Separator;
        }
        return name;
    }

    /// <summary>{project} and {date} (yyyy-MM-dd), in any case, filled in.</summary>
    public static string ExpandTokens(string? text, DateTime date, string? project)
        => (text ?? "")
            .Replace("{project}", project ?? "", StringComparison.OrdinalIgnoreCase)
            .Replace("{date}", date.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
                StringComparison.OrdinalIgnoreCase);

    /// <summary>The name itself when it isn't taken, otherwise the first of "name (2)", "name (3)" ... that isn't.</summary>
    public static string Unique(string name, Func<string, bool> taken) => PlanImporter.UniqueName(name, taken);
}
