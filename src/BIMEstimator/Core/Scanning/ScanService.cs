using BIMEstimator.Core.Logging;
using BIMEstimator.Data.Stores;

namespace BIMEstimator.Core.Scanning;

/// <summary>Reads the model through the source and records every element as a new scan of its project.</summary>
public sealed class ScanService
{
    private readonly IModelSource _source;
    private readonly ProjectStore _projects;
    private readonly ScanStore _scans;
    private readonly MappingStore _mapping;
    private readonly IEstimatorLog _log;
    private readonly string _agent;

    public ScanService(IModelSource source, ProjectStore projects, ScanStore scans, MappingStore mapping,
        IEstimatorLog log, string agent)
    {
        _source = source;
        _projects = projects;
        _scans = scans;
        _mapping = mapping;
        _log = log;
        _agent = agent;
    }
}
