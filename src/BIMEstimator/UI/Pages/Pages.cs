using BIMEstimator.Core;
using BIMEstimator.Core.Estimating;
using BIMEstimator.Core.Libraries;
using BIMEstimator.Core.Logging;
using BIMEstimator.Core.Mapping;
using BIMEstimator.Core.Quantities;
using BIMEstimator.Core.Scanning;
using BIMEstimator.Core.Schedules;
using BIMEstimator.Data.Exchange;
using BIMEstimator.Data.Stores;
using BIMEstimator.RevitAdapter.Schedules;
using BIMEstimator.RevitAdapter.Selection;
using BIMEstimator.UI.Pages.Reports;

namespace BIMEstimator.UI.Pages.ModelScan
{
    public sealed class ModelScanViewModel : PageViewModel
    {
        internal readonly IModelSource Source;
        internal readonly Func<ScanService> Scans;
        internal readonly IEstimatorLog Log;
        internal readonly Action ClearSessions;

        public ModelScanViewModel(IModelSource source, Func<ScanService> scans, IEstimatorLog log, Action clearSessions)
            : base("Model Scan", EstimatorPage.ModelScan)
        {
            Source = source; Scans = scans; Log = log; ClearSessions = clearSessions;
        }
    }
}

namespace BIMEstimator.UI.Pages.Mapping
{
    public sealed class MappingViewModel : PageViewModel
    {
        internal readonly IModelSource Source;
        internal readonly Func<MappingService> Service;
        internal readonly IEstimatorLog Log;
        internal readonly Action ClearSessions;
        internal Func<bool>? AssembliesAllowed;
        internal Func<IReadOnlyList<AssemblyRow>>? Assemblies;

        public MappingViewModel(IModelSource source, Func<MappingService> service, IEstimatorLog log, Action sessions)
            : base("Mapping", EstimatorPage.Mapping)
        {
            Source = source; Service = service; Log = log; ClearSessions = sessions;
        }

        /// <summary>Offers the assemblies in the rule drawer.</summary>
        public void UseAssemblies(Func<bool> allowed, Func<IReadOnlyList<AssemblyRow>> assemblies)
        {
            AssembliesAllowed = allowed; Assemblies = assemblies;
        }
    }
}

namespace BIMEstimator.UI.Pages.QuantityTakeoff
{
    public sealed class QuantityTakeoffViewModel : PageViewModel
    {
        internal readonly IModelSource Source;
        internal readonly RevitElementSelector Selector;
        internal readonly Func<TakeoffService> Takeoff;
        internal readonly IEstimatorLog Log;
        internal readonly ReportServices Reports;

        public QuantityTakeoffViewModel(IModelSource source, RevitElementSelector selector, Func<TakeoffService> takeoff,
            IEstimatorLog log, ReportServices reports) : base("Quantity Takeoff", EstimatorPage.QuantityTakeoff)
        {
            Source = source; Selector = selector; Takeoff = takeoff; Log = log; Reports = reports;
        }
    }
}

namespace BIMEstimator.UI.Pages.Overview
{
    public sealed class OverviewViewModel : PageViewModel
    {
        internal readonly IModelSource Source;
        internal readonly Func<TakeoffService> Takeoff;
        internal readonly ReportServices Reports;
        internal readonly IEstimatorLog Log;
        internal Func<bool>? EstimatesAllowed;
        internal Func<EstimateService>? Estimates;

        public OverviewViewModel(IModelSource source, Func<TakeoffService> takeoff, ReportServices reports, IEstimatorLog log)
            : base("Overview", EstimatorPage.Overview)
        {
            Source = source; Takeoff = takeoff; Reports = reports; Log = log;
        }

        public void UseEstimates(Func<bool> allowed, Func<EstimateService> estimates)
        {
            EstimatesAllowed = allowed; Estimates = estimates;
        }
    }
}

namespace BIMEstimator.UI.Pages.Reports
{
    public sealed class ReportsViewModel : PageViewModel
    {
        internal readonly IModelSource Source;
        internal readonly Func<TakeoffService> Takeoff;
        internal readonly ReportServices Reports;
        internal readonly IEstimatorLog Log;
        internal Func<bool>? EstimatesAllowed;
        internal Func<EstimateService>? Estimates;
        internal Func<ReportTemplateStore>? Templates;

        public ReportsViewModel(IModelSource source, Func<TakeoffService> takeoff, ReportServices reports, IEstimatorLog log)
            : base("Reports", EstimatorPage.Reports)
        {
            Source = source; Takeoff = takeoff; Reports = reports; Log = log;
        }

        public void UseEstimates(Func<bool> allowed, Func<EstimateService> estimates)
        {
            EstimatesAllowed = allowed; Estimates = estimates;
        }

        public void UseTemplates(Func<ReportTemplateStore> templates) { Templates = templates; }
    }
}

namespace BIMEstimator.UI.Pages.CostDatabase
{
    /// <summary>The Cost Database page's services.</summary>
    public sealed class CostServices
    {
        internal readonly CostStore Costs;
        internal readonly ReferenceDataStore Reference;
        internal readonly PriceBookExchange PriceBooks;

        public CostServices(CostStore costs, ReferenceDataStore reference, PriceBookExchange priceBooks)
        {
            Costs = costs; Reference = reference; PriceBooks = priceBooks;
        }
    }

    public sealed class CostDatabaseViewModel : PageViewModel
    {
        internal readonly Func<CostServices> Services;
        internal readonly Func<bool> Allowed;
        internal readonly Func<string> Name;
        internal readonly IEstimatorLog Log;

        public CostDatabaseViewModel(Func<CostServices> services, Func<bool> allowed, Func<string> name, IEstimatorLog log)
            : base("Cost Database", EstimatorPage.CostDatabase)
        {
            Services = services; Allowed = allowed; Name = name; Log = log;
        }
    }
}

namespace BIMEstimator.UI.Pages.Assemblies
{
    /// <summary>The Assemblies page's services.</summary>
    public sealed class AssemblyServices
    {
        internal readonly AssemblyStore Assemblies;
        internal readonly CostStore Costs;
        internal readonly MappingStore Mapping;
        internal readonly ReferenceDataStore Reference;
        internal readonly AssemblyExchange Exchange;

        public AssemblyServices(AssemblyStore assemblies, CostStore costs, MappingStore mapping,
            ReferenceDataStore reference, AssemblyExchange exchange)
        {
            Assemblies = assemblies; Costs = costs; Mapping = mapping; Reference = reference; Exchange = exchange;
        }
    }

    public sealed class AssembliesViewModel : PageViewModel
    {
        internal readonly Func<AssemblyServices> Services;
        internal readonly Func<bool> Allowed;
        internal readonly Func<string> Name;
        internal readonly IEstimatorLog Log;

        public AssembliesViewModel(Func<AssemblyServices> services, Func<bool> allowed, Func<string> name, IEstimatorLog log)
            : base("Assemblies", EstimatorPage.Assemblies)
        {
            Services = services; Allowed = allowed; Name = name; Log = log;
        }
    }
}

namespace BIMEstimator.UI.Pages.Estimation
{
    public sealed class EstimationViewModel : PageViewModel
    {
        internal readonly IModelSource Source;
        internal readonly Func<EstimateService> Estimates;
        internal readonly Func<bool> Allowed;
        internal readonly IEstimatorLog Log;
        internal Func<ScheduleImportService>? ScheduleImport;
        internal RevitScheduleSource? Schedules;

        public EstimationViewModel(IModelSource source, Func<EstimateService> estimates, Func<bool> allowed, IEstimatorLog log)
            : base("Estimation", null)
        {
            Source = source; Estimates = estimates; Allowed = allowed; Log = log;
        }

        public void UseSchedules(Func<ScheduleImportService> import, RevitScheduleSource schedules)
        {
            ScheduleImport = import; Schedules = schedules;
        }
    }
}

namespace BIMEstimator.UI.Pages.Settings
{
    public sealed class SettingsViewModel : PageViewModel
    {
        internal readonly IModelSource Source;
        internal readonly Func<ProjectSettingsService> Service;
        internal readonly Func<bool> Allowed;
        internal readonly IEstimatorLog Log;
        internal readonly Action ClearSessions;
        internal Func<LibraryService>? Library;
        internal ILibraryFolderPicker? Picker;

        public SettingsViewModel(IModelSource source, Func<ProjectSettingsService> service, Func<bool> allowed,
            IEstimatorLog log, Action clearSessions) : base("Settings", EstimatorPage.Settings)
        {
            Source = source; Service = service; Allowed = allowed; Log = log; ClearSessions = clearSessions;
        }

        public void UseLibrary(Func<LibraryService> library, ILibraryFolderPicker picker)
        {
            Library = library; Picker = picker;
        }
    }
}

namespace BIMEstimator.UI.Pages.Boq
{
    public sealed class BoqViewModel : PageViewModel
    {
        internal readonly IModelSource Source;
        internal readonly RevitElementSelector Selector;
        internal readonly RevitSelectionFeed Feed;
        internal readonly Func<EstimateService> Estimates;
        internal readonly Func<bool> Allowed;
        internal readonly IEstimatorLog Log;

        public BoqViewModel(IModelSource source, RevitElementSelector selector, RevitSelectionFeed feed,
            Func<EstimateService> estimates, Func<bool> allowed, IEstimatorLog log) : base("BOQ", EstimatorPage.Boq)
        {
            Source = source; Selector = selector; Feed = feed; Estimates = estimates; Allowed = allowed; Log = log;
        }
    }
}

namespace BIMEstimator.UI.Pages.Audit
{
    public sealed class AuditViewModel : PageViewModel
    {
        internal readonly Func<AuditStore> Audit;
        internal readonly Func<bool> Allowed;
        internal readonly IEstimatorLog Log;

        public AuditViewModel(Func<AuditStore> audit, Func<bool> allowed, IEstimatorLog log) : base("Audit", null)
        {
            Audit = audit; Allowed = allowed; Log = log;
        }
    }
}
