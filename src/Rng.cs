/*
 * A random source seeded by text. The seed text is hashed the same way in every run, so a
 * catalogue item seeded by its name always draws the same figure.
 */
using System;
using System.Collections.Generic;

namespace JalvoBex.Revit;

// Seeded random numbers for drawing figures.
internal sealed class Rng
{
    private readonly Random _random;

    public Rng(string seed)
    {
        // FNV-1a over the characters: string.GetHashCode changes from run to run.
        uint hash = 2166136261;
        foreach (var c in seed) hash = (hash ^ c) * 16777619;
        _random = new Random((int)(hash & 0x7FFFFFFF));
    }

    // A draw in [0, 1).
    public double D() => _random.NextDouble();

    // A draw between two values.
    public double R(double from, double to) => from + (to - from) * D();

    // A draw between -1 and 1.
    public double Wiggle() => R(-1, 1);

    public bool Chance(double probability) => D() < probability;

    public T Pick<T>(IList<T> items) => items[_random.Next(items.Count)];
}
