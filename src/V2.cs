/*
 * A point or vector in the plane of a 2D figure, in millimetres. Equality is by value, so a point
 * can be found again in a list of points.
 */
using System;

namespace JalvoBex.Revit;

// A 2D point or vector.
internal readonly record struct V2(double X, double Y)
{
    public static V2 operator +(V2 a, V2 b) => new(a.X + b.X, a.Y + b.Y);
    public static V2 operator -(V2 a, V2 b) => new(a.X - b.X, a.Y - b.Y);
    public static V2 operator -(V2 a) => new(-a.X, -a.Y);
    public static V2 operator *(V2 a, double k) => new(a.X * k, a.Y * k);
    public static V2 operator *(double k, V2 a) => new(a.X * k, a.Y * k);
    public static V2 operator /(V2 a, double k) => new(a.X / k, a.Y / k);

    public double Length => Math.Sqrt(X * X + Y * Y);
    // A zero vector has no direction and stays zero.
    public V2 Unit => Length > 0 ? this / Length : default;
    // The vector turned a quarter anticlockwise: the left-hand side of a direction.
    public V2 Perp => new(-Y, X);
    // The direction in radians from +x, anticlockwise.
    public double Angle => Math.Atan2(Y, X);
    public double Dot(V2 o) => X * o.X + Y * o.Y;

    // Turned anticlockwise by an angle in radians about the origin.
    public V2 Rotate(double radians)
    {
        double c = Math.Cos(radians), s = Math.Sin(radians);
        return new(X * c - Y * s, X * s + Y * c);
    }

    public static V2 Polar(double r, double radians) => new(r * Math.Cos(radians), r * Math.Sin(radians));
    public static V2 Lerp(V2 a, V2 b, double t) => a + (b - a) * t;
}
