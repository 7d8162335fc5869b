namespace BIMEstimator.Core;

/// <summary>The pages of the estimator window; each ribbon button opens the window at one.</summary>
public enum EstimatorPage
{
    Overview,
    ModelScan,
    Mapping,
    QuantityTakeoff,
    CostDatabase,
    Assemblies,
    Boq,
    Reports,
    Settings
}
