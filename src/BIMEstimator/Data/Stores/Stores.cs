using BIMEstimator.Data.Connection;

namespace BIMEstimator.Data.Stores;

/*
 * The stores the host hands on to the services; each keeps the connections it reads and writes
 * through. Members are added as the services come to use them.
 */

public sealed class MappingStore
{
    internal readonly SqliteConnectionFactory Connections;
    public MappingStore(SqliteConnectionFactory connections) { Connections = connections; }
}

public sealed class ReferenceDataStore
{
    internal readonly SqliteConnectionFactory Connections;
    public ReferenceDataStore(SqliteConnectionFactory connections) { Connections = connections; }

    /// <summary>The converter from Revit's internal units to the estimate's.</summary>
    public BIMEstimator.Core.Quantities.UnitConverter GetUnitConverter() => new();
}

public sealed class CostStore
{
    internal readonly SqliteConnectionFactory Connections;
    public CostStore(SqliteConnectionFactory connections) { Connections = connections; }
}

public sealed class EstimateStore
{
    internal readonly SqliteConnectionFactory Connections;
    public EstimateStore(SqliteConnectionFactory connections) { Connections = connections; }
}

public sealed class ScheduleStore
{
    internal readonly SqliteConnectionFactory Connections;
    public ScheduleStore(SqliteConnectionFactory connections) { Connections = connections; }
}

public sealed class QuantityStore
{
    internal readonly SqliteConnectionFactory Connections;
    public QuantityStore(SqliteConnectionFactory connections) { Connections = connections; }
}

public sealed class AuditStore
{
    internal readonly SqliteConnectionFactory Connections;
    public AuditStore(SqliteConnectionFactory connections) { Connections = connections; }
}

public sealed class ReportTemplateStore
{
    internal readonly SqliteConnectionFactory Connections;
    public ReportTemplateStore(SqliteConnectionFactory connections) { Connections = connections; }
}

public sealed class AppSettingsStore
{
    internal readonly SqliteConnectionFactory Connections;
    public AppSettingsStore(SqliteConnectionFactory connections) { Connections = connections; }
}
