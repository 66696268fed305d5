namespace DalvaRia.Specs;

/// <summary>Server-trusted context of one apply_strategy_spec call (context_json).</summary>
public class BBT_ApplyContext
{
    public string? RequestId { get; set; }
    public long? UserId { get; set; }
    public bool AllowDeletes { get; set; }
    public bool AllowRunExecutionTools { get; set; }
    public string? StrategyApplyIntent { get; set; }

    public static BBT_ApplyContext? TryParse(string? contextJson) => throw new NotImplementedException("Strategy spec v1: parse, canonicalize, preflight and auto-repair");
}
