using BIMEstimator.Data.Stores;

namespace BIMEstimator.Data.Exchange;

/* The file exchanges: each reads and writes one kind of shared file through its stores. */

public sealed class RuleSetExchange
{
    internal readonly MappingStore Mapping;
    internal readonly ReferenceDataStore Reference;
    public RuleSetExchange(MappingStore mapping, ReferenceDataStore reference) { Mapping = mapping; Reference = reference; }
}

public sealed class PriceBookExchange
{
    internal readonly CostStore Costs;
    internal readonly ReferenceDataStore Reference;
    public PriceBookExchange(CostStore costs, ReferenceDataStore reference) { Costs = costs; Reference = reference; }
}

public sealed class AssemblyExchange
{
    internal readonly AssemblyStore Assemblies;
    internal readonly CostStore Costs;
    internal readonly MappingStore Mapping;
    internal readonly ReferenceDataStore Reference;
    public AssemblyExchange(AssemblyStore assemblies, CostStore costs, MappingStore mapping, ReferenceDataStore reference)
    {
        Assemblies = assemblies; Costs = costs; Mapping = mapping; Reference = reference;
    }
}

public sealed class ReportTemplateExchange
{
    internal readonly ReportTemplateStore Templates;
    public ReportTemplateExchange(ReportTemplateStore templates) { Templates = templates; }
}
