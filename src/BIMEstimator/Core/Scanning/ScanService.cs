using BIMEstimator.Core.Logging;
using BIMEstimator.Data.Stores;

namespace BIMEstimator.Core.Scanning;

/// <summary>A recorded scan: its id, its project and how many elements it holds.</summary>
public sealed record ScanResult(long ScanId, long ProjectId, int ElementCount);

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

    public async Task<ScanResult> ScanAsync()
    {
        var model = await _source.ReadAsync();
        var project = _projects.Ensure(model.DocumentKey, model.DocumentName);
        var scan = _scans.Record(project, _agent, model.Elements);
        _log.Info($"Scan {scan} of {model.DocumentName}: {model.Elements.Count} elements");
        return new ScanResult(scan, project, model.Elements.Count);
    }
}
