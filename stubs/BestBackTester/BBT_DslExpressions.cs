// Working replacement for the backtester's own library (namespace BestBackTester), written
// from the MCP server's calls; not the original library.

namespace BestBackTester;

/// <summary>A node of the DSL expression tree; one subclass per JSON <c>kind</c>.</summary>
public abstract class BBT_DslExpression
{
}

/// <summary>kind=const with a number (percent constants already divided by 100).</summary>
public sealed class BBT_DslConstantExpression : BBT_DslExpression
{
    public decimal Value { get; init; }
}

/// <summary>kind=const with true/false.</summary>
public sealed class BBT_DslConstantBoolExpression : BBT_DslExpression
{
    public bool Value { get; init; }
}

/// <summary>kind=source: one field of a market data source.</summary>
public sealed class BBT_DslSourceExpression : BBT_DslExpression
{
    public string DataSource { get; init; } = "";
    public string? Field { get; init; }
}

/// <summary>kind=session_value: the value of expr at a session boundary.</summary>
public sealed class BBT_DslSessionValueExpression : BBT_DslExpression
{
    public string Mode { get; init; } = "";
    public BBT_DslExpression Expression { get; init; } = null!;
}

/// <summary>kind=session_ms: milliseconds since the session open.</summary>
public sealed class BBT_DslSessionMsExpression : BBT_DslExpression
{
}

/// <summary>kind=ms_of_day: milliseconds since midnight.</summary>
public sealed class BBT_DslMsOfDayExpression : BBT_DslExpression
{
}

public sealed class BBT_DslUnaryExpression : BBT_DslExpression
{
    public string Operator { get; init; } = "";
    public BBT_DslExpression Argument { get; init; } = null!;
}

public sealed class BBT_DslBinaryExpression : BBT_DslExpression
{
    public string Operator { get; init; } = "";
    public BBT_DslExpression Left { get; init; } = null!;
    public BBT_DslExpression Right { get; init; } = null!;
}

public sealed class BBT_DslCrossUpExpression : BBT_DslExpression
{
    public BBT_DslExpression Left { get; init; } = null!;
    public BBT_DslExpression Right { get; init; } = null!;
}

public sealed class BBT_DslCrossDownExpression : BBT_DslExpression
{
    public BBT_DslExpression Left { get; init; } = null!;
    public BBT_DslExpression Right { get; init; } = null!;
}

public sealed class BBT_DslIfExpression : BBT_DslExpression
{
    public BBT_DslExpression Condition { get; init; } = null!;
    public BBT_DslExpression ThenExpression { get; init; } = null!;
    public BBT_DslExpression ElseExpression { get; init; } = null!;
}

/// <summary>An offset of shift/pct_change: minutes or sessions, > 0.</summary>
public sealed class BBT_DslOffset
{
    public int? Minutes { get; init; }
    public int? Sessions { get; init; }
}

/// <summary>A rolling window: unit minute(s) or session, size > 0.</summary>
public sealed class BBT_DslWindow
{
    public string Unit { get; init; } = "";
    public int Size { get; init; }
}

public sealed class BBT_DslShiftExpression : BBT_DslExpression
{
    public BBT_DslExpression Expression { get; init; } = null!;
    public BBT_DslOffset Offset { get; init; } = null!;
}

public sealed class BBT_DslPctChangeExpression : BBT_DslExpression
{
    public BBT_DslExpression Expression { get; init; } = null!;
    public BBT_DslOffset Offset { get; init; } = null!;
}

public sealed class BBT_DslRollingExpression : BBT_DslExpression
{
    public string Operator { get; init; } = "";
    public BBT_DslExpression Expression { get; init; } = null!;
    public BBT_DslWindow Window { get; init; } = null!;
}

public sealed class BBT_DslEmaExpression : BBT_DslExpression
{
    public BBT_DslExpression Expression { get; init; } = null!;
    public int Period { get; init; }
}

public sealed class BBT_DslOpeningRangeExpression : BBT_DslExpression
{
    public BBT_DslExpression Expression { get; init; } = null!;
    public int Minutes { get; init; }
    public string? Mode { get; init; }
}

public sealed class BBT_DslIntradayBucketStatExpression : BBT_DslExpression
{
    public string? DataSource { get; init; }
    public string? Field { get; init; }
    public string? Metric { get; init; }
    public int? LookbackYears { get; init; }
    public DateOnly? FromDate { get; init; }
    public DateOnly? ToDate { get; init; }
    public int? Weekday { get; init; }
    public int? WeekdayBitmask { get; init; }
}

/// <summary>Which option an option_quote reads; the concrete selector types come from the JSON.</summary>
public abstract class BBT_DslOptionSelector
{
    /// <summary>"P" or "C" (JSON option_type).</summary>
    public string OptionType { get; init; } = "";

    /// <summary>Days to expiration, >= 0 (JSON dte, default 0).</summary>
    public int Dte { get; init; }
}

/// <summary>selector {type:'delta', option_type, delta, dte}: the option whose |delta| is closest to Delta.</summary>
public sealed class BBT_DslOptionDeltaSelector : BBT_DslOptionSelector
{
    public decimal Delta { get; init; }
}

/// <summary>selector {type:'strike', option_type, strike, dte}: the option with this strike.</summary>
public sealed class BBT_DslOptionStrikeSelector : BBT_DslOptionSelector
{
    public decimal Strike { get; init; }
}

public enum BBT_DslOptionQuoteField
{
    Bid,
    Ask,
    Mid
}

public enum BBT_DslGranularity
{
    MINUTE,
    DAY
}

public sealed class BBT_DslOptionQuoteExpression : BBT_DslExpression
{
    public BBT_DslOptionSelector Selector { get; init; } = null!;
    public BBT_DslOptionQuoteField Field { get; init; }
    public BBT_DslGranularity Granularity { get; init; }
}
