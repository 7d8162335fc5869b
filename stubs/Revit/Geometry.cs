// A stand-in for the Revit API: geometry types with their real arithmetic (Revit's internal unit is the foot).
namespace Autodesk.Revit.DB
{
    public partial class XYZ
    {
        public static XYZ Zero { get; } = new XYZ(0, 0, 0);
        public static XYZ BasisX { get; } = new XYZ(1, 0, 0);
        public static XYZ BasisY { get; } = new XYZ(0, 1, 0);
        public static XYZ BasisZ { get; } = new XYZ(0, 0, 1);
        public XYZ() { }
        public XYZ(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        /// <summary>
        /// Any index other than 0 or 1 gives Z here. Revit accepts only 0 to 2 and throws for any
        /// other index.
        /// </summary>
        public double this[int index] => index == 0 ? X : index == 1 ? Y : Z;
        public XYZ Add(XYZ o) => new XYZ(X + o.X, Y + o.Y, Z + o.Z);
        public XYZ Subtract(XYZ o) => new XYZ(X - o.X, Y - o.Y, Z - o.Z);
        public XYZ Multiply(double f) => new XYZ(X * f, Y * f, Z * f);
        public XYZ Divide(double f) => new XYZ(X / f, Y / f, Z / f);
        public XYZ Negate() => new XYZ(-X, -Y, -Z);
        public double DotProduct(XYZ o) => X * o.X + Y * o.Y + Z * o.Z;
        public XYZ CrossProduct(XYZ o) => new XYZ(Y * o.Z - Z * o.Y, Z * o.X - X * o.Z, X * o.Y - Y * o.X);
        public double GetLength() => Math.Sqrt(X * X + Y * Y + Z * Z);
        public double DistanceTo(XYZ o) => Subtract(o).GetLength();
        public XYZ Normalize() { double l = GetLength(); return l < 1e-12 ? Zero : Divide(l); }
        public bool IsZeroLength() => GetLength() < 1e-9;
        public bool IsUnitLength() => Math.Abs(GetLength() - 1) < 1e-9;
        public bool IsAlmostEqualTo(XYZ o) => DistanceTo(o) < 1e-9;
        public bool IsAlmostEqualTo(XYZ o, double tolerance) => DistanceTo(o) < tolerance;
        public double AngleTo(XYZ o)
        {
            double d = GetLength() * o.GetLength();
            return d < 1e-12 ? 0 : Math.Acos(Math.Max(-1, Math.Min(1, DotProduct(o) / d)));
        }
        public static XYZ operator +(XYZ a, XYZ b) => a.Add(b);
        public static XYZ operator -(XYZ a, XYZ b) => a.Subtract(b);
        public static XYZ operator -(XYZ a) => a.Negate();
        public static XYZ operator *(XYZ a, double f) => a.Multiply(f);
        public static XYZ operator *(double f, XYZ a) => a.Multiply(f);
        public static XYZ operator /(XYZ a, double f) => a.Divide(f);
        public override string ToString() => FormattableString.Invariant($"({X}, {Y}, {Z})");
    }

    public partial class UV
    {
        public UV() { }
        public UV(double u, double v) { U = u; V = v; }
        public double U { get; }
        public double V { get; }
    }

    public abstract partial class GeometryObject
    {
        public ElementId GraphicsStyleId { get; set; } = ElementId.InvalidElementId;
    }

    public abstract partial class Curve : GeometryObject
    {
        public abstract XYZ GetEndPoint(int index);
        public abstract XYZ Evaluate(double parameter, bool normalized);
        public abstract double Length { get; }
        public double ApproximateLength => Length;
        public bool IsBound { get; protected set; } = true;
        public abstract IList<XYZ> Tessellate();
        public abstract Curve CreateTransformed(Transform transform);
        public Reference Reference { get; internal set; }
    }

    public partial class Line : Curve
    {
        readonly XYZ _a, _b;
        Line(XYZ a, XYZ b) { _a = a; _b = b; }
        public static Line CreateBound(XYZ a, XYZ b)
        {
            // Revit rejects any line shorter than its short-curve tolerance, about 1/32 inch. This
            // stub accepts any line longer than 1e-9 feet.
            if (a.DistanceTo(b) < 1e-9)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The curve is too short.");
            return new Line(a, b);
        }
        public static Line CreateUnbound(XYZ origin, XYZ direction) => new Line(origin, origin + direction) { IsBound = false };
        public XYZ Origin => _a;
        public XYZ Direction => (_b - _a).Normalize();
        /// <summary>
        /// Any index but 0 gives the second end, and an unbound line still answers. Revit throws
        /// for an index other than 0 or 1, and for an unbound curve.
        /// </summary>
        public override XYZ GetEndPoint(int index) => index == 0 ? _a : _b;
        public override XYZ Evaluate(double p, bool normalized) => _a + (_b - _a) * (normalized ? p : p / Length);
        public override double Length => _a.DistanceTo(_b);
        public override IList<XYZ> Tessellate() => new List<XYZ> { _a, _b };
        public override Curve CreateTransformed(Transform t) => new Line(t.OfPoint(_a), t.OfPoint(_b));
        /// <summary>
        /// Revit's Curve.Project returns an IntersectionResult that carries the point, its
        /// parameter and its distance. This stub returns the nearest point itself, clamped to the
        /// segment when the line is bound.
        /// </summary>
        public XYZ Project(XYZ point)
        {
            XYZ d = Direction;
            double s = (point - _a).DotProduct(d);
            if (IsBound) s = Math.Max(0, Math.Min(Length, s));
            return _a + d * s;
        }
    }

    public partial class Arc : Curve
    {
        readonly XYZ _center, _x, _y;
        readonly double _radius, _start, _end;
        Arc(XYZ center, double radius, double start, double end, XYZ x, XYZ y)
        {
            _center = center; _radius = radius; _start = start; _end = end; _x = x.Normalize(); _y = y.Normalize();
        }
        /// <summary>The arc through three points: it starts at a, ends at b and passes through c.</summary>
        public static Arc Create(XYZ a, XYZ b, XYZ c)
        {
            XYZ ab = b - a, ac = c - a, n = ab.CrossProduct(ac);
            if (n.GetLength() < 1e-12) throw new Autodesk.Revit.Exceptions.ArgumentException("The points are in a line.");
            XYZ center = a + (n.CrossProduct(ab) * ac.DotProduct(ac) + ac.CrossProduct(n) * ab.DotProduct(ab))
                         / (2 * n.DotProduct(n));
            XYZ x = (a - center).Normalize(), y = n.Normalize().CrossProduct(x);
            double Angle(XYZ p) { double t = Math.Atan2((p - center).DotProduct(y), (p - center).DotProduct(x)); return t < 0 ? t + 2 * Math.PI : t; }
            double end = Angle(b), mid = Angle(c);
            if (mid > end) { y = -y; end = 2 * Math.PI - end; }
            return new Arc(center, a.DistanceTo(center), 0, end, x, y);
        }
        public static Arc Create(XYZ center, double radius, double start, double end, XYZ xAxis, XYZ yAxis) =>
            new Arc(center, radius, start, end, xAxis, yAxis);
        public static Arc Create(Plane plane, double radius, double start, double end) =>
            new Arc(plane.Origin, radius, start, end, plane.XVec, plane.YVec);
        public XYZ Center => _center;
        public double Radius => _radius;
        public XYZ Normal => _x.CrossProduct(_y);
        XYZ At(double t) => _center + _x * (_radius * Math.Cos(t)) + _y * (_radius * Math.Sin(t));
        public override XYZ GetEndPoint(int index) => At(index == 0 ? _start : _end);
        /// <summary>
        /// When not normalized, p is read as arc length from the start, but Revit's raw parameter
        /// for an arc is the angle in radians. For radius 2 and p = π, this stub turns π/2 from the
        /// start, where Revit would turn π.
        /// </summary>
        public override XYZ Evaluate(double p, bool normalized) => At(normalized ? _start + (_end - _start) * p : _start + p / _radius);
        public override double Length => _radius * Math.Abs(_end - _start);
        public override IList<XYZ> Tessellate()
        {
            int n = Math.Max(2, (int)Math.Ceiling(Math.Abs(_end - _start) / (Math.PI / 24)));
            return Enumerable.Range(0, n + 1).Select(i => At(_start + (_end - _start) * i / n)).ToList();
        }
        public override Curve CreateTransformed(Transform t) =>
            new Arc(t.OfPoint(_center), _radius, _start, _end, t.OfVector(_x), t.OfVector(_y));
    }

    public partial class Plane : GeometryObject
    {
        Plane(XYZ normal, XYZ origin, XYZ x)
        {
            Normal = normal.Normalize(); Origin = origin; XVec = x.Normalize(); YVec = Normal.CrossProduct(XVec);
        }
        public static Plane CreateByNormalAndOrigin(XYZ normal, XYZ origin)
        {
            XYZ n = normal.Normalize();
            XYZ x = Math.Abs(n.Z) > 0.9 ? XYZ.BasisX : XYZ.BasisZ.CrossProduct(n).Normalize();
            if (Math.Abs(n.Z) > 0.9) x = (x - n * x.DotProduct(n)).Normalize();
            return new Plane(n, origin, x);
        }
        public static Plane CreateByOriginAndBasis(XYZ origin, XYZ basisX, XYZ basisY) =>
            new Plane(basisX.CrossProduct(basisY), origin, basisX);
        public static Plane CreateByThreePoints(XYZ a, XYZ b, XYZ c) => new Plane((b - a).CrossProduct(c - a), a, b - a);
        public XYZ Normal { get; }
        public XYZ Origin { get; }
        public XYZ XVec { get; }
        public XYZ YVec { get; }
    }

    public partial class Transform
    {
        public static Transform Identity => new Transform();
        public XYZ Origin { get; set; } = XYZ.Zero;
        public XYZ BasisX { get; set; } = XYZ.BasisX;
        public XYZ BasisY { get; set; } = XYZ.BasisY;
        public XYZ BasisZ { get; set; } = XYZ.BasisZ;
        public bool IsIdentity => Origin.IsZeroLength() && BasisX.IsAlmostEqualTo(XYZ.BasisX)
                                  && BasisY.IsAlmostEqualTo(XYZ.BasisY) && BasisZ.IsAlmostEqualTo(XYZ.BasisZ);
        public static Transform CreateTranslation(XYZ v) => new Transform { Origin = v };
        public static Transform CreateRotation(XYZ axis, double angle) => CreateRotationAtPoint(axis, angle, XYZ.Zero);
        public static Transform CreateRotationAtPoint(XYZ axis, double angle, XYZ point)
        {
            XYZ k = axis.Normalize();
            XYZ R(XYZ v) => v * Math.Cos(angle) + k.CrossProduct(v) * Math.Sin(angle) + k * (k.DotProduct(v) * (1 - Math.Cos(angle)));
            var t = new Transform { BasisX = R(XYZ.BasisX), BasisY = R(XYZ.BasisY), BasisZ = R(XYZ.BasisZ) };
            t.Origin = point - t.OfVector(point);
            return t;
        }
        public XYZ OfVector(XYZ v) => BasisX * v.X + BasisY * v.Y + BasisZ * v.Z;
        public XYZ OfPoint(XYZ p) => Origin + OfVector(p);
        public Transform Multiply(Transform right) => new Transform
        {
            Origin = OfPoint(right.Origin), BasisX = OfVector(right.BasisX),
            BasisY = OfVector(right.BasisY), BasisZ = OfVector(right.BasisZ),
        };
        public static Transform operator *(Transform a, Transform b) => a.Multiply(b);
        public Transform Inverse
        {
            get
            {
                // The basis is orthonormal in every use here, so its inverse is its transpose.
                var t = new Transform
                {
                    BasisX = new XYZ(BasisX.X, BasisY.X, BasisZ.X),
                    BasisY = new XYZ(BasisX.Y, BasisY.Y, BasisZ.Y),
                    BasisZ = new XYZ(BasisX.Z, BasisY.Z, BasisZ.Z),
                };
                t.Origin = -t.OfVector(Origin);
                return t;
            }
        }
    }

    public partial class BoundingBoxXYZ
    {
        public XYZ Min { get; set; } = XYZ.Zero;
        public XYZ Max { get; set; } = XYZ.Zero;
        public Transform Transform { get; set; } = Transform.Identity;
        public bool Enabled { get; set; } = true;
    }

    public partial class CurveLoop : IEnumerable<Curve>
    {
        readonly List<Curve> _curves = new List<Curve>();
        public static CurveLoop Create(IList<Curve> curves) { var l = new CurveLoop(); foreach (Curve c in curves) l.Append(c); return l; }
        /// <summary>
        /// Revit's CurveLoop.Append throws when the curve does not start where the loop ends. Here
        /// any curve is added, so a broken loop shows up only through IsOpen.
        /// </summary>
        public void Append(Curve curve) => _curves.Add(curve);
        public int NumberOfCurves() => _curves.Count;
        public double GetExactLength() => _curves.Sum(c => c.Length);
        public bool IsOpen() => _curves.Count == 0 || !_curves[^1].GetEndPoint(1).IsAlmostEqualTo(_curves[0].GetEndPoint(0), 1e-6);
        public IEnumerator<Curve> GetEnumerator() => _curves.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public partial class CurveArray : IEnumerable<Curve>
    {
        readonly List<Curve> _curves = new List<Curve>();
        public int Size => _curves.Count;
        public bool IsEmpty => _curves.Count == 0;
        public void Append(Curve curve) => _curves.Add(curve);
        public Curve get_Item(int index) => _curves[index];
        public IEnumerator<Curve> GetEnumerator() => _curves.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public partial class CurveArrArray : IEnumerable<CurveArray>
    {
        readonly List<CurveArray> _items = new List<CurveArray>();
        public int Size => _items.Count;
        public bool IsEmpty => _items.Count == 0;
        public void Append(CurveArray curves) => _items.Add(curves);
        public CurveArray get_Item(int index) => _items[index];
        public IEnumerator<CurveArray> GetEnumerator() => _items.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
