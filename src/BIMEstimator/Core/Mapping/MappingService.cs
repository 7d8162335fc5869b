using BIMEstimator.Core.Logging;
using BIMEstimator.Data.Exchange;
using BIMEstimator.Data.Stores;

namespace BIMEstimator.Core.Mapping;

/// <summary>The mapping review: which activity each category, family and type is measured as.</summary>
public sealed class MappingService
{
    internal readonly ProjectStore Projects;
    internal readonly ScanStore Scans;
    internal readonly MappingStore Mapping;
    internal readonly ReferenceDataStore Reference;
    internal readonly RuleSetExchange RuleSets;
    internal readonly IEstimatorLog Log;

    public MappingService(ProjectStore projects, ScanStore scans, MappingStore mapping, ReferenceDataStore reference,
        RuleSetExchange ruleSets, IEstimatorLog log)
    {
        Projects = projects; Scans = scans; Mapping = mapping; Reference = reference; RuleSets = ruleSets; Log = log;
    }

    /// <summary>Who rule changes are attributed to.</summary>
    public string UserName { get; init; } = "";
}
