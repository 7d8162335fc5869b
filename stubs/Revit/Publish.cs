// A stand-in for the Revit API: what reading a family for publishing calls. A parameter becomes
// reporting through MakeReporting; a group's label is its id's name, capitalised.
namespace Autodesk.Revit.DB
{
    public partial class Document { public bool IsModified { get; set; } }

    public partial class FamilyParameter { public bool IsReporting { get; internal set; } }

    public partial class FamilyManager
    {
        public void MakeReporting(FamilyParameter parameter) => parameter.IsReporting = true;
    }

    public partial class FamilyType
    {
        public string AsValueString(FamilyParameter parameter) =>
            Values.TryGetValue(parameter, out object v) ? System.Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture) : null;
    }

    public static class LabelUtils
    {
        public static string GetLabelForGroup(ForgeTypeId groupTypeId)
        {
            string name = groupTypeId.TypeId.Substring(groupTypeId.TypeId.IndexOf(':') + 1);
            return name.Length == 0 ? "Other" : char.ToUpperInvariant(name[0]) + name.Substring(1);
        }
    }
}
