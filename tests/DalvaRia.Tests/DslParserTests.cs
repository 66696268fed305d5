using System.Text.Json;
using BestBackTester;
using Xunit;

namespace DalvaRia.Tests;

/// <summary>The DSL tools over HTTP: create_dsl_indicator, lint_dsl_json, explain_dsl_json, get_dsl_schema.</summary>
[Collection("server")]
public class DslToolTests
{
    private readonly ServerFixture _f;

    public DslToolTests(ServerFixture f) => _f = f;

    private static JsonElement Json(string json) => JsonDocument.Parse(json).RootElement.Clone();

    private static string[] Strings(JsonElement array) => array.EnumerateArray().Select(x => x.GetString()!).ToArray();

    private const string MinuteSource = """{"kind":"source","data_source":"SPX_MINUTE"}""";

    // (session_open - prev_session_close) on SPX_MINUTE: the overnight gap approximated from minutes.
    private const string MinuteGap = """
        {"kind":"binary","op":"sub",
         "left":{"kind":"session_value","mode":"session_open","expr":{"kind":"source","data_source":"SPX_MINUTE"}},
         "right":{"kind":"session_value","mode":"prev_session_close","expr":{"kind":"source","data_source":"SPX_MINUTE"}}}
        """;

    [Fact]
    public async Task CreateDslIndicatorStoresWrapperAndBareSpec()
    {
        var strategy = await _f.CallAsync("create_strategy", new { name = "DSL parser test" });
        var sid = strategy.GetProperty("id").GetInt64();
        const string expr = """{"kind":"binary","op":"gt","left":{"kind":"source","data_source":"SPX_MINUTE","field":"close"},"right":{"kind":"const","value":4000}}""";

        var wrapped = await _f.CallAsync("create_dsl_indicator", new
        {
            strategy_id = sid, name = "wrapped",
            dsl_json = Json("""{"dslSpec":{"outputType":"Bool","session":{"open":"10:00"},"expression":""" + expr + "}}")
        });
        var bare = await _f.CallAsync("create_dsl_indicator", new
        {
            strategy_id = sid, name = "bare",
            dsl_json = """{"output_type":"Int","persistValuesToDatabase":false,"expression":""" + expr + "}"
        });
        Assert.True(wrapped.GetProperty("ok").GetBoolean(), wrapped.ToString());
        Assert.True(bare.GetProperty("ok").GetBoolean(), bare.ToString());

        var list = await _f.CallAsync("list_indicators_and_triggers", new { strategy_id = sid });
        var indicators = list.GetProperty("items").GetProperty("indicators").EnumerateArray().ToList();
        Assert.Equal(new[] { "bare", "wrapped" }, indicators.Select(i => i.GetProperty("indicator_name").GetString()).Order());
        Assert.All(indicators, i => Assert.Equal("BBT_DslIndicator", i.GetProperty("indicator_type").GetString()));

        async Task<BBT_DslSpec> Stored(JsonElement created) => BBT_DslSpec.ParseFromConfigJson((string)(await ServerFixture.ScalarAsync(
            _f.UserConnection, "SELECT config_json FROM strategy_indicator WHERE id=@id", ("@id", created.GetProperty("id").GetInt64())))!);
        var w = await Stored(wrapped);
        Assert.Equal(BBT_DslOutputType.Bool, w.OutputType);
        Assert.Equal((new TimeOnly(10, 0), new TimeOnly(16, 0)), (w.Session.SessionOpen, w.Session.SessionClose));
        Assert.IsType<BBT_DslBinaryExpression>(w.Expression);
        var b = await Stored(bare);
        Assert.Equal(BBT_DslOutputType.Int, b.OutputType);
        Assert.False(b.PersistValuesToDatabase);

        var unknown = await _f.CallAsync("create_dsl_indicator", new
        {
            strategy_id = sid, name = "unknown",
            dsl_json = Json("""{"expression":{"kind":"source","data_source":"SPX_HOUR"}}""")
        });
        Assert.Equal("DSL_UNKNOWN_SOURCE_OR_FIELD", unknown.GetProperty("error").GetProperty("code").GetString());
        var invalid = await _f.CallAsync("create_dsl_indicator", new
        {
            strategy_id = sid, name = "invalid",
            dsl_json = Json("""{"expression":{"kind":"ema","expr":""" + MinuteSource + "}}")
        });
        Assert.Equal("DSL_SCHEMA_ERROR", invalid.GetProperty("error").GetProperty("code").GetString());
        Assert.Contains("period", invalid.GetProperty("data").GetProperty("details").GetString());
    }

    [Fact]
    public async Task LintDslJsonWarnsAndRejects()
    {
        Task<JsonElement> Lint(object dsl) => _f.CallAsync("lint_dsl_json", new { dsl_json = dsl });
        string Code(JsonElement r) => r.GetProperty("error_code").GetString()!;

        // if(gap > 20){true}else{false} with the gap taken from minute values
        var patterns = await Lint(Json("""
            {"dslSpec":{"outputType":"Bool","expression":{"kind":"if",
              "condition":{"kind":"binary","op":"gt","left":GAP,"right":{"kind":"const","value":20}},
              "then":{"kind":"const","value":true},"else":{"kind":"const","value":false}}}}
            """.Replace("GAP", MinuteGap)));
        Assert.True(patterns.GetProperty("ok").GetBoolean());
        var warnings = Strings(patterns.GetProperty("warnings"));
        Assert.Equal(3, warnings.Length);
        Assert.Contains(warnings, x => x.Contains("if(Bedingung){true}else{false}"));
        Assert.Contains(warnings, x => x.StartsWith("Overnight-Gap wird aus SPX_MINUTE approximiert"));
        Assert.Contains(warnings, x => x.StartsWith("Overnight-Gap mit Schwellwert"));

        var schema = await _f.CallAsync("get_dsl_schema");
        Assert.Equal("DSL_LINT_EXPECTS_SPEC_NOT_SCHEMA", Code(await Lint(schema)));
        Assert.Equal("DSL_OUTPUTTYPE_INVALID", Code(await Lint(Json("""{"dsl_spec":{"outputType":"Float","expression":{"kind":"session_ms"}}}"""))));
        Assert.Equal("DSL_DEBUGVALUESERIES_NOT_SUPPORTED",
            Code(await Lint(Json("""{"expression":{"kind":"session_ms"},"debugValueSeries":[]}"""))));

        var offset = await Lint("""
            {"expression":{"kind":"unary","op":"abs","arg":{"kind":"pct_change","expr":{"kind":"source","data_source":"SPX_MINUTE"},"offset":{"sessions":0}}}}
            """);
        Assert.False(offset.GetProperty("ok").GetBoolean());
        Assert.Equal("expression.arg.offset.sessions=0 ist ungültig. Erwartet: int>0.",
            offset.GetProperty("details").GetProperty("problems")[0].GetString());

        var unknown = await Lint(Json("""
            {"expression":{"kind":"binary","op":"add",
              "left":{"kind":"binary","op":"add","left":{"kind":"source","data_source":"SPX_HOUR"},"right":{"kind":"source","data_source":"BBT_EVENT","field":"fed"}},
              "right":{"kind":"source","data_source":"SPX_EOD","field":"high"}}}
            """));
        Assert.False(unknown.GetProperty("ok").GetBoolean());
        Assert.Equal(new[] { "SPX_HOUR" }, Strings(unknown.GetProperty("unknown_sources")));
        Assert.Equal(new[] { "BBT_EVENT.fed", "SPX_EOD.high" }, Strings(unknown.GetProperty("unknown_fields")));

        var badKind = await Lint(Json("""{"expression":{"kind":"median","expr":{"kind":"ms_of_day"}}}"""));
        Assert.False(badKind.GetProperty("ok").GetBoolean());
        Assert.Contains("'median'", badKind.GetProperty("error").GetString());
    }

    [Fact]
    public async Task ExplainDslJsonDescribesTheTree()
    {
        var r = await _f.CallAsync("explain_dsl_json", new
        {
            dsl_json = """
                {"dsl_spec":{"outputType":"bool","session":{"open":"09:45","close":"15:00"},"expression":{"kind":"cross_up",
                  "left":{"kind":"ema","expr":{"kind":"source","data_source":"SPX_MINUTE"},"period":9},
                  "right":{"kind":"rolling_mean","expr":{"kind":"source","data_source":"SPX_EOD","field":"close"},"window":{"unit":"session","size":5}}}}}
                """
        });
        Assert.True(r.GetProperty("ok").GetBoolean());
        Assert.Equal("Bool", r.GetProperty("outputType").GetString());
        Assert.Equal("PropagateNulls", r.GetProperty("nullHandling").GetString());
        Assert.Equal(("09:45", "15:00"), (r.GetProperty("session").GetProperty("open").GetString(), r.GetProperty("session").GetProperty("close").GetString()));
        Assert.Equal("Cross-Up: (EMA(9) von SPX Kurs (Minute) (continuous, kein Tages-Reset)) kreuzt (MEAN über Fenster (5 session) von Tages-Schlusskurs (EOD)) nach oben",
            r.GetProperty("explanation").GetString());
        Assert.Equal(new[] { "SPX_EOD", "SPX_MINUTE" }, Strings(r.GetProperty("based_on_data_sources")));

        var bad = await _f.CallAsync("explain_dsl_json", new { dsl_json = Json("""{"outputType":"Decimal"}""") });
        Assert.False(bad.GetProperty("ok").GetBoolean());
        Assert.Contains("expression", bad.GetProperty("error").GetString());
    }

    [Fact]
    public async Task GetDslSchemaListsOptionQuoteFields()
    {
        var oq = (await _f.CallAsync("get_dsl_schema")).GetProperty("schema").GetProperty("nodes").GetProperty("option_quote");
        Assert.Equal(new[] { "Bid", "Ask", "Mid" }, Strings(oq.GetProperty("fields")));
        Assert.Equal(new[] { "MINUTE", "DAY" }, Strings(oq.GetProperty("granularity")));
    }
}

/// <summary>The parser's rules, called directly.</summary>
public class DslParserRuleTests
{
    private static BBT_DslExpression Expr(string json) => BBT_DslSpec.ParseFromConfigJson("{\"expression\":" + json + "}").Expression;

    private const string Src = """{"kind":"source","data_source":"SPX_MINUTE","field":"close"}""";

    [Fact]
    public void SpecWrappersDefaultsAndOptions()
    {
        var bare = """{"expression":{"kind":"ms_of_day"}}""";
        foreach (var json in new[] { bare, "{\"dslSpec\":" + bare + "}", "{\"dsl_spec\":" + bare + "}" })
        {
            var s = BBT_DslSpec.ParseFromConfigJson(json);
            Assert.IsType<BBT_DslMsOfDayExpression>(s.Expression);
            Assert.Equal((BBT_DslOutputType.Decimal, BBT_DslNullHandling.PropagateNulls, true, false),
                (s.OutputType, s.NullHandling, s.PersistValuesToDatabase, s.ForceRecompute));
            Assert.Equal((new TimeOnly(9, 30), new TimeOnly(16, 0)), (s.Session.SessionOpen, s.Session.SessionClose));
            Assert.Null(s.DebugOutputs);
        }

        var full = BBT_DslSpec.ParseFromConfigJson("""
            {"dslSpec":{"engine_version":"1","output_type":"int","null_handling":"PropagateNulls","force_recompute":true,
             "persistValuesToDatabase":false,"session":{"session_open":"9:35","close":"15:30"},"expression":{"kind":"session_ms"},
             "debugOutputs":[{"name":"dbg","outputType":"Bool","expression":{"kind":"const","value":true}},{"name":"raw","expression":{"kind":"ms_of_day"}}]}}
            """);
        Assert.Equal((BBT_DslOutputType.Int, true, false), (full.OutputType, full.ForceRecompute, full.PersistValuesToDatabase));
        Assert.Equal((new TimeOnly(9, 35), new TimeOnly(15, 30)), (full.Session.SessionOpen, full.Session.SessionClose));
        Assert.IsType<BBT_DslSessionMsExpression>(full.Expression);
        Assert.Equal(2, full.DebugOutputs!.Count);
        Assert.Equal(("dbg", BBT_DslOutputType.Bool), (full.DebugOutputs[0].Name, full.DebugOutputs[0].OutputType));
        Assert.IsType<BBT_DslConstantBoolExpression>(full.DebugOutputs[0].Expression);
        Assert.Equal(BBT_DslOutputType.Decimal, full.DebugOutputs[1].OutputType);
    }

    [Fact]
    public void EveryKindParsesIntoItsClassWithItsFields()
    {
        var src = Assert.IsType<BBT_DslSourceExpression>(Expr("""{"kind":"Source","data_source":"BBT_EVENT","field":4}"""));
        Assert.Equal(("BBT_EVENT", "4"), (src.DataSource, src.Field));
        Assert.Null(Assert.IsType<BBT_DslSourceExpression>(Expr("""{"kind":"source","data_source":"SPX_MINUTE"}""")).Field);

        var ibs = Assert.IsType<BBT_DslIntradayBucketStatExpression>(Expr("""
            {"kind":"intraday_bucket_stat","data_source":"SPX_MINUTE","metric":"close_minus_open","lookback_years":3,
             "from_date":"2020-01-02","to_date":"2023-12-29","weekday":1,"weekday_bitmask":2}
            """));
        Assert.Equal(("SPX_MINUTE", "close_minus_open", 3, new DateOnly(2020, 1, 2), new DateOnly(2023, 12, 29), 1, 2),
            (ibs.DataSource, ibs.Metric, ibs.LookbackYears, ibs.FromDate, ibs.ToDate, ibs.Weekday, ibs.WeekdayBitmask));

        var un = Assert.IsType<BBT_DslUnaryExpression>(Expr("""{"kind":"unary","op":"NEG","arg":""" + Src + "}"));
        Assert.Equal("neg", un.Operator);
        Assert.IsType<BBT_DslSourceExpression>(un.Argument);

        var ifx = Assert.IsType<BBT_DslIfExpression>(Expr("""
            {"kind":"if","condition":{"kind":"cross_down","left":{"kind":"ms_of_day"},"right":{"kind":"const","value":1}},
             "then":{"kind":"cross_up","left":{"kind":"session_ms"},"right":{"kind":"const","value":2}},"else":{"kind":"const","value":false}}
            """));
        var cd = Assert.IsType<BBT_DslCrossDownExpression>(ifx.Condition);
        Assert.IsType<BBT_DslMsOfDayExpression>(cd.Left);
        var cu = Assert.IsType<BBT_DslCrossUpExpression>(ifx.ThenExpression);
        Assert.Equal(2m, Assert.IsType<BBT_DslConstantExpression>(cu.Right).Value);
        Assert.False(Assert.IsType<BBT_DslConstantBoolExpression>(ifx.ElseExpression).Value);

        var sh = Assert.IsType<BBT_DslShiftExpression>(Expr("""{"kind":"shift","expr":""" + Src + ""","offset":{"minutes":5}}"""));
        Assert.Equal((5, (int?)null), (sh.Offset.Minutes, sh.Offset.Sessions));
        var pc = Assert.IsType<BBT_DslPctChangeExpression>(Expr("""{"kind":"pct_change","expr":""" + Src + ""","offset":{"sessions":1}}"""));
        Assert.Equal(((int?)null, 1), (pc.Offset.Minutes, pc.Offset.Sessions));

        var rol = Assert.IsType<BBT_DslRollingExpression>(Expr("""{"kind":"rolling","op":"Max","expr":""" + Src + ""","window":{"unit":"minutes","size":15}}"""));
        Assert.Equal(("max", "minute", 15), (rol.Operator, rol.Window.Unit, rol.Window.Size));
        Assert.IsType<BBT_DslSourceExpression>(rol.Expression);

        var ema = Assert.IsType<BBT_DslEmaExpression>(Expr("""{"kind":"ema","expr":""" + Src + ""","period":20}"""));
        Assert.Equal(20, ema.Period);

        var or = Assert.IsType<BBT_DslOpeningRangeExpression>(Expr("""{"kind":"opening_range","expr":""" + Src + ""","minutes":30,"mode":"percent_of_open"}"""));
        Assert.Equal((30, "percent_of_open"), (or.Minutes, or.Mode));
        Assert.Null(Assert.IsType<BBT_DslOpeningRangeExpression>(Expr("""{"kind":"opening_range","expr":""" + Src + ""","minutes":5}""")).Mode);

        var sv = Assert.IsType<BBT_DslSessionValueExpression>(Expr("""{"kind":"session_value","mode":"next_session_open","expr":""" + Src + "}"));
        Assert.Equal("next_session_open", sv.Mode);

        var oq = Assert.IsType<BBT_DslOptionQuoteExpression>(Expr("""
            {"kind":"option_quote","selector":{"type":"delta","option_type":"p","delta":0.1,"dte":1},"field":"bid","granularity":"day"}
            """));
        Assert.Equal((BBT_DslOptionQuoteField.Bid, BBT_DslGranularity.DAY), (oq.Field, oq.Granularity));
        var ds = Assert.IsType<BBT_DslOptionDeltaSelector>(oq.Selector);
        Assert.Equal(("P", 0.1m, 1), (ds.OptionType, ds.Delta, ds.Dte));
        var ss = Assert.IsType<BBT_DslOptionStrikeSelector>(Assert.IsType<BBT_DslOptionQuoteExpression>(Expr("""
            {"kind":"option_quote","selector":{"type":"strike","option_type":"C","strike":4500},"field":"Mid","granularity":"MINUTE"}
            """)).Selector);
        Assert.Equal(("C", 4500m, 0), (ss.OptionType, ss.Strike, ss.Dte));
    }

    [Fact]
    public void PercentConstantsAliasesAndOperatorSymbols()
    {
        decimal Const(string c) => Assert.IsType<BBT_DslConstantExpression>(Expr(c)).Value;
        Assert.Equal(0.001m, Const("""{"kind":"const","value":"0.1%"}"""));
        Assert.Equal(0.0025m, Const("""{"kind":"const","value":0.25,"unit":"percent"}"""));
        Assert.Equal(0.02m, Const("""{"kind":"const","value":"2","unit":"%"}"""));
        Assert.Equal(0.5m, Const("""{"kind":"const","value":0.5,"unit":"fraction"}"""));
        Assert.Equal(-1.5m, Const("""{"kind":"const","value":"-1.5"}"""));
        Assert.True(Assert.IsType<BBT_DslConstantBoolExpression>(Expr("""{"kind":"const","value":true}""")).Value);

        foreach (var (alias, op) in new[] { ("rolling_mean", "mean"), ("rolling_std", "std") })
        {
            var r = Assert.IsType<BBT_DslRollingExpression>(Expr("{\"kind\":\"" + alias + "\",\"expr\":" + Src + ",\"window\":{\"unit\":\"session\",\"size\":3}}"));
            Assert.Equal((op, "session", 3), (r.Operator, r.Window.Unit, r.Window.Size));
        }

        foreach (var (symbol, name) in new[] { ("+", "add"), ("-", "sub"), ("*", "mul"), ("/", "div"), (">", "gt"), (">=", "gte"),
                     ("<", "lt"), ("<=", "lte"), ("==", "eq"), ("!=", "neq"), ("AND", "and"), ("or", "or") })
        {
            var bin = Assert.IsType<BBT_DslBinaryExpression>(Expr("{\"kind\":\"binary\",\"op\":\"" + symbol + "\",\"left\":" + Src + ",\"right\":" + Src + "}"));
            Assert.Equal(name, bin.Operator);
        }
    }

    [Theory]
    [InlineData("""{"kind":"median","expr":{"kind":"ms_of_day"}}""", "expression.kind='median' ist unbekannt")]
    [InlineData("""{"kind":"binary","op":"add","left":{"kind":"ms_of_day"}}""", "property 'right' fehlt")]
    [InlineData("""{"kind":"source"}""", "property 'data_source' fehlt")]
    [InlineData("""{"kind":"unary","op":"sqrt","arg":{"kind":"ms_of_day"}}""", "expression.op='sqrt' ist ungültig")]
    [InlineData("""{"kind":"const","value":"abc"}""", "keine Zahl")]
    [InlineData("""{"kind":"const","value":1,"unit":"bp"}""", "unit='bp'")]
    [InlineData("""{"kind":"shift","expr":{"kind":"ms_of_day"},"offset":{"minutes":0}}""", "expression.offset.minutes=0 ist ungültig")]
    [InlineData("""{"kind":"pct_change","expr":{"kind":"ms_of_day"},"offset":{"sessions":-2}}""", "offset.sessions=-2 ist ungültig")]
    [InlineData("""{"kind":"shift","expr":{"kind":"ms_of_day"},"offset":{}}""", "genau eines von minutes oder sessions")]
    [InlineData("""{"kind":"shift","expr":{"kind":"ms_of_day"},"offset":{"minutes":1.5}}""", "ganze Zahl")]
    [InlineData("""{"kind":"rolling_std","expr":{"kind":"ms_of_day"},"window":{"unit":"minute","size":0}}""", "window.size=0 ist ungültig")]
    [InlineData("""{"kind":"rolling","op":"sum","expr":{"kind":"ms_of_day"},"window":{"unit":"hour","size":2}}""", "unit='hour'")]
    [InlineData("""{"kind":"ema","expr":{"kind":"ms_of_day"},"period":0}""", "period=0 ist ungültig")]
    [InlineData("""{"kind":"opening_range","expr":{"kind":"ms_of_day"},"minutes":-5}""", "minutes=-5 ist ungültig")]
    [InlineData("""{"kind":"session_value","mode":"yesterday","expr":{"kind":"ms_of_day"}}""", "mode='yesterday'")]
    [InlineData("""{"kind":"intraday_bucket_stat","data_source":"SPX_MINUTE","metric":"close_minus_open","from_date":"01.02.2020"}""", "YYYY-MM-DD")]
    [InlineData("""{"kind":"option_quote","selector":{"type":"delta","option_type":"P","delta":0.1},"field":"Last","granularity":"MINUTE"}""", "field='Last'")]
    [InlineData("""{"kind":"option_quote","selector":{"type":"delta","option_type":"P","delta":0.1},"field":"Bid","granularity":"HOUR"}""", "granularity='HOUR'")]
    [InlineData("""{"kind":"option_quote","selector":{"type":"nearest","option_type":"P"},"field":"Bid","granularity":"DAY"}""", "type='nearest'")]
    public void RejectsExpressionsThatDoNotFit(string expression, string message)
    {
        var ex = Assert.ThrowsAny<Exception>(() => BBT_DslSpec.ParseFromConfigJson("{\"dslSpec\":{\"expression\":" + expression + "}}"));
        Assert.Contains(message, ex.Message);
    }

    [Theory]
    [InlineData("""{"outputType":"Float","expression":{"kind":"ms_of_day"}}""", "outputType='Float' ist ungültig. Erlaubt: Decimal, Bool, Int.")]
    [InlineData("""{"dslSpec":{"outputType":"Bool"}}""", "benötigt property 'expression'")]
    [InlineData("""{"dsl_spec":[1]}""", "muss ein JSON Object sein")]
    [InlineData("""{"expression":[]}""", "muss ein Object mit 'kind' sein")]
    [InlineData("""{"nullHandling":"Ignore","expression":{"kind":"ms_of_day"}}""", "nullHandling='Ignore'")]
    [InlineData("""{"session":{"open":"25:99"},"expression":{"kind":"ms_of_day"}}""", "session.open='25:99'")]
    [InlineData("""{"debugOutputs":[{"name":"x"}],"expression":{"kind":"ms_of_day"}}""", "debugOutputs[0]: property 'expression' fehlt")]
    [InlineData("not json", "")]
    public void RejectsSpecsThatDoNotFit(string json, string message)
    {
        var ex = Assert.ThrowsAny<Exception>(() => BBT_DslSpec.ParseFromConfigJson(json));
        Assert.Contains(message, ex.Message);
    }
}
