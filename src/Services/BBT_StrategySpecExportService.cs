/*
 * Builds a JSON export of one strategy from the database: its name, symbol and settings, its leg
 * groups with their legs, and its indicators with their triggers. Before building, it loads the
 * spec keys for the strategy and for each kind in BBT_StrategySpecApplyService.Kinds. Entities
 * without a key get a fallback key, which is written back, so every cross-reference (group_key,
 * depend_leg_key, indicator_key) is resolved through one lookup. Optional values are added only
 * when non-null, through Set and Copy. Triggers are translated back from their stored
 * UniversalTrigger JSON; a trigger that cannot be read is left out and reported in warnings.
 */
using System.Globalization;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using DalvaRia.Tools;
using DalvaRia.Triggers;

namespace DalvaRia.Services;

/// <summary>
/// export_strategy_spec: a strategy as spec v1 that apply_strategy_spec takes back unchanged. The
/// result is the spec itself with the tool result's root ok and warnings beside it (the parser
/// ignores both). Entities without key get the fallback key &lt;kind&gt;_&lt;id&gt;, stored in spec_key.
/// </summary>
public class BBT_StrategySpecExportService
{
    private static readonly JsonSerializerOptions _json = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    // Strategy settings: spec name and config_json name.
    private static readonly (string Spec, string Config)[] StrategySettings =
        new[] { ("backtest_start_date", "backtestStartDate"), ("backtest_end_date", "backtestEndDate"), ("trade_fee", "trade_fee"),
                ("use_margin", "use_margin"), ("record_timeseries", "record_timeseries") }
            .Concat(BBT_StrategySpecApplyService.ExtraStrategySettings.Select(s => (s, s))).ToArray();

    private readonly BBT_DatabaseService _db;

    public BBT_StrategySpecExportService(BBT_DatabaseService db)
    {
        _db = db;
    }

    public async Task<string> ExportAsync(long strategyId)
    {
        // A missing strategy ends the export with a NOT_FOUND error result, before any key is
        // written.
        var strategy = await _db.GetStrategyByIdAsync(strategyId);
        if (strategy == null)
        {
            return BBT_ToolResult.Error("NOT_FOUND", $"Strategie mit ID {strategyId} nicht gefunden.", new { strategy_id = strategyId });
        }

        var warnings = new JsonArray();
        // Holds, for each kind, a map from entity id to spec key; "strategy" is loaded first, then
        // each kind of the apply service.
        var keys = new Dictionary<string, Dictionary<long, string>>();
        var assigned = 0;
        foreach (var kind in new[] { "strategy" }.Concat(BBT_StrategySpecApplyService.Kinds.Select(k => k.Kind)))
        {
            keys[kind] = new();
            foreach (var (id, key) in await _db.ListSpecKeysAsync(strategyId, kind))
            {
                // Example: leg 17 without a stored key becomes "leg_17" and is saved through
                // SetSpecKeyAsync, so the export writes to the database even though it only reads
                // the strategy otherwise.
                keys[kind][id] = key ?? $"{kind}_{id}";
                if (key == null)
                {
                    await _db.SetSpecKeyAsync(kind, id, keys[kind][id]);
                    assigned++;
                }
            }
        }
        if (assigned > 0)
        {
            warnings.Add($"{assigned} Entities ohne Key haben Fallback-Keys (<kind>_<id>) bekommen; sie sind gespeichert, spätere Applies finden sie.");
        }
        // Ids that ListSpecKeysAsync did not return get the same <kind>_<id> form here, but they
        // are not stored.
        string KeyOf(string kind, long id) => keys[kind].TryGetValue(id, out var key) ? key : $"{kind}_{id}";

        // A missing or unparsable config yields an empty object, so every strategy setting is
        // simply left out.
        var config = ParseObject(strategy.ConfigJson) ?? new JsonObject();
        var strategyObj = new JsonObject { ["key"] = KeyOf("strategy", strategyId), ["name"] = strategy.Name, ["symbol"] = strategy.OptionSymbol };
        // Each setting is copied only if present, renamed from its config name to its spec name,
        // e.g. backtestStartDate to backtest_start_date.
        foreach (var (spec, cfg) in StrategySettings)
        {
            Copy(config, cfg, strategyObj, spec);
        }

        var legGroups = new JsonArray();
        var legs = new JsonArray();
        foreach (var g in await _db.ListLegGroupsAsync(strategyId))
        {
            var groupKey = KeyOf("leg_group", g.Id);
            var legGroup = new JsonObject { ["key"] = groupKey, ["name"] = g.Name, ["quantity"] = g.Quantity, ["contracts_factor"] = g.ContractsFactor };
            Set(legGroup, "min_dte_days", g.MinDteDays);
            Set(legGroup, "max_dte_days", g.MaxDteDays);
            Set(legGroup, "stop_loss_pct", Plain(g.StopLossPct));
            Set(legGroup, "take_profit_pct", Plain(g.TakeProfitPct));
            // Unlike the optional fields, stop_loss_use_high is always written, false included.
            legGroup["stop_loss_use_high"] = g.StopLossUseHigh;
            Set(legGroup, "early_exit_ms", g.EarlyExitMs);
            Set(legGroup, "slippage", Plain(g.Slippage));
            // Only an object survives ParseObject, so invalid or non-object exit JSON is dropped
            // instead of failing the export.
            Set(legGroup, "dsl_exit_json", ParseObject(g.DslExitJson));
            legGroups.Add(legGroup);

            foreach (var l in await _db.ListLegsAsync(g.Id))
            {
                var leg = new JsonObject
                {
                    ["key"] = KeyOf("leg", l.Id),
                    ["group_key"] = groupKey,
                    ["execution_type"] = l.ExecutionType,
                    ["option_type"] = l.OptionType,
                    ["criterion_name"] = l.CriterionName,
                    ["criterion_value1"] = Plain(l.CriterionValue1),
                    ["criterion_value2"] = Plain(l.CriterionValue2),
                    ["highest_in_range"] = l.HighestInRange
                };
                // The dependency is written as the other leg's key rather than its id, resolved by
                // KeyOf like every other reference.
                Set(leg, "depend_leg_key", l.DependLegId is long dependId ? KeyOf("leg", dependId) : null);
                Set(leg, "stop_loss_pct", Plain(l.StopLossPct));
                Set(leg, "take_profit_pct", Plain(l.TakeProfitPct));
                leg["stop_loss_use_high"] = l.StopLossUseHigh;
                Set(leg, "slippage", Plain(l.Slippage));
                Set(leg, "dsl_exit_json", ParseObject(l.DslExitJson));
                legs.Add(leg);
            }
        }

        var indicators = new JsonArray();
        var triggers = new JsonArray();
        foreach (var i in await _db.ListIndicatorsAsync(strategyId))
        {
            var indicatorKey = KeyOf("indicator", i.Id);
            // A BBT_DslIndicator exports its whole config as dsl_json; any other type is a data
            // indicator, and only four config fields are copied.
            var isDsl = i.Type == "BBT_DslIndicator";
            var indicator = new JsonObject { ["key"] = indicatorKey, ["kind"] = isDsl ? "dsl" : "data", ["name"] = i.Name };
            Set(indicator, "accuracy_ms", i.AccuracyMs);
            var indicatorConfig = ParseObject(i.ConfigJson) ?? new JsonObject();
            if (isDsl)
            {
                indicator["dsl_json"] = indicatorConfig;
            }
            else
            {
                foreach (var field in new[] { "data_source", "ema_field", "sma_field", "event_typ_id" })
                {
                    Copy(indicatorConfig, field, indicator, field);
                }
            }
            indicators.Add(indicator);

            foreach (var t in await _db.ListTriggersAsync(i.Id))
            {
                // Setting type to null first keeps it in second place in the output, because
                // TryReadTrigger later replaces the value without moving the property.
                var trigger = new JsonObject { ["key"] = KeyOf("trigger", t.Id), ["type"] = null, ["indicator_key"] = indicatorKey, ["name"] = t.TriggerName };
                // Indicator ids found inside the trigger JSON are turned into keys through the
                // same KeyOf lookup.
                if (TryReadTrigger(t, trigger, id => KeyOf("indicator", id)))
                {
                    triggers.Add(trigger);
                }
                else
                {
                    warnings.Add($"Trigger {t.Id} ('{t.TriggerName}', {t.TriggerType}) ist kein UniversalTrigger der Trigger-Tools und fehlt im Export.");
                }
            }
        }

        // ok and warnings sit next to the spec fields; the parser ignores both.
        var result = new JsonObject
        {
            ["ok"] = true,
            ["version"] = "1",
            ["strategy"] = strategyObj,
            ["leg_groups"] = legGroups,
            ["legs"] = legs,
            ["indicators"] = indicators,
            ["triggers"] = triggers,
            ["warnings"] = warnings
        };
        return result.ToJsonString(_json);
    }

    /// <summary>
    /// The spec fields of a trigger from the UniversalTrigger JSON the create_*_trigger tools
    /// write (their inverse); false for any other trigger.
    /// </summary>
    private static bool TryReadTrigger(TriggerInfo t, JsonObject spec, Func<long, string> indicatorKey)
    {
        JsonObject root, main;
        // mainTriggerJson holds JSON as a string, so it is parsed a second time; a missing field
        // gives a NullReferenceException and a non-string value an InvalidOperationException, and
        // both make the trigger unreadable.
        try
        {
            root = JsonNode.Parse(t.TriggerJson ?? "")!.AsObject();
            main = JsonNode.Parse(root["mainTriggerJson"]!.GetValue<string>())!.AsObject();
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or NullReferenceException)
        {
            return false;
        }

        // The stored main trigger type picks the spec type; a missing or unknown type reaches
        // default and returns false.
        switch (root["mainTriggerType"]?.GetValue<string>())
        {
            case "BBT_WeekDayTrigger":
            case "BBT_DateRangeTrigger":
            case "BBT_Trigger":
                spec["type"] = root["mainTriggerType"]!.GetValue<string>() switch
                {
                    "BBT_WeekDayTrigger" => "weekday",
                    "BBT_DateRangeTrigger" => "date_range",
                    _ => "simple"
                };
                Copy(main, "fromDateTime", spec, "from_date");
                Copy(main, "toDateTime", spec, "to_date");
                Copy(main, "weekDayBitMask", spec, "weekday_bitmask");
                Copy(main, "timesOfDay", spec, "times_of_day");
                Copy(main, "timestamps", spec, "timestamps");
                Copy(root, "useClosest", spec, "use_closest");
                Copy(root, "allowedTimeSpanMs", spec, "allowed_time_span_ms");
                Copy(root, "useFloating", spec, "use_floating");
                // Floating fields are exported only when useFloating is true; maxDurationMs is
                // turned into whole minutes by integer division, e.g. 5400000 gives 90 and 90000
                // gives 1, and a missing value stays null and is skipped.
                if (root["useFloating"]?.GetValue<bool>() == true)
                {
                    Copy(root, "attemptIntervalMs", spec, "floating_attempt_interval_ms");
                    Copy(root, "maxAttempts", spec, "floating_max_attempts");
                    Set(spec, "floating_max_duration_minutes", root["maxDurationMs"]?.GetValue<int>() / 60000);
                }
                break;

            case "BBT_DependentTrigger":
                spec["type"] = "condition";
                Copy(main, "condition", spec, "condition");
                spec["dependent_indicator_key"] = indicatorKey(main["dependentIndicatorId"]!.GetValue<long>());
                // compare_to_value and target_value appear only when compareTo is "value";
                // otherwise the condition compares against the dependent indicator.
                if (main["compareTo"]?.GetValue<string>() == "value")
                {
                    spec["compare_to_value"] = true;
                    Copy(main, "value", spec, "target_value");
                }
                Copy(main, "intervalMs", spec, "interval_ms");
                break;

            case "BBT_IntervalTrigger":
                var intervalMs = main["intervalMs"]!.GetValue<int>();
                // A missing maxHitsPerDay is exported as 0, and a missing inner trigger JSON as
                // "{}".
                var maxHitsPerDay = main["maxHitsPerDay"]?.GetValue<int>() ?? 0;
                var innerJson = main["innerTriggerJson"]?.GetValue<string>() ?? "{}";
                // The inner trigger type decides the shape: a date-time range inner trigger
                // exports as an every-minute schedule, any other as a plain interval.
                if (BBT_UniversalTriggerInspector.TryGetIntervalInnerTriggerType(t.TriggerJson) == "BBT_DateTimeRangeTrigger")
                {
                    // create_every_minute_when_true_trigger: a gap of 1 ms stands for no gap.
                    var inner = JsonNode.Parse(innerJson)!;
                    spec["type"] = "schedule";
                    spec["schedule"] = "every_minute";
                    // Example: 1 ms gives 0 minutes, and 300000 ms gives 5.
                    spec["min_gap_minutes"] = intervalMs == 1 ? 0 : intervalMs / 60000;
                    spec["max_hits_per_day"] = maxHitsPerDay;
                    // Only the time of day of the inner range is kept, as HH:mm.
                    spec["session_start"] = TimeOfDay(inner["fromDateTime"]!.GetValue<string>());
                    spec["session_end"] = TimeOfDay(inner["toDateTime"]!.GetValue<string>());
                }
                else
                {
                    spec["type"] = "interval";
                    // Integer division truncates, so 60000 ms gives 1 and any interval under a
                    // minute gives 0.
                    spec["interval_minutes"] = intervalMs / 60000;
                    spec["max_hits_per_day"] = maxHitsPerDay;
                    Copy(main, "innerTriggerType", spec, "inner_trigger_type");
                    spec["inner_trigger_json"] = innerJson;
                }
                break;

            default:
                return false;
        }

        // fire_type is added for every recognised trigger type, after the branch-specific fields.
        Copy(root, "fireType", spec, "fire_type");
        return true;
    }

    /// <summary>
    /// Parsing uses the invariant culture, so the stored date-time text is read the same way on any
    /// machine.
    /// </summary>
    private static string TimeOfDay(string dateTime)
        => DateTime.Parse(dateTime, CultureInfo.InvariantCulture).ToString("HH:mm", CultureInfo.InvariantCulture);

    /// <summary>
    /// The value is deep-cloned because a JsonNode can have only one parent; an absent property or
    /// a JSON null is skipped.
    /// </summary>
    private static void Copy(JsonObject from, string name, JsonObject to, string specName)
    {
        if (from[name] is JsonNode value)
        {
            to[specName] = value.DeepClone();
        }
    }

    /// <summary>
    /// A null value leaves the property out, so optional spec fields are absent rather than written
    /// as null.
    /// </summary>
    private static void Set(JsonObject to, string name, JsonNode? value)
    {
        if (value != null)
        {
            to[name] = value;
        }
    }

    /// <summary>A DECIMAL(18,6) column without its trailing zeros (-0.100000 -> -0.1).</summary>
    private static JsonNode? Plain(decimal? value)
        => value is decimal d ? JsonValue.Create(d / 1.000000000000000000000000000000000m) : null;

    /// <summary>
    /// Returns null for blank text, invalid JSON, or a root that is not an object, such as an
    /// array.
    /// </summary>
    private static JsonObject? ParseObject(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            return JsonNode.Parse(json) as JsonObject;
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
