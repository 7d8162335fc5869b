/*
 * Turns the pose, body and clothing fields into a Figure of role-tagged outline pieces, using the
 * side-view or the front-view builder as Front selects. Build first registers a colour for each
 * role. The chosen builder then solves the joint positions, writes them to the public output
 * fields and adds pieces from back to front. It calls Between after the head and After at the end,
 * so callers can insert pieces at those depths. All lengths are shares of H turned into
 * millimetres by L, and R suffixes every role name with Tag. The output fields hold meaningful
 * values only after Build has run.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using static JalvoBex.Revit.Geo;

namespace JalvoBex.Revit;

/// <summary>
/// A parametric human figure, drawn either in side view or in front view.
/// The figure is built as a set of coloured outline pieces, and the key joint
/// positions are published so a scene can attach things to the figure.
/// </summary>
internal sealed class Person
{
    // ---------------------------------------------------------------- inputs
    public double H = 1750;                 // standing height, mm
    public bool Front;                      // true = facing the camera
    public bool Woman;
    public bool Child;
    public string Hair = "short";           // bald | short | long | ponytail | bun | cap | hardhat | sunhat | beanie
    public string Lower = "trousers";       // trousers | shorts | skirt | dress
    public bool ShortSleeves;
    public bool Coat;                       // a long over-layer that closes the torso
    public double Width = 1;                // shoulder/hip girth about standard
    /// <summary>
    /// Only BuildSide reads this; the front view leaves the soles wherever its fixed hip height
    /// puts them.
    /// </summary>
    public bool Grounded = true;            // drop to the lowest foot

    // -- side view: limb angles in degrees, signed so positive is toward the
    //    leading (right) side.  0 is straight down.  Negative reach-back is how
    //    a walk gets its backward swing.
    public double ThighN = 2, ThighF = -2;          // near / far from the camera
    /// <summary>
    /// The knee value is subtracted from the thigh angle to give the shin, so a positive value
    /// swings the shin toward -x: ThighN 20 with KneeN 40 leaves the shin at -20 degrees.
    /// </summary>
    public double KneeN, KneeF;                     // knee rotation (pure flexion)
    /// <summary>
    /// Elbow flexion is added to the arm angle to give the forearm: ArmN -4 with ElbowN 10 points
    /// the forearm at 6 degrees, toward the leading side.
    /// </summary>
    public double ArmN = -4, ElbowN = 10;           // shoulder, elbow flexion
    public double ArmF = 4, ElbowF = 10;            // trailing arm, mostly hidden
    public double FootN, FootF;                     // positive toes down, negative toes up
    public double Lean;                             // forward lean of the torso, degrees
    /// <summary>
    /// Any value of zero or less keeps the standing height; 0.5 with H 1750 puts the hips 875 mm up
    /// before grounding.
    /// </summary>
    public double HipY;                             // hip height as a share of H; 0 = standing

    // -- front view: angles are swing about a fixed longitudinal axis, so the
    //    camera's x-axis is the natural direction for the limb to travel.
    public double LegOutL = 3, LegOutR = 3;         // degrees outward from vertical
    public double ArmOutL = 7, ArmOutR = 7;
    /// <summary>
    /// The forearm angle is the outward angle minus this value, so ArmOutL 7 with ElbowL 6 leaves
    /// the left forearm 1 degree out from vertical.
    /// </summary>
    public double ElbowL = 6, ElbowR = 6;           // elbow flexion, per arm

    // When a hand or foot target is set, the side-view limb reaches it
    // instead of swinging from a pose angle.
    public V2? HandAtN, HandAtF;
    public V2? FootAtN, FootAtF;

    // Hooks called after the head is drawn and after the whole figure.
    public Action<Figure, Person> Between;
    /// <summary>
    /// Both hooks receive the figure being built and this person, so they can read the joint
    /// outputs that have already been written at that point.
    /// </summary>
    public Action<Figure, Person> After;

    // ---------------------------------------------------------------- outputs
    public V2 Hip;
    public V2 Neck;
    public V2 HeadCentre;
    public V2 ShoulderN, ShoulderF;
    public V2 HandN, HandF;
    public V2 ElbowPointN;
    /// <summary>
    /// In front view the N outputs hold the right-hand limbs and the F outputs the left-hand ones.
    /// </summary>
    public V2 KneePointN, KneePointF;
    public V2 AnkleN, AnkleF;
    /// <summary>
    /// Set by the builder before the head is drawn; the hair routines read them to size caps and
    /// hats.
    /// </summary>
    public double HeadRx, HeadRy;

    // -- colours.  Callers set these; a person that is not coloured renders
    //    flat white, which is enough to count heads but not to read a scene.
    public string Skin = "E0AC69", HairColour = "3B2A1E", Top = "3E6FB0", Bottom = "2C3E50", Shoe = "2B2B2B", Accent = "C0392B";

    /// <summary>
    /// Tag written into each role so two people in one scene stay distinct
    /// when the caller recolours them afterwards.  Role names repeat across
    /// people, and a caller recolouring "top" would otherwise repaint every
    /// body in the scene.
    /// </summary>
    public int Tag = 1;

    // ---------------------------------------------------------------- outline tables
    private static readonly double[] ManSide =
    {
        0.025, 0.315, -0.03, 0.312, -0.062, 0.27, -0.058, 0.18, -0.047, 0.1, -0.064, 0.03, -0.05, -0.04,
        0, -0.055, 0.04, -0.035, 0.058, 0.03, 0.06, 0.11, 0.07, 0.2, 0.06, 0.27,
    };
    /// <summary>
    /// One more pair than the man's table, adding a forward point at 0.084 H about 0.2 H above the
    /// hip.
    /// </summary>
    private static readonly double[] WomanSide =
    {
        0.025, 0.315, -0.028, 0.312, -0.055, 0.27, -0.05, 0.19, -0.04, 0.12, -0.072, 0.02, -0.055, -0.042,
        0, -0.055, 0.042, -0.035, 0.056, 0.03, 0.045, 0.1, 0.056, 0.15, 0.084, 0.2, 0.06, 0.27,
    };
    /// <summary>
    /// Reaches 0.22 H below the hip, close to the 0.245 H thigh length, so the coat covers the
    /// upper legs.
    /// </summary>
    private static readonly double[] CoatSide =
    {
        0.03, 0.315, -0.035, 0.312, -0.068, 0.27, -0.066, 0.12, -0.074, -0.05, -0.085, -0.22,
        0.08, -0.22, 0.072, -0.05, 0.068, 0.1, 0.078, 0.2, 0.065, 0.275,
    };
    /// <summary>
    /// Front tables hold only the +x half, starting at the neck; Mirrored adds the -x half.
    /// </summary>
    private static readonly double[] ManFront =
    {
        0.035, 0.318, 0.1, 0.29, 0.125, 0.258, 0.118, 0.2, 0.1, 0.13, 0.092, 0.06, 0.1, 0, 0.095, -0.045, 0.03, -0.06,
    };
    private static readonly double[] WomanFront =
    {
        0.033, 0.318, 0.092, 0.292, 0.112, 0.262, 0.105, 0.2, 0.082, 0.12, 0.074, 0.08, 0.098, 0, 0.1, -0.04, 0.03, -0.055,
    };
    private static readonly double[] CoatFront =
    {
        0.035, 0.318, 0.104, 0.29, 0.128, 0.258, 0.122, 0.2, 0.108, 0.1, 0.112, -0.05, 0.12, -0.22, 0, -0.22,
    };

    /// <summary>
    /// Converts a share of height to millimetres: 0.245 with H 1750 gives 428.75.
    /// </summary>
    private double L(double share) => share * H;
    /// <summary>
    /// "top" with Tag 2 becomes "top2"; every piece and every colour entry passes through this.
    /// </summary>
    private string R(string role) => role + Tag;

    /// <summary>
    /// Registers one colour for each of the six tagged roles that the pieces use, and Build calls
    /// it before any piece is drawn.
    /// </summary>
    public void Colour(Figure f)
    {
        f.Colours[R("skin")] = Rgb.Hex(Skin);
        f.Colours[R("hair")] = Rgb.Hex(HairColour);
        f.Colours[R("top")] = Rgb.Hex(Top);
        f.Colours[R("bottom")] = Rgb.Hex(Bottom);
        f.Colours[R("shoe")] = Rgb.Hex(Shoe);
        f.Colours[R("acc")] = Rgb.Hex(Accent);
    }

    // ---------------------------------------------------------------- limbs

    /// <summary>Unit vector pointing down, tilted by <paramref name="degrees"/> toward +x.</summary>
    private static V2 Down(double degrees) => new(Math.Sin(Rad(degrees)), -Math.Cos(Rad(degrees)));

    /// <summary>
    /// One tapered limb whose outline is a capsule between two points.
    /// A limb that passes <paramref name="openStart"/> hangs free from its
    /// start and has its edge drawn only toward the far end.
    /// </summary>
    private Piece Limb(Figure f, string role, V2 a, double ra, V2 b, double rb, bool back = false,
        bool openStart = false)
    {
        // The radii arrive as shares of H and are turned into millimetres here.
        var loop = Capsule(a, L(ra), b, L(rb), 9);
        var p = new Piece { Role = R(role), Back = back };
        p.Loops.Add(loop);
        // Draw only the capsule's visible border, not the whole cap, so the
        // rim at the start does not read as a hem.
        if (openStart && loop.Count == 20)
        {
            // Keeps points 9 to 19 and closes back to point 0, a 12-point edge; a loop of any
            // other length keeps its full outline as the edge.
            var edge = loop.Skip(9).ToList(); edge.Add(loop[0]);
            p.Edge = edge;
        }
        f.Parts.Add(p);
        return p;
    }

    // ---------------------------------------------------------------- outline

    public Figure Build()
    {
        var f = new Figure { ColourEdges = false };
        // The colours go in first, and Front alone decides which builder runs.
        Colour(f);
        if (Front) BuildFront(f); else BuildSide(f);
        return f;
    }

    /// <summary>Local outline tables are half-width normalised to the full figure.</summary>
    private List<V2> Local(double[] xy, double sx = 1, double sy = 1)
    {
        // ManSide's first pair (0.025, 0.315) with H 1750 and Width 1.2 gives (52.5, 551.25);
        // Width widens x only.
        var list = new List<V2>();
        for (int i = 0; i < xy.Length; i += 2)
            list.Add(new V2(xy[i] * H * sx * Width, xy[i + 1] * H * sy));
        return list;
    }

    // =============================================================== side

    /// <summary>
    /// A side view is an orthographic slice: one silhouette, two legs seen in
    /// profile, two arms.  The far limbs are drawn first and laid back
    /// (<see cref="Piece.Back"/>); the near limbs go on top, after the torso.
    ///
    /// The hips sit at <see cref="HipY"/> when it is set, and the torso turns
    /// about them with <see cref="Lean"/>.
    /// </summary>
    private void BuildSide(Figure f)
    {
        // Adults use 0.245 H for each segment and children 0.235 H; thigh and shin share the same
        // value.
        double thigh = L(Child ? 0.235 : 0.245);
        double shin = L(Child ? 0.235 : 0.245);
        // Standing, the feet sit a shoe's height under the hips.  A sitting
        // pose names the hip height itself.
        double hipY0 = HipY > 0 ? L(HipY) : thigh + shin + L(0.04);
        double torsoScale = Child ? 0.88 : 1.0;
        // The sign is flipped before use; Torso rotates by the whole angle and the head by 0.6 of
        // it, so the head stays more upright than the trunk.
        double lean = Rad(-Lean);                       // rotation about the hips

        var hip0 = new V2(0, hipY0);
        // Scales a table point's height by torsoScale, then turns it about the ungrounded hip;
        // callers add the drop with M afterwards.
        V2 Torso(V2 local) => hip0 + new V2(local.X, local.Y * torsoScale).Rotate(lean);
        var hip = hip0;

        var shoulder = Torso(new V2(-0.005 * H, 0.270 * H));
        // An adult head centre sits 0.405 H above the hip; a child's 0.390 H is scaled by 0.88 and
        // raised by 0.03 H, about 0.373 H.
        var headOffset = Child ? new V2(0.030 * H, 0.390 * H) : new V2(0.030 * H, 0.405 * H);
        var head = hip0 + new V2(headOffset.X, headOffset.Y * torsoScale
                + (Child ? L(0.03) : 0)).Rotate(lean * 0.6);
        HeadRx = L(Child ? 0.062 : 0.050);
        HeadRy = L(Child ? 0.070 : 0.060);

        // The leg swings from a pose angle by default; when it reaches for a
        // position the knee is solved instead.
        (V2 knee, V2 ankle) Leg(double thighAngle, double kneeBend, V2? target)
        {
            // A target overrides both angles, and the ankle is placed one shin length from the
            // knee toward the target, so the shin length holds whatever the target distance.
            if (target is V2 t)
            {
                var k = Reach(hip, t, thigh, shin, new V2(1, 0.4));
                return (k, k + (t - k).Unit * shin);
            }
            var kk = hip + Down(thighAngle) * thigh;
            return (kk, kk + Down(thighAngle - kneeBend) * shin);
        }
        // Leg captures the variable hip, which still holds the ungrounded hip here; a call made
        // after the move below would solve from the moved point.
        var (kneeN, ankleN) = Leg(ThighN, KneeN, FootAtN);
        var (kneeF, ankleF) = Leg(ThighF, KneeF, FootAtF);
        // The sole turns about the ankle by the foot's own pitch.
        List<V2> SoleOf(V2 ankle, double pitch) => new List<V2>
        {
            new(-0.030, -0.04), new(0.086, -0.04), new(0.096, -0.03), new(0.072, -0.017),
            new(0.030, -0.006), new(0.006, 0.014), new(-0.026, 0.014), new(-0.035, -0.018),
        }.Select(p => ankle + (p * H * (Child ? 0.85 : 1)).Rotate(Rad(pitch))).ToList();
        // Sole points are shares of H around the ankle, scaled by 0.85 for a child and turned by
        // the foot pitch; the lowest of them sets the grounding drop.
        var soleN = SoleOf(ankleN, FootN);
        var soleF = SoleOf(ankleF, FootF);

        // Adult upper arm 0.165 H and forearm 0.145 H; Arm captures shoulder before it is moved,
        // just as Leg captures hip.
        double upper = L(Child ? 0.155 : 0.165), fore = L(Child ? 0.14 : 0.145);
        (V2 elbow, V2 wrist) Arm(double armAngle, double elbowBend, V2? target)
        {
            if (target is V2 t)
            {
                var e = Reach(shoulder, t, upper, fore, new V2(-0.4, -1));
                return (e, e + (t - e).Unit * fore);
            }
            var el = shoulder + Down(armAngle) * upper;
            return (el, el + Down(armAngle + elbowBend) * fore);
        }
        var (elbowN, wristN) = Arm(ArmN, ElbowN, HandAtN);
        var (elbowF, wristF) = Arm(ArmF, ElbowF, HandAtF);

        // Standing, the lowest sole finds the ground.  Computed after both
        // feet exist so the move carries every point and every lean with it.
        double drop = 0;
        if (Grounded)
            drop = -Math.Min(soleN.Min(p => p.Y), soleF.Min(p => p.Y));
        var up = new V2(0, drop);
        V2 M(V2 p) => p + up;

        // Everything computed so far moves here; outlines built later through Torso are moved by M
        // where they are used.
        hip = M(hip); shoulder = M(shoulder); head = M(head);
        kneeN = M(kneeN); kneeF = M(kneeF); ankleN = M(ankleN); ankleF = M(ankleF);
        soleN = soleN.Select(M).ToList(); soleF = soleF.Select(M).ToList();
        elbowN = M(elbowN); wristN = M(wristN); elbowF = M(elbowF); wristF = M(wristF);
        Hip = hip;
        // The far shoulder is the near one pushed back 0.010 H, the same offset the far arm is
        // drawn from.
        ShoulderN = shoulder; ShoulderF = shoulder + new V2(-L(0.010), 0);
        HeadCentre = head;
        KneePointN = kneeN; KneePointF = kneeF; AnkleN = ankleN; AnkleF = ankleF;
        ElbowPointN = elbowN;
        // The published hand lies 0.030 H past the wrist along the forearm, inside the 0.05 H hand
        // drawn later.
        HandN = wristN + (wristN - elbowN).Unit * L(0.030);
        HandF = wristF + (wristF - elbowF).Unit * L(0.030);
        // Neck lies 0.31 H up the leaned torso, with torsoScale applied to the height only.
        Neck = hip + new V2(0.02 * H, 0.31 * H * torsoScale).Rotate(lean);

        bool hemmed = Lower == "skirt" || Lower == "dress";
        // Shorts, skirts and dresses show skin on the legs; shorts then lay their own
        // bottom-coloured thigh pieces over it.
        string legRole = Lower == "trousers" ? "bottom" : "skin";

        // The far arm and leg go first, so the near leg, arm and torso lie
        // over them.
        DrawArmSide(f, shoulder + new V2(-L(0.010), 0), elbowF, wristF, true);
        // The far limbs sit slightly behind the near ones and carry the back flag.
        DrawLegSide(f, hip + new V2(-L(0.008), 0), kneeF, ankleF, soleF, legRole, true);

        if (Hair == "long")
            Limb(f, "hair", head + new V2(-L(0.03), -L(0.005)), 0.042,
                head + new V2(-L(0.05), -L(0.130)), 0.032);

        if (Coat)
        {
            // A coat gets no lower-body strip, so the coat colour covers the hips.
            f.Add(R("top"), Local(CoatSide).Select(Torso).Select(M).ToList().Smooth(amount: 5), sharp: false, mask: true);
        }
        else
        {
            var torso = Local(Woman ? WomanSide : ManSide).Select(Torso).Select(M).ToList().Smooth(amount: 5);
            // A dress colours the whole torso outline with the bottom role.
            f.Add(R(Lower == "dress" ? "bottom" : "top"), torso, sharp: false, mask: true);
            if (!hemmed)
            {
                // Keeps the part of the torso below 0.06 H above the hip and paints it
                // bottom-coloured with no line; fewer than three points cannot enclose an area, so
                // that case is skipped.
                var legEdge = torso.ClipY(-1e9, hip.Y + L(0.06));
                if (legEdge.Count >= 3) f.Add(R("bottom"), legEdge, sharp: false, mask: false).Line = LineMode.None;
            }
        }
        // Near leg after the torso, so the distal segments sit above the
        // torso's bottom line rather than being hidden behind it.
        DrawLegSide(f, hip, kneeN, ankleN, soleN, legRole, false);
        if (Lower == "shorts")
            Limb(f, "bottom", hip + new V2(-L(0.005), 0), 0.060, V2.Lerp(hip, kneeN, 0.62), 0.046);
        if (hemmed)
        {
            // A straight hem at the knees, joined to the torso.
            double hemY = Math.Min(kneeN.Y, kneeF.Y) - L(Lower == "dress" ? 0.03 : 0);
            // The hem spans from 0.070 H behind the rearmost knee to 0.075 H ahead of the
            // foremost, so a wide stride widens the skirt.
            double rightHem = Math.Max(kneeN.X, kneeF.X) + L(0.075);
            double leftHem = Math.Min(kneeN.X, kneeF.X) - L(0.070);
            // The waist points go through Torso and M, so the skirt meets the leaned, grounded
            // torso while the hem corners stay level.
            var hem = new List<V2>
            {
                M(Torso(new V2(0.052 * H, 0.100 * H))),
                M(Torso(new V2(-0.048 * H, 0.100 * H))),
                M(Torso(new V2(-0.075 * H, 0))),
                new(leftHem, hemY + L(0.020)), new(leftHem + L(0.010), hemY),
                new(rightHem - L(0.010), hemY), new(rightHem, hemY + L(0.020)),
                M(Torso(new V2(0.065 * H, 0))),
            };
            f.Add(R("bottom"), hem.Smooth(amount: 4), sharp: false, mask: true);
        }

        // Neck.
        Limb(f, "skin", hip + new V2(0.008 * H, 0.29 * H * torsoScale).Rotate(lean), 0.022,
            head + new V2(-L(0.005), -L(0.035)), 0.021, openStart: true);
        // Drawn before the head, so the head covers the root of the ponytail.
        if (Hair == "ponytail")
            Limb(f, "hair", head + new V2(-L(0.045), L(0.012)), 0.018,
                head + new V2(-L(0.075), -L(0.070)), 0.011);

        // Face follows the head around.
        double nose(double a) => L(0.011) * Math.Exp(-Math.Pow((a + 0.15) / 0.13, 2));
        // The radius at each angle is the polar form of an ellipse with semi-axes HeadRx and
        // HeadRy, plus the nose bump; the bump peaks at 0.011 H, 19.25 mm at H 1750, at angle
        // -0.15, and falls to 1/e of that 0.13 to either side.
        f.Add(R("skin"), Radial(head, 60, a =>
            HeadRx * HeadRy / Math.Sqrt(HeadRy * HeadRy * Math.Cos(a) * Math.Cos(a)
                + HeadRx * HeadRx * Math.Sin(a) * Math.Sin(a)) + nose(a)), sharp: false, mask: true);
        // Hair goes over the face, and Between then fires before the near arm is drawn.
        DrawHairSide(f, head);
        Between?.Invoke(f, this);

        // Near arm on top of everything else.
        DrawArmSide(f, shoulder, elbowN, wristN, false);
        After?.Invoke(f, this);
    }

    /// <summary>Shoe, upper and lower segment of one side-view leg.</summary>
    private void DrawLegSide(Figure f, V2 hip, V2 knee, V2 ankle, List<V2> shoe, string role, bool back)
    {
        Limb(f, role, hip, 0.056, knee, 0.037, back);
        Limb(f, role, knee, 0.035, ankle, 0.022, back, openStart: true);
        // The shoe also takes the back flag, so the far foot is laid back together with its leg.
        f.Add(R("shoe"), shoe, sharp: false, mask: true).Back = back;
    }

    /// <summary>Sleeve and hand of one side-view arm.</summary>
    private void DrawArmSide(Figure f, V2 shoulder, V2 elbow, V2 wrist, bool back)
    {
        // With short sleeves the whole arm is skin, and a top-coloured sleeve covers the upper
        // 45%.
        string armRole = ShortSleeves ? "skin" : "top";
        Limb(f, armRole, shoulder, 0.030, elbow, 0.024, back);
        Limb(f, armRole, elbow, 0.023, wrist, 0.018, back, openStart: true);
        if (ShortSleeves)
            Limb(f, "top", shoulder, 0.034, V2.Lerp(shoulder, elbow, 0.45), 0.029, back);
        // A coat adds a wider top-coloured sleeve over the whole upper arm.
        if (Coat)
            Limb(f, "top", shoulder, 0.034, elbow, 0.028, back);
        // The hand extends 0.05 H past the wrist in the forearm direction.
        Limb(f, "skin", wrist, 0.017, wrist + (wrist - elbow).Unit * L(0.05), 0.013,
            back, openStart: true);
    }

    private void DrawHairSide(Figure f, V2 head)
    {
        // Crown dome seen slightly from above: the head ellipse with the
        // face side cut away.
        var forwardDown = new V2(1, -0.9).Unit;
        // Grows the head ellipse about a point 0.004 H back and up, then clips it at a line across
        // forwardDown that lies cut times HeadRx past the head centre; a larger cut moves that
        // line further toward the face.
        List<V2> Cap(double grow, double cut) => Geo.ClipBehind(
            Geo.Ellipse(head + new V2(-L(0.004), L(0.004)), HeadRx * grow, HeadRy * grow, 0, 48),
            forwardDown, head.Dot(forwardDown) + cut * HeadRx);

        // Any other value, such as "short", "long" or "ponytail", falls to the default cap.
        switch (Hair)
        {
            case "cap":
                f.Add(R("hair"), Cap(1.06, 0.10), sharp: false, mask: true);
                // The crown is the part of a slightly larger ellipse that lies above 0.25 HeadRy
                // over the head centre.
                f.Add(R("acc"), Geo.ClipY(Geo.Ellipse(head + new V2(0, L(0.004)), HeadRx * 1.10, HeadRy * 1.12, 0, 48),
                    head.Y + HeadRy * 0.25, 1e9), sharp: false, mask: true);
                // The peak is centred 1.25 HeadRx ahead of the head, on the +x side.
                f.Add(R("acc"), Geo.RoundedRect(head + new V2(HeadRx * 1.25, HeadRy * 0.3),
                    HeadRx * 1.1, L(0.008), L(0.004), 3), true, true);
                break;
            case "hardhat":
                f.Add(R("acc"), Geo.ClipY(Geo.Ellipse(head + new V2(0, L(0.010)), HeadRx * 1.22, HeadRy * 1.12, 0, 48),
                    head.Y + HeadRy * 0.18, 1e9), sharp: false, mask: true);
                f.Add(R("acc"), Geo.RoundedRect(head + new V2(HeadRx * 0.2, HeadRy * 0.2),
                    HeadRx * 2.9, L(0.010), L(0.004), 3), true, true);
                break;
            case "sunhat":
                f.Add(R("hair"), Cap(1.06, 0.10), sharp: false, mask: true);
                f.Add(R("acc"), Geo.ClipY(Geo.Ellipse(head + new V2(0, L(0.012)), HeadRx * 1.05, HeadRy * 1.1, 0, 40),
                    head.Y + HeadRy * 0.30, 1e9), sharp: false, mask: true);
                // The brim is a flat ellipse 0.12 H by 0.011 H, turned by -4 degrees.
                f.Add(R("acc"), Geo.Ellipse(head + new V2(0, HeadRy * 0.32), L(0.12), L(0.011), Rad(-4), 40), false, true);
                break;
            case "beanie":
                f.Add(R("hair"), Cap(1.05, 0.10), sharp: false, mask: true);
                f.Add(R("acc"), Geo.ClipY(Geo.Ellipse(head + new V2(-L(0.004), L(0.008)), HeadRx * 1.12, HeadRy * 1.15, 0, 48),
                    head.Y + HeadRy * 0.10, 1e9), sharp: false, mask: true);
                break;
            case "bun":
                f.Add(R("hair"), Cap(1.07, 0.12), sharp: false, mask: true);
                f.Add(R("hair"), Geo.Circle(head + new V2(-HeadRx * 0.85, HeadRy * 0.75), L(0.024), 24), sharp: false, mask: true);
                break;
            case "bald":
                break;
            default:
                // Long hair gets the largest cut, 0.25, so it covers more of the head; long hair
                // and ponytails also grow to 1.08.
                f.Add(R("hair"), Cap(Hair == "long" || Hair == "ponytail" ? 1.08 : 1.06, Hair == "long" ? 0.25 : 0.10), sharp: false, mask: true);
                break;
        }
    }

    // =============================================================== front

    private List<V2> Mirrored(double[] half, double hipY, double sy = 1)
    {
        // Each table pair becomes a point with x scaled by H and Width and y measured up from
        // hipY.
        var one = new List<V2>();
        for (int i = 0; i < half.Length; i += 2)
            one.Add(new V2(half[i] * H * Width, hipY + half[i + 1] * H * sy));
        // Mirrored and reversed so the outline runs back down the -x side.
        var other = one.Select(p => new V2(-p.X, p.Y)).Reverse().ToList();
        var all = new List<V2>(one);
        // Points on the centre line are dropped from the mirror, so CoatFront's (0, -0.22) appears
        // once: its 8 pairs give 15 points, while ManFront's 9 pairs give 18.
        all.AddRange(other.Where(p => Math.Abs(p.X) > 1e-6));
        return all;
    }

    private void BuildFront(Figure f)
    {
        double thigh = L(Child ? 0.235 : 0.245), shin = L(Child ? 0.235 : 0.245);
        // The front view always stands; HipY and Grounded are not read here, and an adult at H
        // 1750 gets 927.5 mm.
        double hipY = thigh + shin + L(0.04);
        double torsoScale = Child ? 0.88 : 1.0;

        // hipL is the left hip socket and hipR the right one, each 0.048 H times Width from the
        // centre.
        var hipL = new V2(-L(0.048) * Width, hipY);
        var hipR = new V2(L(0.048) * Width, hipY);
        // The legs are straight, with each ankle one full leg length along its outward angle: at
        // LegOutL 3 an adult ankle sits near 927.5 - 857.5 × cos 3° ≈ 71.2.
        var ankleL = hipL + new V2(-Math.Sin(Rad(LegOutL)), -Math.Cos(Rad(LegOutL))) * (thigh + shin);
        var ankleR = hipR + new V2(Math.Sin(Rad(LegOutR)), -Math.Cos(Rad(LegOutR))) * (thigh + shin);
        V2 kneeL = V2.Lerp(hipL, ankleL, 0.5), kneeR = V2.Lerp(hipR, ankleR, 0.5);

        // The head centre sits 0.405 H above the hips for an adult and 0.42 × 0.88 H for a
        // child; the Neck output is the lower 0.31 H point.
        var head = new V2(0, hipY + (Child ? 0.42 : 0.405) * H * torsoScale);
        HeadRx = L(Child ? 0.058 : 0.048);
        HeadRy = L(Child ? 0.068 : 0.060);

        var shL = new V2(-L(0.112) * Width, hipY + 0.268 * H * torsoScale);
        var shR = new V2(L(0.112) * Width, hipY + 0.268 * H * torsoScale);
        double upper = L(Child ? 0.155 : 0.165), fore = L(Child ? 0.14 : 0.145);
        (V2 elbow, V2 wrist) Arm(V2 shoulder, double side, double outDeg, double elbowDeg, V2? target)
        {
            if (target is V2 t)
            {
                var e = Reach(shoulder, t, upper, fore, new V2(side, -0.3));
                return (e, e + (t - e).Unit * fore);
            }
            // side is -1 for the left arm and +1 for the right, so outward angles mirror; elbow
            // flexion is subtracted, turning the forearm back toward vertical.
            var el = shoulder + new V2(side * Math.Sin(Rad(outDeg)), -Math.Cos(Rad(outDeg))) * upper;
            double relative = outDeg - elbowDeg;
            return (el, el + new V2(side * Math.Sin(Rad(relative)), -Math.Cos(Rad(relative))) * fore);
        }
        var (elbowL, wristL) = Arm(shL, -1, ArmOutL, ElbowL, null);
        var (elbowR, wristR) = Arm(shR, 1, ArmOutR, ElbowR, null);

        Hip = new V2(0, hipY);
        HeadCentre = head;
        Neck = new V2(0, hipY + 0.31 * H * torsoScale);
        // The right-hand limbs become the N outputs and the left-hand limbs the F outputs.
        ShoulderN = shR; ShoulderF = shL;
        HandN = wristR + (wristR - elbowR).Unit * L(0.030);
        HandF = wristL + (wristL - elbowL).Unit * L(0.030);
        AnkleN = ankleR; AnkleF = ankleL;
        KneePointN = kneeR; KneePointF = kneeL;
        ElbowPointN = elbowR;

        bool hemmed = Lower == "skirt" || Lower == "dress";
        string legRole = Lower == "trousers" ? "bottom" : "skin";

        // Hair long first so the torso can cover its shoulders.
        if (Hair == "long")
            f.Add(R("hair"), Geo.RoundedRect(head + new V2(0, -L(0.045)), HeadRx * 2.5, L(0.170), L(0.045), 6), sharp: false, mask: true);

        // The first tuple member is the hip socket; neither leg is laid back.
        foreach (var (hip, knee, ank) in new[] { (hipL, kneeL, ankleL), (hipR, kneeR, ankleR) })
        {
            Limb(f, legRole, hip, 0.056, knee, 0.038);
            Limb(f, legRole, knee, 0.036, ank, 0.023, openStart: true);
            if (Lower == "shorts")
                Limb(f, "bottom", hip, 0.062, V2.Lerp(hip, knee, 0.6), 0.046);
        }
        // Each shoe is an ellipse 0.020 H below the ankle and nudged outward; with the ankle near
        // 71.2 its bottom lands about 1.2 mm above zero.
        foreach (var (ank, side) in new[] { (ankleL, -1.0), (ankleR, 1.0) })
        {
            // Soles face down the sheet.
            f.Add(R("shoe"), Ellipse(ank + new V2(side * L(0.010), -L(0.020)), L(0.032), L(0.020), 0, 24), sharp: false, mask: true);
        }

        // Torso: one closed outline, or a hemmed skirt joined at the legs.
        var torso = Mirrored(Coat ? CoatFront : Woman ? WomanFront : ManFront, hipY, torsoScale).Smooth(amount: 5);
        // Drawn after the legs and shoes, so the torso covers the tops of the legs.
        f.Add(R(Lower == "dress" ? "bottom" : "top"), torso, sharp: false, mask: true);
        // Trousers colour the bottom of the torso outline, without an edge.
        if (!hemmed && !Coat)
        {
            var legEdge = torso.ClipY(-1e9, hipY + L(0.055));
            if (legEdge.Count >= 3) f.Add(R("bottom"), legEdge, sharp: false, mask: false).Line = LineMode.None;
        }
        if (hemmed)
        {
            // The hem hangs at the left knee's height, and a dress adds 0.030 H.
            double hemY = kneeL.Y - L(Lower == "dress" ? 0.030 : 0);
            // A fixed trapezoid, 0.078 H wide on each side at 0.09 H above the hip and widening to
            // 0.125 H at the hem.
            var hem = new List<V2>
            {
                new(L(0.078), hipY + L(0.090)), new(-L(0.078), hipY + L(0.090)),
                new(-L(0.105), hipY), new(-L(0.125), hemY), new(L(0.125), hemY), new(L(0.105), hipY),
            };
            f.Add(R("bottom"), hem.Smooth(amount: 3), sharp: false, mask: true);
        }

        // Neck, head, features.
        Limb(f, "skin", new V2(0, hipY + 0.29 * H * torsoScale), 0.022, head + new V2(0, -L(0.035)), 0.021, openStart: true);
        // The front face is a plain ellipse with no nose bump.
        f.Add(R("skin"), Ellipse(head, HeadRx, HeadRy, 0, 48), sharp: false, mask: true);
        DrawHairFront(f, head);
        Between?.Invoke(f, this);

        // Arms, drawn from the shirt outline down.
        foreach (var (shoulder, elbow, wrist) in new[] { (shL, elbowL, wristL), (shR, elbowR, wristR) })
        {
            // The arms come after the torso and head, so they lie over both.
            string armRole = ShortSleeves ? "skin" : "top";
            Limb(f, armRole, shoulder, 0.030, elbow, 0.024);
            Limb(f, armRole, elbow, 0.023, wrist, 0.018, openStart: true);
            if (ShortSleeves) Limb(f, "top", shoulder, 0.034, V2.Lerp(shoulder, elbow, 0.45), 0.029);
            Limb(f, "skin", wrist, 0.017, wrist + (wrist - elbow).Unit * L(0.05), 0.013, openStart: true);
        }
        After?.Invoke(f, this);
    }

    private void DrawHairFront(Figure f, V2 head)
    {
        // Keeps the part of the grown ellipse above keepAbove times HeadRy over the head centre: a
        // cap's 0.15 with HeadRy 105 cuts 15.75 mm up.
        List<V2> Cap(double grow, double keepAbove) => Geo.ClipY(
            Geo.Ellipse(head + new V2(0, L(0.005)), HeadRx * grow, HeadRy * grow, 0, 48),
            head.Y + keepAbove * HeadRy, 1e9);

        switch (Hair)
        {
            case "hardhat":
                f.Add(R("acc"), Cap(1.20, 0.18), sharp: false, mask: true);
                f.Add(R("acc"), Geo.RoundedRect(head + new V2(0, HeadRy * 0.22), HeadRx * 2.7, L(0.010), L(0.004), 3), true, true);
                break;
            case "cap":
                f.Add(R("hair"), Cap(1.06, 0.15), sharp: false, mask: true);
                // The accent crown is cut higher, at 0.30, so hair shows beneath it.
                f.Add(R("acc"), Cap(1.10, 0.30), sharp: false, mask: true);
                break;
            case "sunhat":
                f.Add(R("hair"), Cap(1.06, 0.10), sharp: false, mask: true);
                f.Add(R("acc"), Cap(1.05, 0.35), sharp: false, mask: true);
                f.Add(R("acc"), Geo.Ellipse(head + new V2(0, HeadRy * 0.36), L(0.120), L(0.012), 0, 40), false, true);
                break;
            case "beanie":
                f.Add(R("acc"), Cap(1.12, 0.12), sharp: false, mask: true);
                break;
            case "long":
                f.Add(R("hair"), Cap(1.08, 0.20), sharp: false, mask: true);
                // Side locks hang from 0.92 HeadRx on either side down to 0.09 H below the head
                // centre.
                foreach (double side in new[] { -1.0, 1.0 })
                    Limb(f, "hair", head + new V2(side * HeadRx * 0.92, HeadRy * 0.20), 0.016,
                        head + new V2(side * HeadRx * 1.05, -L(0.09)), 0.014);
                break;
            case "bun":
                // The bun sits just above the top of the head, 1.05 HeadRy up.
                f.Add(R("hair"), Geo.Circle(head + new V2(0, HeadRy * 1.05), L(0.024), 24), sharp: false, mask: true);
                f.Add(R("hair"), Cap(1.07, 0.20), sharp: false, mask: true);
                break;
            case "bald":
                break;
            default:
                f.Add(R("hair"), Cap(1.07, Hair == "ponytail" ? 0.20 : 0.25), sharp: false, mask: true);
                break;
        }
    }
}
