/*
 * Builds stylised 2D people and small scenes for drawings. Each public method returns one Figure:
 * elevation postures, figures with props, groups and top-down plan figures. Most elevation methods
 * start from New, which fills a Person from the colour palettes. They then override pose and
 * clothing fields, pin hands or feet with HandAt/FootAt, and may attach prop geometry through the
 * Between or After callbacks before Build runs. Props that need the person's final joint positions
 * are drawn after Build into a separate Figure and combined with Append or by copying parts. Every
 * palette pick draws from the shared Rng, so the order of calls decides which colours come out.
 */
namespace JalvoBex.Revit;

/// <summary>
/// 2D people for vector elevations and plans: standing, walking and seated
/// figures, figures with props, small groups and top-down plan figures.
/// </summary>
internal static class People2D
{
    /// <summary>
    /// Colour palettes as six-digit hex strings with no prefix; New draws one entry from each, and
    /// PlanPerson draws from Skins, Tops and Hairs as well.
    /// </summary>
    private static readonly string[] Skins =
        ["F1C27D", "E0AC69", "C68642", "8D5524", "FFDBAC", "A86B3C", "5C3A1E"];

    private static readonly string[] Hairs =
        ["2B1B12", "5A3A22", "1A1A1A", "8B5A2B", "C9A15A", "3B2A1E"];

    private static readonly string[] Tops =
        ["3E6FB0", "C0392B", "2E8B57", "E2B33C", "E8E3D8",
         "6C5B7B", "D9822B", "34495E", "8FB8C9", "B05A7A"];

    private static readonly string[] Bottoms =
        ["2C3E50", "4A4A4A", "7F6A4F", "1F3A5F", "BDB7AB", "5B4636"];

    private static readonly string[] ShoeColours = ["2B2B2B", "F2F2F2", "6B4226", "3A3A3A"];

    /// <summary>A standing person with colours drawn from the skin/hair/top
    /// palettes; <paramref name="woman"/> and <paramref name="child"/> set the
    /// body size and default clothing.</summary>
    private static Person New(Rng rng, bool woman = false, bool child = false)
    {
        // The height values give child precedence over woman: New(rng, woman: true, child: true)
        // gets 1150. The five Pick calls always run in this order, so each new person consumes
        // five draws from rng before any caller-specific pick.
        return new Person
        {
            Woman = woman,
            Child = child,
            H = child ? 1150 : woman ? 1660 : 1780,
            Skin = rng.Pick(Skins),
            HairColour = rng.Pick(Hairs),
            Top = rng.Pick(Tops),
            Bottom = rng.Pick(Bottoms),
            Shoe = rng.Pick(ShoeColours),
            Hair = woman ? "long" : "short",
            Lower = "trousers",
        };
    }

    /// Striding pose shared by walking figures (arms and legs swinging).
    private static void Walk(Person p, double stride = 1)
    {
        // Only the swing angles are multiplied by stride; KneeN, FootN, ElbowN and ElbowF stay
        // fixed. For example, stride 0.9 gives ThighN 19.8, ThighF -17.1, KneeF 21.6 and FootF
        // -18.
        p.ThighN = 22 * stride; p.KneeN = 4; p.FootN = 0;
        p.ThighF = -19 * stride; p.KneeF = 24 * stride; p.FootF = -20 * stride;
        p.ArmN = -18 * stride; p.ElbowN = 14;
        p.ArmF = 20 * stride; p.ElbowF = 22;
    }

    /// A posed person, assembled.
    private static Figure One(Person p) => p.Build();

    /// <summary>Translate a composed figure so it is centred on x = 0 with its lowest point at y = 0.</summary>
    public static Figure Ground(Figure f, double size)
    {
        // The x midpoint of the bounds moves to 0 and the lowest y moves to 0. For example, bounds
        // from (-200, 50) to (300, 1800) give cx = 50, so every point shifts by (-50, -50). The
        // size argument plays no part in the result.
        f.Bounds(out var min, out var max);
        double cx = (min.X + max.X) / 2;
        return f.Copy(p => new V2(p.X - cx, p.Y - min.Y));
    }

    /// Mirrors a figure left/right (x ← −x).
    private static Figure Mirror(Figure f) =>
        f.Copy(p => new V2(-p.X, p.Y));

    /// A box, with rounded corners when r > 0.
    private static Piece Box(Figure f, string role, V2 centre, double w, double h, double r = 0)
    {
        // Rounded boxes use 4 segments per corner, and square ones use radius 0 with 6. The first
        // flag passed to Add is true only for square boxes.
        var outline = r > 0
            ? Geo.RoundedRect(centre, w, h, r, 4)
            : Geo.RoundedRect(centre, w, h, 0, 6);
        return f.Add(role, outline, r <= 0, true);
    }

    // ---------------- postures ----------------

    public static Figure ManStanding(Rng rng)
    {
        var p = New(rng);
        p.Front = true;
        return One(p);
    }

    public static Figure WomanStanding(Rng rng)
    {
        var p = New(rng, woman: true);
        p.Front = true;
        p.Lower = "dress";
        p.ShortSleeves = true;
        // Unequal outward angles keep the front view from looking mirrored; ElbowR adds a bend on
        // one side only.
        p.ArmOutL = 6; p.ArmOutR = 10;
        p.ElbowR = 28;
        return One(p);
    }

    public static Figure ManWalkingBriefcase(Rng rng)
    {
        var p = New(rng);
        Walk(p, 0.9);
        p.Top = "34495E"; p.Bottom = "2C3E50";
        p.ArmF = 6; p.ElbowF = 4; // hand forward carrying the case
        p.Accent = "6B4226";
        // The Between callback receives the figure and the built person, so the case follows
        // wherever the forward hand ends up after posing.
        p.Between = (f, q) =>
        {
            var hand = q.HandF;
            // The case is a rounded rectangle 0.24 by 0.16 of q.H, centred 0.075 of q.H below the
            // hand, so the hand sits near its top edge.
            f.Add("acc" + q.Tag, Geo.RoundedRect(hand + new V2(0, -q.H * 0.075), q.H * 0.24, q.H * 0.16, q.H * 0.01, 3), false, true);
            // The handle is a four-point open bracket 0.08 of q.H wide and 0.012 of q.H tall,
            // attached as detail to the part just added, which is the last entry in Parts.
            f.Parts[f.Parts.Count - 1].Detail([hand + new V2(-q.H * 0.04, 0), hand + new V2(-q.H * 0.04, q.H * 0.012), hand + new V2(q.H * 0.04, q.H * 0.012), hand + new V2(q.H * 0.04, 0)], false, false);
        };
        return One(p);
    }

    public static Figure WomanWalkingHandbag(Rng rng)
    {
        var p = New(rng, woman: true);
        Walk(p, 1);
        p.Lower = "skirt"; p.Hair = "ponytail"; p.ShortSleeves = true;
        p.ArmN = 10; p.ElbowN = 70; // bag arm swings a touch
        p.Accent = "8B5E3C";
        p.After = (f, q) =>
        {
            // The bag hangs from the near elbow point, not the hand, so it reads as a bag carried
            // in the crook of the arm.
            var hand = q.ElbowPointN;
            // The four corners make a trapezoid that is 0.14 of q.H wide at the top and 0.17 at
            // the bottom, and Geo.Smooth closes and rounds it.
            var pts = new List<V2>
            {
                hand + new V2(-q.H * 0.07, -q.H * 0.03), hand + new V2(q.H * 0.07, -q.H * 0.03),
                hand + new V2(q.H * 0.085, -q.H * 0.13), hand + new V2(-q.H * 0.085, -q.H * 0.13),
            };
            // The handle arc runs from 0.15 rad to π-0.15 rad, a little less than a semicircle,
            // centred on the bag's top edge.
            f.Add("acc" + q.Tag, Geo.Smooth(pts, true, 3), false, true)
              .Detail(Geo.Arc(hand + new V2(0, -q.H * 0.03), q.H * 0.05, 0.15, Math.PI - 0.15, 10), false, true);
        };
        return One(p);
    }

    public static Figure WalkingBackpack(Rng rng)
    {
        var p = New(rng);
        Walk(p, 1);
        p.Hair = "cap"; p.Lower = "shorts"; p.ShortSleeves = true;
        p.Accent = "2E8B57";
        p.Between = (f, q) =>
        {
            // The pack centre sits 0.1 of q.H behind and 0.09 below the near shoulder, so it lies
            // on the back.
            var c = q.ShoulderN + new V2(-q.H * 0.1, -q.H * 0.09);
            // The strap detail runs from the pack's top front corner to a point just ahead of the
            // shoulder.
            f.Add("acc" + q.Tag, Geo.RoundedRect(c, q.H * 0.09, q.H * 0.22, q.H * 0.03, 5), false, true)
              .Detail([c + new V2(q.H * 0.045, q.H * 0.09), q.ShoulderN + new V2(q.H * 0.02, -q.H * 0.02)], false, true);
        };
        return One(p);
    }

    public static Figure WomanInCoat(Rng rng)
    {
        var p = New(rng, woman: true);
        Walk(p, 0.85);
        p.Coat = true; p.Hair = "bun";
        // The coat colour replaces the palette top that New already drew, so this is one extra
        // draw from rng.
        p.Top = rng.Pick<string>(["C8A27A", "7A2E3A", "4B5D4A"]);
        p.Bottom = "2B2B2B";
        return One(p);
    }

    public static Figure Jogger(Rng rng)
    {
        var p = New(rng, woman: true); // athletic
        p.Hair = "ponytail"; p.Lower = "shorts"; p.ShortSleeves = true;
        p.Top = "E2574C"; p.Shoe = "F2F2F2";
        // mid-stride run cycle
        p.ThighN = 48; p.KneeN = 62; p.FootN = 5;
        // The run pose is set directly instead of through Walk, because the bent knees and the far
        // foot kicked back need angles outside Walk's fixed pattern.
        p.ThighF = -26; p.KneeF = 85; p.FootF = -138;
        p.ArmN = -38; p.ElbowN = 95; p.ArmF = 42; p.ElbowF = 95; p.Lean = 10;
        return One(p);
    }

    public static Figure ChildStanding(Rng rng)
    {
        var p = New(rng, child: true);
        p.Front = true; p.Lower = "shorts"; p.ShortSleeves = true;
        p.Top = "E2B33C";
        return One(p);
    }

    public static Figure ChildRunning(Rng rng)
    {
        var p = New(rng, child: true);
        p.Lower = "shorts"; p.ShortSleeves = true; p.Top = "3E9BD6";
        // FootN is left at whatever New and Person give it, while the other leg angles are set for
        // a run.
        p.ThighN = 45; p.KneeN = 55; p.ThighF = -25; p.KneeF = 75; p.FootF = -130;
        p.ArmN = -35; p.ElbowN = 85; p.ArmF = 40; p.ElbowF = 85; p.Lean = 8;
        return One(p);
    }

    public static Figure Umbrella(Rng rng)
    {
        var p = New(rng);
        Walk(p, 0.7);
        p.Coat = true; p.Top = "3D4B5C"; p.Accent = "1F3A5F";
        // Pins the near hand ahead of the body, at about chest height, so the shaft grip has a
        // fixed place.
        p.HandAtN = new V2(p.H * 0.13, p.H * 0.66);
        p.After = (f, q) =>
        {
            var grip = q.HandN;
            // The shaft tip sits 0.2 of q.H above the head centre and 0.02 of q.H forward of the
            // grip, so the canopy clears the head.
            var tip = new V2(grip.X + q.H * 0.02, q.HeadCentre.Y + q.H * 0.2);
            f.Add("acc" + q.Tag, Geo.Capsule(grip + new V2(0, -q.H * 0.03), q.H * 0.006, tip, q.H * 0.006, 4), true, true);
            // Canopy: a dome with a scalloped rim.
            double wC = q.H * 0.62, hC = q.H * 0.2;
            // A unit arc from 0 to π, centred 0.15·hC below the tip, is stretched to half-width
            // wC/2 and height hC. Its apex therefore lands at tip.Y + 0.85·hC, and the dome runs
            // from right to left.
            var pts = Geo.Arc(tip + new V2(0, -hC * 0.15), 1, 0, Math.PI, 30)
                .Select(v => new V2(tip.X + (v.X - tip.X) * wC / 2, (tip.Y - hC * 0.15) + (v.Y - tip.Y + hC * 0.15) * hC))
                .ToList();
            const int rays = 6;
            // The rim has 25 points (k = 0 to 24) running left to right, which closes the dome's
            // outline. |sin(πk/4)| returns to 0 every 4 steps, giving 6 scallops; for example k =
            // 2 lifts a point by 0.08·hC.
            for (int k = 0; k <= rays * 4; k++)
            {
                double x = tip.X - wC / 2 + wC * k / (rays * 4);
                double y = tip.Y - hC * 0.15 + hC * 0.08 * Math.Abs(Math.Sin(Math.PI * k / 4));
                pts.Add(new V2(x, y));
            }
            // The arc ends exactly where rim point k = 0 starts, so Dedupe is needed to drop the
            // repeated point.
            var canopy = f.Add("acc" + q.Tag, Geo.Dedupe(pts), false, true);
            // Five ribs, for k = 1 to 5, run from the dome apex down to the rim at evenly spaced
            // x; the outer edges need none.
            for (int k = 1; k < rays; k++)
                canopy.Detail([tip + new V2(0, hC * 0.85), new V2(tip.X - wC / 2 + wC * k / rays, tip.Y - hC * 0.15)], false, true);
        };
        return One(p);
    }

    public static Figure Stroller(Rng rng)
    {
        var p = New(rng, woman: true);
        Walk(p, 0.75);
        p.Lower = "trousers"; p.Hair = "ponytail";
        p.Accent = "5B7F95"; // bag colour reused
        // Both hands are pinned to the push bar, the far one 0.01 of q.H behind, before Build, so
        // the pram can be drawn from the resulting hand position.
        var push = new V2(p.H * 0.27, p.H * 0.58);
        p.HandAtN = push;
        p.HandAtF = push + new V2(-p.H * 0.01, 0);
        var fig = One(p);

        // The pram is a separate figure that starts with the person's colours, so any key it does
        // not set resolves the same way once its parts join fig.
        var pram = new Figure { ColourEdges = false };
        // Rebuild pram colours from the person's set.
        foreach (var kv in fig.Colours) pram.Colours[kv.Key] = kv.Value;
        // This is read after One(p), so it is the built position of the pinned hand.
        var grip = p.HandN;
        double wheel = p.H * 0.065;
        // Both axles sit at the wheel radius, so the wheels touch y = 0; the rear axle is 0.31 of
        // p.H behind the front one.
        var frontAxle = new V2(grip.X + p.H * 0.12, wheel);
        var rearAxle = new V2(grip.X + p.H * 0.43, wheel);
        // handle down to the front axle, and the chassis to the rear axle
        pram.Add("acc2", Geo.Capsule(grip, p.H * 0.008, frontAxle + new V2(0, wheel * 0.2), p.H * 0.008, 4), false, true);
        // The chassis tube starts 0.2 of p.H above and 0.05 ahead of the front axle and runs back
        // to just above the rear axle.
        pram.Add("acc2", Geo.Capsule(frontAxle + new V2(p.H * 0.05, p.H * 0.2), p.H * 0.008, rearAxle + new V2(-p.H * 0.02, wheel * 0.2), p.H * 0.008, 4), false, true);
        // stroller body
        var bodyPts = new List<V2>
        {
            new V2(grip.X + p.H * 0.1, p.H * 0.47), new V2(grip.X + p.H * 0.11, p.H * 0.27),
            new V2(grip.X + p.H * 0.18, p.H * 0.2), new V2(grip.X + p.H * 0.4, p.H * 0.2),
            new V2(grip.X + p.H * 0.46, p.H * 0.3), new V2(grip.X + p.H * 0.44, p.H * 0.36),
            new V2(grip.X + p.H * 0.22, p.H * 0.36),
        };
        // Seven points trace the pram body, from under the grip round to the top edge at 0.36 of
        // p.H, smoothed as a closed outline.
        pram.Add("acc2", Geo.Smooth(bodyPts, true, 4), false, true);
        // hood arc
        var hood = Geo.Arc(new V2(grip.X + p.H * 0.22, p.H * 0.36), p.H * 0.12, Math.PI / 2, Math.PI, 12);
        // Putting the hinge point first turns the quarter arc (π/2 to π) into a closed wedge for
        // the hood.
        hood.Insert(0, new V2(grip.X + p.H * 0.22, p.H * 0.36));
        pram.Add("acc", hood, false, true);
        // wheels with hub rings
        foreach (var axle in new[] { frontAxle, rearAxle })
        {
            // Each wheel is a tyre circle with a second inner loop at 62% of the radius as the hub
            // ring.
            var w = pram.Add("shoe1", Geo.Circle(axle, wheel, 32), false, true);
            w.Loops.Add(Geo.Circle(axle, wheel * 0.62, 24));
        }
        // Setting these after the copy overrides any person colours stored under the same keys,
        // inside pram only.
        pram.Colours["acc2"] = Rgb.Hex("5B7F95");
        pram.Colours["acc"] = Rgb.Hex("3E5566");
        // The pram parts are added after the person's parts, with no offset, and its colours
        // overwrite fig's for the shared keys.
        fig.Parts.AddRange(pram.Parts);
        foreach (var kv in pram.Colours) fig.Colours[kv.Key] = kv.Value;
        return fig;
    }

    public static Figure DogWalker(Rng rng)
    {
        var p = New(rng);
        Walk(p, 0.85);
        p.Hair = "beanie"; p.Accent = "B03A2E"; // lead colour
        p.ArmN = 25; p.ElbowN = 20; // hanging grip
        var fig = One(p);

        // Dog placed ahead of the walker's hand and appended: legs, a long
        // low body with a raised head, a tail behind and an ear.
        double m = p.H;
        // The dog stands on the ground, 0.3 of p.H ahead of the near hand, and all dog coordinates
        // are offsets from this anchor scaled by m.
        var anchor = new V2(p.HandN.X + m * 0.3, 0);
        var dog = new Figure();
        dog.Colours["dog"] = Rgb.Hex("A0703C");
        double h = m * 0.18;
        // Rear legs are at -0.15 and -0.11 and front legs at 0.10 and 0.14 of m. Each leg runs
        // from 0.18 of m down to the ground and splays 0.01 of m outward at the foot.
        foreach (var x in new[] { -0.15, -0.11, 0.10, 0.14 })
            dog.Add("dog", Geo.Capsule(anchor + new V2(x * m, h), m * 0.018, anchor + new V2(x * m + (x > 0 ? 0.01 : -0.01) * m, m * 0.012), m * 0.012, 6), false, true);
        // body and head as one outline
        var dogOutline = new List<V2>
        {
            anchor + new V2(-0.18 * m, 0.25 * m), anchor + new V2(-0.17 * m, 0.17 * m),
            anchor + new V2(0.00 * m, 0.16 * m), anchor + new V2(0.15 * m, 0.17 * m),
            anchor + new V2(0.20 * m, 0.26 * m), anchor + new V2(0.25 * m, 0.33 * m),
            anchor + new V2(0.31 * m, 0.31 * m), anchor + new V2(0.30 * m, 0.36 * m),
            anchor + new V2(0.24 * m, 0.41 * m), anchor + new V2(0.20 * m, 0.38 * m),
            anchor + new V2(0.15 * m, 0.28 * m), anchor + new V2(-0.05 * m, 0.285 * m),
        };
        // Twelve points go from the rump along the belly, up the neck to the head and muzzle, and
        // back along the top line, as one smoothed closed outline.
        dog.Add("dog", Geo.Smooth(dogOutline, true, 4), false, true);
        // tail
        dog.Add("dog", Geo.Capsule(anchor + new V2(-0.18 * m, 0.25 * m), m * 0.012, anchor + new V2(-0.25 * m, 0.33 * m), m * 0.007, 6), false, true);
        // The ear is a small ellipse tilted by 20 degrees near the top of the head.
        dog.Add("dog", Geo.Ellipse(anchor + new V2(0.215 * m, 0.395 * m), m * 0.018, m * 0.035, Geo.Rad(20), 16), false, true);
        // The lead is a three-point smoothed curve from the hand to the neck point; its middle
        // point is dropped 0.06 of m below the straight midpoint so the lead sags.
        dog.Lines("line").Detail(Geo.Smooth([p.HandN, V2.Lerp(p.HandN, anchor + new V2(0.20 * m, 0.32 * m), 0.5) + new V2(0, -m * 0.06), anchor + new V2(0.20 * m, 0.32 * m)], false, 6), false, true);
        // The dog is added to the walker's figure with no offset, because its coordinates were
        // already worked out from the walker's hand.
        fig.Append(dog, default);
        return fig;
    }

    public static Figure ElderlyCane(Rng rng)
    {
        var p = New(rng);
        Walk(p, 0.6);
        // H is reassigned before HandAtN is computed on the next lines, so the pinned hand uses
        // 1700 and not the value from New.
        p.H = 1700; p.HairColour = "B8B8B8"; p.Hair = "sunhat"; // hair + hat
        p.Lean = 12; p.Coat = true; p.Top = "6E6A5E"; p.Accent = "4A4036";
        // The hand is pinned forward at half height so the cane can reach the ground in front of
        // the feet.
        p.HandAtN = new V2(p.H * 0.2, p.H * 0.5);
        p.After = (f, q) =>
        {
            var grip = q.HandN;
            // The cane shaft runs from the grip down to y = 0, ending 0.03 of q.H ahead of the
            // grip.
            f.Add("acc" + q.Tag, Geo.Capsule(grip, q.H * 0.008, new V2(grip.X + q.H * 0.03, 0), q.H * 0.007, 4), true, true);
            // A short horizontal capsule across the grip forms the cane handle, extending mostly
            // behind the hand.
            f.Add("acc" + q.Tag, Geo.Capsule(grip + new V2(-q.H * 0.03, q.H * 0.005), q.H * 0.009, grip + new V2(q.H * 0.01, q.H * 0.005), q.H * 0.009, 4), false, true);
        };
        return One(p);
    }

    public static Figure SittingBench(Rng rng)
    {
        var p = New(rng, woman: true);
        p.Lower = "trousers"; p.Hair = "long";
        // With HipY at 0.30 and Grounded false, the hip sits at seat height instead of being
        // carried by standing legs, and both feet are pinned forward on the ground.
        p.HipY = 0.30; p.Grounded = false;
        // legs stretched forward and folded down from a seated hip
        p.FootAtN = new V2(p.H * 0.28, p.H * 0.04);
        p.FootAtF = new V2(p.H * 0.25, p.H * 0.04);
        p.ArmN = 30; p.ElbowN = 45; p.ArmF = 25; p.ElbowF = 50;
        var fig = One(p);

        // bench behind the person
        double seatY = p.Hip.Y - p.H * 0.055;
        // The seat top is 0.055 of p.H below the built hip, so the bench is sized after Build to
        // fit the posed figure.
        var bench = new Figure();
        bench.Colours["bench"] = Rgb.Hex("8A6A4A");
        bench.Colours["benchleg"] = Rgb.Hex("4A4A4A");
        double back = -p.H * 0.18;
        double front = p.H * 0.18;
        // near leg + far leg + slatted back
        bench.Add("benchleg", Geo.Rect(back + p.H * 0.02, 0, back + p.H * 0.045, seatY), true, true);
        // The legs are rectangles from the ground up to seatY, set 0.02 to 0.045 of p.H inside
        // each end of the bench.
        bench.Add("benchleg", Geo.Rect(front - p.H * 0.045, 0, front - p.H * 0.02, seatY), true, true);
        bench.Add("benchleg", Geo.Capsule(new V2(back + p.H * 0.03, seatY), p.H * 0.008, new V2(back - p.H * 0.02, seatY + p.H * 0.27), p.H * 0.008, 4), false, true);
        // Three back slats, each 0.07 of p.H higher and 0.012 of p.H further back, follow the
        // backrest post's lean.
        for (int i = 0; i < 3; i++)
            bench.Add("bench", Geo.RoundedRect(new V2(back - p.H * (0.005 + i * 0.012), seatY + p.H * (0.10 + i * 0.07)), p.H * 0.03, p.H * 0.05, p.H * 0.008, 3), false, true);
        // The seat plank is centred at x = 0 and spans from back to front, 0.36 of p.H wide.
        bench.Add("bench", Geo.RoundedRect(new V2(0, seatY - p.H * 0.012), front - back, p.H * 0.024, p.H * 0.006, 3), false, true);
        bench.ColourEdges = false;
        // The person is appended to the bench, not the reverse, so bench parts come first in the
        // returned figure.
        bench.Append(fig, default); // bench draws under the person
        return bench;
    }

    public static Figure SittingGround(Rng rng)
    {
        var p = New(rng);
        p.Lower = "trousers"; p.ShortSleeves = true; p.Hair = "short";
        // The low hip and negative lean give a seated, leaning-back pose on the ground, with legs
        // stretched forward.
        p.HipY = 0.075; p.Grounded = false; p.Lean = -8;
        p.FootAtN = new V2(p.H * 0.30, p.H * 0.04);
        p.FootAtF = new V2(p.H * 0.34, p.H * 0.04);
        p.HandAtN = new V2(p.H * 0.27, p.H * 0.27);
        // The far hand is pinned behind the hip at ground level, as a propping arm.
        p.HandAtF = new V2(-p.H * 0.12, p.H * 0.04);
        return One(p);
    }

    public static Figure Cyclist(Rng rng)
    {
        var p = New(rng);
        p.Lower = "shorts"; p.ShortSleeves = true; p.Hair = "cap";
        p.Top = "E2B33C"; p.Accent = "C0392B";
        double m = p.H;
        // The hip is raised to saddle height and the body leans forward by 28, with the hands
        // reaching the bars.
        p.HipY = 0.53; p.Grounded = false; p.Lean = 28;
        // pedal grip: feet near cranks, hands on the bars
        var crank = new V2(m * 0.1, m * 0.17);
        // The feet are placed on opposite crank positions (-20 and 160 degrees, 180 apart), each
        // 0.03 of m above the pedal point.
        double r = m * 0.095;
        p.FootAtN = crank + V2.Polar(r, Geo.Rad(-20)) + new V2(0, m * 0.03);
        p.FootAtF = crank + V2.Polar(r, Geo.Rad(160)) + new V2(0, m * 0.03);
        p.FootN = 5; p.FootF = -10;
        var bars = new V2(m * 0.42, m * 0.6);
        p.HandAtN = bars;
        p.HandAtF = bars + new V2(-m * 0.005, 0);
        var fig = One(p);

        // Bike drawn as slim frame tubes behind the rider: two
        // spoked wheels and a diamond frame.
        var bike = new Figure();
        void Tube(V2 a, V2 b, double w)
            => bike.Add("frame", Geo.Capsule(a, w, b, w, 4), false, true);
        bike.Colours["frame"] = Rgb.Hex("2E86C1");
        bike.Colours["tyre"] = Rgb.Hex("222222");
        double wheelR = m * 0.19;
        // Both axles sit at the wheel radius so the tyres touch y = 0. The rear axle is 0.24 of m
        // behind the crank and the front one is 0.36 of m ahead of it.
        var rear = new V2(crank.X - m * 0.24, wheelR);
        var front = new V2(crank.X + m * 0.36, wheelR);
        var seat = new V2(p.Hip.X - m * 0.03, p.Hip.Y - m * 0.055);
        var forkTop = new V2(bars.X - m * 0.05, m * 0.5);
        // Each wheel has a tyre outline, an inner loop at 88% of the radius, and 12 spokes at
        // 30-degree steps reaching just inside that loop.
        foreach (var axle in new[] { rear, front })
        {
            var wheel = bike.Add("tyre", Geo.Circle(axle, wheelR, 48), false, true);
            wheel.Loops.Add(Geo.Circle(axle, wheelR * 0.88, 48));
            for (int k = 0; k < 12; k++)
                wheel.Detail([axle, axle + V2.Polar(wheelR * 0.87, k * Math.PI / 6)], false, false);
        }
        double tube = m * 0.011;
        Tube(crank, seat, tube);                 // seat tube
        Tube(seat + new V2(m * 0.02, -m * 0.03), forkTop, tube); // top tube
        Tube(crank, forkTop + new V2(0, -m * 0.05), tube);       // down tube
        Tube(crank, rear, tube * 0.8);           // chain stay
        Tube(seat + new V2(m * 0.01, -m * 0.04), rear, tube * 0.8); // seat stay
        Tube(forkTop, front, tube);              // fork
        Tube(forkTop, bars, tube * 0.8);         // steerer + bars stem
        bike.Add("frame", Geo.RoundedRect(seat + new V2(0, m * 0.01), m * 0.12, m * 0.022, m * 0.01, 3), false, true); // saddle
        bike.Add("tyre", Geo.Circle(crank, m * 0.04, 20), false, true); // crank

        // The scene starts with the rider's colours. The bike's own keys, frame and tyre, are not
        // copied into it here.
        var scene = new Figure { ColourEdges = false };
        foreach (var kv in fig.Colours) scene.Colours[kv.Key] = kv.Value;
        // The bike is appended first, so its parts come before the rider's.
        scene.Append(bike, default); // frame under the person
        scene.Append(fig, default);
        return scene;
    }

    public static Figure Wheelchair(Rng rng)
    {
        var p = New(rng, woman: false);
        p.Lower = "trousers"; p.Hair = "short";
        double m = p.H;
        // The pose is set for sitting, like the bench figure: a raised hip, legs resting forward
        // and both hands pinned near the top of the rear wheel.
        p.HipY = 0.30; p.Grounded = false; p.Lean = -4;
        // resting legs forward, hands on the wheel rims
        p.FootAtN = new V2(m * 0.27, m * 0.09);
        p.FootAtF = new V2(m * 0.25, m * 0.09);
        p.HandAtN = new V2(-m * 0.03, m * 0.40);
        p.HandAtF = new V2(-m * 0.05, m * 0.41);
        var fig = One(p);

        var chair = new Figure();
        void Tube(V2 a, V2 b) => chair.Add("frame", Geo.Capsule(a, m * 0.009, b, m * 0.009, 4), false, true);
        chair.Colours["frame"] = Rgb.Hex("6D7680");
        chair.Colours["tyre"] = Rgb.Hex("222222");
        double wR = m * 0.18;
        // The big wheel's axle sits at its radius, 0.04 of m behind x = 0, so it touches the
        // ground; the caster is a small wheel 0.04 of m in radius.
        var axle = new V2(-m * 0.04, wR);
        var casterAxle = new V2(m * 0.24, m * 0.04);
        var back = new V2(m * 0.17, p.Hip.Y - m * 0.06);
        var knee = new V2(-m * 0.09, p.Hip.Y - m * 0.06);
        Tube(knee, back); Tube(knee, knee + new V2(-m * 0.05, m * 0.30));
        Tube(knee + new V2(-m * 0.05, m * 0.30), knee + new V2(-m * 0.12, m * 0.30));
        Tube(back, casterAxle + new V2(0, m * 0.04));
        Tube(back, new V2(m * 0.28, m * 0.07)); // push handle
        Tube(knee, casterAxle + new V2(-m * 0.02, m * 0.05));
        // The rear wheel has an inner loop at 86% of the radius and 8 spokes at 45-degree steps.
        var wheel = chair.Add("tyre", Geo.Circle(axle, wR, 48), false, true);
        wheel.Loops.Add(Geo.Circle(axle, wR * 0.86, 48));
        for (int k = 0; k < 8; k++) wheel.Detail([axle, axle + V2.Polar(wR * 0.85, k * Math.PI / 4)], false, false);
        chair.Add("tyre", Geo.Circle(casterAxle, m * 0.04, 20), false, true);

        var scene = new Figure { ColourEdges = false };
        foreach (var kv in fig.Colours) scene.Colours[kv.Key] = kv.Value;
        // Unlike the cyclist, the chair is appended after the person.
        scene.Append(fig, default);
        scene.Append(chair, default);
        return scene;
    }

    // ---------------- multi-person compositions ----------------

    public static Figure CoupleWalking(Rng rng)
    {
        var woman = New(rng, woman: true);
        Walk(woman, 0.9);
        // Distinct Tag values give each person's accessory and detail roles distinct keys within
        // the shared scene.
        woman.Lower = "dress"; woman.ShortSleeves = true; woman.Tag = 1;
        var man = New(rng);
        Walk(man, 0.95);
        man.Tag = 2;
        var scene = new Figure { ColourEdges = false };
        var manF = man.Build();
        var womanF = woman.Build();
        // Both offsets scale with the man's H: he moves 0.25 of it left and she moves 0.12 of it
        // right, so they overlap slightly.
        scene.Append(manF, new V2(-man.H * 0.25, 0));
        scene.Append(womanF, new V2(man.H * 0.12, 0));
        return scene;
    }

    public static Figure Family(Rng rng)
    {
        var dad = New(rng);
        dad.Front = true; dad.Tag = 1; dad.ArmOutR = 22; dad.ElbowR = 0;
        var child = New(rng, child: true);
        child.Front = true; child.Tag = 2; child.Lower = "shorts"; child.ShortSleeves = true;
        child.ArmOutL = 35; child.ArmOutR = 35; child.ElbowL = 0; child.ElbowR = 0;
        var mum = New(rng, woman: true);
        mum.Front = true; mum.Tag = 3; mum.Lower = "skirt";
        mum.ArmOutL = 22; mum.ElbowL = 0;

        var scene = new Figure { ColourEdges = false };
        scene.Append(dad.Build(), new V2(-dad.H * 0.32, 0));
        scene.Append(mum.Build(), new V2(dad.H * 0.32, 0));
        // The child is appended last, at the centre, between the two adults.
        scene.Append(child.Build(), new V2(0, 0)); // child in front
        return scene;
    }

    public static Figure Talking(Rng rng)
    {
        var a = New(rng);
        a.Tag = 1; a.ArmN = 20; a.ElbowN = 70;
        var b = New(rng, woman: true);
        b.Tag = 2; b.Lower = "skirt"; b.ArmN = 5; b.ElbowN = 40;
        var scene = new Figure { ColourEdges = false };
        scene.Append(a.Build(), new V2(-a.H * 0.2, 0));
        // The second person is mirrored before placement so the two face each other, each 0.2 of
        // a.H from the centre.
        scene.Append(Mirror(b.Build()), new V2(a.H * 0.2, 0));
        return scene;
    }

    public static Figure CarryingBox(Rng rng)
    {
        var p = New(rng);
        Walk(p, 0.6);
        p.ShortSleeves = true; p.Accent = "C49A6C";
        // The box centre is computed from p.H before Build, and the lambda below captures this
        // value instead of reading a position from q.
        var box = new V2(p.H * 0.17, p.H * 0.66);
        p.HandAtN = box + new V2(-p.H * 0.02, -p.H * 0.07);
        p.HandAtF = box + new V2(p.H * 0.06, p.H * 0.03);
        p.Between = (f, q) =>
        {
            var c = new V2(box.X, box.Y);
            var b = f.Add("acc" + q.Tag, Geo.Rect(c.X - q.H * 0.11, c.Y - q.H * 0.08, c.X + q.H * 0.11, c.Y + q.H * 0.08), true, true);
            b.Detail([new V2(c.X - q.H * 0.11, c.Y + q.H * 0.05), new V2(c.X + q.H * 0.11, c.Y + q.H * 0.05)], false, false);
        };
        return One(p);
    }

    public static Figure ShoppingBags(Rng rng)
    {
        var p = New(rng, woman: true);
        p.Front = true; p.Lower = "trousers";
        p.ArmOutL = 14; p.ArmOutR = 14; p.ElbowL = 0; p.ElbowR = 0;
        p.After = (f, q) =>
        {
            // The same bag is drawn at both hands; each bag centre is 0.11 of q.H below its hand.
            foreach (var grip in new[] { q.HandN, q.HandF })
            {
                var c = grip + new V2(0, -q.H * 0.11);
                // bag body + a loop handle
                f.Add("acc" + q.Tag, Geo.Rect(c.X - q.H * 0.08, c.Y - q.H * 0.09, c.X + q.H * 0.08, c.Y + q.H * 0.07), true, true)
                 .Detail(Geo.Arc(new V2(c.X, c.Y + q.H * 0.07), q.H * 0.045, 0, Math.PI, 10), false, true);
            }
        };
        // Accent is set after the callback is assigned, but the callback only runs at Build, so
        // ordering the assignments this way has no effect on the result.
        p.Accent = rng.Pick<string>(["E67E22", "8E44AD", "16A085"]);
        return One(p);
    }

    public static Figure OnThePhone(Rng rng)
    {
        var p = New(rng);
        p.Hair = "short"; p.Top = "E8E3D8";
        p.Bottom = "7F6A4F";
        // Pins the hand near head height, 0.05 of p.H forward, where the phone is drawn.
        p.HandAtN = new V2(p.H * 0.05, p.H * 0.9); // phone held at the head
        p.ThighN = 4; p.ThighF = -3; // an almost-idle stance
        p.After = (f, q) =>
        {
            var c = q.HandN + new V2(-q.H * 0.005, q.H * 0.01);
            f.Add("acc" + q.Tag, Geo.RoundedRect(c, q.H * 0.02, q.H * 0.075, q.H * 0.006, 2), false, true);
        };
        p.Accent = "222222";
        return One(p);
    }

    public static Figure Skateboarder(Rng rng)
    {
        var p = New(rng);
        p.H = 1650; p.Front = true; p.Hair = "beanie"; p.Lower = "trousers";
        p.Top = "6C5B7B"; p.Accent = "D35400";
        p.ArmOutR = 18; p.ElbowR = 0;
        p.After = (f, q) =>
        {
            // The board hangs from the hand, nose up: a tall rounded rectangle 0.46 of q.H long,
            // with two wheel circles 0.15 of q.H above and below its centre.
            var board = q.HandN + new V2(q.H * 0.04, -q.H * 0.05);
            var b = f.Add("acc" + q.Tag, Geo.RoundedRect(board, q.H * 0.11, q.H * 0.46, q.H * 0.05, 6), false, true);
            foreach (var y in new[] { -0.15, 0.15 })
                b.Detail(Geo.Circle(board + new V2(0, q.H * y), q.H * 0.018, 12), true, true);
        };
        return One(p);
    }

    public static Figure Worker(Rng rng)
    {
        var p = New(rng);
        // This is a front view with a hard hat and vest colours; the vest bands are added as
        // details in the Between callback.
        p.Front = true; p.Hair = "hardhat"; p.Top = "F39C12"; p.Bottom = "2C3E50";
        p.Accent = "F1C40F"; p.Shoe = "6B4226";
        p.Between = (f, q) =>
        {
            // hi-vis bands as detail strokes over the vest (body-local,
            // tagged so they sit above the torso fill).
            var bands = f.Lines("line" + q.Tag);
            // Two horizontal bands at 0.62 and 0.68 of q.H span 0.10 of q.H on each side of x = 0,
            // drawn under the stripe role.
            foreach (var y in new[] { 0.62, 0.68 })
                bands.Detail([new V2(-q.H * 0.10, q.H * y), new V2(q.H * 0.10, q.H * y)], false, false, "stripe");
        };
        var fig = One(p);
        // The stripe colour is added after Build, because the detail strokes refer to it by key.
        fig.Colours["stripe"] = Rgb.Hex("D9D9D9");
        return fig;
    }

    public static Figure Crutches(Rng rng)
    {
        var p = New(rng);
        p.Front = true; p.Hair = "short"; p.ShortSleeves = true;
        p.Accent = "9AA3AD";
        p.ArmOutL = 18; p.ArmOutR = 18; p.ElbowL = 4; p.ElbowR = 4;
        p.LegOutL = 2; p.LegOutR = 5;
        p.Between = (f, q) =>
        {
            // side = -1 and side = 1 mirror one crutch to each side of the body.
            foreach (var side in new[] { -1.0, 1.0 })
            {
                // Each shaft runs from 0.72 of q.H at 0.15 of q.H out from centre down to the
                // ground at 0.25 of q.H, splaying outward.
                var top = new V2(side * q.H * 0.15, q.H * 0.72);
                var foot = new V2(side * q.H * 0.25, 0);
                f.Add("acc" + q.Tag, Geo.Capsule(top, q.H * 0.009, foot, q.H * 0.007, 4), true, true);
                // A short horizontal capsule 0.06 of q.H wide at the top of each shaft forms the
                // crutch's armrest.
                f.Add("acc" + q.Tag, Geo.Capsule(top + new V2(-q.H * 0.03, 0), q.H * 0.010, top + new V2(q.H * 0.03, 0), q.H * 0.010, 4), false, true);
            }
        };
        return One(p);
    }

    public static Figure SunHat(Rng rng)
    {
        var p = New(rng, woman: true);
        p.Hair = "sunhat";
        p.Lower = "dress";
        p.ShortSleeves = true;
        // The dress colour comes from its own three-colour set, which is one more rng draw after
        // New's five.
        p.Bottom = rng.Pick<string>(["E8D9B5", "F4A6A0", "A8CBE0"]);
        p.Accent = "D8C08A";
        p.ArmN = 8; p.ElbowN = 30; p.ArmF = -5; p.ElbowF = 12;
        return One(p);
    }

    // ---------------- plan-view figures ----------------

    /// One plan-view person: shoes, arms, a torso ellipse, skin and hair,
    /// each in its own colour so they keep a flat look.
    private static void PlanPerson(Figure f, Rng rng, V2 at, double turn, int tag, bool walking, string top, string hair)
    {
        // T rotates a body-local offset by turn and then moves it to at, so every part below is
        // laid out as if facing one way. The sizes are fixed numbers that do not scale with any
        // person height.
        V2 T(double x, double y) => at + new V2(x, y).Rotate(turn);
        f.Colours["top" + tag] = Rgb.Hex(top);
        f.Colours["hair" + tag] = Rgb.Hex(hair);
        f.Colours["shoe" + tag] = Rgb.Hex("2B2B2B");
        // Colour keys carry the tag, so several plan people in one figure keep separate colours.
        // The skin pick here happens after the caller has already evaluated its Tops and Hairs
        // picks.
        f.Colours["skin" + tag] = Rgb.Hex(rng.Pick<string>(Skins));
        // Walking staggers the shoes: one is 150 ahead on one side and the other is 135 behind on
        // the other side. Standing puts both shoes at 70, splayed by ±0.12 rad.
        if (walking)
        {
            // Legs striding: the two shoes stagger fore-aft.
            f.Add("shoe" + tag, Geo.Ellipse(T(90, 150), 45, 95, turn, 20), false, true);
            f.Add("shoe" + tag, Geo.Ellipse(T(-90, -135), 45, 95, turn, 20), false, true);
        }
        else
        {
            // Legs together: two closely spaced shoes.
            foreach (var side in new[] { -1.0, 1.0 })
                f.Add("shoe" + tag, Geo.Ellipse(T(side * 90, 70), 45, 80, turn + side * 0.12, 20), false, true);
        }
        // arms from the shoulders (behind the torso)
        foreach (var side in new[] { -1.0, 1.0 })
        {
            // When walking, each arm is offset by -side·70, so the arms swing opposite to each
            // other; when standing, both sit at 10.
            double arm = walking ? -side * 70 : 10;
            f.Add("top" + tag, Geo.Ellipse(T(side * 220, arm), 55, 100, turn + (walking ? side * 0.15 : 0), 20), false, true);
            // Only one hand is drawn, on the side > 0 arm while walking. It is placed 105 beyond
            // that arm's centre.
            if (walking && side > 0)
                f.Add("skin" + tag, Geo.Ellipse(T(side * 228, arm - 105), 36, 42, turn, 16), false, true); // hand
        }
        // torso (a filled ellipse), a small skin patch and the hair on top.
        f.Add("top" + tag, Geo.Ellipse(T(0, 0), 245, 125, turn, 40), false, true);
        // The skin patch sits at 95 along the facing axis, forward of the hair ellipse that
        // follows, which covers the head centre.
        f.Add("skin" + tag, Geo.Ellipse(T(0, 95), 20, 26, turn, 12), false, true);
        f.Add("hair" + tag, Geo.Ellipse(T(0, 10), 90, 105, turn, 28), false, true);
    }

    public static Figure PlanStanding(Rng rng)
    {
        var fig = new Figure { ColourEdges = false, Plan = true };
        // Tops and Hairs are picked while the arguments are evaluated, before PlanPerson makes its
        // own Skins pick.
        PlanPerson(fig, rng, default, 0, 1, false, rng.Pick<string>(Tops), rng.Pick<string>(Hairs));
        return fig;
    }

    public static Figure PlanWalking(Rng rng)
    {
        var fig = new Figure { ColourEdges = false, Plan = true };
        PlanPerson(fig, rng, default, 0, 1, true, rng.Pick<string>(Tops), rng.Pick<string>(Hairs));
        return fig;
    }

    public static Figure PlanCouple(Rng rng)
    {
        var fig = new Figure { ColourEdges = false, Plan = true };
        // The two walkers stand 660 apart, with one 60 further back, and their slightly different
        // turns keep them from looking identical.
        PlanPerson(fig, rng, new V2(-330, 0), 0.1, 1, true, rng.Pick<string>(Tops), rng.Pick<string>(Hairs));
        PlanPerson(fig, rng, new V2(330, -60), -0.05, 2, true, rng.Pick<string>(Tops), rng.Pick<string>(Hairs));
        return fig;
    }

    public static Figure PlanUmbrella(Rng rng)
    {
        var fig = new Figure { ColourEdges = false, Plan = true };
        PlanPerson(fig, rng, default, 0, 1, true, rng.Pick<string>(Tops), rng.Pick<string>(Hairs));
        fig.Colours["acc1"] = Rgb.Hex("C0392B");
        // Canopy as a scalloped circle with eight ribs.
        var canopy = new List<V2>();
        // The canopy centre is offset by (40, 40) from the walker's origin, so the figure sits
        // slightly off the umbrella's centre.
        var c = new V2(40, 40);
        for (int k = 0; k < 8; k++)
        {
            // Eight segments of π/4 each, starting at π/8. Within each segment the radius dips by
            // up to 6%: at j = 3 (t = 0.5) it is 560 × 0.94 = 526.4, which makes the scalloped
            // edge.
            double a = k * Math.PI / 4 + Math.PI / 8;
            for (int j = 0; j < 6; j++)
            {
                double t = j / 6.0;
                canopy.Add(c + V2.Polar(560 * (1 - 0.06 * Math.Sin(Math.PI * t)), a + Math.PI / 4 * t));
            }
        }
        var part = fig.Add("acc1", canopy, false, true);
        // The ribs run from the centre to radius 560 at each segment boundary, where the scallops
        // meet the full radius.
        for (int k = 0; k < 8; k++)
            part.Detail([c, c + V2.Polar(560, k * Math.PI / 4 + Math.PI / 8)], false, false);
        // A closed circle of radius 22 at the centre serves as the hub.
        part.Detail(Geo.Circle(c, 22, 12), true, true);
        return fig;
    }

    public static Figure PlanGroup(Rng rng)
    {
        var fig = new Figure { ColourEdges = false, Plan = true };
        PlanPerson(fig, rng, new V2(-420, 220), -0.5, 1, false, rng.Pick<string>(Tops), rng.Pick<string>(Hairs));
        PlanPerson(fig, rng, new V2(380, 260), 0.6, 2, false, rng.Pick<string>(Tops), rng.Pick<string>(Hairs));
        // With a turn of 3.1 rad, close to π, the third person faces roughly opposite to the other
        // two. All three stand around the origin.
        PlanPerson(fig, rng, new V2(0, -380), 3.1, 3, false, rng.Pick<string>(Tops), rng.Pick<string>(Hairs));
        return fig;
    }
}
