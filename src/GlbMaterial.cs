/*
 * One glTF material: a name and a base colour with alpha, each channel from 0 to 1. Equal by value,
 * so faces of the same colour share one primitive and one material in the file.
 */
namespace JalvoBex.Revit;

public sealed record GlbMaterial(string Name, double Red, double Green, double Blue, double Alpha);
