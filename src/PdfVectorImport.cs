/*
 * Holds geometry, styling and text read from a drawing as public fields, with no behaviour beyond
 * a stroke's endpoint distance. Fills are built from loops of strokes, and text lines carry their
 * leaders. The read options default to including everything.
 */
using System;
using System.Collections.Generic;
namespace JalvoBex.Revit
{
    sealed class PdfStroke
    {
        public double X1, Y1, X2, Y2, MidX, MidY;
        public bool IsArc, IsCircle;
        public double CentreX, CentreY, Radius;
        public double Width;
        public double[] Dash;
        /// <summary>
        /// Straight distance between the two endpoints, for example (0,0) to (3,4) gives 5; it
        /// ignores Radius, so for an arc this is the chord length.
        /// </summary>
        public double Length => Math.Sqrt((X2 - X1) * (X2 - X1) + (Y2 - Y1) * (Y2 - Y1));
    }
    sealed class PdfDimension
    {
        public double X1, Y1, X2, Y2;
        public double Anchor1X, Anchor1Y, Anchor2X, Anchor2Y;
        public PdfMark Mark;
        public string Text;
        public double TextSize;
    }
    sealed class PdfLeader
    {
        public double EndX, EndY, ElbowX, ElbowY;
        public bool FromRight;
        public PdfMark Mark;
    }
    sealed class PdfFill
    {
        /// <summary>
        /// Each inner list is one loop of strokes, and the single colour below applies to every
        /// loop.
        /// </summary>
        public List<List<PdfStroke>> Loops;
        public byte Red, Green, Blue;
    }
    sealed class PdfPicture
    {
        public byte[] Bytes;
        public string Extension;
        public double CentreX, CentreY, Width, Height, Rotation;
    }
    sealed class PdfTextLine
    {
        public string Text;
        public double X, Y;
        public double Rotation;
        public double Size;
        public double Length;
        /// <summary>
        /// Starts empty rather than null, so leaders can be added without a null check.
        /// </summary>
        public List<PdfLeader> Leaders = new List<PdfLeader>();
    }
    sealed class PdfReadOptions
    {
        public bool Lines = true;
        public bool Fills = true;
        public bool Pictures = true;
        public bool Text = true;
        public bool JoinLines = true;
        public bool Dimensions = true;
        public bool Leaders = true;
        public double Scale = 1;
    }
}
