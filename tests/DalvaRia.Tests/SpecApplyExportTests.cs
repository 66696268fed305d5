/*
 * Drives the strategy spec tools through the running server. apply_strategy_spec writes a JSON
 * spec (strategy, leg groups, legs, indicators, triggers) into the user's tables,
 * export_strategy_spec reads it back, and dry_run_apply_strategy_spec preflights it. Each test
 * builds a spec with a fresh key, applies it, and checks the reported created, updated and deleted
 * counts and the id_map from spec keys to row ids. It also checks the row counts, queried straight
 * through the user connection. AssertRoundTripAsync is the shared check that an export dry-runs
 * cleanly and reapplies with no change. Other tests cover merge against desired_state deletes, and
 * trigger JSON compared with what the single create tools write.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Xunit;

namespace DalvaRia.Tests;

[Collection("server")]
public class SpecApplyExportTests
{
    private readonly ServerFixture _f;

    public SpecApplyExportTests(ServerFixture f) => _f = f;

    /// <summary>
    /// Appends the first 8 hex digits of a new GUID. Repeated runs against the same database then
    /// get distinct strategy keys instead of updating a strategy an earlier run created, because
    /// applying a known key updates that strategy.
    /// </summary>
    private static string NewKey(string name) => name + "_" + Guid.NewGuid().ToString("N")[..8];

    /// <summary>
    /// Two leg groups (a put spread whose long put is placed 50 points below the short put, and a
    /// short call with an exit DSL), a data and a DSL indicator, a weekday entry on SPX, a
    /// condition "gap > 20" timed by SPX and an interval trigger.
    /// </summary>
    private static JsonObject HandWrittenSpec(string key) => JsonNode.Parse("""
        {"version":"1",
         "strategy":{"key":"KEY","name":"Gap Spreads","symbol":"spxw","backtest_start_date":"2023-01-02","backtest_end_date":"2023-06-30","trade_fee":1.2},
         "leg_groups":[
          {"key":"pcs","name":"Put Spread","quantity":2,"min_dte_days":0,"max_dte_days":1,"stop_loss_pct":1.5},
          {"key":"cc","name":"Short Call","take_profit_pct":0.5,
           "dsl_exit_json":{"dslSpec":{"engineVersion":"1","outputType":"Bool","persistValuesToDatabase":false,"expression":{"kind":"const","value":0}}}}],
         "legs":[
          {"key":"long_put","group_key":"pcs","execution_type":"Buy","option_type":"P","criterion_name":"Leg to Leg Strike Offset","criterion_value1":50,"depend_leg_key":"short_put"},
          {"key":"short_put","group_key":"pcs","execution_type":"Sell","option_type":"P","criterion_name":"Delta","criterion_value1":0.1},
          {"key":"short_call","group_key":"cc","execution_type":"Sell","option_type":"C","criterion_name":"Delta","criterion_value1":0.05}],
         "indicators":[
          {"key":"spx","kind":"data","name":"SPX","data_source":"SPX_MINUTE"},
          {"key":"gap","kind":"dsl","name":"Overnight Gap","dsl_json":{"outputType":"Decimal","expression":{"kind":"binary","op":"sub",
            "left":{"kind":"session_value","mode":"session_open","expr":{"kind":"source","data_source":"SPX_MINUTE"}},
            "right":{"kind":"session_value","mode":"prev_session_close","expr":{"kind":"source","data_source":"SPX_MINUTE"}}}}}],
         "triggers":[
          {"key":"entry","type":"weekday","indicator_key":"spx","weekday_bitmask":62,"times_of_day":["10:15","14:30"],"fire_type":3},
          {"key":"gap_ok","type":"condition","indicator_key":"gap","dependent_indicator_key":"spx","condition":"GreaterThan","compare_to_value":true,"target_value":20,"fire_type":1},
          {"key":"throttle","type":"interval","indicator_key":"gap","interval_minutes":30,"max_hits_per_day":2,"inner_trigger_type":"BBT_DependentTrigger",
           "inner_trigger_json":{"condition":"GreaterThan","intervalMs":0}}]}
        """.Replace("KEY", key))!.AsObject();

    /// <summary>One group with a short put and its protective put, SPX with a weekday entry and EMA20 &lt; SPX.</summary>
    private static JsonObject SmallSpec(string? key) => JsonNode.Parse("""
        {"version":"1",
         "strategy":{"key":"KEY","name":"Small Spec","backtest_start_date":"2023-01-02","backtest_end_date":"2023-12-29"},
         "leg_groups":[{"key":"g","name":"PCS"}],
         "legs":[
          {"key":"a","group_key":"g","execution_type":"Sell","option_type":"P","criterion_name":"Delta","criterion_value1":0.1},
          {"key":"b","group_key":"g","execution_type":"Buy","option_type":"P","criterion_name":"Leg to Leg Strike Offset","criterion_value1":50,"depend_leg_key":"a"}],
         "indicators":[
          {"key":"spx","kind":"data","name":"SPX","data_source":"SPX_MINUTE"},
          {"key":"ema","kind":"data","name":"EMA20","data_source":"SPX_EMA","ema_field":"ema_20"}],
         "triggers":[
          {"key":"entry","type":"weekday","indicator_key":"spx","times_of_day":"10:15"},
          {"key":"cond","type":"condition","indicator_key":"ema","dependent_indicator_key":"spx","condition":"LessThan"}]}
        """.Replace("\"key\":\"KEY\",", key == null ? "" : $"\"key\":\"{key}\","))!.AsObject();

    /// <summary>
    /// Sends the spec as spec_json, either as a JsonObject or as its string form. Extra headers
    /// such as X-BBT-Allow-Deletes go with the call.
    /// </summary>
    private Task<JsonElement> ApplyAsync(object spec, params (string, string)[] headers)
        => _f.CallAsync("apply_strategy_spec", new { spec_json = spec }, headers);

    /// <summary>
    /// Unwraps a successful tool result. On ok false, the whole result becomes the assertion
    /// message, so the server's error code shows in the test output.
    /// </summary>
    private static JsonElement Data(JsonElement result)
    {
        Assert.True(result.GetProperty("ok").GetBoolean(), result.ToString());
        return result.GetProperty("data");
    }

    /// <summary>
    /// Without a kind, sums every count in the section. For SmallSpec, created {strategy 1,
    /// leg_groups 1, legs 2, indicators 2, triggers 2} gives 8. With a kind, it reads that single
    /// count.
    /// </summary>
    private static int Count(JsonElement data, string what, string? kind = null)
        => kind == null ? data.GetProperty(what).EnumerateObject().Sum(p => p.Value.GetInt32()) : data.GetProperty(what).GetProperty(kind).GetInt32();

    /// <summary>
    /// Reads the row id that the apply assigned to a spec key, for example id_map.legs.short_put.
    /// </summary>
    private static long Id(JsonElement data, string kind, string key) => data.GetProperty("id_map").GetProperty(kind).GetProperty(key).GetInt64();

    /// <summary>
    /// Counts one strategy's child rows: leg groups, legs joined through their group, indicators,
    /// and triggers joined through their indicator. The strategy row is not counted, so SmallSpec
    /// gives 1 + 2 + 2 + 2 = 7.
    /// </summary>
    private async Task<long> RowsAsync(long strategyId) => Convert.ToInt64(await ServerFixture.ScalarAsync(_f.UserConnection, """
        SELECT (SELECT COUNT(*) FROM strategy_leg_group WHERE strategy_id=@s)
             + (SELECT COUNT(*) FROM strategy_leg l JOIN strategy_leg_group g ON g.id=l.group_id WHERE g.strategy_id=@s)
             + (SELECT COUNT(*) FROM strategy_indicator WHERE strategy_id=@s)
             + (SELECT COUNT(*) FROM strategy_trigger t JOIN strategy_indicator i ON i.id=t.indicator_id WHERE i.strategy_id=@s)
        """, ("@s", strategyId)));

    /// <summary>Export, dry run and apply of the export: preflight passes and nothing changes.</summary>
    private async Task<JsonObject> AssertRoundTripAsync(long strategyId)
    {
        // The export text has ok and warnings at its root beside the spec sections, and it is
        // passed back whole as spec_json below.
        var exported = JsonNode.Parse(await _f.CallTextAsync("export_strategy_spec", new { strategy_id = strategyId }))!.AsObject();
        Assert.True((bool)exported["ok"]!, exported.ToJsonString());
        // The dry run's data carries its own ok, which is the preflight verdict. It is separate
        // from the call's ok that Data checks.
        var dryRun = Data(await _f.CallAsync("dry_run_apply_strategy_spec", new { spec_json = exported.ToJsonString() }));
        Assert.True(dryRun.GetProperty("ok").GetBoolean(), dryRun.ToString());
        // Rows are counted before the reapply, so the test proves nothing was written instead of
        // trusting only the reported counts.
        var rows = await RowsAsync(strategyId);
        var again = Data(await ApplyAsync(exported));
        Assert.Equal(strategyId, again.GetProperty("strategy_id").GetInt64());
        // The reapply must resolve to the same strategy and report zero creates, updates and
        // deletes summed over every kind.
        Assert.Equal(0, Count(again, "created") + Count(again, "updated") + Count(again, "deleted"));
        Assert.Equal(rows, await RowsAsync(strategyId));
        return exported;
    }

    [Fact]
    public async Task HandWrittenSpecAppliesReadsBackAndRoundTrips()
    {
        // Expected counts follow the spec: 1 strategy, 2 groups (pcs, cc), 3 legs, 2 indicators
        // (spx, gap) and 3 triggers.
        var data = Data(await ApplyAsync(HandWrittenSpec(NewKey("gap"))));
        var strategyId = data.GetProperty("strategy_id").GetInt64();
        Assert.Equal(1, Count(data, "created", "strategy"));
        Assert.Equal(2, Count(data, "created", "leg_groups"));
        Assert.Equal(3, Count(data, "created", "legs"));
        Assert.Equal(2, Count(data, "created", "indicators"));
        Assert.Equal(3, Count(data, "created", "triggers"));

        // depend_leg_key resolved to the id of the short put, written after it.
        Assert.Equal(Id(data, "legs", "short_put"), Convert.ToInt64(await ServerFixture.ScalarAsync(_f.UserConnection,
            "SELECT depend_leg_id FROM strategy_leg WHERE id=@id", ("@id", Id(data, "legs", "long_put")))));

        var details = (await _f.CallAsync("show_strategy_details", new { strategy_id = strategyId })).GetProperty("items").GetProperty("details").GetString()!;
        // The details show stored values. The symbol spxw comes back upper-case. Puts show negated
        // numbers (Delta 0.1 as -0.1, the offset 50 as -50), while the call's delta stays 0.05.
        foreach (var line in new[] { "Symbol: SPXW", "Trade Fee: $1.2", "LegGroup 'Put Spread'", "Quantity: 2", "DTE: 0 - 1 Tage", "LegGroup 'Short Call'",
                     "Sell Put, Delta=-0.1", "Buy Put, Leg to Leg Strike Offset=-50", "Sell Call, Delta=0.05", "Trigger 'entry'" })
        {
            Assert.Contains(line, details);
        }

        // The test expects the indicators in spec order with their stored type names. Their
        // triggers, flattened in that order, must carry the main types weekday, dependent (for the
        // condition) and interval.
        var listed = (await _f.CallAsync("list_indicators_and_triggers", new { strategy_id = strategyId })).GetProperty("items").GetProperty("indicators");
        Assert.Equal(new[] { "BBT_DataIndicator", "BBT_DslIndicator" }, listed.EnumerateArray().Select(i => i.GetProperty("indicator_type").GetString()));
        var mainTypes = listed.EnumerateArray().SelectMany(i => i.GetProperty("triggers").EnumerateArray())
            .Select(t => t.GetProperty("trigger_config").GetProperty("mainTriggerType").GetString());
        Assert.Equal(new[] { "BBT_WeekDayTrigger", "BBT_DependentTrigger", "BBT_IntervalTrigger" }, mainTypes);
        // Only ok is checked for readiness; the details are ignored.
        Assert.True((await _f.CallAsync("validate_strategy_readiness", new { strategy_id = strategyId })).GetProperty("ok").GetBoolean());

        // The export must turn the stored depend_leg_id back into the spec key. It must also fill
        // the weekday trigger's from_date with the strategy's backtest start date, which the spec
        // never gave that trigger.
        var exported = await AssertRoundTripAsync(strategyId);
        Assert.Equal("short_put", (string)exported["legs"]!.AsArray().Single(l => (string)l!["key"]! == "long_put")!["depend_leg_key"]!);
        Assert.Equal("2023-01-02", (string)exported["triggers"]![0]!["from_date"]!);
    }

    [Fact]
    public async Task ApplyTakesObjectStringAndSiblingFieldsIdempotently()
    {
        // Without strategy.key the key comes from the name and the request id.
        var generated = Data(await ApplyAsync(SmallSpec(null)));
        // The generated key starts with the snake_case form of the name "Small Spec"; the part
        // after it is not checked.
        Assert.StartsWith("small_spec_", generated.GetProperty("id_map").GetProperty("strategy").EnumerateObject().Single().Name);

        var key = NewKey("small");
        // Applied as a JSON string this time, against the object form used elsewhere.
        var first = Data(await ApplyAsync(SmallSpec(key).ToJsonString()));
        var strategyId = first.GetProperty("strategy_id").GetInt64();
        Assert.Equal(8, Count(first, "created"));

        // Spec fields beside spec_json are taken in with a warning; the same spec again writes nothing.
        var spec = SmallSpec(key);
        // spec_json carries only version and strategy, and the other four sections go beside it as
        // sibling arguments. The nodes are cloned because a JsonNode can belong to only one
        // parent.
        var args = new JsonObject { ["spec_json"] = new JsonObject { ["version"] = "1", ["strategy"] = spec["strategy"]!.DeepClone() } };
        foreach (var name in new[] { "leg_groups", "legs", "indicators", "triggers" })
        {
            args[name] = spec[name]!.DeepClone();
        }
        var result = await _f.CallAsync("apply_strategy_spec", args);
        var again = Data(result);
        Assert.Equal(strategyId, again.GetProperty("strategy_id").GetInt64());
        Assert.Equal(0, Count(again, "created") + Count(again, "updated"));
        // Equal id_map text shows that the sibling-field apply resolved every key to the same rows
        // as the string apply.
        Assert.Equal(first.GetProperty("id_map").ToString(), again.GetProperty("id_map").ToString());
        Assert.Contains(result.GetProperty("warnings").EnumerateArray(), w => w.GetString()!.Contains("neben spec_json"));
        Assert.Equal(7, await RowsAsync(strategyId));

        // A spec that still fails preflight is refused with its code and writes nothing.
        var broken = SmallSpec(NewKey("broken"));
        // Percentage (OTM) is a criterion name the schema leaves out. A fresh key is used, so the
        // refusal does not touch the strategy applied above.
        broken["legs"]![0]!["criterion_name"] = "Percentage (OTM)";
        var refused = await ApplyAsync(broken);
        Assert.False(refused.GetProperty("ok").GetBoolean());
        Assert.Equal("SPEC_LEG_CRITERION_NOT_SUPPORTED", refused.GetProperty("error").GetProperty("code").GetString());
    }

    [Fact]
    public async Task MergeUpdatesAndDesiredStateDeletesOnlyWhenAllowed()
    {
        var key = NewKey("merge");
        var created = Data(await ApplyAsync(SmallSpec(key)));
        var strategyId = created.GetProperty("strategy_id").GetInt64();

        // merge: leg a changes, leg b and trigger cond are left out and stay.
        var spec = SmallSpec(key);
        // Puts are stored with a negated criterion, so 0.15 reads back as -0.15 below.
        spec["legs"]![0]!["criterion_value1"] = 0.15;
        // Leaving leg b and trigger cond out of the spec does not remove them under merge. Only
        // leg a counts as updated, and the rows stay at 7.
        spec["legs"]!.AsArray().RemoveAt(1);
        spec["triggers"]!.AsArray().RemoveAt(1);
        var merged = Data(await ApplyAsync(spec));
        Assert.Equal(1, Count(merged, "updated", "legs"));
        Assert.Equal(1, Count(merged, "updated"));
        Assert.Equal(0, Count(merged, "deleted"));
        Assert.Equal(-0.15m, Convert.ToDecimal(await ServerFixture.ScalarAsync(_f.UserConnection,
            "SELECT criterion_value1 FROM strategy_leg WHERE id=@id", ("@id", Id(created, "legs", "a")))));
        Assert.Equal(7, await RowsAsync(strategyId));

        // desired_state would remove b and cond: refused without X-BBT-Allow-Deletes, nothing changes.
        spec["apply_mode"] = "desired_state";
        var refused = await ApplyAsync(spec);
        Assert.False(refused.GetProperty("ok").GetBoolean());
        Assert.Equal("DELETES_NOT_ALLOWED", refused.GetProperty("error").GetProperty("code").GetString());
        // The refusal lists, by spec key, what would go under data.details.would_delete, with one
        // array per kind.
        var wouldDelete = refused.GetProperty("data").GetProperty("details").GetProperty("would_delete");
        Assert.Equal("b", wouldDelete.GetProperty("legs")[0].GetString());
        Assert.Equal("cond", wouldDelete.GetProperty("triggers")[0].GetString());
        Assert.Equal(7, await RowsAsync(strategyId));

        // The client's context_json intent 'create' (beside another field) means desired_state as well.
        var viaContext = spec.DeepClone().AsObject();
        // apply_mode is removed, so only the context intent can switch the apply to desired_state.
        viaContext.Remove("apply_mode");
        var refusedViaContext = await _f.CallAsync("apply_strategy_spec",
            new { spec_json = viaContext, context_json = new { note = "by hand", strategy_apply_intent = "create" } });
        Assert.Equal("DELETES_NOT_ALLOWED", refusedViaContext.GetProperty("error").GetProperty("code").GetString());

        // With X-BBT-Allow-Deletes the same spec deletes b and cond: 7 rows minus 2 leaves 5.
        var deleted = Data(await ApplyAsync(spec, ("X-BBT-Allow-Deletes", "1")));
        Assert.Equal(1, Count(deleted, "deleted", "legs"));
        Assert.Equal(1, Count(deleted, "deleted", "triggers"));
        Assert.Equal(0, Count(deleted, "created") + Count(deleted, "updated"));
        Assert.Equal(5, await RowsAsync(strategyId));

        // A delete option with nothing left to delete needs no permission; with something, it does.
        spec.Remove("apply_mode");
        spec["delete_indicators"] = true;
        // Every indicator is still in the spec here, so delete_indicators has nothing to remove
        // and passes without the header.
        Data(await ApplyAsync(spec));
        // Dropping ema (its condition trigger is already gone) gives the option one row to remove.
        // Without the header the apply fails; with it, 5 - 1 = 4 rows remain.
        spec["indicators"]!.AsArray().RemoveAt(1);
        Assert.False((await ApplyAsync(spec)).GetProperty("ok").GetBoolean());
        Assert.Equal(1, Count(Data(await ApplyAsync(spec, ("X-BBT-Allow-Deletes", "1"))), "deleted", "indicators"));
        Assert.Equal(4, await RowsAsync(strategyId));
    }

    [Fact]
    public async Task TriggersAreWrittenAsTheirToolsWriteThemAndToolBuiltStrategiesExport()
    {
        // Seven triggers of the weekday, date_range, simple, schedule, condition and interval
        // types, each bound to one of four data indicators.
        var spec = JsonNode.Parse("""
            {"version":"1","strategy":{"key":"KEY","name":"All Triggers","backtest_start_date":"2023-01-02","backtest_end_date":"2023-03-31"},
             "leg_groups":[],"legs":[],
             "indicators":[
              {"key":"spx","kind":"data","name":"SPX","data_source":"SPX_MINUTE"},
              {"key":"ema","kind":"data","name":"EMA","data_source":"SPX_EMA","ema_field":"ema_20"},
              {"key":"sma","kind":"data","name":"SMA","data_source":"SPX_SMA","sma_field":"sma_20"},
              {"key":"sec","kind":"data","name":"SEC","data_source":"SPX_SECOND","accuracy_ms":1000}],
             "triggers":[
              {"key":"wk","type":"weekday","indicator_key":"spx","weekday_bitmask":42,"times_of_day":["10:15"],"use_floating":true,"floating_max_attempts":3},
              {"key":"dr","type":"date_range","indicator_key":"ema","from_date":"2023-02-01","to_date":"2023-03-01","times_of_day":"9:35,12:00"},
              {"key":"simple","type":"simple","indicator_key":"sma","timestamps":["2023-02-15 10:00"],"use_closest":true,"allowed_time_span_ms":5000},
              {"key":"every","type":"schedule","schedule":"every_minute","indicator_key":"sec","min_gap_minutes":5,"max_hits_per_day":3},
              {"key":"cond","type":"condition","indicator_key":"ema","dependent_indicator_key":"spx","condition":"LessThan"},
              {"key":"pct","type":"condition","indicator_key":"sma","dependent_indicator_key":"spx","condition":"GreaterThan","compare_to_value":true,"target_value":5,"target_value_unit":"percent"},
              {"key":"ivl","type":"interval","indicator_key":"sec","interval_minutes":3,"inner_trigger_type":"BBT_WeekDayTrigger","inner_trigger_json":"{\"weekDayBitMask\":62}"}]}
            """.Replace("KEY", NewKey("all")))!;
        var applied = Data(await ApplyAsync(spec));

        // The same strategy through the single tools.
        async Task<long> NewId(string tool, object args) => (await _f.CallAsync(tool, args)).GetProperty("id").GetInt64();
        // The tool-built copy is a separate strategy, so its indicator ids differ from those the
        // spec apply assigned.
        var strategyId = await NewId("create_strategy", new { name = "All Triggers", backtest_start_date = "2023-01-02", backtest_end_date = "2023-03-31" });
        var spx = await NewId("create_data_indicator", new { strategy_id = strategyId, name = "SPX", data_source = "SPX_MINUTE" });
        var ema = await NewId("create_data_indicator", new { strategy_id = strategyId, name = "EMA", data_source = "SPX_EMA", ema_field = "ema_20" });
        var sma = await NewId("create_data_indicator", new { strategy_id = strategyId, name = "SMA", data_source = "SPX_SMA", sma_field = "sma_20" });
        var sec = await NewId("create_data_indicator", new { strategy_id = strategyId, name = "SEC", data_source = "SPX_SECOND", accuracy_ms = 1000 });
        var expected = new Dictionary<string, string>();
        // Records the trigger_json returned by each create tool under the key of the matching spec
        // trigger.
        async Task Trigger(string key, string tool, object args) => expected[key] = Data(await _f.CallAsync(tool, args)).GetProperty("trigger_json").GetString()!;
        // The weekday tool gets the backtest dates passed explicitly. The spec trigger gives none
        // and is expected to take the strategy's dates, so the two JSON texts can match.
        await Trigger("wk", "create_weekday_trigger", new { indicator_id = spx, name = "wk", from_date = "2023-01-02", to_date = "2023-03-31", weekday_bitmask = 42, times_of_day = "10:15", use_floating = true, floating_max_attempts = 3 });
        await Trigger("dr", "create_date_range_trigger", new { indicator_id = ema, name = "dr", from_date = "2023-02-01", to_date = "2023-03-01", times_of_day = "9:35,12:00" });
        await Trigger("simple", "create_simple_trigger", new { indicator_id = sma, name = "simple", timestamps = "2023-02-15 10:00", use_closest = true, allowed_time_span_ms = 5000 });
        await Trigger("every", "create_every_minute_when_true_trigger", new { indicator_id = sec, name = "every", min_gap_minutes = 5, max_hits_per_day = 3 });
        await Trigger("cond", "create_condition_trigger", new { indicator_id = ema, dependent_indicator_id = spx, condition = "LessThan", name = "cond" });
        await Trigger("pct", "create_condition_trigger", new { indicator_id = sma, dependent_indicator_id = spx, condition = "GreaterThan", name = "pct", compare_to_value = true, target_value = 5, target_value_unit = "percent" });
        await Trigger("ivl", "create_interval_trigger", new { indicator_id = sec, name = "ivl", interval_minutes = 3, inner_trigger_json = "{\"weekDayBitMask\":62}" });

        // Only the SPX id is swapped before comparing: the condition triggers name their dependent
        // indicator by id, and that id differs between the two strategies.
        var appliedSpx = Id(applied, "indicators", "spx").ToString();
        foreach (var (key, json) in expected)
        {
            var stored = (string)(await ServerFixture.ScalarAsync(_f.UserConnection, "SELECT trigger_json FROM strategy_trigger WHERE id=@id",
                ("@id", Id(applied, "triggers", key))))!;
            Assert.Equal(json.Replace($"IndicatorId\\u0022:{spx}", $"IndicatorId\\u0022:{appliedSpx}").Replace($"IndicatorId\":{spx}", $"IndicatorId\":{appliedSpx}"), stored);
        }

        // The tool-built strategy exports with fallback keys, stored, and its export applies unchanged.
        var exported = await AssertRoundTripAsync(strategyId);
        // Tool-built rows have no spec keys, so export falls back to the kind plus the row id. The
        // next assert shows that this key is also written to spec_key.
        Assert.Equal($"strategy_{strategyId}", (string)exported["strategy"]!["key"]!);
        Assert.Equal($"indicator_{spx}", (string)exported["indicators"]![0]!["key"]!);
        Assert.Equal($"indicator_{spx}", await ServerFixture.ScalarAsync(_f.UserConnection, "SELECT spec_key FROM strategy_indicator WHERE id=@id", ("@id", spx)));
        Assert.Contains(exported["warnings"]!.AsArray(), w => ((string)w!).Contains("Fallback-Keys"));
        // Triggers come grouped by indicator in creation order: spx (wk), ema (dr, cond), sma
        // (simple, pct), sec (every, ivl). every_minute exports as type schedule.
        Assert.Equal(new[] { "weekday", "date_range", "condition", "simple", "condition", "schedule", "interval" },
            exported["triggers"]!.AsArray().Select(t => (string)t!["type"]!));
        // The spec-applied strategy must round-trip as well, keeping its own keys.
        await AssertRoundTripAsync(applied.GetProperty("strategy_id").GetInt64());
    }

    [Fact]
    public async Task ExportOfUnknownStrategyIsNotFound()
    {
        // No strategy is expected to exist with this id.
        var result = await _f.CallAsync("export_strategy_spec", new { strategy_id = 987654321 });
        Assert.Equal("NOT_FOUND", result.GetProperty("error").GetProperty("code").GetString());
    }
}
