using Autodesk.Revit.DB;
using JalvoBex.Revit;

namespace JalvoBex.Tests;

public class LicenseTests
{
    // FindLicenseCodesCommand lists what LicenseStamp.Read finds (its dialog needs WPF, which can't run here).
    [Fact]
    public void AStampedCodeIsFoundAgainAndAnUnstampedFamilyHasNone()
    {
        var doc = new Document { Application = new Autodesk.Revit.ApplicationServices.Application() };
        var file = Path.Combine(Directory.CreateTempSubdirectory().FullName, "Chair.rfa");
        File.WriteAllLines(file, ["Plain", "Arm"]);
        doc.LoadFamily(file, null, out Family family);

        Assert.Empty(LicenseStamp.Read(doc));

        using (var transaction = new Transaction(doc, "Stamp"))
        {
            transaction.Start();
            LicenseStamp.Stamp(doc, family, "LC-8", 8);
            LicenseStamp.Stamp(doc, family, "LC-9", 9);
            transaction.Commit();
        }
        var records = LicenseStamp.Read(doc);
        Assert.Equal(new[] { "Arm", "Plain" }, records.Select(r => r.TypeName));
        Assert.All(records, r => Assert.Equal(("Chair", "LC-9", "LC-8", 9), (r.FamilyName, r.Code, r.FirstCode, r.WebsiteFamilyId)));
    }
}
