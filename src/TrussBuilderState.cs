/*
 * Holds the settings for laying trusses over one site and derives their positions along it.
 * Positions reads Site, spacing, inset and the gap mode each time it is called, and UseSite makes
 * the design follow a newly chosen site.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace JalvoBex.Revit;

internal sealed class TrussBuilderState
{
    public TrussDesign Design { get; } = new();
    public TrussSite? Site { get; set; }
    public double SpacingMm { get; set; } = 600;
    public double EndInsetMm { get; set; }
    public bool EvenGaps { get; set; } = true;
    public string TopType { get; set; }
    public string BottomType { get; set; }
    public string WebType { get; set; }
    public string Material { get; set; } = "Timber";
    public string? Message { get; set; }
    /// <summary>The exact deterministic request from the 2D view (supports, pitch input).</summary>
    public TrussRequest? Request { get; set; }
    public bool Group { get; set; } = true;

    public IReadOnlyList<double> Positions()
    {
        if (Site is null) return Array.Empty<double>();
        // Lays out over the length minus both insets, floored at zero, then shifts each position
        // by the inset: a 6000 length with 300 inset lays out 5400 and moves each position 300
        // along.
        return TrussLayout.Positions(
                Math.Max(0, Site.LengthMm - 2 * EndInsetMm), SpacingMm, EvenGaps)
            .Select(p => p + EndInsetMm).ToList();
    }

    /// <summary>Switch the current site, re-seeding the parameters the host suggests
    /// for it: the 3D tab keeps simulating the 2D tab's (span, roof type) choice.
    /// Site spans change per element, so the suggestions belong to the new site.</summary>
    public void UseSite(TrussSite site)
    {
        Site = site;
        Design.Span = Math.Round(site.SpanMm);
        // Only Flat or Mono suggestions are adopted; otherwise a Flat or Mono shape left from the
        // previous site falls back to Fink, and other shapes are kept.
        if (site.SuggestedShape is { } suggested
            && (suggested == TrussShape.Flat || suggested == TrussShape.Mono))
            Design.Shape = suggested;
        else if (Design.Shape == TrussShape.Flat || Design.Shape == TrussShape.Mono)
            Design.Shape = TrussShape.Fink;
        // A pitch outside 3–60 degrees keeps the previous pitch; an accepted one rounds to one
        // decimal, so 22.46 becomes 22.5.
        if (site.SuggestedPitch is { } pitch && pitch >= 3 && pitch <= 60)
            Design.PitchDegrees = Math.Round(pitch, 1);
        if (site.SuggestedOverhang is { } overhang)
            Design.Overhang = Math.Round(overhang);
    }
}
