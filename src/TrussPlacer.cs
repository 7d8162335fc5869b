/*
 * Builds the trusses inside one Revit transaction. It first activates every chosen framing type,
 * then draws each member of the design as a structural framing line at each position along the
 * site. In group mode only the first position is drawn. Its members become a named group when
 * there are two or more, and are copied to the other positions, so the counts for the copies are
 * added by arithmetic. A TrussBuildResult collects truss, member and failure counts through every
 * step.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.Exceptions;

namespace JalvoBex.Revit;

internal static class TrussPlacer
{
    public const string RoleTop = "Truss top chord";
    public const string RoleBottom = "Truss bottom chord";
    public const string RoleWeb = "Truss web";

    public static TrussBuildResult Build(
        Document doc, TrussSite site, TrussDesign design,
        IReadOnlyList<double> positionsMm, TrussMemberTypes types, bool group)
    {
        var members = design.Members();
        var level = doc.GetElement(site.LevelId) as Level
                    ?? new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>().OrderBy(l => l.Elevation).First();
        var result = new TrussBuildResult();

        using var transaction = new Transaction(doc, "Build trusses");
        transaction.Start();
        // Distinct stops a type shared by several roles from being activated twice. Regenerate
        // after activation lets the new instances use the activated symbols.
        foreach (var symbol in new[] { types.Top, types.Bottom, types.Web }.Distinct())
            if (!symbol.IsActive) symbol.Activate();
        doc.Regenerate();

        if (group)
        {
            // positionsMm must hold at least one value. If none of the first truss's members could
            // be placed, the transaction is rolled back and the result returns with zero trusses.
            var first = PlaceOne(doc, site, design, members, positionsMm[0], types, level, result);
            if (first.Count == 0) { transaction.RollBack(); return result; }
            doc.Regenerate();

            // A single-member truss is not grouped; the else branch below copies the lone element
            // instead.
            Group g = first.Count > 1 ? doc.Create.NewGroup(first) : null;
            if (g != null)
            {
                result.GroupName = UniqueGroupName(doc, $"Truss - {design.Shape} {design.Span:0} mm");
                g.GroupType.Name = result.GroupName;
            }

            result.Trusses = 1;
            foreach (var position in positionsMm.Skip(1))
            {
                // Positions are in millimetres along the site, and dividing by 304.8 converts them
                // to Revit's internal feet. For example, positions 0 and 600 give an offset of
                // about 1.97 ft along site.Along.
                var offset = site.Along * ((position - positionsMm[0]) / 304.8);
                if (g != null) ElementTransformUtils.CopyElement(doc, g.Id, offset);
                else ElementTransformUtils.CopyElements(doc, first, offset);
                result.Trusses++;
                result.Members += first.Count;
            }
            // Failures were counted only while placing the first truss, and each copy repeats the
            // same gaps. So 2 failed members over 5 trusses are reported as 10.
            result.Failed *= result.Trusses;
        }
        else
        {
            foreach (var position in positionsMm)
                if (PlaceOne(doc, site, design, members, position, types, level, result).Count > 0)
                    result.Trusses++;
        }

        transaction.Commit();
        return result;
    }

    private static List<ElementId> PlaceOne(
        Document doc, TrussSite site, TrussDesign design, IReadOnlyList<TrussMember> members,
        double alongMm, TrussMemberTypes types, Level level, TrussBuildResult result)
    {
        var ids = new List<ElementId>();
        foreach (var member in members)
        {
            var a = site.Point(member.Start, design.Span, alongMm);
            var b = site.Point(member.End, design.Span, alongMm);
            var line = Line.CreateBound(a, b);

            // A null instance means Revit refused both structural types, so the member is counted
            // as failed and left out of the returned ids.
            var instance = Place(doc, line, types.For(member.Role), level);
            if (instance == null) { result.Failed++; continue; }

            Tidy(instance, member.Role);
            ids.Add(instance.Id);
            result.Members++;
        }
        return ids;
    }

    private static FamilyInstance Place(Document doc, Line line, FamilySymbol symbol, Level level)
    {
        // Beam is tried first and Brace is the fallback. Exceptions other than these two types
        // propagate to the caller.
        foreach (var type in new[] { StructuralType.Beam, StructuralType.Brace })
        {
            try { return doc.Create.NewFamilyInstance(line, symbol, level, type); }
            catch (Autodesk.Revit.Exceptions.ArgumentException) { }
            catch (Autodesk.Revit.Exceptions.InvalidOperationException) { }
        }
        return null;
    }

    private static void Tidy(FamilyInstance member, TrussRole role)
    {
        try
        {
            // Ends 0 and 1 are the start and end of the framing line. If Revit rejects this for a
            // member, its joins are left as they are.
            StructuralFramingUtils.DisallowJoinAtEnd(member, 0);
            StructuralFramingUtils.DisallowJoinAtEnd(member, 1);
        }
        catch (Autodesk.Revit.Exceptions.ArgumentException) { }
        catch (Autodesk.Revit.Exceptions.InvalidOperationException) { }

        // SetInt skips parameters that are missing, read-only or not stored as integers.
        SetInt(member, BuiltInParameter.STRUCTURAL_BEAM_END0_RELEASE_UCONDITION, 1);
        SetInt(member, BuiltInParameter.STRUCTURAL_BEAM_END1_RELEASE_UCONDITION, 1);

        // The instance comment records the member's role, so chords and webs can be told apart
        // after placement.
        var comments = member.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
        if (comments != null && !comments.IsReadOnly)
            comments.Set(role switch
            {
                TrussRole.TopChord => RoleTop,
                TrussRole.BottomChord => RoleBottom,
                _ => RoleWeb
            });
    }

    private static void SetInt(Element e, BuiltInParameter id, int value)
    {
        var p = e.get_Parameter(id);
        if (p != null && !p.IsReadOnly && p.StorageType == StorageType.Integer) p.Set(value);
    }

    private static string UniqueGroupName(Document doc, string name)
    {
        // Names are compared exactly. For example, if "Truss - Howe 8000 mm" and "Truss - Howe
        // 8000 mm (2)" both exist, the loop returns "Truss - Howe 8000 mm (3)".
        var taken = new HashSet<string>(
            new FilteredElementCollector(doc).OfClass(typeof(GroupType)).Select(g => g.Name));
        if (!taken.Contains(name)) return name;
        for (int i = 2; ; i++)
            if (!taken.Contains($"{name} ({i})")) return $"{name} ({i})";
    }
}
