/*
 * Declares a licence record for data-contract serialization: six optional members in a fixed
 * order. If a member is missing, deserialization still succeeds and it stays null, or 0 for
 * WebsiteFamilyId.
 */
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace JalvoBex.Revit
{
    /// <summary>
    /// The licence record stamped on a licensed family: what that family was granted
    /// to and when.
    /// </summary>
    [DataContract]
    internal sealed class LicenseRecord
    {
        [DataMember(Order = 1, IsRequired = false)] public string FamilyName;
        [DataMember(Order = 2, IsRequired = false)] public string TypeName;
        [DataMember(Order = 3, IsRequired = false)] public string Code;
        [DataMember(Order = 4, IsRequired = false)] public string FirstCode;
        [DataMember(Order = 5, IsRequired = false)] public int WebsiteFamilyId;
        [DataMember(Order = 6, IsRequired = false)] public string Stamped;
    }
}
