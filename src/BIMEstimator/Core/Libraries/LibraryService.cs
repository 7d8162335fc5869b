using BIMEstimator.Core.Logging;
using BIMEstimator.Core.Mapping;
using BIMEstimator.Data.Exchange;
using BIMEstimator.Data.Stores;

namespace BIMEstimator.Core.Libraries;

/// <summary>Chooses the company library folder.</summary>
public interface ILibraryFolderPicker
{
}

/// <summary>Lists the files a library folder holds.</summary>
public sealed class LibraryFileReader
{
}

/// <summary>Brings price books, assemblies, mapping rules and report templates in from a library folder.</summary>
public sealed class LibraryService
{
    internal readonly AppSettingsStore Settings;
    internal readonly LibraryFileReader Reader;
    internal readonly PriceBookExchange PriceBooks;
    internal readonly AssemblyExchange Assemblies;
    internal readonly MappingService Mapping;
    internal readonly CostStore Costs;
    internal readonly IEstimatorLog Log;
    internal readonly string UserName;

    public LibraryService(AppSettingsStore settings, LibraryFileReader reader, PriceBookExchange priceBooks,
        AssemblyExchange assemblies, MappingService mapping, CostStore costs, IEstimatorLog log, string userName)
    {
        Settings = settings; Reader = reader; PriceBooks = priceBooks; Assemblies = assemblies;
        Mapping = mapping; Costs = costs; Log = log; UserName = userName;
    }

    public ReportTemplateExchange? ReportTemplates { get; init; }
}
