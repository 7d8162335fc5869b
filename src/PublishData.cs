/*
 * Holds one family's parameters and types and writes them by hand as the publish JSON body. ToJson
 * walks Parameters then Types in list order, using Quote for every string and Value for each type
 * value, so the output does not depend on the current culture. LengthUnit reduces a unit type id
 * to a short symbol, and PerFoot gives how many of that unit make one foot, Revit's internal
 * length unit. PublishParameter and PublishType are plain field holders filled by the caller.
 */
namespace JalvoBex.Revit;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;

/// <summary>
/// A family read out of Revit, ready to be published as JSON.
/// </summary>
internal sealed class PublishData
{
    public readonly List<PublishParameter> Parameters = new();
    public readonly List<PublishType> Types = new();
    public string Name = "";
    public string Category = "";
    public string RevitVersion = "";

    /// <summary>
    /// Counts parameters whose Formula is non-empty.
    /// </summary>
    public int FormulaCount => Parameters.Count(p => p.Formula.Length > 0);

    /// <summary>
    /// Reads an open family document: its parameters in Revit's order, then each type's values.
    /// Lengths are given in the family's length unit and angles in degrees. The license stamp's
    /// parameter is left out, since it belongs to one downloaded copy, not to the family.
    /// </summary>
    public static PublishData From(Document doc)
    {
        FamilyManager manager = doc.FamilyManager;
        var data = new PublishData
        {
            Name = doc.Title.EndsWith(".rfa", StringComparison.OrdinalIgnoreCase) ? doc.Title[..^4] : doc.Title,
            Category = doc.OwnerFamily?.FamilyCategory?.Name ?? "",
            RevitVersion = doc.Application?.VersionNumber ?? "",
        };
        string length = LengthUnit(doc.GetUnits().GetFormatOptions(SpecTypeId.Length).GetUnitTypeId().TypeId);
        var read = new List<(FamilyParameter Revit, PublishParameter Data)>();
        foreach (FamilyParameter fp in manager.GetParameters())
        {
            if (fp.Definition.Name == LicenseStamp.ParameterName) continue;
            ForgeTypeId spec = fp.Definition.GetDataType();
            string kind = spec == SpecTypeId.Length ? "length" : spec == SpecTypeId.Angle ? "angle"
                : spec == SpecTypeId.Number ? "number" : spec == SpecTypeId.Int.Integer ? "integer"
                : spec == SpecTypeId.Boolean.YesNo ? "yesno" : spec == SpecTypeId.String.Text ? "text"
                : spec == SpecTypeId.Reference.Material ? "material" : "other";
            var p = new PublishParameter
            {
                Name = fp.Definition.Name,
                Group = LabelUtils.GetLabelForGroup(fp.Definition.GetGroupTypeId()),
                IsInstance = fp.IsInstance,
                Kind = kind,
                Unit = kind == "length" ? length : kind == "angle" ? "°" : "",
                Formula = fp.Formula ?? "",
                IsReporting = fp.IsReporting,
            };
            data.Parameters.Add(p);
            read.Add((fp, p));
        }
        foreach (FamilyType type in manager.Types)
        {
            var t = new PublishType { Name = type.Name, IsCurrent = type.Name == manager.CurrentType?.Name };
            foreach ((FamilyParameter fp, PublishParameter p) in read)
            {
                if (!type.HasValue(fp)) continue;
                t.Values[p.Name] = p.Kind switch
                {
                    "length" => type.AsDouble(fp) * PerFoot(length),
                    "angle" => type.AsDouble(fp) * 180 / Math.PI,
                    "number" => type.AsDouble(fp),
                    "integer" => type.AsInteger(fp),
                    "yesno" => type.AsInteger(fp) != 0,
                    "text" => type.AsString(fp),
                    "material" => (doc.GetElement(type.AsElementId(fp)) as Material)?.Name,
                    _ => type.AsValueString(fp),
                };
            }
            data.Types.Add(t);
        }
        return data;
    }

    /// <summary>The publish endpoint's body. Numbers carry a dot, whatever the locale.</summary>
    public string ToJson()
    {
        var json = new StringBuilder();
        json.Append("{\"name\":").Append(Quote(Name))
            .Append(",\"category\":").Append(Quote(Category))
            .Append(",\"revitVersion\":").Append(Quote(RevitVersion))
            .Append(",\"parameters\":[");
        // A comma goes before every item but the first, so an empty list gives "[]".
        for (int i = 0; i < Parameters.Count; i++)
        {
            PublishParameter p = Parameters[i];
            if (i > 0) json.Append(',');
            json.Append("{\"name\":").Append(Quote(p.Name))
                .Append(",\"group\":").Append(Quote(p.Group))
                .Append(",\"instance\":").Append(p.IsInstance ? "true" : "false")
                .Append(",\"kind\":").Append(Quote(p.Kind))
                .Append(",\"unit\":").Append(Quote(p.Unit))
                .Append(",\"formula\":").Append(Quote(p.Formula))
                .Append(",\"reporting\":").Append(p.IsReporting ? "true" : "false")
                .Append('}');
        }
        json.Append("],\"types\":[");
        for (int i = 0; i < Types.Count; i++)
        {
            PublishType t = Types[i];
            if (i > 0) json.Append(',');
            json.Append("{\"name\":").Append(Quote(t.Name))
                .Append(",\"current\":").Append(t.IsCurrent ? "true" : "false")
                .Append(",\"values\":{");
            bool first = true;
            foreach (KeyValuePair<string, object> value in t.Values)
            {
                string text = Value(value.Value);
                // Values that Value rejects (null, NaN, infinity) are dropped with their key,
                // which is why a separate flag tracks commas instead of the index.
                if (text == null)
                {
                    continue;
                }
                if (!first) json.Append(',');
                first = false;
                json.Append(Quote(value.Key)).Append(':').Append(text);
            }
            // Closes both the values object and the type object.
            json.Append("}}");
        }
        json.Append("]}");
        return json.ToString();
    }

    private static string Value(object value)
    {
        switch (value)
        {
            case null:
                return null;
            case bool b:
                // Booleans go out as the numbers 1 and 0, not as JSON true and false.
                return b ? "1" : "0";
            case int i:
                return i.ToString(CultureInfo.InvariantCulture);
            case double d:
                // NaN and infinity have no JSON form, so they are skipped; rounding to 9 places
                // before the round-trip format drops floating noise, e.g. 0.30000000000000004 is
                // written as 0.3.
                return double.IsNaN(d) || double.IsInfinity(d)
                    ? null
                    : Math.Round(d, 9).ToString("R", CultureInfo.InvariantCulture);
            default:
                // Any other type is written as its ToString text, quoted.
                return Quote(value.ToString());
        }
    }

    /// <summary>A JSON string, escaped.</summary>
    public static string Quote(string text)
    {
        var escaped = new StringBuilder("\"");
        // A null string is written as "" rather than JSON null.
        string source = text ?? "";
        for (int i = 0; i < source.Length; i++)
        {
            char c = source[i];
            switch (c)
            {
                case '"': escaped.Append("\\\""); break;
                case '\\': escaped.Append("\\\\"); break;
                case '\n': escaped.Append("\\n"); break;
                case '\r': escaped.Append("\\r"); break;
                case '\t': escaped.Append("\\t"); break;
                default:
                    if (c < 0x20)
                    {
                        escaped.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                    }
                    else
                    {
                        escaped.Append(c);
                    }
                    break;
            }
        }
        return escaped.Append('"').ToString();
    }

    /// <summary>A forge unit's symbol. Anything unfamiliar is treated as millimetres.</summary>
    public static string LengthUnit(string unitTypeId)
    {
        // Example: "unit:feet-2.0.0" keeps the text after the first colon, "feet-2.0.0", then the
        // text before the first dash, "feet", which maps to "in".
        string id = (unitTypeId ?? "").ToLowerInvariant();
        int colon = id.IndexOf(':');
        if (colon >= 0)
        {
            id = id.Substring(colon + 1);
        }
        int dash = id.IndexOf('-');
        if (dash >= 0)
        {
            id = id.Substring(0, dash);
        }
        switch (id)
        {
            case "millimeters": return "mm";
            case "centimeters": return "cm";
            case "meters":
            case "meterscentimeters": return "m";
            case "decimeters": return "cm";
            case "inches":
            case "feet":
            case "feetfractionalinches":
            case "fractionalinches":
            case "ussurveyfeet": return "in";
            // A null id becomes "" and ends here too, as "mm".
            default: return "mm";
        }
    }

    /// <summary>
    /// Gives how many of the unit make one foot, so a length in feet times this factor is in that
    /// unit, e.g. 2 ft with "cm" gives 60.96; an unknown symbol gives 1.0 and leaves the value in
    /// feet.
    /// </summary>
    public static double PerFoot(string unit)
    {
        switch (unit)
        {
            case "mm": return 304.8;
            case "cm": return 30.48;
            case "m": return 0.3048;
            case "in": return 12.0;
            default: return 1.0;
        }
    }
}

internal sealed class PublishParameter
{
    public string Name = "";
    public string Group = "";
    public bool IsInstance;
    /// <summary>
    /// These defaults are what ToJson writes for a parameter whose fields were never set.
    /// </summary>
    public string Kind = "other";
    public string Unit = "";
    public string Formula = "";
    public bool IsReporting;
}

internal sealed class PublishType
{
    public string Name = "";
    public bool IsCurrent;
    /// <summary>
    /// Keys compare ordinally, so "Width" and "width" are separate entries, and ToJson writes them
    /// in the dictionary's enumeration order.
    /// </summary>
    public readonly Dictionary<string, object> Values = new(StringComparer.Ordinal);
}
