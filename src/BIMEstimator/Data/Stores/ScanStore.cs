using BIMEstimator.Data.Connection;

namespace BIMEstimator.Data.Stores;

/// <summary>Each scan of a project, with the elements it read.</summary>
public sealed class ScanStore
{
    private readonly SqliteConnectionFactory _connections;

    public ScanStore(SqliteConnectionFactory connections) { _connections = connections; }
}
