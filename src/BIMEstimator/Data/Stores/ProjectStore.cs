using BIMEstimator.Data.Connection;

namespace BIMEstimator.Data.Stores;

/// <summary>The projects the estimator knows, one per Revit document.</summary>
public sealed class ProjectStore
{
    private readonly SqliteConnectionFactory _connections;

    public ProjectStore(SqliteConnectionFactory connections) { _connections = connections; }

    /// <summary>The project's id for a document, adding the project the first time it is seen.</summary>
    public long Ensure(string documentKey, string name)
    {
        using var connection = _connections.Open();
        using var insert = connection.CreateCommand();
        insert.CommandText = """
            INSERT INTO projects (document_key, name, created_utc) VALUES ($key, $name, $now)
            ON CONFLICT (document_key) DO UPDATE SET name = excluded.name;
            SELECT id FROM projects WHERE document_key = $key;
            """;
        insert.Parameters.AddWithValue("$key", documentKey);
        insert.Parameters.AddWithValue("$name", name);
        insert.Parameters.AddWithValue("$now", DateTime.UtcNow.ToString("o"));
        return (long)insert.ExecuteScalar()!;
    }
}
