/*
 * Option sets shared across the add-in; TrussShape member names are also stored as text in saved
 * setups.
 */
namespace JalvoBex.Revit;

internal enum TrussRequest
{
    None,
    PickRoof,
    PickWalls,
    Build,
}

internal enum LineMode
{
    Outline,
    Spine,
    None,
}

public enum TrussRole
{
    TopChord,
    BottomChord,
    Web,
}

/// <summary>
/// Renaming a member stops older saved setups from parsing, which leaves the builder's shape
/// unchanged.
/// </summary>
public enum TrussShape
{
    Fink,
    Howe,
    Pratt,
    Mono,
    Scissor,
    Flat,
}

internal enum PassStatus { SignedOut, Expired, Free, Subscriber, Team }

internal enum Style2D
{
    Line,
    Colour,
    Silhouette,
    Realistic,
}

internal enum PdfMark
{
    None,
    Arrow,
    OpenArrow,
    Dot,
    Diagonal,
}
