/*
 * Describes a planar truss as a list of straight chord and web segments in millimetres.
 * TrussDesign holds the shape and dimensions. Members first runs Problem, which returns the first
 * rule a value breaks, and throws if there is one. It then dispatches on Shape to builders that
 * share Top and Bottom helpers for points on the top chord line and the ground line, and finally
 * drops near-zero segments. Each TrussMember carries its role so the placer can choose a framing
 * type and label it.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.UI;

namespace JalvoBex.Revit
{
    /// <summary>
    /// Immutable elevation point in millimetres. ToString shows at most one decimal, so (1234.56,
    /// 0) prints as (1234.6, 0).
    /// </summary>
    public struct TrussPoint
    {
        public TrussPoint(double x, double y) { X = x; Y = y; }
        public double X { get; }
        public double Y { get; }
        public override string ToString() => $"({X:0.#}, {Y:0.#})";
    }

    public sealed class TrussMember
    {
        public TrussMember(TrussRole role, TrussPoint start, TrussPoint end)
        {
            Role = role;
            Start = start;
            End = end;
        }
        public TrussRole Role { get; }
        public TrussPoint Start { get; }
        public TrussPoint End { get; }
        /// <summary>
        /// Straight-line distance between the ends; Members uses it to discard segments of 1 mm or
        /// less.
        /// </summary>
        public double Length => System.Math.Sqrt(System.Math.Pow(End.X - Start.X, 2) + System.Math.Pow(End.Y - Start.Y, 2));
    }

    public sealed class TrussDesign
    {
        // Everything is in millimetres and drawn as elevation coordinates: x is along the truss,
        // y is up.
        public TrussShape Shape { get; set; }
        public double Span { get; set; } = 8000;
        public double PitchDegrees { get; set; } = 30;
        public double Overhang { get; set; } = 450;   // Length of the projection past each support
        public double HeelHeight { get; set; }
        public int Panels { get; set; } = 4;
        public double BottomPitchDegrees { get; set; } = 15;   // Scissor trusses only
        public double Depth { get; set; } = 600;      // Flat trusses only

        /// <summary>
        /// These flags say which inputs apply to the current shape. Pitch applies to all but Flat,
        /// and panels to Howe, Pratt, Mono and Flat. Two slopes apply to all but Mono and Flat.
        /// </summary>
        public bool IsPitched => Shape != TrussShape.Flat;
        public bool UsesPanels => Shape == TrussShape.Howe || Shape == TrussShape.Pratt || Shape == TrussShape.Mono || Shape == TrussShape.Flat;
        public bool HasTwoSlopes => Shape != TrussShape.Mono && Shape != TrussShape.Flat;

        private double Tan => System.Math.Tan(PitchDegrees * System.Math.PI / 180.0);

        /// <summary>
        /// Height of the top chord's highest point above the bottom chord. For example, a gable of
        /// span 8000 at 30° with no heel rises 4000 × tan 30°, about 2309 mm, while a mono of the
        /// same span rises about 4619 mm.
        /// </summary>
        public double Rise => Shape == TrussShape.Flat
            ? Depth
            : Shape == TrussShape.Mono
                ? HeelHeight + Span * Tan
                : HeelHeight + (Span / 2.0) * Tan;

        public string Problem()
        {
            // The check is written as a negation so that NaN also fails.
            if (!(Span >= 1000)) return "The span must be at least 1000 mm.";
            if (Span > 40000) return "The span can be at most 40 000 mm.";
            if (Overhang < 0 || Overhang > 3000) return "The overhang must be between 0 and 3000 mm.";
            if (HeelHeight < 0 || HeelHeight > 3000) return "The heel height must be between 0 and 3000 mm.";
            if (IsPitched && (PitchDegrees < 3 || PitchDegrees > 60)) return "The pitch must be between 3° and 60°.";
            if (Shape == TrussShape.Flat && (Depth < 150 || Depth > 5000)) return "The depth must be between 150 and 5000 mm.";
            // The ceiling must slope less than the roof so the bottom chord stays below the top
            // chord.
            if (Shape == TrussShape.Scissor && (BottomPitchDegrees <= 0 || BottomPitchDegrees >= PitchDegrees))
                return "The ceiling pitch must be more than 0° and less than the roof pitch.";
            if (UsesPanels)
            {
                if (Panels < 2 || Panels > 24) return "Use between 2 and 24 panels.";
                // An odd count would leave no panel point at mid-span.
                if (HasTwoSlopes && Panels % 2 == 1) return "Use an even number of panels, so there is a post in the middle.";
            }
            return null;
        }

        public IReadOnlyList<TrussMember> Members()
        {
            var problem = Problem();
            if (problem != null) throw new System.InvalidOperationException(problem);

            var list = new List<TrussMember>();
            switch (Shape)
            {
                case TrussShape.Flat: AddFlat(list); break;
                case TrussShape.Mono: AddMono(list); break;
                case TrussShape.Scissor: AddScissor(list); break;
                // Fink uses a fixed W of webs and ignores Panels. Shapes not matched above, such
                // as Howe and Pratt, get the panel webs.
                case TrussShape.Fink:
                    AddGable(list);
                    AddFinkWebs(list);
                    break;
                default:
                    AddGable(list);
                    AddPanelWebs(list);
                    break;
            }
            return list.Where(m => m.Length > 1).ToList();
        }

        /// <summary>
        /// Gables use the distance to the nearer support, which peaks at mid-span, while a mono
        /// rises across the whole span. Negative x gives the overhang below the heel; at x = -450
        /// and 30° the chord sits 260 mm under the heel height.
        /// </summary>
        private double TopAt(double x) => Shape == TrussShape.Mono
            ? HeelHeight + x * Tan
            : HeelHeight + System.Math.Min(x, Span - x) * Tan;

        private TrussPoint Top(double x) => new TrussPoint(x, TopAt(x));
        private static TrussPoint Bottom(double x) => new TrussPoint(x, 0);

        private void Add(List<TrussMember> list, TrussRole role, TrussPoint a, TrussPoint b) => list.Add(new TrussMember(role, a, b));

        private void AddHeels(List<TrussMember> list, bool left, bool right)
        {
            // Without a heel the top and bottom chords meet at the support, so a heel post would
            // have zero length.
            if (HeelHeight <= 0) return;
            if (left) Add(list, TrussRole.Web, Bottom(0), Top(0));
            if (right) Add(list, TrussRole.Web, Bottom(Span), Top(Span));
        }

        private void AddGable(List<TrussMember> list)
        {
            double mid = Span / 2.0;
            Add(list, TrussRole.TopChord, Top(-Overhang), Top(mid));
            Add(list, TrussRole.TopChord, Top(mid), Top(Span + Overhang));
            Add(list, TrussRole.BottomChord, Bottom(0), Bottom(Span));
            AddHeels(list, true, true);
        }

        private void AddFinkWebs(List<TrussMember> list)
        {
            // Bottom panel points sit at the thirds, and top points at the quarters and mid-span.
            // For span 9000 the webs run from 3000 to 2250 and 4500, and from 6000 to 4500 and
            // 6750.
            double panel = Span / 3.0, quarter = Span / 4.0, mid = Span / 2.0;
            Add(list, TrussRole.Web, Bottom(panel), Top(quarter));
            Add(list, TrussRole.Web, Bottom(panel), Top(mid));
            Add(list, TrussRole.Web, Bottom(2 * panel), Top(mid));
            Add(list, TrussRole.Web, Bottom(2 * panel), Top(3 * quarter));
        }

        private void AddPanelWebs(List<TrussMember> list)
        {
            double panel = Span / Panels;
            int half = Panels / 2;

            for (int i = 1; i < Panels; i++)
                Add(list, TrussRole.Web, Bottom(i * panel), Top(i * panel));   // Verticals at panel points

            // Diagonals are laid out on the left half and mirrored about mid-span. With no heel
            // the first panel is skipped, because Top(0) equals Bottom(0) and its diagonal would
            // lie along a chord. With 4 panels, i runs over 0 and 1 when there is a heel, and only
            // 1 when there is not.
            for (int i = HeelHeight > 0 ? 0 : 1; i < half; i++)
            {
                double a = i * panel, b = (i + 1) * panel;
                // Howe diagonals rise from a bottom point toward the middle, while the others fall
                // from a top point toward the middle.
                if (Shape == TrussShape.Howe)
                {
                    Add(list, TrussRole.Web, Bottom(a), Top(b));
                    Add(list, TrussRole.Web, Bottom(Span - a), Top(Span - b));
                }
                else
                {
                    Add(list, TrussRole.Web, Top(a), Bottom(b));
                    Add(list, TrussRole.Web, Top(Span - a), Bottom(Span - b));
                }
            }
        }

        private void AddMono(List<TrussMember> list)
        {
            Add(list, TrussRole.TopChord, Top(-Overhang), Top(Span));
            Add(list, TrussRole.BottomChord, Bottom(0), Bottom(Span));
            AddHeels(list, true, false);

            double panel = Span / Panels;

            // The verticals include the tall end at x = Panels, and the heel post covers x = 0.
            for (int x = 1; x <= Panels; x++)
                Add(list, TrussRole.Web, Bottom(x * panel), Top(x * panel));

            // Each diagonal runs from a bottom panel point up to the next top point. The first is
            // skipped without a heel, because it would lie along the top chord.
            for (int x = HeelHeight > 0 ? 0 : 1; x < Panels; x++)
                Add(list, TrussRole.Web, Bottom(x * panel), Top((x + 1) * panel));
        }

        private void AddScissor(List<TrussMember> list)
        {
            double mid = Span / 2.0, quarter = Span / 4.0;
            double tanBottom = System.Math.Tan(BottomPitchDegrees * System.Math.PI / 180.0);
            // The bottom chord is raised: it rises from the supports at the ceiling pitch to a
            // peak at mid-span.
            TrussPoint BottomAt(double x) => new TrussPoint(x, System.Math.Min(x, Span - x) * tanBottom);

            Add(list, TrussRole.TopChord, Top(-Overhang), Top(mid));
            Add(list, TrussRole.TopChord, Top(mid), Top(Span + Overhang));
            Add(list, TrussRole.BottomChord, BottomAt(0), BottomAt(mid));
            Add(list, TrussRole.BottomChord, BottomAt(mid), BottomAt(Span));
            AddHeels(list, true, true);

            // Adds a king post at mid-span and posts at the quarters, plus two diagonals from the
            // bottom peak to the quarter tops.
            Add(list, TrussRole.Web, BottomAt(mid), Top(mid));
            Add(list, TrussRole.Web, BottomAt(quarter), Top(quarter));
            Add(list, TrussRole.Web, BottomAt(Span - quarter), Top(Span - quarter));
            Add(list, TrussRole.Web, BottomAt(mid), Top(quarter));
            Add(list, TrussRole.Web, BottomAt(mid), Top(Span - quarter));
        }

        private void AddFlat(List<TrussMember> list)
        {
            // The top chord is flat at the full depth. The end posts never vanish, since Problem
            // requires a depth of at least 150.
            TrussPoint Point(double x) => new TrussPoint(x, Depth);
            Add(list, TrussRole.TopChord, Point(-Overhang), Point(Span + Overhang));
            Add(list, TrussRole.BottomChord, Bottom(0), Bottom(Span));
            Add(list, TrussRole.Web, Bottom(0), Point(0));
            Add(list, TrussRole.Web, Bottom(Span), Point(Span));

            double panel = Span / Panels;
            // Diagonals alternate direction panel by panel. With 4 panels they go up, down, up,
            // down from left to right.
            for (int x = 0; x < Panels; x++)
            {
                double a = x * panel, b = (x + 1) * panel;
                if (x % 2 == 0) Add(list, TrussRole.Web, Bottom(a), Point(b));
                else Add(list, TrussRole.Web, Point(a), Bottom(b));
            }
        }
    }
}
