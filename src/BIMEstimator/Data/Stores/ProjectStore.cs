using BIMEstimator.Data.Connection;

namespace BIMEstimator.Data.Stores;

/// <summary>The projects the estimator knows, one per Revit document.</summary>
public sealed class ProjectStore
{
    private readonly SqliteConnectionFactory _connections;

    public ProjectStore(SqliteConnectionFactory connections) { _connections = connections; }
}
