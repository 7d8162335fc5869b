/*
 * A colour as three bytes. Figures name their colours as six-digit hex text, and shades are made
 * by mixing toward black or white.
 */
using System;
using System.Globalization;

namespace JalvoBex.Revit;

// A colour of a figure's role.
internal readonly record struct Rgb(byte R, byte G, byte B)
{
    public static readonly Rgb Black = new(0, 0, 0);
    public static readonly Rgb White = new(255, 255, 255);
    // The one flat tone every silhouette part is filled with.
    public static readonly Rgb Silhouette = new(64, 64, 64);

    // "E0AC69" or "#E0AC69".
    public static Rgb Hex(string hex)
    {
        var v = int.Parse(hex.TrimStart('#'), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        return new((byte)(v >> 16), (byte)(v >> 8), (byte)v);
    }

    public string HexText => $"{R:X2}{G:X2}{B:X2}";

    // A share of the way toward black or white: Darker(0.5) halves each channel.
    public Rgb Darker(double amount) => Mix(Black, amount);
    public Rgb Lighter(double amount) => Mix(White, amount);

    private Rgb Mix(Rgb to, double t)
    {
        t = Math.Clamp(t, 0, 1);
        byte C(byte a, byte b) => (byte)Math.Round(a + (b - a) * t);
        return new(C(R, to.R), C(G, to.G), C(B, to.B));
    }
}
