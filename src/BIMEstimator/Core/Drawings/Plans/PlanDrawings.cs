namespace BIMEstimator.Core.Drawings.Plans;

/// <summary>The estimator's plan drawings. The plan checker and the stair layout import this
/// namespace but call nothing in it yet, so it holds no members.</summary>
internal static class PlanDrawings { }
