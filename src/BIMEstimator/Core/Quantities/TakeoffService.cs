using BIMEstimator.Core.Logging;
using BIMEstimator.Data.Stores;

namespace BIMEstimator.Core.Quantities;

/// <summary>The quantity takeoff over a project's scans and mapping.</summary>
public sealed class TakeoffService
{
    internal readonly ProjectStore Projects;
    internal readonly ScanStore Scans;
    internal readonly MappingStore Mapping;
    internal readonly ReferenceDataStore Reference;
    internal readonly QuantityStore Quantities;
    internal readonly IEstimatorLog Log;
    internal readonly string UserName;

    public TakeoffService(ProjectStore projects, ScanStore scans, MappingStore mapping, ReferenceDataStore reference,
        QuantityStore quantities, IEstimatorLog log, string userName)
    {
        Projects = projects; Scans = scans; Mapping = mapping; Reference = reference;
        Quantities = quantities; Log = log; UserName = userName;
    }
}
