using BIMEstimator.Data.Connection;

namespace BIMEstimator.Data.Stores;

/// <summary>An assembly: a build-up priced per unit of work.</summary>
public sealed record AssemblyRow(long Id, string Code, string Name, string Unit);

/// <summary>The assemblies the mapping rules and the Assemblies page price with.</summary>
public sealed class AssemblyStore
{
    private readonly SqliteConnectionFactory _connections;

    public AssemblyStore(SqliteConnectionFactory connections) { _connections = connections; }

    public IReadOnlyList<AssemblyRow> GetAssemblies()
    {
        using var connection = _connections.Open();
        using var read = connection.CreateCommand();
        read.CommandText = "SELECT id, code, name, unit FROM assemblies ORDER BY code";
        using var rows = read.ExecuteReader();
        var list = new List<AssemblyRow>();
        while (rows.Read())
            list.Add(new AssemblyRow(rows.GetInt64(0), rows.GetString(1), rows.GetString(2), rows.GetString(3)));
        return list;
    }
}
