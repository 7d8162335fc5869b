using BIMEstimator.Core.Logging;
using BIMEstimator.Core.Quantities;
using BIMEstimator.Data.Stores;

namespace BIMEstimator.Core.Estimating;

/// <summary>The stores an estimate is priced from and kept in.</summary>
public sealed class EstimateStores
{
    public ProjectStore Projects { get; init; }
    public QuantityStore Quantities { get; init; }
    public MappingStore Mapping { get; init; }
    public ReferenceDataStore Reference { get; init; }
    public CostStore Costs { get; init; }
    public AssemblyStore Assemblies { get; init; }
    public EstimateStore Estimates { get; init; }
    public ScheduleStore Schedules { get; init; }
}

/// <summary>Prepares, prices and keeps estimate versions over the takeoff.</summary>
public sealed class EstimateService
{
    internal readonly EstimateStores Stores;
    internal readonly TakeoffService Takeoff;
    internal readonly IEstimatorLog Log;
    internal readonly string UserName;

    public EstimateService(EstimateStores stores, TakeoffService takeoff, IEstimatorLog log, string userName)
    {
        Stores = stores; Takeoff = takeoff; Log = log; UserName = userName;
    }
}

/// <summary>The project's region, price book, measurement profile and markups.</summary>
public sealed class ProjectSettingsService
{
    internal readonly ProjectStore Projects;
    internal readonly ReferenceDataStore Reference;
    internal readonly CostStore Costs;
    internal readonly MappingStore Mapping;
    internal readonly EstimateStore Estimates;
    internal readonly IEstimatorLog Log;
    internal readonly string UserName;

    public ProjectSettingsService(ProjectStore projects, ReferenceDataStore reference, CostStore costs,
        MappingStore mapping, EstimateStore estimates, IEstimatorLog log, string userName)
    {
        Projects = projects; Reference = reference; Costs = costs; Mapping = mapping;
        Estimates = estimates; Log = log; UserName = userName;
    }
}
