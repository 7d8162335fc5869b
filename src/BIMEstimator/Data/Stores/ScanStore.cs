using BIMEstimator.Core.Scanning;
using BIMEstimator.Data.Connection;

namespace BIMEstimator.Data.Stores;

/// <summary>Each scan of a project, with the elements it read.</summary>
public sealed class ScanStore
{
    private readonly SqliteConnectionFactory _connections;

    public ScanStore(SqliteConnectionFactory connections) { _connections = connections; }

    /// <summary>Records a scan and its elements in one transaction and returns the scan's id.</summary>
    public long Record(long projectId, string agent, IReadOnlyList<ModelElement> elements)
    {
        using var connection = _connections.Open();
        using var transaction = connection.BeginTransaction();
        using var scan = connection.CreateCommand();
        scan.Transaction = transaction;
        scan.CommandText = """
            INSERT INTO scans (project_id, scanned_utc, agent, element_count) VALUES ($project, $now, $agent, $count);
            SELECT last_insert_rowid();
            """;
        scan.Parameters.AddWithValue("$project", projectId);
        scan.Parameters.AddWithValue("$now", DateTime.UtcNow.ToString("o"));
        scan.Parameters.AddWithValue("$agent", agent);
        scan.Parameters.AddWithValue("$count", elements.Count);
        var scanId = (long)scan.ExecuteScalar()!;

        using var element = connection.CreateCommand();
        element.Transaction = transaction;
        element.CommandText = """
            INSERT INTO scan_elements (scan_id, unique_id, element_id, category, name)
            VALUES ($scan, $unique, $id, $category, $name)
            """;
        var unique = element.Parameters.Add("$unique", Microsoft.Data.Sqlite.SqliteType.Text);
        var id = element.Parameters.Add("$id", Microsoft.Data.Sqlite.SqliteType.Integer);
        var category = element.Parameters.Add("$category", Microsoft.Data.Sqlite.SqliteType.Text);
        var name = element.Parameters.Add("$name", Microsoft.Data.Sqlite.SqliteType.Text);
        element.Parameters.AddWithValue("$scan", scanId);
        foreach (var e in elements)
        {
            unique.Value = e.UniqueId;
            id.Value = e.ElementId;
            category.Value = e.Category;
            name.Value = e.Name;
            element.ExecuteNonQuery();
        }
        transaction.Commit();
        return scanId;
    }

    /// <summary>The elements a scan recorded, in element id order.</summary>
    public IReadOnlyList<ModelElement> Elements(long scanId)
    {
        using var connection = _connections.Open();
        using var read = connection.CreateCommand();
        read.CommandText = """
            SELECT unique_id, element_id, category, name FROM scan_elements
            WHERE scan_id = $scan ORDER BY element_id
            """;
        read.Parameters.AddWithValue("$scan", scanId);
        using var rows = read.ExecuteReader();
        var list = new List<ModelElement>();
        while (rows.Read())
            list.Add(new ModelElement(rows.GetString(0), rows.GetInt64(1), rows.GetString(2), rows.GetString(3)));
        return list;
    }
}
