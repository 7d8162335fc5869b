/*
 * Builds flat vehicle figures as lists of coloured polygon parts, with each public method
 * returning one Figure. Side views go through Build, plan views through Car, and the truck, bus
 * and two-wheelers assemble their parts directly. New supplies a shared colour table, and every
 * part name used here (body, roof, box, glass, tyre, rim, light, lightR, trim, plus the bicycle's
 * own frame) has an entry in it. Side outlines are written as corner lists with a radius per
 * corner: Fillet rounds them, Body closes them along the sill with wheel arches, and Wheels adds
 * tyre and rim circles at the axle X positions. Plan figures are centred on the origin, and
 * distances measured back from the nose become Y values through FromFront.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace JalvoBex.Revit;

/// <summary>
/// Vehicle figures for the drawing board: side elevations with the nose at +X, and top (plan)
/// figures with the nose at +Y and the tail at -Y.
/// </summary>
internal static class Vehicles2D {
    /// <summary>
    /// Body and roof both derive from the one hex argument, the roof being Darker(0.12) of it,
    /// while the other colours are fixed, so a caller chooses only the body colour.
    /// </summary>
    private static Figure New(string body) {
        return new Figure {
            ColourEdges = true,
            Texture = null,
            Colours = {
                ["body"] = Rgb.Hex(body), ["roof"] = Rgb.Hex(body).Darker(0.12),
                ["box"] = Rgb.Hex("F2F2EE"), ["glass"] = Rgb.Hex("8FA7B8"),
                ["tyre"] = Rgb.Hex("2B2B2B"), ["rim"] = Rgb.Hex("C9CDD2"),
                ["light"] = Rgb.Hex("F7E7A1"), ["lightR"] = Rgb.Hex("D0453A"),
                ["trim"] = Rgb.Hex("3A3A3A"), ["line"] = Rgb.Hex("2E2E2E")
            }
        };
    }

    /// <summary>Replaces a corner's vertex with a quadratic bump (shoulder on the waistline, windscreen
    /// pillar, hood nose). Radii are clamped to just under half of what's available on each side, so the
    /// fillet never eats a neighbouring corner.</summary>
    private static List<V2> Fillet(IList<(double, double, double)> corners, bool closed = true) {
        var outl = new List<V2>();
        int n = corners.Count;
        // Each corner is (x, y, radius); a radius of zero or less leaves a sharp vertex.
        for (int i = 0; i < n; i++) {
            var c = new V2(corners[i].Item1, corners[i].Item2);
            double r = corners[i].Item3;
            // An open outline keeps its first and last corners as plain points because they have
            // only one neighbour to round towards.
            bool end = !closed && (i == 0 || i == n - 1);
            if (r <= 0 || end) { outl.Add(c); continue; }
            // Adding n - 1 before the modulo wraps index 0 to the last corner without going
            // negative, which closed outlines need.
            var p = new V2(corners[(i + n - 1) % n].Item1, corners[(i + n - 1) % n].Item2);
            var q = new V2(corners[(i + 1) % n].Item1, corners[(i + 1) % n].Item2);
            // Each side of the bump is limited to 0.45 of that edge, so two fillets on one edge
            // can use at most 0.9 of it and never overlap. Sedan corner (1750,1420) r 400: the
            // edge back to (1150,1020) is about 721 long, giving r1 about 324; the edge on to
            // (2850,1430) is about 1100 long, so r2 stays 400.
            double r1 = Math.Min(r, (p - c).Length * 0.45), r2 = Math.Min(r, (q - c).Length * 0.45);
            var t1 = c + (p - c).Unit * r1;
            var t2 = c + (q - c).Unit * r2;
            // Seven samples of a quadratic Bezier that starts at t1, ends at t2 and uses the
            // corner as control point, so the curve cuts inside the corner rather than passing
            // through it.
            for (int j = 0; j <= 6; j++) {
                double u = j / 6.0;
                outl.Add((1 - u) * (1 - u) * t1 + 2 * (1 - u) * u * c + u * u * t2);
            }
        }
        return Geo.Dedupe(outl, closed, 1);
    }

    /// <summary>The silhouette with each wheel arch dished into it (radius slightly over one wheel
    /// radius). The open profile is closed along the sill, the arch points inserted from front to rear.</summary>
    private static List<V2> Body(IList<(double, double, double)> profile, double sill, double wheelR,
                                 IEnumerable<double> axles) {
        // The profile is rounded as an open outline, so its two end corners stay sharp and become
        // the ends of the sill run.
        var corners = Fillet(profile, false);
        // Extents are taken after filleting, so a rounded nose reaches slightly less far than its
        // corner. The Sedan nose corner at x 4700 reaches only about 4693.
        double minX = corners.Min(p => p.X), maxX = corners.Max(p => p.X);
        var outl = new List<V2>(corners);
        var rear = corners[^1];
        // The outline turns down onto the sill from the last profile corner, pulled at least 80 in
        // from the far extreme. Sedan: min(4680, about 4693 - 80) gives about 4613.
        outl.Add(new V2(Math.Min(rear.X, maxX - 80), sill));
        // The arch radius is 13% over the wheel radius, leaving a gap around the tyre circle that
        // Wheels draws at (x, wheelR).
        double arch = wheelR * 1.13;
        // Only axles at least half an arch inside the shape's X range get an arch, so a shape that
        // does not span an axle is left uncut. Descending X follows the sill as it runs back from
        // the last corner towards the first.
        foreach (double x in axles.Where(x => x > minX + arch * .5 && x < maxX - arch * .5).OrderByDescending(x => x)) {
            // The clamped arcsine picks angles at which the arch circle, centred at height wheelR,
            // meets the sill height. Sedan: (330 - 320) / 361.6 gives about 0.028 rad, and its
            // mirror, pi minus that, is the other end. When the sill is below the wheel centre, as
            // on the Bus, the ratio goes negative. The clamp to ±0.99 keeps Asin defined when the
            // sill lies more than an arch radius from the centre.
            double a1 = Math.Asin(Geo.Clamp((sill - wheelR) / arch, -0.99, 0.99));
            double a2 = Math.PI - a1;
            foreach (var p in Geo.Arc(new V2(x, wheelR), arch, a1, a2, 20)) outl.Add(p);
        }
        // Closing point at the other end of the sill, at least 80 in from the minimum X, mirroring
        // the one added before the arches.
        outl.Add(new V2(Math.Max(corners[0].X, minX + 80), sill));
        return Geo.Dedupe(outl, true, 1);
    }

    /// <summary>
    /// The tyre, rim and hub circles and the spokes are placed at (x, r), so every wheel stands on
    /// y = 0.
    /// </summary>
    private static void Wheels(Figure f, double r, IEnumerable<double> axles, bool truck = false) {
        foreach (double x in axles) {
            var c = new V2(x, r);
            f.Add("tyre", Geo.Circle(c, r, 48));
            // Truck rims are smaller, at 0.55 of the radius against 0.64. For the Sedan's r = 320
            // that gives a rim radius of 204.8 and a hub of 51.2.
            var rim = f.Add("rim", Geo.Circle(c, r * (truck ? .55 : .64), 40));
            rim.Heavy = false;
            rim.Detail(Geo.Circle(c, r * .16, 16), true, true);
            int n = truck ? 8 : 5;
            for (int i = 0; i < n; i++) {
                // Spokes run from 0.2 r out to just inside the rim, and the 0.3 rad offset keeps
                // the first spoke off the horizontal.
                double a = Math.PI * 2 * i / n + .3;  // five or eight spokes
                rim.Detail(new List<V2> { c + V2.Polar(r * .2, a), c + V2.Polar(r * (truck ? .5 : .58), a) });
            }
        }
    }

    /// <summary>One side-on motor vehicle. Profile is the silhouette from the lower-rear corner round
    /// the tail, roof and nose to the lower-front corner; Glass the glazing outline in the same terms;
    /// Pillars (x, half width) posts splitting the glazing.</summary>
    private sealed class Side {
        /// <summary>
        /// Belt sets the heights used by Build: door lines stop 10 above it and handles sit 90
        /// below it. Sill is where Body closes the outline.
        /// </summary>
        public double Length, WheelR, Sill, Belt;
        /// <summary>
        /// Axles must be set; Build hands them to both Body and Wheels.
        /// </summary>
        public double[] Axles = null!;
        public (double, double, double)[] Profile = null!;
        public (double, double, double)[] Glass = null!;
        /// <summary>
        /// Empty defaults let a vehicle omit pillars, door lines or handles, and the matching loops
        /// in Build then do nothing.
        /// </summary>
        public (double, double)[] Pillars = Array.Empty<(double, double)>();
        public double[] DoorLines = Array.Empty<double>();
        public double[] Handles = Array.Empty<double>();
        /// <summary>
        /// A width of zero, which is what an unset tuple holds, means no lamp; Build tests the
        /// third item.
        /// </summary>
        public (double, double, double, double) Head, Tail;  // x, y, width, height
        /// <summary>
        /// (-1, -1) means no mirror, since Build draws one only when the X value is above zero.
        /// </summary>
        public (double, double) Mirror = (-1, -1);
    }

    private static Figure Build(Side s, string colour) {
        var f = New(colour);
        // The body is the first part Build adds, and Pickup relies on that when it uses Parts[0].
        var body = f.Add("body", Body(s.Profile, s.Sill, s.WheelR, s.Axles));
        // Door lines are vertical details from 40 above the sill up to 10 above the belt line.
        foreach (double x in s.DoorLines) body.Detail(new List<V2> { new V2(x, s.Sill + 40), new V2(x, s.Belt + 10) });
        foreach (double x in s.Handles)
            body.Detail(new List<V2> { new V2(x, s.Belt - 90), new V2(x + 130, s.Belt - 90) }, smooth: false);
        var glass = Fillet(s.Glass);
        Geo.Bounds(glass, out var lo, out var hi);
        double start = lo.X - 1;
        // Pillars are sorted by X, and a final zero-width sentinel 10 past the glazing's right
        // edge makes the last pane run to the end. Each pane spans from the previous pillar's far
        // side to this pillar's near side. Sedan: one pillar (2350, 40) gives panes from just left
        // of the glass to 2310, and from 2390 on.
        foreach (var (x, w) in s.Pillars.OrderBy(p => p.Item1).Concat(new[] { (hi.X + 10, 0.0) })) {
            var seg = Geo.ClipX(glass, start, x - w);
            // Pieces with fewer than three points or a signed area of 1000 square units or less
            // are dropped, which removes slivers left where a pillar meets the glass edge.
            if (seg.Count >= 3 && Math.Abs(Geo.SignedArea(seg)) > 1000) f.Add("glass", seg).Heavy = false;
            start = x + w;
        }
        // The lamp corner radius is 0.4 of its smaller side, so the Sedan's 150 by 110 headlamp
        // gets 44.
        if (s.Head.Item3 > 0)
            f.Add("light", Geo.RoundedRect(new V2(s.Head.Item1, s.Head.Item2), s.Head.Item3, s.Head.Item4,
                                           Math.Min(s.Head.Item3, s.Head.Item4) * .4, 4)).Heavy = false;
        if (s.Tail.Item3 > 0)
            f.Add("lightR", Geo.RoundedRect(new V2(s.Tail.Item1, s.Tail.Item2), s.Tail.Item3, s.Tail.Item4,
                                            Math.Min(s.Tail.Item3, s.Tail.Item4) * .4, 4)).Heavy = false;
        // The mirror is a smoothed, slightly skewed quad reaching from 30 behind the given point
        // to about 120 ahead of it.
        if (s.Mirror.Item1 > 0)
            f.Add("body", Geo.Smooth(new List<V2> {
                new V2(s.Mirror.Item1 - 30, s.Mirror.Item2 - 40), new V2(s.Mirror.Item1 + 110, s.Mirror.Item2 - 30),
                new V2(s.Mirror.Item1 + 120, s.Mirror.Item2 + 50), new V2(s.Mirror.Item1 - 20, s.Mirror.Item2 + 60)
            }, true, 3)).Heavy = false;
        Wheels(f, s.WheelR, s.Axles);
        return f;
    }

    /// <summary>
    /// A single pillar splits the glazing into front and rear panes, and the three door lines sit
    /// inside the 950 to 3750 wheelbase.
    /// </summary>
    public static Figure Sedan(Rng rng) => Build(new Side {
        Length = 4700, WheelR = 320, Sill = 330, Belt = 1030, Axles = new[] { 950.0, 3750 },
        Profile = new (double, double, double)[] {
            (20, 380, 0), (0, 700, 80), (150, 960, 150), (1150, 1020, 120), (1750, 1420, 400),
            (2850, 1430, 350), (3400, 1040, 150), (4400, 900, 200), (4700, 720, 120), (4680, 380, 0)
        },
        Glass = new (double, double, double)[] {
            (1260, 1045, 40), (1800, 1370, 120), (2830, 1385, 120), (3320, 1055, 40)
        },
        Pillars = new[] { (2350.0, 40.0) },
        DoorLines = new[] { 1600.0, 2380, 3300 }, Handles = new[] { 1750.0, 2560 },
        Head = (4600, 820, 150, 110), Tail = (45, 850, 80, 150), Mirror = (3260, 1090)
    }, "B8312F");

    public static Figure Hatchback(Rng rng) => Build(new Side {
        Length = 4000, WheelR = 310, Sill = 320, Belt = 1050, Axles = new[] { 700.0, 3250 },
        Profile = new (double, double, double)[] {
            (20, 360, 0), (0, 700, 80), (40, 1150, 200), (250, 1390, 250), (1650, 1440, 300),
            (2350, 1400, 200), (2850, 1000, 150), (3750, 880, 200), (4000, 700, 120), (3980, 360, 0)
        },
        Glass = new (double, double, double)[] {
            (160, 1070, 40), (330, 1340, 120), (1620, 1390, 120), (2300, 1360, 80), (2760, 1040, 40)
        },
        Pillars = new[] { (520.0, 55.0), (1550.0, 40.0) },
        DoorLines = new[] { 1450.0, 2790 }, Handles = new[] { 1620.0 },
        Head = (3920, 800, 130, 100), Tail = (45, 960, 80, 220), Mirror = (2700, 1090)
    }, "2F6DB5");

    public static Figure Wagon(Rng rng) => Build(new Side {
        Length = 4800, WheelR = 325, Sill = 340, Belt = 1060, Axles = new[] { 950.0, 3800 },
        Profile = new (double, double, double)[] {
            (20, 390, 0), (0, 720, 80), (60, 1200, 200), (300, 1430, 250), (2600, 1460, 300),
            (3100, 1420, 200), (3550, 1040, 150), (4500, 920, 200), (4800, 720, 120), (4780, 390, 0)
        },
        Glass = new (double, double, double)[] {
            (190, 1080, 40), (360, 1380, 120), (2580, 1405, 120), (3060, 1370, 80), (3480, 1055, 40)
        },
        Pillars = new[] { (950.0, 55.0), (2450.0, 40.0) },
        DoorLines = new[] { 1550.0, 2480, 3430 }, Handles = new[] { 1700.0, 2620 },
        Head = (4700, 830, 150, 110), Tail = (45, 950, 80, 220), Mirror = (3400, 1100)
    }, "5E6B73");

    public static Figure Suv(Rng rng) => Build(new Side {
        Length = 4700, WheelR = 380, Sill = 470, Belt = 1290, Axles = new[] { 900.0, 3700 },
        Profile = new (double, double, double)[] {
            (20, 520, 0), (0, 950, 80), (40, 1500, 200), (280, 1730, 250), (2600, 1770, 300),
            (3050, 1730, 200), (3500, 1260, 150), (4450, 1140, 200), (4700, 950, 120), (4680, 520, 0)
        },
        Glass = new (double, double, double)[] {
            (180, 1310, 40), (330, 1690, 100), (2580, 1715, 100), (3020, 1690, 80), (3420, 1280, 40)
        },
        Pillars = new[] { (950.0, 55.0), (2400.0, 45.0) },
        DoorLines = new[] { 1500.0, 2430, 3400 }, Handles = new[] { 1650.0, 2600 },
        Head = (4610, 1040, 150, 120), Tail = (45, 1150, 80, 250), Mirror = (3350, 1330)
    }, "2E4A3A");

    /// <summary>
    /// The profile drops to 1150 behind the cab at x 2000, which leaves an open bed from the tail
    /// to the cab.
    /// </summary>
    public static Figure Pickup(Rng rng) {
        var f = Build(new Side {
            Length = 5300, WheelR = 390, Sill = 500, Belt = 1300, Axles = new[] { 1000.0, 4250 },
            Profile = new (double, double, double)[] {
                (20, 600, 0), (0, 1150, 40), (1950, 1150, 30), (2000, 1780, 120), (3000, 1800, 150),
                (3450, 1760, 150), (3900, 1280, 120), (4950, 1180, 200), (5300, 980, 120), (5280, 600, 0)
            },
            Glass = new (double, double, double)[] {
                (2090, 1320, 30), (2100, 1720, 60), (2980, 1735, 100), (3400, 1705, 60), (3820, 1310, 30)
            },
            Pillars = new[] { (2950.0, 45.0) },
            DoorLines = new[] { 2010.0, 2990, 3830 }, Handles = new[] { 3100.0 },
            Head = (5200, 1070, 160, 130), Tail = (40, 950, 70, 220), Mirror = (3700, 1330)
        }, "D9D9D9");
        // Parts[0] is the body that Build adds first, and the rail runs along the bed 70 below its
        // top edge.
        f.Parts[0].Detail(new List<V2> { new(40, 1080), new(1950, 1080) });  // bed rail
        return f;
    }

    public static Figure Minivan(Rng rng) => Build(new Side {
        Length = 5000, WheelR = 340, Sill = 380, Belt = 1150, Axles = new[] { 950.0, 3950 },
        Profile = new (double, double, double)[] {
            (20, 430, 0), (0, 850, 80), (30, 1500, 250), (300, 1760, 300), (3200, 1790, 400),
            (4100, 1300, 200), (4750, 1000, 200), (5000, 800, 120), (4980, 430, 0)
        },
        Glass = new (double, double, double)[] {
            (160, 1170, 40), (300, 1700, 120), (3150, 1725, 200), (3950, 1260, 40)
        },
        Pillars = new[] { (900.0, 50.0), (2250.0, 45.0), (3330.0, 40.0) },
        DoorLines = new[] { 1350.0, 2270, 3350 }, Handles = new[] { 2100.0, 3150 },
        Head = (4880, 900, 150, 110), Tail = (45, 1050, 80, 260), Mirror = (3850, 1200)
    }, "C9A227");

    public static Figure SportsCar(Rng rng) {
        var f = Build(new Side {
            Length = 4500, WheelR = 330, Sill = 300, Belt = 1000, Axles = new[] { 900.0, 3550 },
            Profile = new (double, double, double)[] {
                (20, 330, 0), (0, 650, 80), (100, 900, 150), (900, 1000, 300), (1900, 1250, 400),
                (2500, 1270, 300), (3100, 1000, 250), (4200, 780, 250), (4500, 560, 100), (4480, 330, 0)
            },
            Glass = new (double, double, double)[] {
                (1250, 1020, 40), (1950, 1220, 150), (2480, 1235, 120), (3000, 1020, 40)
            },
            Pillars = new[] { (2300.0, 40.0) },
            DoorLines = new[] { 1300.0, 2950 }, Handles = new[] { 1500.0 },
            Head = (4380, 690, 170, 70), Tail = (40, 780, 70, 120), Mirror = (2900, 1040)
        }, "E67E22");
        // This trim quad is added after Build returns, so it follows every part Build made in the
        // part list.
        f.Add("trim", Fillet(new (double, double, double)[] {
            (60, 900, 20), (480, 950, 20), (500, 990, 10), (80, 960, 10)
        })).Heavy = false;
        return f;
    }

    public static Figure CityCar(Rng rng) => Build(new Side {
        Length = 2700, WheelR = 290, Sill = 300, Belt = 1080, Axles = new[] { 480.0, 2200 },
        Profile = new (double, double, double)[] {
            (20, 340, 0), (0, 700, 60), (30, 1350, 200), (250, 1530, 250), (1450, 1540, 250),
            (2050, 1080, 150), (2600, 900, 150), (2700, 700, 80), (2680, 340, 0)
        },
        Glass = new (double, double, double)[] {
            (140, 1100, 40), (260, 1470, 100), (1420, 1480, 100), (1950, 1110, 40)
        },
        Pillars = new[] { (1150.0, 45.0) },
        DoorLines = new[] { 1180.0, 1950 }, Handles = new[] { 1300.0 },
        Head = (2620, 820, 120, 100), Tail = (40, 1000, 70, 200), Mirror = (1850, 1140)
    }, "76B041");

    /// <summary>
    /// With no Pillars, the cab glazing stays one pane bounded by the glass outline alone.
    /// </summary>
    public static Figure DeliveryVan(Rng rng) => Build(new Side {
        Length = 5500, WheelR = 350, Sill = 400, Belt = 1500, Axles = new[] { 1000.0, 4500 },
        Profile = new (double, double, double)[] {
            (20, 450, 0), (0, 2300, 100), (150, 2600, 200), (4100, 2620, 300), (4700, 1500, 250),
            (5300, 1150, 150), (5500, 900, 100), (5480, 450, 0)
        },
        Glass = new (double, double, double)[] {
            (3960, 1520, 30), (3970, 2330, 60), (4180, 2340, 60), (4620, 1520, 30)
        },
        DoorLines = new[] { 2600.0, 3850, 4650 }, Handles = new[] { 3600.0, 4000 },
        Head = (5420, 1000, 120, 120), Tail = (40, 1300, 70, 350), Mirror = (4550, 1600)
    }, "F2F2F0");

    /// <summary>
    /// The box and the cab each go through Body with the same axles, and the filter there gives
    /// each axle exactly one arch. The arch is 542.4 across with a half of 271.2, so the axle at
    /// 1300 falls inside the box (0 to 5200) and the one at 5800 inside the cab (5250 to 7200).
    /// </summary>
    public static Figure BoxTruck(Rng rng) {
        const double wheelR = 480;
        double[] axles = { 1300, 5800 };
        var f = New("1F4E79");
        // The chassis rail is drawn as a plain rectangle behind both shapes and spans the whole
        // length from 200 to 6900.
        f.Add("trim", Geo.Rect(200, 600, 6900, 760), sharp: true).Heavy = false;  // chassis rail
        var box = f.Add("box", Body(new (double, double, double)[] {
            (0, 760, 0), (0, 3400, 40), (5200, 3400, 40), (5200, 760, 0)
        }, 760, wheelR, axles), sharp: true);
        // Five ribs at sixths of the box length, 5200 / 6, or about 866.7 apart, kept 40 inside
        // its top and bottom edges.
        for (int i = 1; i < 6; i++) box.Detail(new List<V2> { new(i * 5200.0 / 6, 800), new(i * 5200.0 / 6, 3360) });
        var cab = f.Add("body", Body(new (double, double, double)[] {
            (5250, 650, 0), (5250, 2700, 80), (5400, 2800, 100), (6500, 2800, 200), (7100, 1900, 150),
            (7200, 1100, 80), (7180, 650, 0)
        }, 650, wheelR, axles));
        cab.Detail(new List<V2> { new(5450, 700), new(5450, 2650) });
        cab.Detail(new List<V2> { new(6300, 1700), new(6450, 1700) }, smooth: false);  // door handle
        // The cab glass is one filleted outline, split by two clips that leave an 80-wide frame
        // from 5980 to 6060. The upper clip bound of 9000 lies beyond the outline, so the second
        // pane runs to its own edge.
        var pane = Fillet(new (double, double, double)[] {
            (5480, 1900, 30), (5490, 2650, 60), (6450, 2660, 80), (6950, 1900, 30)
        });
        // two panes either side of the door frame
        f.Add("glass", Geo.ClipX(pane, 0, 5980)).Heavy = false;
        f.Add("glass", Geo.ClipX(pane, 6060, 9000)).Heavy = false;
        f.Add("light", Geo.RoundedRect(new V2(7130, 1000), 120, 140, 40, 3)).Heavy = false;
        f.Add("lightR", Geo.RoundedRect(new V2(40, 1000), 70, 260, 25, 3)).Heavy = false;
        Wheels(f, wheelR, axles, truck: true);
        return f;
    }

    /// <summary>
    /// The sill at 450 sits below the wheel centre at 500, so the arcsine in Body is negative and
    /// each arch ends below the axle height.
    /// </summary>
    public static Figure Bus(Rng rng) {
        const double wheelR = 500;
        double[] axles = { 2800, 9400 };
        var f = New("F1C40F");
        var body = f.Add("body", Body(new (double, double, double)[] {
            (20, 500, 0), (0, 2900, 150), (200, 3200, 250), (11700, 3200, 250), (12000, 2900, 150),
            (11980, 500, 0)
        }, 450, wheelR, axles));
        body.Detail(new List<V2> { new(100, 1600), new(11900, 1600) });  // waist line
        // one window per bay
        var win = Fillet(new (double, double, double)[] {
            (350, 1750, 60), (350, 2850, 60), (11950, 2850, 60), (11950, 1750, 60)
        });
        // Bays run from start to 50 before each edge, and the next bay starts 50 after it, leaving
        // 100-wide mullions. The final edge at 12100 lies past the window outline's end at 11950,
        // so the last bay is bounded by the outline.
        double start = 300;
        foreach (double edge in new[] { 1500.0, 2700, 3900, 5100, 6300, 7500, 8700, 9900, 11200, 12100 }) {
            var seg = Geo.ClipX(win, start, edge - 50);
            if (seg.Count >= 3) f.Add("glass", seg).Heavy = false;
            start = edge + 50;
        }
        // Door glass is added after the bay windows and spans from 520 to 2850, with a centre line
        // splitting each 1000-wide door into two leaves.
        foreach (double x in new[] { 5250.0, 10350 }) {  // glazed double doors
            var door = f.Add("glass", Geo.Rect(x, 520, x + 1000, 2850), sharp: true);
            door.Heavy = false;
            door.Detail(new List<V2> { new(x + 500, 520), new(x + 500, 2850) }, smooth: false);
        }
        f.Add("light", Geo.RoundedRect(new V2(11920, 900), 120, 160, 40, 3)).Heavy = false;
        f.Add("lightR", Geo.RoundedRect(new V2(50, 1000), 80, 300, 30, 3)).Heavy = false;
        Wheels(f, wheelR, axles, truck: true);
        return f;
    }

    public static Figure Motorcycle(Rng rng) {
        var f = New("C0392B");
        // The wheel centres sit at the wheel radius, 320, so the wheels drawn by Wheels touch y =
        // 0.
        var rw = new V2(350, 320); var fw = new V2(1800, 320);
        // The frame members are capsules, each given by two end points with a radius at each end.
        f.Add("trim", Geo.Capsule(new V2(400, 380), 45, new V2(1150, 330), 55, 6)).Heavy = false;
        f.Add("trim", Geo.Capsule(rw, 40, new V2(950, 600), 40, 4)).Heavy = false;
        f.Add("trim", Geo.Capsule(new V2(1580, 1060), 32, new V2(900, 760), 32, 4)).Heavy = false;
        f.Add("trim", Geo.Capsule(new V2(1560, 1000), 32, new V2(1250, 420), 32, 4)).Heavy = false;
        f.Add("trim", Geo.Capsule(new V2(950, 780), 28, new V2(500, 780), 28, 4)).Heavy = false;
        f.Add("trim", Fillet(new (double, double, double)[] {
            (750, 320, 40), (1300, 300, 60), (1400, 650, 60), (900, 700, 60)
        }));
        f.Add("trim", Geo.Capsule(new V2(1580, 1080), 35, fw, 35, 4));  // front fork
        f.Add("body", Fillet(new (double, double, double)[] {
            (880, 760, 80), (1450, 760, 120), (1550, 950, 120), (1100, 1010, 120)
        }));
        f.Add("trim", Fillet(new (double, double, double)[] {
            (420, 800, 30), (950, 780, 40), (960, 860, 40), (500, 900, 60)
        }));
        f.Add("body", Fillet(new (double, double, double)[] {
            (150, 720, 40), (480, 800, 40), (460, 860, 40), (120, 800, 40)
        })).Heavy = false;
        f.Add("trim", Geo.Capsule(new V2(1500, 1120), 22, new V2(1700, 1180), 22, 4)).Heavy = false;  // handlebar
        f.Add("light", Geo.Circle(new V2(1700, 1000), 75, 20)).Heavy = false;
        // The two wheels are built from the same points used to anchor the frame capsules, so
        // moving rw or fw moves wheel and frame together.
        Wheels(f, 320, new[] { rw.X, fw.X });
        return f;
    }

    public static Figure Bicycle(Rng rng) {
        var f = New("2E86C1");
        // Tube adds frame parts and is only called after the frame colour is set just below.
        void Tube(V2 a, V2 b, double w) => f.Add("frame", Geo.Capsule(a, w, b, w, 4)).Heavy = false;
        f.Colours["frame"] = Rgb.Hex("2E86C1");
        var rw = new V2(340, 340); var fw = new V2(1400, 340);
        var crank = new V2(780, 300);
        var seat = new V2(650, 900);
        var forkTop = new V2(1240, 870);
        var bars = new V2(1200, 1020);
        foreach (var c in new[] { rw, fw }) {
            // Each tyre gets a second loop 40.8 inside the outer circle, and twelve spokes 30
            // degrees apart stop 3.4 short of that inner loop.
            var tyre = f.Add("tyre", Geo.Circle(c, 340, 48));
            tyre.Loops.Add(Geo.Circle(c, 340 - 40.8, 48));
            for (int i = 0; i < 12; i++)
                tyre.Detail(new List<V2> { c, c + V2.Polar(340 - 44.2, i * Math.PI / 6) });
        }
        // The tubes join at the shared points crank, seat, forkTop and bars. The small offsets move
        // some tube ends apart so they do not all meet in one spot.
        Tube(crank, seat, 18);
        Tube(seat + new V2(15, -40), forkTop, 18);
        Tube(crank, forkTop + new V2(0, -80), 20);
        Tube(crank, rw, 14);
        Tube(seat + new V2(10, -50), rw, 14);
        Tube(forkTop, fw, 16);
        Tube(forkTop, bars, 14);
        Tube(bars + new V2(-80, 0), bars + new V2(60, -20), 14);  // handlebar
        f.Add("trim", Geo.RoundedRect(seat + new V2(-10, 25), 230, 45, 20, 3));
        f.Add("trim", Geo.Circle(crank, 75, 20)).Heavy = false;
        return f;
    }

    // ---- plan (top-down) figures: nose at +Y, tail at -Y ----------------------------------

    /// <summary>A plan-view car. Windshield, Roof, RoofEnd and RearGlass locate the screen bottom,
    /// roof front, roof end and back screen, each measured back from the nose; a zero RearGlass means
    /// no window in the back; Box adds a load compartment behind a cab of CabLength.</summary>
    private sealed class Top {
        /// <summary>
        /// Lengths run along Y and widths across X, and Car centres the figure so the nose is at
        /// +Length/2 and the tail at -Length/2.
        /// </summary>
        public double Length, Width;
        public double Windshield, Roof;            // from the nose
        public double RearGlass, RoofEnd;          // from the nose; RearGlass 0 = no window
        /// <summary>
        /// Nose and Tail are fillet radii for the corners at those ends, defaulting to 300 and 250.
        /// </summary>
        public double Nose = 300, Tail = 250;
        public bool Bed, Box;
        /// <summary>
        /// Car reads CabLength only when Box is set, and the compartment starts 80 behind that
        /// distance from the nose.
        /// </summary>
        public double CabLength;                   // load compartment only
    }

    /// <summary>
    /// Turns a distance back from the nose into a Y value. With the Sedan's front at 2350, a
    /// windscreen at 1250 lands at y 1100.
    /// </summary>
    private static double FromFront(double fromFront, double front) => front - fromFront;

    private static Figure Car(Top t, string colour) {
        const double tyreW = 230, tyreLen = 640, tyreR = 60;
        var f = New(colour);
        f.Plan = true;
        double L = t.Length, W = t.Width, half = W / 2;
        double front = L / 2, rear = -L / 2;
        // tyres: four rounded slabs at the axles
        foreach (double ax in new[] { front - L * .19, rear + L * .20 })
            foreach (double s in new[] { -1.0, 1 })
                f.Add("tyre", Geo.RoundedRect(new V2(s * (half - 95), ax), tyreW, tyreLen, tyreR, 4)).Heavy = false;
        // The mirrors sit 40 outside the body's half width and 120 behind the windscreen line.
        Mirrors(f, half + 40, FromFront(t.Windshield + 120, front));
        // The eight-corner silhouette is inset 120 at the tail and 160 at the nose, so those ends
        // taper. The shoulders run from 350 ahead of the tail to 500 behind the nose.
        var silhouette = new (double, double, double)[] {
            (-half + 120, rear, t.Tail), (half - 120, rear, t.Tail),           // tail end
            (half, rear + 350, 300), (half, front - 500, 400),                 // shoulders
            (half - 160, front, t.Nose), (-half + 160, front, t.Nose),         // nose
            (-half, front - 500, 400), (-half, rear + 350, 300)
        };
        var body = f.Add("body", Fillet(silhouette));
        // the hood's edges, one line each side
        body.Detail(Geo.Smooth(new List<V2> {
            new(-half * .55, FromFront(t.Windshield - 80, front)),
            new(-half * .45, front - 220), new(-half * .3, front - 60)
        }, false, 5), false, true);
        body.Detail(Geo.Smooth(new List<V2> {
            new(half * .55, FromFront(t.Windshield - 80, front)),
            new(half * .45, front - 220), new(half * .3, front - 60)
        }, false, 5), false, true);
        // headlamps and tail-lamps
        foreach (double s in new[] { -1.0, 1 }) {
            // The headlamp ellipses are tilted by ±0.25 so the left and right lamps mirror each
            // other.
            f.Add("light", Geo.Ellipse(new V2(s * (half - 230), front - 90), 150, 55, s * .25, 16)).Heavy = false;
            f.Add("lightR", Geo.RoundedRect(new V2(s * (half - 200), rear + 50), 260, 70, 30, 3)).Heavy = false;
        }
        if (t.Box) {  // ribs only on the load compartment, never the cab
            double cb = t.CabLength;
            // Boxtruck example: length 7200, so front is 3600 and the compartment top is 3600 -
            // 2080 = 1520. It therefore spans from -3600 to 1520, is 5120 long and is centred at
            // -1040. The four ribs fall at fifths of that, 1024 apart.
            var box = f.Add("box", Geo.RoundedRect(new V2(0, (rear + FromFront(cb + 80, front)) / 2),
                                                   W, FromFront(cb + 80, front) - rear, 60, 4), true);
            for (int i = 1; i < 5; i++)
                box.Detail(new List<V2> {
                    new(-half + 60, rear + i * (FromFront(cb + 80, front) - rear) / 5),
                    new(half - 60, rear + i * (FromFront(cb + 80, front) - rear) / 5)
                });
        }
        double roof = FromFront(t.Roof, front), ws = FromFront(t.Windshield, front);
        // This outline is the windscreen, tapering from the windscreen line inwards to the roof
        // front.
        var windscreen = new (double, double, double)[] {
            (-half + 200, ws, 120), (half - 200, ws, 120), (half - 280, roof, 60), (-half + 280, roof, 60)
        };
        f.Add("glass", Fillet(windscreen)).Heavy = false;        // windscreen
        // Setting RearGlass to 0 skips the back window, as the van and box truck do. Any positive
        // value places the back screen between RoofEnd and RearGlass.
        if (t.RearGlass > 0) {
            double re = FromFront(t.RoofEnd, front);
            double rb = FromFront(t.RearGlass, front);
            f.Add("glass", Fillet(new (double, double, double)[] {
                (-half + 280, re, 60), (half - 280, re, 60), (half - 220, rb, 100), (-half + 220, rb, 100)
            })).Heavy = false;
        }
        // Each side strip is 70 wide, sits between the body edge and the roof panel, and is inset
        // 40 from the roof front and from the roof end.
        foreach (double sx in new[] { -1.0, 1 })  // side glass either side of the roof panel
            f.Add("glass", Geo.Rect(sx > 0 ? half - 250 : -half + 180,
                                    FromFront(t.RoofEnd, front) + 40, sx > 0 ? half - 180 : -half + 250,
                                    roof - 40), sharp: true).Heavy = false;
        // The roof panel is 520 narrower than the body and spans from the roof front to RoofEnd,
        // centred between them.
        f.Add("roof", Geo.RoundedRect(new V2(0, (roof + FromFront(t.RoofEnd, front)) / 2), W - 520,
                                      roof - FromFront(t.RoofEnd, front), 160, 6));
        if (t.Bed) {  // the pickup's bed cover
            // Pickup example: length 5300 and front 2650, so the lid runs from -2530 up to 2650 -
            // 3170 = -520. It is 2010 long, centred at -1525, and its slats are (1950 - 400) / 6,
            // or about 258, apart.
            double mid = (rear + 120 + FromFront(t.RoofEnd + 120, front)) / 2;
            var lid = f.Add("trim", Geo.RoundedRect(new V2(0, mid), W - 260,
                                                    FromFront(t.RoofEnd + 120, front) - rear - 120, 40, 3), true);
            lid.Heavy = false;
            for (int i = 1; i < 6; i++)
                lid.Detail(new List<V2> {
                    new(-half + 200 + i * (W - 400) / 6, rear + 200),
                    new(-half + 200 + i * (W - 400) / 6, FromFront(t.RoofEnd + 200, front))
                });
        }
        return f;
    }

    public static Figure SedanPlan(Rng rng) => Car(new Top {
        Length = 4700, Width = 1820, Windshield = 1250, Roof = 1900, RoofEnd = 3050, RearGlass = 3600
    }, "B8312F");

    public static Figure HatchbackPlan(Rng rng) => Car(new Top {
        Length = 4000, Width = 1750, Windshield = 1050, Roof = 1650, RoofEnd = 3450, RearGlass = 3800,
        Tail = 300
    }, "2F6DB5");

    public static Figure SuvPlan(Rng rng) => Car(new Top {
        Length = 4700, Width = 1900, Windshield = 1150, Roof = 1700, RoofEnd = 4250, RearGlass = 4500,
        Nose = 220
    }, "2E4A3A");

    public static Figure PickupPlan(Rng rng) => Car(new Top {
        Length = 5300, Width = 1950, Windshield = 1350, Roof = 1850, RoofEnd = 3050,
        RearGlass = 3200, Nose = 220, Tail = 80, Bed = true
    }, "D9D9D9");

    public static Figure MinivanPlan(Rng rng) => Car(new Top {
        Length = 5000, Width = 1900, Windshield = 800, Roof = 1500, RoofEnd = 4600, RearGlass = 4850, Nose = 350
    }, "C9A227");

    public static Figure SportsCarPlan(Rng rng) => Car(new Top {
        Length = 4500, Width = 1900, Windshield = 1500, Roof = 2100, RoofEnd = 2850, RearGlass = 3450,
        Nose = 450, Tail = 350
    }, "E67E22");

    public static Figure CityCarPlan(Rng rng) => Car(new Top {
        Length = 2700, Width = 1600, Windshield = 600, Roof = 1100, RoofEnd = 2400, RearGlass = 2620,
        Nose = 400, Tail = 350
    }, "76B041");

    /// <summary>
    /// RoofEnd at 5450 is just 50 short of the 5500 length, so the roof panel covers almost the
    /// whole van.
    /// </summary>
    public static Figure DeliveryVanPlan(Rng rng) => Car(new Top {
        Length = 5500, Width = 2000, Windshield = 700, Roof = 1200, RoofEnd = 5450, RearGlass = 0,
        Nose = 260, Tail = 60
    }, "F2F2F0");

    /// <summary>
    /// CabLength of 2000 puts the load box 2080 behind the nose, beyond the roof end at 1800.
    /// </summary>
    public static Figure BoxTruckPlan(Rng rng) => Car(new Top {
        Length = 7200, Width = 2450, Windshield = 450, Roof = 850, RoofEnd = 1800, RearGlass = 0,
        Nose = 200, Tail = 40, Box = true, CabLength = 2000
    }, "1F4E79");

    public static Figure BusPlan(Rng rng) {
        var f = New("F1C40F");
        f.Plan = true;
        // The mirror X of 1400 lies outside the 1275 half width, and the mirrors are placed at y
        // 5600, level with the windscreen.
        Mirrors(f, 1400, 5600);
        // A default centre puts the 12000-long body from y -6000 to 6000, so the windscreen near
        // 5560 to 5900 and the lamps at ±5960 sit at the ends.
        var body = f.Add("body", Geo.RoundedRect(default, 2550, 12000, 260, 8));
        body.Detail(new List<V2> { new(-1150, 5500), new(1150, 5500) });
        f.Add("glass", Fillet(new (double, double, double)[] {
            (-1150, 5560, 80), (1150, 5560, 80), (1100, 5900, 120), (-1100, 5900, 120)
        })).Heavy = false;
        // The roof is 400 narrower than the body and is shifted 300 towards the tail.
        f.Add("roof", Geo.RoundedRect(new V2(0, -300), 2150, 10600, 180, 6)).Heavy = false;
        f.Add("trim", Geo.RoundedRect(new V2(0, 1200), 1400, 2200, 120, 4)).Detail(new List<V2> {
            new(-500, 1200), new(500, 1200)
        });
        f.Add("trim", Geo.RoundedRect(new V2(0, -3200), 900, 900, 100, 4));
        foreach (double s in new[] { -1.0, 1 }) {
            f.Add("light", Geo.RoundedRect(new V2(s * 1000, 5960), 300, 60, 25, 3)).Heavy = false;
            f.Add("lightR", Geo.RoundedRect(new V2(s * 1000, -5960), 300, 60, 25, 3)).Heavy = false;
        }
        return f;
    }

    public static Figure MotorcyclePlan(Rng rng) {
        var f = New("C0392B");
        f.Plan = true;
        // The front tyre is centred at y 750 and the rear at -720, with the engine, tank and seat
        // stacked between them along x = 0.
        f.Add("tyre", Geo.RoundedRect(new V2(0, 750), 140, 620, 60, 4)).Heavy = false;  // front tyre
        f.Add("tyre", Geo.RoundedRect(new V2(0, -720), 180, 640, 70, 4)).Heavy = false; // rear has the fatter footprint
        f.Add("trim", Geo.Capsule(new V2(-360, 420), 30, new V2(360, 420), 30, 4));     // handlebar
        f.Add("trim", Geo.RoundedRect(new V2(0, 0), 330, 700, 140, 6));                 // engine between the wheels
        f.Add("body", Geo.Ellipse(new V2(0, 200), 170, 260, 0, 32));                    // tank over the engine
        f.Add("trim", Geo.RoundedRect(new V2(0, -330), 260, 520, 120, 6));              // seat and rear guard
        f.Add("light", Geo.Ellipse(new V2(0, 560), 90, 50, 0, 16)).Heavy = false;       // head-lamp
        f.Add("trim", Geo.Capsule(new V2(170, -250), 40, new V2(200, -800), 40, 4)).Heavy = false;
        return f;
    }

    public static Figure BicyclePlan(Rng rng) {
        var f = New("2E86C1");
        f.Plan = true;
        // The tyres are 50-wide strips 700 long, centred at y 520 and -540, and the frame capsule
        // runs between them.
        f.Add("tyre", Geo.RoundedRect(new V2(0, 520), 50, 700, 25, 4)).Heavy = false;   // front tyre
        f.Add("tyre", Geo.RoundedRect(new V2(0, -540), 50, 700, 25, 4)).Heavy = false;  // rear tyre
        f.Add("body", Geo.Capsule(new V2(0, -400), 22, new V2(0, 430), 22, 4));         // frame
        f.Add("trim", Geo.Capsule(new V2(-290, 420), 20, new V2(290, 420), 20, 4));     // handlebar
        f.Add("trim", Geo.RoundedRect(new V2(0, -260), 120, 260, 55, 4));               // saddle
        f.Add("trim", Geo.Capsule(new V2(-170, -30), 18, new V2(170, -30), 18, 4)).Heavy = false; // pedals
        return f;
    }

    /// <summary>
    /// The pair sits at ±x, and the tilt s * -0.25 mirrors between the two pods. Car tilts its
    /// headlamps the other way, with s * 0.25.
    /// </summary>
    private static void Mirrors(Figure f, double x, double y) {
        foreach (double s in new[] { -1.0, 1.0 })  // two pods either side of the body
            f.Add("body", Geo.Ellipse(new V2(s * x, y), 90, 45, s * -.25, 16)).Heavy = false;
    }
}
