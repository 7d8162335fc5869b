/*
 * Tests license stamps on loaded families and the data sent when a family is published.
 * LicenseStamp.Stamp writes a code into a family inside an open transaction, and LicenseStamp.Read
 * lists a record per stamped type. PublishData.From reads a family document's parameters and
 * types, with lengths in the document's units, and ToJson writes them out.
 */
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
        // Each line written becomes a type of the loaded family, so Chair gets the types Plain and
        // Arm.
        File.WriteAllLines(file, ["Plain", "Arm"]);
        doc.LoadFamily(file, null, out Family family);

        // An unstamped family gives no records.
        Assert.Empty(LicenseStamp.Read(doc));

        using (var transaction = new Transaction(doc, "Stamp"))
        {
            transaction.Start();
            LicenseStamp.Stamp(doc, family, "LC-8", 8);
            // Stamping again with LC-9 replaces the code and the website family id but keeps LC-8
            // as the first code.
            LicenseStamp.Stamp(doc, family, "LC-9", 9);
            transaction.Commit();
        }
        var records = LicenseStamp.Read(doc);
        // Records come back Arm before Plain, not in the order the lines were written.
        Assert.Equal(new[] { "Arm", "Plain" }, records.Select(r => r.TypeName));
        Assert.All(records, r => Assert.Equal(("Chair", "LC-9", "LC-8", 9), (r.FamilyName, r.Code, r.FirstCode, r.WebsiteFamilyId)));
    }

    // Publish to website reads the open family this way (the command itself needs the panel).
    [Fact]
    public void PublishDataHoldsTheFamilysParametersAndTypes()
    {
        var doc = new Document("Chair.rfa", isFamilyDocument: true);
        doc.OwnerFamily.FamilyCategory = new Category("Furniture", BuiltInCategory.OST_Furniture);
        var fm = doc.FamilyManager;
        var width = fm.AddParameter("Width", GroupTypeId.Geometry, SpecTypeId.Length, false);
        var arms = fm.AddParameter("Arms", GroupTypeId.Data, SpecTypeId.Boolean.YesNo, true);
        var depth = fm.AddParameter("Depth", GroupTypeId.Geometry, SpecTypeId.Length, true);
        // The license code parameter is added as well, but Parameters below lists only the other
        // three.
        var code = fm.AddParameter(LicenseStamp.ParameterName, GroupTypeId.Data, SpecTypeId.String.Text, false);
        // Depth is an instance parameter driven by a formula and made reporting, and the JSON
        // shows both.
        fm.SetFormula(depth, "Width / 2");
        fm.MakeReporting(depth);
        // Values set after NewType go to that type, so Large gets Width 3 and the code, and Small
        // gets Width 2 and Arms 1.
        fm.NewType("Large");
        fm.Set(width, 3.0);
        fm.Set(code, "LC-1");
        fm.NewType("Small");
        fm.Set(width, 2.0);
        fm.Set(arms, 1);

        var data = PublishData.From(doc);

        // FormulaCount is 1, for Depth's formula alone.
        Assert.Equal(("Chair", "Furniture", 1), (data.Name, data.Category, data.FormulaCount));
        Assert.Equal(new[] { "Width", "Arms", "Depth" }, data.Parameters.Select(p => p.Name));
        Assert.Contains("{\"name\":\"Depth\",\"group\":\"Geometry\",\"instance\":true,\"kind\":\"length\",\"unit\":\"mm\",\"formula\":\"Width / 2\",\"reporting\":true}", data.ToJson());
        // Lengths are written in millimetres: 3 ft x 304.8 = 914.4 and 2 ft = 609.6. Small, the
        // last type made, is current, and the code is not among the values.
        Assert.EndsWith("\"types\":[{\"name\":\"Large\",\"current\":false,\"values\":{\"Width\":914.4}},"
            + "{\"name\":\"Small\",\"current\":true,\"values\":{\"Width\":609.6,\"Arms\":1}}]}", data.ToJson());
    }

    [Fact]
    public void AFamilyInFeetIsPublishedInInches()
    {
        var doc = new Document("Desk", isFamilyDocument: true);
        // Lengths shown as feet and fractional inches make the published unit inches: 2.5 ft x 12
        // = 30.
        doc.GetUnits().SetFormatOptions(SpecTypeId.Length, new FormatOptions(new ForgeTypeId("unit:feetFractionalInches-1.0.0")));
        var width = doc.FamilyManager.AddParameter("Width", GroupTypeId.Geometry, SpecTypeId.Length, false);
        doc.FamilyManager.NewType("Desk");
        doc.FamilyManager.Set(width, 2.5);

        var data = PublishData.From(doc);

        Assert.Equal(("Desk", "in", 30.0), (data.Name, data.Parameters[0].Unit, data.Types[0].Values["Width"]));
    }

    // A code only in the text parameter (no entity) is still found, with no first code or family id.
    [Fact]
    public void ACodeOnlyInTheParameterIsFound()
    {
        var doc = new Document { Application = new Autodesk.Revit.ApplicationServices.Application() };
        var file = Path.Combine(Directory.CreateTempSubdirectory().FullName, "Lamp.rfa");
        File.WriteAllLines(file, ["Tall"]);
        doc.LoadFamily(file, null, out Family family);
        // Only the type's text parameter is set, with no stamp entity behind it.
        doc.GetElement(family.GetFamilySymbolIds().Single()).Param(LicenseStamp.ParameterName).Set("LC-3");

        var record = Assert.Single(LicenseStamp.Read(doc));
        Assert.Equal(("Lamp", "Tall", "LC-3", null, 0), (record.FamilyName, record.TypeName, record.Code, record.FirstCode, record.WebsiteFamilyId));
    }
}
