using BIMEstimator.Core.Logging;
using BIMEstimator.Data.Connection;
using BIMEstimator.Data.Stores;

namespace BIMEstimator.Data;

/// <summary>The schema versions a migration moved the file between.</summary>
public sealed record MigrationResult(int FromVersion, int ToVersion);

/// <summary>
/// One estimator database file and the stores over it. Open creates the file where it is missing
/// and brings its schema up to the newest version.
/// </summary>
public sealed class EstimatorDatabase
{
    /* Each step runs once, in order; its index plus one is the version it brings the file to. */
    private static readonly string[] Migrations =
    {
        """
        CREATE TABLE projects (
            id INTEGER PRIMARY KEY,
            document_key TEXT NOT NULL UNIQUE,
            name TEXT NOT NULL,
            created_utc TEXT NOT NULL);
        CREATE TABLE scans (
            id INTEGER PRIMARY KEY,
            project_id INTEGER NOT NULL REFERENCES projects(id),
            scanned_utc TEXT NOT NULL,
            agent TEXT NOT NULL,
            element_count INTEGER NOT NULL);
        CREATE TABLE scan_elements (
            scan_id INTEGER NOT NULL REFERENCES scans(id),
            unique_id TEXT NOT NULL,
            element_id INTEGER NOT NULL,
            category TEXT NOT NULL,
            name TEXT NOT NULL,
            PRIMARY KEY (scan_id, unique_id));
        CREATE TABLE assemblies (
            id INTEGER PRIMARY KEY,
            code TEXT NOT NULL UNIQUE,
            name TEXT NOT NULL,
            unit TEXT NOT NULL);
        """,
    };

    private EstimatorDatabase(SqliteConnectionFactory connections, MigrationResult migration)
    {
        Path = connections.Path;
        Migration = migration;
        Projects = new ProjectStore(connections);
        Scans = new ScanStore(connections);
        Mapping = new MappingStore(connections);
        ReferenceData = new ReferenceDataStore(connections);
        Costs = new CostStore(connections);
        Assemblies = new AssemblyStore(connections);
        Estimates = new EstimateStore(connections);
        Schedules = new ScheduleStore(connections);
        Quantities = new QuantityStore(connections);
        Audit = new AuditStore(connections);
        ReportTemplates = new ReportTemplateStore(connections);
        AppSettings = new AppSettingsStore(connections);
    }

    public string Path { get; }
    public MigrationResult Migration { get; }

    public ProjectStore Projects { get; }
    public ScanStore Scans { get; }
    public MappingStore Mapping { get; }
    public ReferenceDataStore ReferenceData { get; }
    public CostStore Costs { get; }
    public AssemblyStore Assemblies { get; }
    public EstimateStore Estimates { get; }
    public ScheduleStore Schedules { get; }
    public QuantityStore Quantities { get; }
    public AuditStore Audit { get; }
    public ReportTemplateStore ReportTemplates { get; }
    public AppSettingsStore AppSettings { get; }

    /// <summary>Opens the file at path, the default estimate file when none is given.</summary>
    public static EstimatorDatabase Open(string? path = null, IEstimatorLog? log = null)
    {
        var connections = new SqliteConnectionFactory(path ?? SqliteConnectionFactory.DefaultPath);
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(connections.Path))!);

        using var connection = connections.Open();
        using var transaction = connection.BeginTransaction();
        using var read = connection.CreateCommand();
        read.Transaction = transaction;
        read.CommandText = "PRAGMA user_version";
        var from = Convert.ToInt32(read.ExecuteScalar());

        for (var version = from; version < Migrations.Length; version++)
        {
            using var step = connection.CreateCommand();
            step.Transaction = transaction;
            step.CommandText = Migrations[version];
            step.ExecuteNonQuery();
        }
        // PRAGMA takes no parameters; the version is a count from this class, not outside input.
        using var write = connection.CreateCommand();
        write.Transaction = transaction;
        write.CommandText = $"PRAGMA user_version = {Math.Max(from, Migrations.Length)}";
        write.ExecuteNonQuery();
        transaction.Commit();

        if (from < Migrations.Length)
            log?.Info($"Estimate database {connections.Path} migrated from schema {from} to {Migrations.Length}");
        return new EstimatorDatabase(connections, new MigrationResult(from, Math.Max(from, Migrations.Length)));
    }
}
