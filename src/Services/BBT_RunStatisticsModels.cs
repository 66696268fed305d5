/*
 * Plain data holders with no logic of their own: a payload that pairs a list of trade records with
 * an integer multiplier, one trade record whose fields are all optional apart from its id, a
 * per-date aggregate, and a run summary of totals, drawdown figures, win and loss counts and
 * rates.
 */
namespace DalvaRia.Services;

// Data the run statistics (BBT_RunStatisticsService) compute on and return.

public class BBT_RunTradesPayload
{
    /// <summary>
    /// Nullable, so a payload can arrive with no trade list at all rather than an empty one, and
    /// readers must handle both.
    /// </summary>
    public List<BBT_RunTradeInfo>? Trades { get; set; }
    public int Multiplier { get; set; }
}

/// <summary>
/// Every field except Id is nullable, so a trade record can be partly filled; code reading it must
/// treat each value as possibly absent.
/// </summary>
public class BBT_RunTradeInfo
{
    public long Id { get; set; }
    public long? LegRunId { get; set; }
    public long? GroupRunId { get; set; }
    public long? LegGroupId { get; set; }
    public long? LegId { get; set; }
    public DateTime? OpenTs { get; set; }
    public DateTime? CloseTs { get; set; }
    public double? OpenMid { get; set; }
    public double? CloseMid { get; set; }
    public double? CloseSignedMid { get; set; }
    public double? ExitPrice { get; set; }
    public double? Fees { get; set; }
    public double? Slippage { get; set; }
    public double? Quantity { get; set; }
    public string? ExecutionType { get; set; }
    public string? OptionType { get; set; }
    public double? StrikeValue { get; set; }
    public double? OpenSignedMid { get; set; }
    public double? Pnl { get; set; }
    public string? TradeDate { get; set; }
    public string? ExitReason { get; set; }
    public string? ExitType { get; set; }
}

public class BBT_RunDailyAggregation
{
    /// <summary>
    /// Defaults to an empty string rather than null, so an aggregate always has a non-null date
    /// text.
    /// </summary>
    public string Date { get; set; } = "";
    /// <summary>
    /// Whole-number P&amp;L, while Fees on the same aggregate keeps fractions.
    /// </summary>
    public int Pnl { get; set; }
    public int TradeCount { get; set; }
    public double Fees { get; set; }
}

public class BBT_RunSummaryResult
{
    public int TotalPnL { get; set; }
    public double PremiumSold { get; set; }
    public double Pcr { get; set; }
    public double ReturnPercent { get; set; }
    public int MaxDrawdown { get; set; }
    public double MaxDrawdownPctStart { get; set; }
    public double MaxDrawdownPctPeak { get; set; }
    public double MaxDrawdownAbsPeak { get; set; }
    public string? MaxDrawdownDate { get; set; }
    /// <summary>
    /// Nullable, unlike the other counts, so a summary can carry no recovery figure at all.
    /// </summary>
    public int? DaysToRecover { get; set; }
    public double SharpeRatio { get; set; }
    public int GroupsTradedCount { get; set; }
    public int LegsTradedCount { get; set; }
    public int LossGroupsCount { get; set; }
    public int LossLegsCount { get; set; }
    public int WinGroupsCount { get; set; }
    public int WinLegsCount { get; set; }
    public double GroupWinRate { get; set; }
    public double LegWinRate { get; set; }
}
