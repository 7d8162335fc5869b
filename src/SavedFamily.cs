/*
 * One family kept on this PC for an account: the details the website sent with its file, stored
 * as family.json beside it and sent to the saved-families page under the same JSON names.
 * LockMessage is empty while the website still allows the account this family.
 */
using System.Runtime.Serialization;

namespace JalvoBex.Revit;

[DataContract]
internal sealed class SavedFamily
{
    [DataMember(Name = "familyId")] public int FamilyId { get; set; }
    [DataMember(Name = "familyName")] public string? FamilyName { get; set; }
    [DataMember(Name = "title")] public string? Title { get; set; }
    [DataMember(Name = "category")] public string? Category { get; set; }
    [DataMember(Name = "viewer")] public string? Viewer { get; set; }
    [DataMember(Name = "url")] public string? Url { get; set; }
    [DataMember(Name = "brand")] public string? Brand { get; set; }
    [DataMember(Name = "licenseCode")] public string? LicenseCode { get; set; }
    [DataMember(Name = "sizeValues")] public string? NewSizeValues { get; set; }
    [DataMember(Name = "previewUrl")] public System.Uri? PreviewSource { get; set; }
    // The family file's name in its folder, and the thumbnail's address on the saved page.
    [DataMember(Name = "fileName")] public string? FileName { get; set; }
    [DataMember(Name = "thumbnail")] public string? Thumbnail { get; set; }
    [DataMember(Name = "lockMessage")] public string LockMessage { get; set; } = "";
}
