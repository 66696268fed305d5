/*
 * Drives the strategy tools over HTTP and checks what they write by reading it back through the
 * user database, the list tools and the two validators. CreateAsync, DbAsync and ErrorCodeAsync
 * wrap the common call shapes, and the Strategy, Indicator, Weekday and Condition helpers fill in
 * fixed arguments. Within a test, ids returned by earlier calls feed later ones, so the steps run
 * in order. The tests share one ServerFixture through the "server" collection, and their queries
 * filter by ids or names they created.
 */
using System.Text.Json;
using Xunit;

namespace DalvaRia.Tests;

/// <summary>
/// Strategy building through the HTTP server: strategies, leg groups, legs, indicators, triggers
/// and the readiness/semantics validators that read them back.
/// </summary>
[Collection("server")]
public class StrategyBuildingTests
{
    private readonly ServerFixture _f;

    public StrategyBuildingTests(ServerFixture f) => _f = f;

    /// <summary>
    /// Fails with the tool name and the full response when ok is false; otherwise returns the id
    /// member, so it suits only tools that answer with a new id.
    /// </summary>
    private async Task<long> CreateAsync(string tool, object args)
    {
        var r = await _f.CallAsync(tool, args);
        Assert.True(r.GetProperty("ok").GetBoolean(), $"{tool}: {r}");
        return r.GetProperty("id").GetInt64();
    }

    private Task<object?> DbAsync(string sql, long id) => ServerFixture.ScalarAsync(_f.UserConnection, sql, ("@id", id));

    /// <summary>
    /// Yields error.code, or null when the response has no error member; the tests check NOT_FOUND
    /// and NO_CHANGES.
    /// </summary>
    private async Task<string?> ErrorCodeAsync(string tool, object args)
    {
        var r = await _f.CallAsync(tool, args);
        return r.TryGetProperty("error", out var e) ? e.GetProperty("code").GetString() : null;
    }

    private Task<long> StrategyAsync(string name) => CreateAsync("create_strategy",
        new { name, backtest_start_date = "2023-01-02", backtest_end_date = "2023-06-30" });

    private Task<long> IndicatorAsync(long strategyId, string name) => CreateAsync("create_data_indicator",
        new { strategy_id = strategyId, name, data_source = "SPX_MINUTE" });

    /// <summary>
    /// The fire type defaults to 3; the semantics test passes 1 to produce a rule violation.
    /// </summary>
    private Task<long> WeekdayAsync(long indicatorId, int fireType = 3) => CreateAsync("create_weekday_trigger",
        new { indicator_id = indicatorId, name = "Mo-Fr", from_date = "2023-01-02", to_date = "2023-06-30",
              weekday_bitmask = 62, times_of_day = "10:15", fire_type = fireType });

    /// <summary>
    /// Attaches a LessThan condition to indicatorId, with dependentId as the dependent indicator;
    /// the fire type defaults to 1.
    /// </summary>
    private Task<long> ConditionAsync(long indicatorId, long dependentId, int fireType = 1) => CreateAsync("create_condition_trigger",
        new { indicator_id = indicatorId, dependent_indicator_id = dependentId, condition = "LessThan", fire_type = fireType });

    /// <summary>
    /// Keeps array order, so readiness 'missing' lists are compared in the order the server returns
    /// them.
    /// </summary>
    private static string[] Strings(JsonElement array) => array.EnumerateArray().Select(e => e.GetString()!).ToArray();

    [Fact]
    public async Task StrategyIsBuiltStepByStepAndReadBack()
    {
        var sid = await CreateAsync("create_strategy", new { name = "Iron Condor", symbol = "spy", backtest_start_date = "2023-01-02", backtest_end_date = "2023-06-30" });
        // Single fails unless the new id appears exactly once; the lower-case symbol "spy" comes
        // back as "SPY".
        var listed = (await _f.CallAsync("list_strategies")).GetProperty("items").GetProperty("strategies")
            .EnumerateArray().Single(s => s.GetProperty("id").GetInt64() == sid);
        Assert.Equal("SPY", listed.GetProperty("symbol").GetString());
        Assert.True(listed.GetProperty("has_settings").GetBoolean());

        var gid = await CreateAsync("create_leg_group", new { strategy_id = sid, name = "IC", min_dte_days = 0, max_dte_days = 1, stop_loss_pct = 2.0 });
        // The quick tools take a positive delta or offset; the sign stored for each is checked
        // below.
        var shortPut = await CreateAsync("quick_sell_put", new { group_id = gid, delta = 0.10, stop_loss_pct = 1.5 });
        var longPut = await CreateAsync("quick_protective_put", new { group_id = gid, short_put_leg_id = shortPut, offset_points = 50 });
        var shortCall = await CreateAsync("quick_sell_call", new { group_id = gid, delta = 0.12 });
        var longCall = await CreateAsync("quick_protective_call", new { group_id = gid, short_call_leg_id = shortCall, offset_points = 50 });
        var buyPut = await CreateAsync("quick_buy_put", new { group_id = gid, delta = 0.05 });
        var buyCall = await CreateAsync("quick_buy_call", new { group_id = gid, delta = 0.05 });
        // The lower-case option type "p" is stored as "P", and Premium Range uses both criterion
        // values.
        var range = await CreateAsync("create_leg", new { group_id = gid, execution_type = "Sell", option_type = "p", criterion_name = "Premium Range", criterion_value1 = 1.0, criterion_value2 = 2.0, highest_in_range = false });

        // A put's value is stored negative, a call's positive; leg-to-leg legs point at their reference leg.
        Assert.Equal(-0.10m, await DbAsync("SELECT criterion_value1 FROM strategy_leg WHERE id=@id", shortPut));
        Assert.Equal(1.5m, await DbAsync("SELECT stop_loss_pct FROM strategy_leg WHERE id=@id", shortPut));
        Assert.Equal(-50m, await DbAsync("SELECT criterion_value1 FROM strategy_leg WHERE id=@id", longPut));
        Assert.Equal(shortPut, await DbAsync("SELECT depend_leg_id FROM strategy_leg WHERE id=@id", longPut));
        Assert.Equal(50m, await DbAsync("SELECT criterion_value1 FROM strategy_leg WHERE id=@id", longCall));
        Assert.Equal(shortCall, await DbAsync("SELECT depend_leg_id FROM strategy_leg WHERE id=@id", longCall));
        Assert.Equal(-0.05m, await DbAsync("SELECT criterion_value1 FROM strategy_leg WHERE id=@id", buyPut));
        Assert.Equal("Buy", await DbAsync("SELECT execution_type FROM strategy_leg WHERE id=@id", buyCall));
        Assert.Equal("P", await DbAsync("SELECT option_type FROM strategy_leg WHERE id=@id", range));
        Assert.Equal(false, await DbAsync("SELECT highest_in_range FROM strategy_leg WHERE id=@id", range));

        var legs = (await _f.CallAsync("list_legs", new { group_id = gid })).GetProperty("items").GetProperty("legs");
        // Legs come back in creation order: index 1 is the protective put and index 6 the Premium
        // Range leg.
        Assert.Equal(7, legs.GetArrayLength());
        Assert.Equal(shortPut, legs[1].GetProperty("DependLegId").GetInt64());
        Assert.Equal(2.0m, legs[6].GetProperty("value2").GetDecimal());
        // This tool answers with PascalCase members (Groups, MaxDteDays, Legs), and GetProperty
        // matches names case-sensitively.
        var groups = (await _f.CallAsync("list_leg_groups", new { strategy_id = sid })).GetProperty("items").GetProperty("Groups");
        Assert.Equal(1, groups[0].GetProperty("MaxDteDays").GetInt32());
        Assert.Equal(7, groups[0].GetProperty("Legs").GetArrayLength());

        var spx = await IndicatorAsync(sid, "SPX");
        var ema = await CreateAsync("create_data_indicator", new { strategy_id = sid, name = "EMA20", data_source = "SPX_EMA", ema_field = "ema_20", accuracy_ms = 30000 });
        // Compared as an exact string, so key order and spacing matter; accuracy_ms is not in
        // config_json and is read from the indicator list instead.
        Assert.Equal("{\"data_source\":\"SPX_EMA\",\"ema_field\":\"ema_20\"}", await DbAsync("SELECT config_json FROM strategy_indicator WHERE id=@id", ema));
        // SPX gets five triggers (weekday, date range, simple, interval, every-minute) and EMA20
        // gets the one condition trigger that depends on SPX.
        await WeekdayAsync(spx);
        await ConditionAsync(ema, spx);
        await CreateAsync("create_date_range_trigger", new { indicator_id = spx, name = "DR", from_date = "2023-01-02", to_date = "2023-02-01", times_of_day = "9:35" });
        await CreateAsync("create_simple_trigger", new { indicator_id = spx, name = "Once", timestamps = "2023-03-15 10:00" });
        await CreateAsync("create_interval_trigger", new { indicator_id = spx, name = "Every 5", interval_minutes = 5, inner_trigger_type = "BBT_WeekDayTrigger", inner_trigger_json = new { weekDayBitMask = 62 } });
        await CreateAsync("create_every_minute_when_true_trigger", new { indicator_id = spx, name = "Every minute", max_hits_per_day = 2 });

        // Both list tools must return the same shape: SPX first with its five triggers, then
        // EMA20.
        foreach (var tool in new[] { "list_indicators_and_triggers", "list_indicators" })
        {
            var inds = (await _f.CallAsync(tool, new { strategy_id = sid })).GetProperty("items").GetProperty("indicators");
            Assert.Equal(2, inds.GetArrayLength());
            Assert.Equal(30000, inds[1].GetProperty("accuracy_ms").GetInt32());
            Assert.Equal("DataIndicator", inds[1].GetProperty("indicator_kind").GetString());
            var trigs = inds[0].GetProperty("triggers");
            Assert.Equal(5, trigs.GetArrayLength());
            Assert.Equal("BBT_WeekDayTrigger", trigs[0].GetProperty("trigger_config").GetProperty("mainTriggerType").GetString());
        }

        // The weekday trigger and both interval triggers (inner weekday / date-time range) count as time triggers.
        var ready = await _f.CallAsync("validate_strategy_readiness", new { strategy_id = sid });
        Assert.True(ready.GetProperty("ok").GetBoolean(), ready.ToString());
        // Of the six triggers created, five count as time triggers and one as a condition trigger:
        // 5 + 1 = 6.
        Assert.Equal(5, ready.GetProperty("stats").GetProperty("timeTriggers").GetInt32());
        Assert.Equal(1, ready.GetProperty("stats").GetProperty("conditionTriggers").GetInt32());

        var semantics = await _f.CallAsync("validate_strategy_semantics", new { strategy_id = sid });
        Assert.True(semantics.GetProperty("ok").GetBoolean(), semantics.ToString());
        Assert.Equal(7, semantics.GetProperty("stats").GetProperty("legs").GetInt32());

        // The checks match fixed fragments of the rendered text, so any change to its labels or
        // number formatting breaks them.
        var details = (await _f.CallAsync("show_strategy_details", new { strategy_id = sid })).GetProperty("items").GetProperty("details").GetString()!;
        Assert.Contains("=== Strategie: Iron Condor", details);
        Assert.Contains("DTE: 0 - 1 Tage", details);
        // The long put's stored -50 appears in the text with its sign.
        Assert.Contains($"Leg {longPut}: Buy Put, Leg to Leg Strike Offset=-50", details);
        Assert.Contains("Indikator 'EMA20'", details);
        Assert.Contains("Trigger 'Every minute'", details);
    }

    [Fact]
    public async Task UpdatesChangeOnlyWhatIsGivenAndClearFlagsEmptyColumns()
    {
        var sid = await StrategyAsync("Updates");
        var upd = await _f.CallAsync("update_strategy", new { strategy_id = sid, name = "Updated", trade_fee = 2.5 });
        Assert.True(upd.GetProperty("ok").GetBoolean(), upd.ToString());
        Assert.Equal("Updated", await DbAsync("SELECT name FROM strategy WHERE id=@id", sid));
        // trade_fee is stored inside config_json; backtestStartDate, set at creation, is still
        // there, so the update merges into the existing config.
        var config = JsonDocument.Parse((string)(await DbAsync("SELECT config_json FROM strategy WHERE id=@id", sid))!).RootElement;
        Assert.Equal(2.5m, config.GetProperty("trade_fee").GetDecimal());
        Assert.Equal("2023-01-02", config.GetProperty("backtestStartDate").GetString());
        // A call that names only the id changes nothing and returns NO_CHANGES.
        Assert.Equal("NO_CHANGES", await ErrorCodeAsync("update_strategy", new { strategy_id = sid }));

        // Every optional column is set here, so the following updates can show which ones change
        // and which stay.
        var gid = await CreateAsync("create_leg_group", new { strategy_id = sid, name = "G", min_dte_days = 0, max_dte_days = 7,
            stop_loss_pct = 2.0, take_profit_pct = 0.5, stop_loss_use_high = true, early_exit_ms = 57600000, slippage = 0.05 });
        // A clear flag wins over a value given for the same column; clear_stop_loss_use_high resets to false.
        upd = await _f.CallAsync("update_leg_group", new { group_id = gid, min_dte_days = 3, clear_max_dte = true, stop_loss_pct = 9.0,
            clear_stop_loss = true, stop_loss_use_high = true, clear_stop_loss_use_high = true, dsl_exit_json = "{\"x\":1}" });
        Assert.True(upd.GetProperty("ok").GetBoolean(), upd.ToString());
        const string groupRow = "SELECT CONCAT_WS('|', name, IFNULL(min_dte_days,'null'), IFNULL(max_dte_days,'null'), IFNULL(stop_loss_pct,'null'), " +
                                "IFNULL(take_profit_pct,'null'), stop_loss_use_high, IFNULL(early_exit_ms,'null'), IFNULL(slippage,'null'), " +
                                "IFNULL(dsl_exit_json,'null')) FROM strategy_leg_group WHERE id=@id";
        // Traced: name stays G; min_dte becomes 3; max_dte is cleared; stop_loss is null despite
        // 9.0 because the clear flag wins; take_profit stays 0.500000; stop_loss_use_high is 0
        // despite true; early_exit and slippage stay; dsl_exit_json is set. Decimals print with
        // six places.
        Assert.Equal("G|3|null|null|0.500000|0|57600000|0.050000|{\"x\":1}", await DbAsync(groupRow, gid));
        await _f.CallAsync("update_leg_group", new { group_id = gid, name = "G2", clear_min_dte = true, clear_take_profit = true, clear_early_exit = true,
            clear_slippage = true, clear_dsl_exit_json = true });
        // After the second update every nullable column is null, while stop_loss_use_high stays 0.
        Assert.Equal("G2|null|null|null|null|0|null|null|null", await DbAsync(groupRow, gid));
        Assert.Equal("NO_CHANGES", await ErrorCodeAsync("update_leg_group", new { group_id = gid }));
        // An unknown group id with a real change also gets NO_CHANGES here, whereas delete and
        // update_strategy answer NOT_FOUND for ids that are gone.
        Assert.Equal("NO_CHANGES", await ErrorCodeAsync("update_leg_group", new { group_id = 999_999_999, name = "x" }));

        var ref1 = await CreateAsync("quick_sell_put", new { group_id = gid, delta = 0.1 });
        // A Buy put with a positive Leg to Leg offset of 50 that refers to ref1.
        var leg = await CreateAsync("create_leg", new { group_id = gid, execution_type = "Buy", option_type = "P", criterion_name = "Leg to Leg Strike Offset",
            criterion_value1 = 50, depend_leg_id = ref1, stop_loss_pct = 1.5, take_profit_pct = 0.5, stop_loss_use_high = true, slippage = 0.1 });
        upd = await _f.CallAsync("update_leg", new { leg_id = leg, criterion_value1 = -60, clear_depend_leg = true, take_profit_pct = 0.8, clear_take_profit = true,
            clear_slippage = true, clear_stop_loss_use_high = true, dsl_exit_json = "{}" });
        Assert.True(upd.GetProperty("ok").GetBoolean(), upd.ToString());
        const string legRow = "SELECT CONCAT_WS('|', execution_type, criterion_value1, IFNULL(depend_leg_id,'null'), IFNULL(stop_loss_pct,'null'), " +
                              "IFNULL(take_profit_pct,'null'), stop_loss_use_high, IFNULL(slippage,'null'), IFNULL(dsl_exit_json,'null')) FROM strategy_leg WHERE id=@id";
        // Traced: execution_type stays Buy; criterion_value1 is stored as the given -60;
        // depend_leg_id is cleared; stop_loss stays 1.500000; take_profit is null because the
        // clear flag beats 0.8; stop_loss_use_high is 0; slippage is cleared; dsl_exit_json is
        // "{}".
        Assert.Equal("Buy|-60.000000|null|1.500000|null|0|null|{}", await DbAsync(legRow, leg));
        await _f.CallAsync("update_leg", new { leg_id = leg, execution_type = "Sell", depend_leg_id = ref1, clear_stop_loss = true, clear_dsl_exit_json = true });
        // Giving depend_leg_id again restores the reference; stop_loss and dsl_exit_json are
        // cleared, and the earlier values stay.
        Assert.Equal($"Sell|-60.000000|{ref1}|null|null|0|null|null", await DbAsync(legRow, leg));
        // A put's new Delta is stored negative, as create_leg stores it.
        await _f.CallAsync("update_leg", new { leg_id = ref1, criterion_value1 = 0.15 });
        Assert.Equal(-0.15m, Convert.ToDecimal(await DbAsync("SELECT criterion_value1 FROM strategy_leg WHERE id=@id", ref1)));
        Assert.Equal("NO_CHANGES", await ErrorCodeAsync("update_leg", new { leg_id = leg }));
        // The unknown leg id gives NO_CHANGES, the same rule as for groups.
        Assert.Equal("NO_CHANGES", await ErrorCodeAsync("update_leg", new { leg_id = 999_999_999, slippage = 1 }));

        var ind = await IndicatorAsync(sid, "I");
        await _f.CallAsync("update_indicator", new { indicator_id = ind, accuracy_ms = 1000 });
        Assert.Equal("I|1000", await DbAsync("SELECT CONCAT_WS('|', name, accuracy_ms) FROM strategy_indicator WHERE id=@id", ind));
        Assert.Equal("NO_CHANGES", await ErrorCodeAsync("update_indicator", new { indicator_id = ind }));
        Assert.Equal("NO_CHANGES", await ErrorCodeAsync("update_indicator", new { indicator_id = 999_999_999, name = "x" }));

        var trig = await WeekdayAsync(ind);
        await _f.CallAsync("update_trigger", new { trigger_id = trig, name = "Renamed" });
        Assert.Equal("Renamed", await DbAsync("SELECT trigger_name FROM strategy_trigger WHERE id=@id", trig));
        // A rename leaves the trigger_json written by the weekday tool in place.
        Assert.Contains("WeekDay", (string)(await DbAsync("SELECT trigger_json FROM strategy_trigger WHERE id=@id", trig))!);
        await _f.CallAsync("update_trigger", new { trigger_id = trig, trigger_json = "{\"fireType\":3}" });
        // The given trigger_json replaces the stored JSON as a whole and is stored exactly as
        // sent.
        Assert.Equal("{\"fireType\":3}", await DbAsync("SELECT trigger_json FROM strategy_trigger WHERE id=@id", trig));
        Assert.Equal("NO_CHANGES", await ErrorCodeAsync("update_trigger", new { trigger_id = trig }));
        Assert.Equal("NO_CHANGES", await ErrorCodeAsync("update_trigger", new { trigger_id = 999_999_999, name = "x" }));
    }

    [Fact]
    public async Task DeletesCascadeAndUnknownIdsAreNotFound()
    {
        var sid = await StrategyAsync("Deletes");
        // Layout: g1 holds l1 and l2, g2 holds one call leg, i1 has t1 plus a second weekday
        // trigger, and i2 has one trigger.
        var g1 = await CreateAsync("create_leg_group", new { strategy_id = sid, name = "G1" });
        var g2 = await CreateAsync("create_leg_group", new { strategy_id = sid, name = "G2" });
        var l1 = await CreateAsync("quick_sell_put", new { group_id = g1, delta = 0.1 });
        var l2 = await CreateAsync("quick_sell_call", new { group_id = g1, delta = 0.1 });
        await CreateAsync("quick_sell_call", new { group_id = g2, delta = 0.1 });
        var i1 = await IndicatorAsync(sid, "I1");
        var i2 = await IndicatorAsync(sid, "I2");
        var t1 = await WeekdayAsync(i1);
        await WeekdayAsync(i1);
        await WeekdayAsync(i2);

        // Table and column names are put into the SQL text, and only the id is bound as a
        // parameter.
        Task<object?> Count(string table, string parent, long id) => DbAsync($"SELECT COUNT(*) FROM {table} WHERE {parent}=@id", id);

        Assert.True((await _f.CallAsync("delete_trigger", new { trigger_id = t1 })).GetProperty("ok").GetBoolean());
        // Deleting t1 leaves the second trigger on i1.
        Assert.Equal(1L, await Count("strategy_trigger", "indicator_id", i1));
        Assert.True((await _f.CallAsync("delete_indicator", new { indicator_id = i1 })).GetProperty("ok").GetBoolean());
        // Deleting the indicator also removes the trigger it still had.
        Assert.Equal(0L, await Count("strategy_trigger", "indicator_id", i1));
        Assert.True((await _f.CallAsync("delete_leg", new { leg_id = l1 })).GetProperty("ok").GetBoolean());
        Assert.Equal(1L, await Count("strategy_leg", "group_id", g1));
        Assert.True((await _f.CallAsync("delete_leg_group", new { group_id = g1 })).GetProperty("ok").GetBoolean());
        // Deleting g1 removes its remaining leg l2, while g2's leg is untouched.
        Assert.Equal(0L, await Count("strategy_leg", "group_id", g1));
        Assert.Equal(1L, await Count("strategy_leg", "group_id", g2));

        // Deleting the strategy removes its groups, g2's leg, its indicators and i2's trigger.
        Assert.True((await _f.CallAsync("delete_strategy", new { strategy_id = sid })).GetProperty("ok").GetBoolean());
        Assert.Equal(0L, await Count("strategy_leg_group", "strategy_id", sid));
        Assert.Equal(0L, await Count("strategy_leg", "group_id", g2));
        Assert.Equal(0L, await Count("strategy_indicator", "strategy_id", sid));
        Assert.Equal(0L, await Count("strategy_trigger", "indicator_id", i2));

        // Once the rows are gone, deletes, updates, detail views and trigger creation on them
        // answer NOT_FOUND.
        Assert.Equal("NOT_FOUND", await ErrorCodeAsync("delete_trigger", new { trigger_id = t1 }));
        Assert.Equal("NOT_FOUND", await ErrorCodeAsync("delete_indicator", new { indicator_id = i2 }));
        Assert.Equal("NOT_FOUND", await ErrorCodeAsync("delete_leg", new { leg_id = l2 }));
        Assert.Equal("NOT_FOUND", await ErrorCodeAsync("delete_leg_group", new { group_id = g2 }));
        Assert.Equal("NOT_FOUND", await ErrorCodeAsync("delete_strategy", new { strategy_id = sid }));
        Assert.Equal("NOT_FOUND", await ErrorCodeAsync("update_strategy", new { strategy_id = sid, name = "x" }));
        Assert.Equal("NOT_FOUND", await ErrorCodeAsync("show_strategy_details", new { strategy_id = sid }));
        Assert.Equal("NOT_FOUND", await ErrorCodeAsync("create_every_minute_when_true_trigger", new { indicator_id = i2, name = "x" }));
        // Listing groups of a deleted strategy returns an empty list, not NOT_FOUND.
        Assert.Equal(0, (await _f.CallAsync("list_leg_groups", new { strategy_id = sid })).GetProperty("items").GetProperty("Groups").GetArrayLength());
    }

    [Fact]
    public async Task ReadinessReportsWhatIsMissing()
    {
        var sid = await StrategyAsync("Readiness");
        // Re-queries readiness on each call, so it reflects every row added since.
        async Task<string[]> Missing() => Strings((await _f.CallAsync("validate_strategy_readiness", new { strategy_id = sid })).GetProperty("missing"));

        // A strategy without indicators reports NO_INDICATORS alone.
        Assert.Equal(new[] { "NO_INDICATORS" }, await Missing());

        var host = await IndicatorAsync(sid, "Host");
        var cond = await IndicatorAsync(sid, "Cond");
        await ConditionAsync(cond, host);
        var r = await _f.CallAsync("validate_strategy_readiness", new { strategy_id = sid });
        // Host has no trigger of its own and no time trigger exists yet, so both codes appear in
        // this order and host is listed by id.
        Assert.Equal(new[] { "INDICATORS_WITHOUT_TRIGGERS", "NO_TIME_TRIGGER" }, Strings(r.GetProperty("missing")));
        Assert.Equal(host, r.GetProperty("details").GetProperty("indicatorsWithoutTriggers")[0].GetInt64());

        // An interval trigger counts by its inner trigger: a dependent inner is a condition, not a time trigger.
        await CreateAsync("create_interval_trigger", new { indicator_id = host, name = "Iv dep", interval_minutes = 3, inner_trigger_type = "BBT_DependentTrigger" });
        // The interval trigger gives host a trigger, so only NO_TIME_TRIGGER remains, and
        // conditionTriggers rises from 1 to 2.
        r = await _f.CallAsync("validate_strategy_readiness", new { strategy_id = sid });
        Assert.Equal(new[] { "NO_TIME_TRIGGER" }, Strings(r.GetProperty("missing")));
        Assert.Equal(2, r.GetProperty("stats").GetProperty("conditionTriggers").GetInt32());

        await CreateAsync("create_interval_trigger", new { indicator_id = host, name = "Iv date range", interval_minutes = 3, inner_trigger_type = "BBT_DateRangeTrigger" });
        // An inner date range trigger counts as a time trigger, which empties the list.
        Assert.Empty(await Missing());
    }

    [Fact]
    public async Task SemanticsReportsRuleViolations()
    {
        var sid = await StrategyAsync("Semantics");
        // A group with no legs, expected to give LEGGROUP_EMPTY.
        var empty = await CreateAsync("create_leg_group", new { strategy_id = sid, name = "Empty" });
        var g = await CreateAsync("create_leg_group", new { strategy_id = sid, name = "Spread" });
        var shortPut = await CreateAsync("quick_sell_put", new { group_id = g, delta = 0.1 });
        var longPut = await CreateAsync("quick_protective_put", new { group_id = g, short_put_leg_id = shortPut, offset_points = 25 });
        // Clearing the reference leaves a Leg to Leg leg without its depend leg.
        await _f.CallAsync("update_leg", new { leg_id = longPut, clear_depend_leg = true });

        var sched = await IndicatorAsync(sid, "Schedule");
        var noSched = await IndicatorAsync(sid, "NoSchedule");
        var val = await IndicatorAsync(sid, "Value");
        // The weekday trigger with fire type 1 is expected to give SCHEDULE_TRIGGER_NOT_CAN, and
        // the condition with fire type 3 below gives CONDITION_TRIGGER_NOT_MUST.
        var weekday = await WeekdayAsync(sched, fireType: 1);
        var notMust = await ConditionAsync(val, sched, fireType: 3);
        // NoSchedule has no schedule trigger, so this condition's dependent lacks one.
        var noTimestamps = await ConditionAsync(val, noSched);
        // These three start as valid conditions; SetMain below rewrites their JSON to break one
        // rule each.
        var noDependent = await ConditionAsync(val, sched);
        var missingValue = await ConditionAsync(val, sched);
        var strayValue = await ConditionAsync(val, sched);

        // Replaces the whole trigger_json with fire type 1, a dependent main trigger and the given
        // inner JSON string.
        Task SetMain(long triggerId, string mainJson) => _f.CallAsync("update_trigger", new { trigger_id = triggerId,
            trigger_json = JsonSerializer.Serialize(new { fireType = 1, mainTriggerType = "BBT_DependentTrigger", mainTriggerJson = mainJson }) });
        await SetMain(noDependent, "{\"condition\":\"LessThan\"}");
        await SetMain(missingValue, $"{{\"dependentIndicatorId\":{sched},\"compareTo\":\"value\"}}");
        await SetMain(strayValue, $"{{\"dependentIndicatorId\":{sched},\"value\":5}}");

        var r = await _f.CallAsync("validate_strategy_semantics", new { strategy_id = sid });
        Assert.False(r.GetProperty("ok").GetBoolean());
        // Each violation becomes rule:id, taking triggerId, else legId, else legGroupId; both
        // lists are sorted, so the order is not compared.
        var found = r.GetProperty("violations").EnumerateArray().Select(v => v.GetProperty("rule").GetString() + ":" +
            (v.TryGetProperty("triggerId", out var t) ? t.GetInt64() : v.TryGetProperty("legId", out var l) ? l.GetInt64() : v.GetProperty("legGroupId").GetInt64()))
            .OrderBy(s => s).ToArray();
        var expected = new[]
        {
            $"LEGGROUP_EMPTY:{empty}",
            $"LEG_LEG_TO_LEG_MISSING_DEPEND_LEG:{longPut}",
            $"SCHEDULE_TRIGGER_NOT_CAN:{weekday}",
            $"CONDITION_TRIGGER_NOT_MUST:{notMust}",
            $"DEPENDENT_HAS_NO_SCHEDULE_TRIGGER:{noTimestamps}",
            $"CONDITION_TRIGGER_MISSING_DEPENDENT:{noDependent}",
            $"CONDITION_TRIGGER_COMPARE_TO_VALUE_MISSING_VALUE:{missingValue}",
            $"CONDITION_TRIGGER_HAS_VALUE_BUT_NOT_COMPARE_TO_VALUE:{strayValue}",
        }.OrderBy(s => s).ToArray();
        // Exact equality, so any extra violation fails the test.
        Assert.Equal(expected, found);
        Assert.Equal(2, r.GetProperty("stats").GetProperty("legGroups").GetInt32());
        // All five condition triggers on Value are counted, the broken ones included.
        Assert.Equal(5, r.GetProperty("stats").GetProperty("conditionTriggers").GetInt32());
    }

    [Fact]
    public async Task UserIdHeaderRunsAgainstTheUsersSchema()
    {
        // A random eight-character suffix keeps the schema name from clashing with earlier runs.
        var otherSchema = "User_o" + Guid.NewGuid().ToString("N")[..8];
        var otherConnection = ServerFixture.RootConnection + "Database=" + otherSchema + ";";
        await ServerFixture.ExecAsync(ServerFixture.RootConnection, $"CREATE DATABASE `{otherSchema}`");
        try
        {
            // Creates the user tables in the new schema from the repository's schema script.
            await ServerFixture.ExecAsync(otherConnection, File.ReadAllText(Path.Combine(ServerFixture.RepoRoot, "db", "user_schema.sql")));
            // A second server whose default connection points at the new schema.
            var server = await _f.StartServerAsync(("BBT_DB_CONNECTION", otherConnection));

            var name = "Header " + Guid.NewGuid().ToString("N")[..8];
            var body = JsonSerializer.Serialize(new { name = "create_strategy", arguments = new { name } });
            // With the user id and API key headers the tool writes to the fixture user's schema,
            // which is checked next through UserConnection.
            var (status, resp) = await ServerFixture.PostRawAsync(server, body, ("X-BBT-UserId", _f.UserId.ToString()), ("X-BBT-ApiKey", ServerFixture.ApiKey));
            Assert.Equal(System.Net.HttpStatusCode.OK, status);
            // resultText carries the tool's JSON as a string, so it is parsed a second time.
            var id = JsonDocument.Parse(resp.GetProperty("resultText").GetString()!).RootElement.GetProperty("id").GetInt64();

            Assert.Equal(name, await DbAsync("SELECT name FROM strategy WHERE id=@id", id));
            Assert.Equal(0L, await ServerFixture.ScalarAsync(otherConnection, "SELECT COUNT(*) FROM strategy"));

            // Without the header the same server writes to its default schema.
            await ServerFixture.PostRawAsync(server, body);
            // The same body, sent without headers, now adds one row with that name to the new
            // schema.
            Assert.Equal(1L, await ServerFixture.ScalarAsync(otherConnection, "SELECT COUNT(*) FROM strategy WHERE name=@n", ("@n", name)));
        }
        finally
        {
            // Drops the schema even when an assertion above fails.
            await ServerFixture.ExecAsync(ServerFixture.RootConnection, $"DROP DATABASE IF EXISTS `{otherSchema}`");
        }
    }
}
