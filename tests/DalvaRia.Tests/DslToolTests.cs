/*
 * Exercises the server's DSL tools by sending JSON arguments through the shared fixture's
 * CallAsync and asserting on the JSON reply: its ok flag, an error code, warnings, explanation
 * text or schema nodes. The creation test also reads config_json back from the user schema and
 * parses it with BBT_DslSpec.ParseFromConfigJson, so it checks what was persisted and not just
 * what was answered. Json turns a literal into a JsonElement so a spec can travel as a JSON
 * object, while some calls pass the same kind of spec as a raw string; the tests rely on the tools
 * accepting both forms. Strings flattens a JSON string array for comparisons. Because the class is
 * in the "server" collection, its tests share one fixture and are not run in parallel with other
 * classes of that collection.
 */
using System.Text.Json;
using BestBackTester;
using Xunit;

namespace DalvaRia.Tests;

/// <summary>The DSL tools over HTTP: create_dsl_indicator, lint_dsl_json, explain_dsl_json, get_dsl_schema.</summary>
[Collection("server")]
public class DslToolTests
{
    /// <summary>
    /// Server fixture injected by xUnit for the "server" collection; it supplies CallAsync,
    /// UserConnection and the database helpers used below.
    /// </summary>
    private readonly ServerFixture _f;

    public DslToolTests(ServerFixture f) => _f = f;

    /// <summary>
    /// Clone yields an element that does not depend on the parsed JsonDocument, so it can be stored
    /// in an anonymous argument object and serialized later.
    /// </summary>
    private static JsonElement Json(string json) => JsonDocument.Parse(json).RootElement.Clone();

    /// <summary>
    /// Each item must be a JSON string; GetString throws for numbers or objects, and the
    /// null-forgiving operator hides a JSON null.
    /// </summary>
    private static string[] Strings(JsonElement array) => array.EnumerateArray().Select(x => x.GetString()!).ToArray();

    /// <summary>
    /// A source node without field; it is used as the ema input in the schema-error case, where the
    /// missing period is the point.
    /// </summary>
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
        // A fresh strategy per run keeps the indicator listing below limited to the two indicators
        // created here.
        var strategy = await _f.CallAsync("create_strategy", new { name = "DSL parser test" });
        var sid = strategy.GetProperty("id").GetInt64();
        // One comparison expression is reused for both creations, so only the wrapping and the
        // option keys differ between them.
        const string expr = """{"kind":"binary","op":"gt","left":{"kind":"source","data_source":"SPX_MINUTE","field":"close"},"right":{"kind":"const","value":4000}}""";

        // Wrapped form: a dslSpec object with camelCase keys, sent as a JSON object, with a
        // session that gives only an open time.
        var wrapped = await _f.CallAsync("create_dsl_indicator", new
        {
            strategy_id = sid, name = "wrapped",
            dsl_json = Json("""{"dslSpec":{"outputType":"Bool","session":{"open":"10:00"},"expression":""" + expr + "}}")
        });
        // Bare form: snake_case output_type and persistValuesToDatabase at top level, sent as a
        // raw string instead of a JSON object.
        var bare = await _f.CallAsync("create_dsl_indicator", new
        {
            strategy_id = sid, name = "bare",
            dsl_json = """{"output_type":"Int","persistValuesToDatabase":false,"expression":""" + expr + "}"
        });
        // The reply is passed as the assertion message so a failure shows the server's error.
        Assert.True(wrapped.GetProperty("ok").GetBoolean(), wrapped.ToString());
        Assert.True(bare.GetProperty("ok").GetBoolean(), bare.ToString());

        var list = await _f.CallAsync("list_indicators_and_triggers", new { strategy_id = sid });
        var indicators = list.GetProperty("items").GetProperty("indicators").EnumerateArray().ToList();
        // Order sorts the names, so the check does not depend on the order in which the server
        // lists indicators.
        Assert.Equal(new[] { "bare", "wrapped" }, indicators.Select(i => i.GetProperty("indicator_name").GetString()).Order());
        Assert.All(indicators, i => Assert.Equal("BBT_DslIndicator", i.GetProperty("indicator_type").GetString()));

        // Reads the stored config_json of the created row by its id and parses it, so the
        // assertions below see the persisted spec.
        async Task<BBT_DslSpec> Stored(JsonElement created) => BBT_DslSpec.ParseFromConfigJson((string)(await ServerFixture.ScalarAsync(
            _f.UserConnection, "SELECT config_json FROM strategy_indicator WHERE id=@id", ("@id", created.GetProperty("id").GetInt64())))!);
        var w = await Stored(wrapped);
        Assert.Equal(BBT_DslOutputType.Bool, w.OutputType);
        // Only open 10:00 was sent, yet the stored session closes at 16:00, so a default close is
        // filled in.
        Assert.Equal((new TimeOnly(10, 0), new TimeOnly(16, 0)), (w.Session.SessionOpen, w.Session.SessionClose));
        Assert.IsType<BBT_DslBinaryExpression>(w.Expression);
        var b = await Stored(bare);
        Assert.Equal(BBT_DslOutputType.Int, b.OutputType);
        // The bare form's persistValuesToDatabase=false survives storage even though it sat beside
        // output_type rather than inside a wrapper.
        Assert.False(b.PersistValuesToDatabase);

        // SPX_HOUR is not a known data source, so creation fails with DSL_UNKNOWN_SOURCE_OR_FIELD
        // instead of storing the indicator.
        var unknown = await _f.CallAsync("create_dsl_indicator", new
        {
            strategy_id = sid, name = "unknown",
            dsl_json = Json("""{"expression":{"kind":"source","data_source":"SPX_HOUR"}}""")
        });
        Assert.Equal("DSL_UNKNOWN_SOURCE_OR_FIELD", unknown.GetProperty("error").GetProperty("code").GetString());
        // An ema node without period fails schema validation, and the details text names the
        // missing period.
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
        // Takes object so a test can pass either a parsed JsonElement or a raw JSON string.
        Task<JsonElement> Lint(object dsl) => _f.CallAsync("lint_dsl_json", new { dsl_json = dsl });
        // Lint failures carry error_code at top level, unlike create_dsl_indicator, which nests it
        // as error.code.
        string Code(JsonElement r) => r.GetProperty("error_code").GetString()!;

        // if(gap > 20){true}else{false} with the gap taken from minute values
        var patterns = await Lint(Json("""
            {"dslSpec":{"outputType":"Bool","expression":{"kind":"if",
              "condition":{"kind":"binary","op":"gt","left":GAP,"right":{"kind":"const","value":20}},
              "then":{"kind":"const","value":true},"else":{"kind":"const","value":false}}}}
            """.Replace("GAP", MinuteGap)));
        // The GAP placeholder is replaced with MinuteGap; the spec is valid, so ok is true even
        // though warnings are raised.
        Assert.True(patterns.GetProperty("ok").GetBoolean());
        var warnings = Strings(patterns.GetProperty("warnings"));
        // Exactly three warnings: the redundant if-true-else-false, the gap approximated from
        // SPX_MINUTE, and the gap compared with a threshold.
        Assert.Equal(3, warnings.Length);
        Assert.Contains(warnings, x => x.Contains("if(Bedingung){true}else{false}"));
        Assert.Contains(warnings, x => x.StartsWith("Overnight-Gap wird aus SPX_MINUTE approximiert"));
        Assert.Contains(warnings, x => x.StartsWith("Overnight-Gap mit Schwellwert"));

        var schema = await _f.CallAsync("get_dsl_schema");
        // Passing the get_dsl_schema reply to lint is recognised and rejected as a schema rather
        // than a spec.
        Assert.Equal("DSL_LINT_EXPECTS_SPEC_NOT_SCHEMA", Code(await Lint(schema)));
        // Float is not an accepted outputType; the snake_case dsl_spec wrapper is also accepted as
        // input.
        Assert.Equal("DSL_OUTPUTTYPE_INVALID", Code(await Lint(Json("""{"dsl_spec":{"outputType":"Float","expression":{"kind":"session_ms"}}}"""))));
        // debugValueSeries is rejected even when empty.
        Assert.Equal("DSL_DEBUGVALUESERIES_NOT_SUPPORTED",
            Code(await Lint(Json("""{"expression":{"kind":"session_ms"},"debugValueSeries":[]}"""))));

        // Sent as a raw string; sessions=0 inside the pct_change offset is reported with its full
        // path from expression downward.
        var offset = await Lint("""
            {"expression":{"kind":"unary","op":"abs","arg":{"kind":"pct_change","expr":{"kind":"source","data_source":"SPX_MINUTE"},"offset":{"sessions":0}}}}
            """);
        Assert.False(offset.GetProperty("ok").GetBoolean());
        Assert.Equal("expression.arg.offset.sessions=0 ist ungültig. Erwartet: int>0.",
            offset.GetProperty("details").GetProperty("problems")[0].GetString());

        // Unknown sources and unknown fields are reported separately: SPX_HOUR as a source, while
        // BBT_EVENT.fed and SPX_EOD.high are fields that their sources do not offer.
        var unknown = await Lint(Json("""
            {"expression":{"kind":"binary","op":"add",
              "left":{"kind":"binary","op":"add","left":{"kind":"source","data_source":"SPX_HOUR"},"right":{"kind":"source","data_source":"BBT_EVENT","field":"fed"}},
              "right":{"kind":"source","data_source":"SPX_EOD","field":"high"}}}
            """));
        Assert.False(unknown.GetProperty("ok").GetBoolean());
        Assert.Equal(new[] { "SPX_HOUR" }, Strings(unknown.GetProperty("unknown_sources")));
        Assert.Equal(new[] { "BBT_EVENT.fed", "SPX_EOD.high" }, Strings(unknown.GetProperty("unknown_fields")));

        // An unknown kind makes lint fail, and the error quotes the kind name.
        var badKind = await Lint(Json("""{"expression":{"kind":"median","expr":{"kind":"ms_of_day"}}}"""));
        Assert.False(badKind.GetProperty("ok").GetBoolean());
        Assert.Contains("'median'", badKind.GetProperty("error").GetString());
    }

    [Fact]
    public async Task ExplainDslJsonDescribesTheTree()
    {
        // Lowercase "bool" is accepted and returned as "Bool"; the session gives both open and
        // close.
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
        // nullHandling was not sent, so the reply reports the default PropagateNulls.
        Assert.Equal("PropagateNulls", r.GetProperty("nullHandling").GetString());
        Assert.Equal(("09:45", "15:00"), (r.GetProperty("session").GetProperty("open").GetString(), r.GetProperty("session").GetProperty("close").GetString()));
        // The explanation is built from the tree: cross_up wraps the EMA description on the left
        // and the rolling mean over a 5-session window on the right.
        Assert.Equal("Cross-Up: (EMA(9) von SPX Kurs (Minute) (continuous, kein Tages-Reset)) kreuzt (MEAN über Fenster (5 session) von Tages-Schlusskurs (EOD)) nach oben",
            r.GetProperty("explanation").GetString());
        // SPX_EOD comes before SPX_MINUTE although SPX_MINUTE appears first in the tree, so the
        // sources are not listed in order of appearance.
        Assert.Equal(new[] { "SPX_EOD", "SPX_MINUTE" }, Strings(r.GetProperty("based_on_data_sources")));

        // A spec with only outputType fails, and the error names the missing expression.
        var bad = await _f.CallAsync("explain_dsl_json", new { dsl_json = Json("""{"outputType":"Decimal"}""") });
        Assert.False(bad.GetProperty("ok").GetBoolean());
        Assert.Contains("expression", bad.GetProperty("error").GetString());
    }

    [Fact]
    public async Task GetDslSchemaListsOptionQuoteFields()
    {
        // Reads the option_quote node from the schema to check its fields and granularities in the
        // order the server gives them.
        var oq = (await _f.CallAsync("get_dsl_schema")).GetProperty("schema").GetProperty("nodes").GetProperty("option_quote");
        Assert.Equal(new[] { "Bid", "Ask", "Mid" }, Strings(oq.GetProperty("fields")));
        Assert.Equal(new[] { "MINUTE", "DAY" }, Strings(oq.GetProperty("granularity")));
    }
}
