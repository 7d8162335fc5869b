/*
 * Only Treads is stored per flight, and its riser count is derived from it. The stair-wide Risers,
 * Riser, Tread and Spare values sit on the layout. A non-null Problem means the stair can't be
 * built, and the checker reports that in place of the riser limit.
 */
using System.Collections.Generic;
using BIMEstimator.Core.Drawings.Plans;

namespace JalvoBex.Revit
{
   // A stair laid out at mm: every flight from bottom to top, and the landings between them.
   internal sealed class StairLayout
   {
      public sealed class Run
      {
         public double[] Start, End, Dir;
         public int Treads;   // one fewer than the risers
         public double Z0;
         public int Risers => Treads + 1;
      }
      public sealed class Landing
      {
         public List<double[]> Outline;
         public double Z;
      }

      public List<Run> Runs = [];
      public List<Landing> Landings = [];
      public int Risers;
      public double Riser, Tread, Spare;

      public string? Problem; // why it can't be laid out
   }
}
