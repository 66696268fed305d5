using System.Text.Json;
using BestBackTester;
using Xunit;

namespace DalvaRia.Tests;

/// <summary>
/// The DSL engine on three sessions of three minutes each (2024-03-04 Mon .. 2024-03-06 Wed), value = close:
///   Mon 09:30 open  99 close 100 | 09:31 open 100 close 102 | 09:32 open 102 close 100
///   Tue 09:30 open 101 close 104 | 09:31 open 104 close 103 | 09:32 open 103 close 106
///   Wed 09:30 open 103 close 105 | 09:31 open 105 close 107 | 09:32 open 106 close 108
/// plus rows the backtest range or the session leaves out. ema_20 is set only on Mon 09:30 (99.5).
/// </summary>
[Collection("server")]
public class DslEngineTests
{
    private const int EventTyp = 9604;
    private static readonly BBT_DslExpression Spx = new BBT_DslSourceExpression { DataSource = "SPX_MINUTE" };
    private static readonly BBT_DslExpression Event = new BBT_DslSourceExpression { DataSource = "BBT_EVENT", Field = EventTyp.ToString() };
    private static readonly BBT_DslExpression Ema20 = new BBT_DslSourceExpression { DataSource = "SPX_EMA" };

    private readonly ServerFixture _f;

    public DslEngineTests(ServerFixture f) => _f = f;

    [Fact]
    public async Task GenerateIndicatorValuesStoresTheDslValues()
    {
        await SeedAsync();
        var strategyId = await ServerFixture.ScalarAsync(_f.UserConnection,
            "INSERT INTO strategy (name, option_symbol, config_json) VALUES ('dsl', 'SPX', @cfg); SELECT LAST_INSERT_ID();",
            ("@cfg", "{\"backtestStartDate\":\"2024-03-04\",\"backtestEndDate\":\"2024-03-06\"}"));
        var dsl = "{\"dslSpec\":{\"outputType\":\"Decimal\",\"expression\":{\"kind\":\"binary\",\"op\":\"sub\"," +
                  "\"left\":{\"kind\":\"source\",\"data_source\":\"SPX_MINUTE\",\"field\":\"close\"}," +
                  "\"right\":{\"kind\":\"source\",\"data_source\":\"SPX_MINUTE\",\"field\":\"open\"}}," +
                  "\"debugOutputs\":[{\"name\":\"spx\",\"outputType\":\"Decimal\",\"expression\":{\"kind\":\"source\",\"data_source\":\"SPX_MINUTE\"}}]}}";
        var id = Convert.ToInt64(await ServerFixture.ScalarAsync(_f.UserConnection,
            "INSERT INTO strategy_indicator (strategy_id, name, type, indicator_type, accuracy_ms, config_json) " +
            "VALUES (@sid, 'gap', 'BBT_DslIndicator', 'DslIndicator', 60000, @cfg); SELECT LAST_INSERT_ID();",
            ("@sid", strategyId), ("@cfg", dsl)));

        var r = await _f.CallAsync("generate_indicator_values", new { indicator_id = id });
        Assert.True(r.GetProperty("success").GetBoolean(), r.ToString());
        Assert.Equal(9, r.GetProperty("computed_rows").GetInt32());
        Assert.Equal(9, r.GetProperty("upserted").GetInt32());
        Assert.Equal(9, r.GetProperty("debug_upserted").GetInt32());
        Assert.Equal(1m, Convert.ToDecimal(await ServerFixture.ScalarAsync(_f.UserConnection,
            "SELECT value FROM indicator_value WHERE indicator_id=@id AND ts=@ts", ("@id", id), ("@ts", T(4, 30)))));
        Assert.Equal(-1m, Convert.ToDecimal(await ServerFixture.ScalarAsync(_f.UserConnection,
            "SELECT value FROM indicator_value WHERE indicator_id=@id AND ts=@ts", ("@id", id), ("@ts", T(5, 31)))));
        Assert.Equal(103m, Convert.ToDecimal(await ServerFixture.ScalarAsync(_f.UserConnection,
            "SELECT value FROM indicator_value_debug WHERE indicator_id=@id AND debug_name='spx' AND ts=@ts", ("@id", id), ("@ts", T(5, 31)))));

        var again = await _f.CallAsync("generate_indicator_values", new { indicator_id = id });
        Assert.True(again.GetProperty("skipped").GetBoolean());
        Assert.Equal(9, again.GetProperty("existing_count").GetInt32());
        var forced = await _f.CallAsync("generate_indicator_values", new { indicator_id = id, force_recompute = true });
        Assert.Equal(9, forced.GetProperty("computed_rows").GetInt32());
    }

    [Fact]
    public async Task EventTypesAreListedAndResolved()
    {
        await ServerFixture.ExecAsync(_f.DataConnection,
            "INSERT IGNORE INTO event_typ (id, name, importance, expectation) VALUES " +
            "(9601, 'ZzT6 FED Zinsentscheid', 3, 1), (9602, 'ZzT6 FED Protokoll', 2, 0), (9603, 'ZzT6 CPI', 3, 2)");

        var list = await _f.CallAsync("list_event_types");
        Assert.True(list.GetProperty("ok").GetBoolean());
        var cpi = list.GetProperty("items").EnumerateArray().Single(i => i.GetProperty("id").GetInt32() == 9603);
        Assert.Equal("ZzT6 CPI", cpi.GetProperty("name").GetString());
        Assert.Equal(2, cpi.GetProperty("expectation").GetInt32());

        var exact = await _f.CallAsync("resolve_event_type_id", new { query = " zzt6 cpi ", exact = true });
        Assert.Equal(1, exact.GetProperty("count").GetInt32());
        Assert.Equal(9603, exact.GetProperty("bestMatch").GetProperty("id").GetInt32());
        Assert.Equal(0, (await _f.CallAsync("resolve_event_type_id", new { query = "ZzT6 FED", exact = true })).GetProperty("count").GetInt32());

        var contains = await _f.CallAsync("resolve_event_type_id", new { query = "zzt6 fed" });
        Assert.Equal(2, contains.GetProperty("count").GetInt32());
        Assert.Equal(JsonValueKind.Null, contains.GetProperty("bestMatch").ValueKind);
        Assert.Equal(9602, (await _f.CallAsync("resolve_event_type_id", new { query = "Protokoll" }))
            .GetProperty("bestMatch").GetProperty("id").GetInt32());
    }

    [Fact]
    public async Task WithoutDataDatabaseTheToolsSaySo()
    {
        var server = await _f.StartServerAsync(("BBT_DATA_DB_SCHEMA", ""));
        foreach (var (tool, args, flag) in new (string, object, string)[]
                 {
                     ("list_event_types", new { }, "ok"),
                     ("resolve_event_type_id", new { query = "FED" }, "ok"),
                     ("generate_indicator_values", new { indicator_id = 1 }, "success"),
                 })
        {
            var (_, body) = await ServerFixture.PostRawAsync(server, JsonSerializer.Serialize(new { name = tool, arguments = args }));
            var result = JsonDocument.Parse(body.GetProperty("resultText").GetString()!).RootElement;
            Assert.False(result.GetProperty(flag).GetBoolean());
            Assert.StartsWith("Daten-DB ist nicht konfiguriert", result.GetProperty("error").GetString());
        }
    }

    [Fact]
    public async Task SourcesAndSessionValues()
    {
        var r = await Compute(
            ("spx", Spx),
            ("open", new BBT_DslSourceExpression { DataSource = "SPX_MINUTE", Field = "open" }),
            ("ema", Ema20),
            ("second", new BBT_DslSourceExpression { DataSource = "SPX_SECOND" }),
            ("eod", new BBT_DslSourceExpression { DataSource = "SPX_EOD", Field = "close" }),
            ("sopen", Session("session_open")),
            ("sclose", Session("session_close")),
            ("prev", Session("prev_session_close")),
            ("next", Session("next_session_open")),
            ("sms", new BBT_DslSessionMsExpression()),
            ("mod", new BBT_DslMsOfDayExpression()));

        // Only the session minutes of the backtest range: not 16:30, not 2024-03-07, not 2023.
        Assert.Equal(new[] { 4, 5, 6 }.SelectMany(d => new[] { T(d, 30), T(d, 31), T(d, 32) }), r["spx"].Keys.Order());
        Assert.Equal(102m, r["spx"][T(4, 31)]);
        Assert.Equal(101m, r["open"][T(5, 30)]);
        Assert.Equal(99.5m, r["ema"][T(4, 30)]);
        Assert.Equal(101.5m, r["second"][T(4, 31)]);
        Assert.Null(r["second"][T(4, 30)]);
        Assert.Equal(106.5m, r["eod"][T(5, 31)]);
        Assert.Equal(104m, r["sopen"][T(5, 32)]);
        Assert.Equal(106m, r["sclose"][T(5, 30)]);
        Assert.Equal(100m, r["prev"][T(5, 30)]);
        Assert.Null(r["prev"][T(4, 32)]);
        Assert.Equal(105m, r["next"][T(5, 31)]);
        Assert.Null(r["next"][T(6, 30)]);
        Assert.Equal(120000m, r["sms"][T(5, 32)]);
        Assert.Equal(34260000m, r["mod"][T(5, 31)]);
    }

    [Fact]
    public async Task OptionQuoteTakesTheNearestStrikeOrDelta()
    {
        BBT_DslExpression Quote(BBT_DslOptionSelector selector, BBT_DslOptionQuoteField field, BBT_DslGranularity granularity) =>
            new BBT_DslOptionQuoteExpression { Selector = selector, Field = field, Granularity = granularity };
        var r = await Compute(
            ("strike", Quote(new BBT_DslOptionStrikeSelector { OptionType = "P", Strike = 104 }, BBT_DslOptionQuoteField.Mid, BBT_DslGranularity.MINUTE)),
            ("delta", Quote(new BBT_DslOptionDeltaSelector { OptionType = "P", Delta = 0.2m }, BBT_DslOptionQuoteField.Bid, BBT_DslGranularity.MINUTE)),
            ("day", Quote(new BBT_DslOptionStrikeSelector { OptionType = "P", Strike = 105 }, BBT_DslOptionQuoteField.Ask, BBT_DslGranularity.DAY)));

        Assert.Equal(3.2m, r["strike"][T(5, 31)]);   // 105 is nearer to 104 than 100; the call and the 1-DTE put are not taken
        Assert.Equal(1.0m, r["delta"][T(5, 31)]);    // |-0.15| is nearer to 0.2 than |-0.45|
        Assert.Null(r["strike"][T(4, 31)]);
        Assert.Equal(2.2m, r["day"][T(5, 30)]);      // the quote of Tue 09:32
    }

    [Fact]
    public async Task ShiftAndPctChangeAcrossTheSessionBoundary()
    {
        var oneMinute = new BBT_DslOffset { Minutes = 1 };
        var oneSession = new BBT_DslOffset { Sessions = 1 };
        var r = await Compute(
            ("shm", new BBT_DslShiftExpression { Expression = Spx, Offset = oneMinute }),
            ("shs", new BBT_DslShiftExpression { Expression = Spx, Offset = oneSession }),
            ("pcm", new BBT_DslPctChangeExpression { Expression = Spx, Offset = oneMinute }),
            ("pcs", new BBT_DslPctChangeExpression { Expression = Spx, Offset = oneSession }));

        Assert.Equal(100m, r["shm"][T(5, 30)]);   // Mon 09:32
        Assert.Null(r["shm"][T(4, 30)]);
        Assert.Equal(102m, r["shs"][T(5, 31)]);   // Mon 09:31
        Assert.Null(r["shs"][T(4, 31)]);
        Assert.Equal(0.04m, r["pcm"][T(5, 30)]);  // (104-100)/100
        Assert.Equal(0.06m, r["pcs"][T(5, 32)]);  // (106-100)/100
    }

    [Fact]
    public async Task RollingWindows()
    {
        BBT_DslExpression Roll(string op, string unit, int size) => new BBT_DslRollingExpression
        {
            Operator = op, Expression = Spx, Window = new BBT_DslWindow { Unit = unit, Size = size }
        };
        var r = await Compute(
            ("sum", Roll("sum", "minute", 3)),
            ("max", Roll("max", "minutes", 2)),
            ("min", Roll("min", "minute", 2)),
            ("mean", Roll("mean", "session", 2)),
            ("std", Roll("std", "minute", 2)));

        Assert.Equal(306m, r["sum"][T(5, 30)]);   // 102 + 100 + 104
        Assert.Null(r["sum"][T(4, 31)]);
        Assert.Equal(104m, r["max"][T(5, 31)]);
        Assert.Equal(103m, r["min"][T(5, 31)]);
        Assert.Equal(103m, r["mean"][T(5, 32)]);  // (100 + 106) / 2
        Assert.Null(r["mean"][T(4, 32)]);
        Assert.Equal(1.5m, r["std"][T(5, 32)]);   // population std of 103, 106
    }

    [Fact]
    public async Task EmaRunsContinuouslyAcrossSessions()
    {
        var r = await Compute(("ema", new BBT_DslEmaExpression { Expression = Spx, Period = 3 }));

        // alpha = 2/(3+1) = 0.5, seeded with the first value
        Assert.Equal(new decimal?[] { 100m, 101m, 100.5m, 102.25m, 102.625m },
            new[] { T(4, 30), T(4, 31), T(4, 32), T(5, 30), T(5, 31) }.Select(t => r["ema"][t]));
    }

    [Fact]
    public async Task OpeningRangeOfTheFirstMinutes()
    {
        var r = await Compute(
            ("pts", new BBT_DslOpeningRangeExpression { Expression = Spx, Minutes = 2 }),
            ("pct", new BBT_DslOpeningRangeExpression { Expression = Spx, Minutes = 2, Mode = "percent_of_open" }));

        Assert.Null(r["pts"][T(4, 30)]);
        Assert.Equal(2m, r["pts"][T(4, 31)]);     // 102 - 100
        Assert.Equal(2m, r["pts"][T(4, 32)]);     // not trailing: Mon 09:32 (100) is outside
        Assert.Equal(1m, r["pts"][T(5, 32)]);     // 104 - 103
        Assert.Equal(0.02m, r["pct"][T(4, 32)]);  // 2 / 100
    }

    [Fact]
    public async Task CrossUpAndDown()
    {
        var r = await Compute(
            ("up", new BBT_DslCrossUpExpression { Left = Spx, Right = C(103) }),
            ("down", new BBT_DslCrossDownExpression { Left = Spx, Right = C(103.5m) }));

        Assert.Null(r["up"][T(4, 30)]);
        Assert.Equal(1m, r["up"][T(5, 30)]);      // 100 -> 104
        Assert.Equal(0m, r["up"][T(5, 31)]);      // 103 is not above
        Assert.Equal(1m, r["up"][T(5, 32)]);      // 103 -> 106: prev <= right
        Assert.Equal(1m, r["down"][T(5, 31)]);    // 104 -> 103
        Assert.Equal(0m, r["down"][T(5, 32)]);
    }

    [Fact]
    public async Task EventDayWithComparisonsAndLogic()
    {
        var r = await Compute(
            ("ev", Event),
            ("and", Bin("and", Event, Bin("gt", Spx, C(103.5m)))),
            ("or", Bin("or", Event, Bin("lt", Spx, C(101)))),
            ("not", new BBT_DslUnaryExpression { Operator = "not", Argument = Event }),
            ("if", new BBT_DslIfExpression { Condition = Event, ThenExpression = Spx, ElseExpression = C(0) }));

        Assert.Equal(new decimal?[] { 0m, 1m, 0m }, new[] { 4, 5, 6 }.Select(d => r["ev"][T(d, 31)]));
        Assert.Equal(1m, r["and"][T(5, 30)]);
        Assert.Equal(0m, r["and"][T(5, 31)]);
        Assert.Equal(1m, r["or"][T(4, 32)]);
        Assert.Equal(0m, r["or"][T(4, 31)]);
        Assert.Equal(1m, r["not"][T(4, 30)]);
        Assert.Equal(103m, r["if"][T(5, 31)]);
        Assert.Equal(0m, r["if"][T(4, 31)]);
    }

    [Fact]
    public async Task IntradayBucketStatAveragesPerMinuteSlot()
    {
        BBT_DslExpression Stat(string metric, int? years = null, int? weekday = null, int? mask = null) => new BBT_DslIntradayBucketStatExpression
        {
            DataSource = "SPX_MINUTE", Metric = metric, LookbackYears = years, Weekday = weekday, WeekdayBitmask = mask,
            FromDate = years == null ? new DateOnly(2024, 3, 4) : null, ToDate = years == null ? new DateOnly(2024, 3, 6) : null
        };
        var r = await Compute(
            ("range", Stat("close_minus_open")),
            ("y1", Stat("close_minus_open", years: 1)),
            ("y2", Stat("close_minus_open", years: 2)),
            ("mon", Stat("close_minus_open", mask: 2)),
            ("tue", Stat("close_minus_open", weekday: 2)),
            ("minute", Stat("minute_close_minus_open")));

        Assert.Equal(3m, r["range"][T(6, 31)]);   // (3 + 2 + 4) / 3 against each day's 09:30 open
        Assert.Equal(2m, r["range"][T(4, 30)]);   // (1 + 3 + 2) / 3
        Assert.Equal(3m, r["y1"][T(4, 31)]);
        Assert.Equal(4.75m, r["y2"][T(4, 31)]);   // 2023-03-01 adds 110 - 100
        Assert.Equal(3m, r["mon"][T(5, 31)]);
        Assert.Equal(2m, r["tue"][T(5, 31)]);
        Assert.Equal(1m, r["minute"][T(4, 32)]);  // (-2 + 3 + 2) / 3
    }

    [Fact]
    public async Task NullsPropagate()
    {
        var r = await Compute(
            ("add", Bin("add", Ema20, Spx)),
            ("gt", Bin("gt", Ema20, C(0))),
            ("if", new BBT_DslIfExpression { Condition = Bin("gt", Ema20, C(0)), ThenExpression = C(1), ElseExpression = C(0) }),
            ("roll", new BBT_DslRollingExpression { Operator = "sum", Expression = Ema20, Window = new BBT_DslWindow { Unit = "minute", Size = 1 } }),
            ("ema", new BBT_DslEmaExpression { Expression = Ema20, Period = 3 }),
            ("div0", Bin("div", Spx, C(0))));

        Assert.Equal(199.5m, r["add"][T(4, 30)]);
        Assert.Equal(99.5m, r["ema"][T(4, 30)]);
        foreach (var name in new[] { "add", "gt", "if", "roll", "ema", "div0" })
            Assert.Null(r[name][T(4, 31)]);
    }

    [Fact]
    public async Task DebugOutputsBesideTheMainSeries()
    {
        await SeedAsync();
        var spec = new BBT_DslSpec
        {
            OutputType = BBT_DslOutputType.Bool,
            Expression = Bin("sub", Spx, C(100)),
            DebugOutputs = new()
            {
                new BBT_DslDebugOutput { Name = "above", OutputType = BBT_DslOutputType.Bool, Expression = Bin("gt", Spx, C(103)) },
                new BBT_DslDebugOutput { Name = "third", OutputType = BBT_DslOutputType.Int, Expression = Bin("div", Spx, C(3)) },
            }
        };
        var result = BBT_DslEngine.ComputeValuesWithDebug(_f.DataConnection, Range(), spec);

        Assert.Equal(0m, result.Main[T(4, 30)]);
        Assert.Equal(1m, result.Main[T(4, 31)]);  // 2 -> true
        Assert.Equal(new[] { "above", "third" }, result.DebugOutputs.Keys.Order());
        Assert.Equal(1m, result.DebugOutputs["above"][T(5, 30)]);
        Assert.Equal(0m, result.DebugOutputs["above"][T(5, 31)]);
        Assert.Equal(33m, result.DebugOutputs["third"][T(4, 30)]);  // 100/3
        Assert.Equal(34m, result.DebugOutputs["third"][T(4, 31)]);  // 102/3
    }

    private static DateTime T(int day, int minute) => new(2024, 3, day, 9, minute, 0);

    private static BBT_DslBacktestContext Range() => new(new DateOnly(2024, 3, 4), new DateOnly(2024, 3, 6));

    private static BBT_DslExpression C(decimal v) => new BBT_DslConstantExpression { Value = v };

    private static BBT_DslExpression Bin(string op, BBT_DslExpression l, BBT_DslExpression r)
        => new BBT_DslBinaryExpression { Operator = op, Left = l, Right = r };

    private static BBT_DslExpression Session(string mode) => new BBT_DslSessionValueExpression { Mode = mode, Expression = Spx };

    /// <summary>Computes each expression as a debug output of one spec.</summary>
    private async Task<IReadOnlyDictionary<string, IReadOnlyDictionary<DateTime, decimal?>>> Compute(params (string Name, BBT_DslExpression Expression)[] outputs)
    {
        await SeedAsync();
        var spec = new BBT_DslSpec
        {
            Expression = outputs[0].Expression,
            DebugOutputs = outputs.Select(o => new BBT_DslDebugOutput { Name = o.Name, Expression = o.Expression }).ToList()
        };
        return BBT_DslEngine.ComputeValuesWithDebug(_f.DataConnection, Range(), spec).DebugOutputs;
    }

    private Task SeedAsync() => ServerFixture.ExecAsync(_f.DataConnection, @"
INSERT IGNORE INTO index_data (ts, value, open, close, ema_20) VALUES
('2024-03-04 09:30', 100, 99, 100, 99.5), ('2024-03-04 09:31', 102, 100, 102, NULL), ('2024-03-04 09:32', 100, 102, 100, NULL),
('2024-03-05 09:30', 104, 101, 104, NULL), ('2024-03-05 09:31', 103, 104, 103, NULL), ('2024-03-05 09:32', 106, 103, 106, NULL),
('2024-03-06 09:30', 105, 103, 105, NULL), ('2024-03-06 09:31', 107, 105, 107, NULL), ('2024-03-06 09:32', 108, 106, 108, NULL),
('2024-03-06 16:30', 999, 999, 999, NULL), ('2024-03-07 09:30', 500, 500, 500, NULL),
('2023-03-01 09:30', 100, 100, 100, NULL), ('2023-03-01 09:31', 110, 100, 110, NULL);
INSERT IGNORE INTO index_data_seconds (ts, value) VALUES ('2024-03-04 09:31:00', 101.5), ('2024-03-04 09:31:30', 999);
INSERT IGNORE INTO index_data_eod (trade_date, open, close) VALUES
('2024-03-04', 99, 100.5), ('2024-03-05', 101, 106.5), ('2024-03-06', 103, 108.5);
DELETE FROM events WHERE event_typ_id = 9604;
INSERT INTO events (event_typ_id, event_date) VALUES (9604, '2024-03-05');
INSERT IGNORE INTO option_quote (ts, expiration, option_type, strike, delta, bid, ask) VALUES
('2024-03-05 09:31', '2024-03-05', 'P', 100, -0.15, 1.0, 1.2), ('2024-03-05 09:31', '2024-03-05', 'P', 105, -0.45, 3.0, 3.4),
('2024-03-05 09:31', '2024-03-05', 'C', 103, 0.2, 9, 9), ('2024-03-05 09:31', '2024-03-06', 'P', 103, -0.2, 7, 7),
('2024-03-05 09:32', '2024-03-05', 'P', 100, -0.1, 0.5, 0.7), ('2024-03-05 09:32', '2024-03-05', 'P', 105, -0.4, 2.0, 2.2);");
}
