// Working replacement for the backtester's own library (namespace BestBackTester), written
// from the MCP server's calls; not the original library.

namespace BestBackTester;

/// <summary>The backtest range the engine computes a DSL spec over.</summary>
public sealed class BBT_DslBacktestContext
{
    public BBT_DslBacktestContext(DateOnly startDate, DateOnly endDate)
    {
        StartDate = startDate;
        EndDate = endDate;
    }

    public DateOnly StartDate { get; }
    public DateOnly EndDate { get; }
}

public sealed class BBT_DslComputeResult
{
    public IReadOnlyDictionary<DateTime, decimal?> Main { get; init; } = new Dictionary<DateTime, decimal?>();
    public IReadOnlyDictionary<string, IReadOnlyDictionary<DateTime, decimal?>> DebugOutputs { get; init; }
        = new Dictionary<string, IReadOnlyDictionary<DateTime, decimal?>>();
}

public static class BBT_DslEngine
{
    public static BBT_DslComputeResult ComputeValuesWithDebug(string dataDbConnectionString, BBT_DslBacktestContext ctx, BBT_DslSpec spec)
        => throw new NotImplementedException("DSL engine and the data database");
}
