using BIMEstimator.Core.Logging;
using BIMEstimator.Core.Quantities;
using BIMEstimator.Data.Stores;

namespace BIMEstimator.Core.Schedules;

/// <summary>Imports Revit's quantity schedules, dated, into the project.</summary>
public sealed class ScheduleImportService
{
    internal readonly ProjectStore Projects;
    internal readonly ScheduleStore Schedules;
    internal readonly MappingStore Mapping;
    internal readonly UnitConverter Units;
    internal readonly IEstimatorLog Log;
    internal readonly string UserName;

    public ScheduleImportService(ProjectStore projects, ScheduleStore schedules, MappingStore mapping,
        UnitConverter units, IEstimatorLog log, string userName)
    {
        Projects = projects; Schedules = schedules; Mapping = mapping; Units = units; Log = log; UserName = userName;
    }
}
