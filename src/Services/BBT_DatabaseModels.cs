namespace DalvaRia.Services;

// Records returned by BBT_DatabaseService (one class per table row the tools read).

public class StrategyInfo
{
    public long Id { get; set; }
    public string Name { get; set; } = "";
    public string OptionSymbol { get; set; } = "";
    public string? ConfigJson { get; set; }
    public DateTime CreatedAt { get; set; }
}

public class LegGroupInfo
{
    public long Id { get; set; }
    public long StrategyId { get; set; }
    public string Name { get; set; } = "";
    public int Quantity { get; set; }
    public int ContractsFactor { get; set; }
    public int? MinDteDays { get; set; }
    public int? MaxDteDays { get; set; }
    public decimal? StopLossPct { get; set; }
    public decimal? TakeProfitPct { get; set; }
    public bool StopLossUseHigh { get; set; }
    public int? EarlyExitMs { get; set; }
    public decimal? Slippage { get; set; }
    public string? DslExitJson { get; set; }
}

public class LegInfo
{
    public long Id { get; set; }
    public long GroupId { get; set; }
    public string ExecutionType { get; set; } = "";
    public string OptionType { get; set; } = "";
    public string? CriterionName { get; set; }
    public decimal CriterionValue1 { get; set; }
    public decimal CriterionValue2 { get; set; }
    public bool HighestInRange { get; set; }
    public long? DependLegId { get; set; }
    public decimal? StopLossPct { get; set; }
    public decimal? TakeProfitPct { get; set; }
    public bool StopLossUseHigh { get; set; }
    public decimal? Slippage { get; set; }
    public string? DslExitJson { get; set; }
}

public class IndicatorInfo
{
    public long Id { get; set; }
    public long StrategyId { get; set; }
    public string Name { get; set; } = "";
    public string Type { get; set; } = "";
    public string? IndicatorType { get; set; }
    public int? AccuracyMs { get; set; }
    public string? ConfigJson { get; set; }
}

public class TriggerInfo
{
    public long Id { get; set; }
    public long IndicatorId { get; set; }
    public string? TriggerName { get; set; }
    public string? TriggerType { get; set; }
    public string? TriggerJson { get; set; }
}

public class PortfolioInfo
{
    public long Id { get; set; }
    public string Name { get; set; } = "";
    public string? Description { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}

public class PortfolioRunInfo
{
    public long RunId { get; set; }
    public long StrategyId { get; set; }
    public string? StrategyName { get; set; }
    public string? Status { get; set; }
    public DateTime StartedAt { get; set; }
    public DateTime? FinishedAt { get; set; }
    public DateTime AddedAt { get; set; }
}

public class StrategyRunInfo
{
    public long Id { get; set; }
    public long StrategyId { get; set; }
    public string? StrategyName { get; set; }
    public string? Status { get; set; }
    public DateTime StartedAt { get; set; }
    public DateTime? FinishedAt { get; set; }
    public decimal? ProgressPercent { get; set; }
    public string? ExitMode { get; set; }
    public string? ParamsJson { get; set; }
    public string? SummaryJson { get; set; }
}

public class AddRunToPortfolioResult
{
    public bool AlreadyExists { get; set; }
}

public class EnqueueStrategyRunResult
{
    public bool Ok { get; set; }
    public long? JobId { get; set; }
    public int? Position { get; set; }
    public string? Note { get; set; }
    public string? Error { get; set; }
    public long? RunningRunId { get; set; }
}
