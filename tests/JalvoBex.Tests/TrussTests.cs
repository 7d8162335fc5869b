using JalvoBex.Revit;

namespace JalvoBex.Tests;

public class TrussTests
{
    [Fact]
    public void HoweDesignGivesChordsAndPanelWebsMeetingAtTheApex()
    {
        var design = new TrussDesign { Shape = TrussShape.Howe, Span = 8000, PitchDegrees = 30, Overhang = 0, Panels = 4 };
        var members = design.Members();

        Assert.Equal(2, members.Count(m => m.Role == TrussRole.TopChord));
        Assert.Contains(members, m => m.Role == TrussRole.BottomChord);
        Assert.Contains(members, m => m.Role == TrussRole.Web);
        double rise = 4000 * Math.Tan(30 * Math.PI / 180);
        Assert.Contains(members, m => m.Role == TrussRole.TopChord && Math.Abs(Math.Max(m.Start.Y, m.End.Y) - rise) < 1);
    }

    [Fact]
    public void AnOddPanelCountOnAGableBreaksItsRule()
    {
        var design = new TrussDesign { Shape = TrussShape.Pratt, Panels = 5 };
        var ex = Assert.Throws<InvalidOperationException>(() => design.Members());
        Assert.Equal("Use an even number of panels, so there is a post in the middle.", ex.Message);
    }
}
