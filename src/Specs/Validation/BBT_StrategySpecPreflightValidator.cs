using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Options;

namespace DalvaRia.Specs.Validation;

/// <summary>
/// Preflight of a parsed spec v1 against the contract of get_strategy_spec_schema, the
/// apply_strategy_spec description and the checks the leg, trigger and DSL tools make on the same
/// values. All errors are collected; the first one gives ErrorCode/ErrorMessage, the list is in
/// ErrorDetails.errors, and the errors that have a safe repair carry a fix (Fixes).
/// </summary>
public class BBT_StrategySpecPreflightValidator
{
    private static readonly string[] ApplyModes = { "merge", "desired_state" };
    private static readonly string[] IndicatorKinds = { "data", "dsl" };
    private static readonly string[] TriggerTypes = { "weekday", "date_range", "simple", "condition", "schedule", "interval" };
    /// <summary>
    /// Every trigger type that produces time points. 'schedule' counts whatever its schedule value
    /// is, so an every_minute schedule also takes the one slot per indicator.
    /// </summary>
    private static readonly string[] ScheduleTriggerTypes = { "weekday", "date_range", "simple", "schedule" };
    private static readonly string[] ScheduleValues = { "weekday_at_times", "every_minute" };
    // create_condition_trigger
    private static readonly string[] Conditions = { "GreaterThan", "LessThan", "GreaterEqualThan", "LessEqualThan", "Equals" };
    // create_data_indicator
    private static readonly string[] DataSources = { "SPX_MINUTE", "SPX_SECOND", "SPX_EMA", "SPX_SMA", "SPX_FLUCTUATION", "BBT_EVENT" };
    // lint_dsl_json
    private static readonly string[] DslOutputTypes = { "Decimal", "Bool", "Int" };
    // Scheduling fields; a condition trigger carries none of them.
    private static readonly string[] SchedulingFields = { "from_date", "to_date", "times_of_day", "weekday_bitmask", "schedule", "timestamps", "session_start", "session_end" };

    private readonly BBT_PreflightEnterpriseOptions _options;

    public BBT_StrategySpecPreflightValidator(IOptions<BBT_PreflightEnterpriseOptions> options)
    {
        _options = options.Value;
    }

    /// <summary>
    /// Runs every check without stopping at the first failure. Reordering the checks changes which
    /// error is reported first.
    /// </summary>
    public BBT_PreflightResult Validate(BBT_StrategySpec spec)
    {
        var f = new Findings();

        // An absent or null apply_mode passes; only a present value is checked, and the match is
        // case-sensitive.
        if (Present(spec.RootRaw, "apply_mode") && !ApplyModes.Contains(spec.ApplyMode))
        {
            f.Error("SPEC_INVALID_ENUM", "apply_mode muss 'merge' oder 'desired_state' sein.", "apply_mode",
                new { received = RawText(spec.RootRaw, "apply_mode"), allowed = ApplyModes });
        }

        if (!HasText(spec.Strategy, "name"))
        {
            f.Error("SPEC_MISSING_REQUIRED_FIELD", "Pflichtfeld 'name' fehlt.", "strategy.name", new { key = spec.Strategy.Key, field = "name" });
        }

        // Keys name the entities and their references, so each key stands once per collection.
        foreach (var (collection, entities) in new (string, IEnumerable<BBT_SpecEntity>)[]
                     { ("leg_groups", spec.LegGroups), ("legs", spec.Legs), ("indicators", spec.Indicators), ("triggers", spec.Triggers) })
        {
            // Blank keys are skipped here; Require reports them. Keys compare ordinally, so 'a'
            // and 'A' differ. Each occurrence after the first gets its own error: three copies
            // give two errors, at the second and third index.
            foreach (var repeat in entities.Where(e => !string.IsNullOrWhiteSpace(e.Key))
                         .GroupBy(e => e.Key!, StringComparer.Ordinal).SelectMany(g => g.Skip(1)))
            {
                f.Error("SPEC_DUPLICATE_KEY", $"Key '{repeat.Key}' kommt in {collection}[] mehrfach vor; Keys müssen je Collection eindeutig sein.",
                    $"{collection}[{repeat.Index}].key", new { key = repeat.Key, collection });
            }
        }

        // Lookup sets for references. Blank keys never enter them, and duplicates collapse to one
        // entry.
        var groupKeys = KeySet(spec.LegGroups);
        var legKeys = KeySet(spec.Legs);
        var indicatorKeys = KeySet(spec.Indicators);

        foreach (var g in spec.LegGroups)
        {
            Require(f, "leg_groups", g, "key", "name");
            CheckExitDsl(f, "leg_groups", g);
        }

        foreach (var leg in spec.Legs)
        {
            CheckLeg(f, leg, groupKeys, legKeys);
        }

        foreach (var ind in spec.Indicators)
        {
            CheckIndicator(f, spec, ind);
        }

        foreach (var t in spec.Triggers)
        {
            CheckTrigger(f, t, indicatorKeys);
        }

        // At most one schedule trigger per indicator_key.
        foreach (var group in spec.Triggers
                     .Where(t => t.IndicatorKey != null && ScheduleTriggerTypes.Contains(NormType(t)))
                     .GroupBy(t => t.IndicatorKey!)
                     .Where(g => g.Count() > 1))
        {
            f.Error("SPEC_MULTIPLE_SCHEDULE_TRIGGERS",
                $"Indikator '{group.Key}' hat {group.Count()} Schedule-Trigger; pro indicator_key ist genau EIN Schedule-Trigger erlaubt.",
                $"triggers[{group.First().Index}]",
                new { indicator_key = group.Key, trigger_keys = group.Select(t => t.Key).ToList() });
        }

        // A gate indicator (expect.series='pulse_01') needs a condition trigger Equals 1.
        foreach (var ind in spec.Indicators.Where(i => i.Key != null && string.Equals(i.ExpectSeries, "pulse_01", StringComparison.OrdinalIgnoreCase)))
        {
            // Needs condition Equals (trimmed, any case) and target_value exactly 1 as a decimal,
            // so 1.0 matches and a missing value does not. compare_to_value is not looked at.
            var hasGateCondition = spec.Triggers.Any(t => NormType(t) == "condition"
                                                          && t.IndicatorKey == ind.Key
                                                          && string.Equals(t.Condition?.Trim(), "Equals", StringComparison.OrdinalIgnoreCase)
                                                          && t.TargetValue == 1m);
            if (!hasGateCondition)
            {
                f.Error("SPEC_GATE_INDICATOR_MISSING_CONDITION_TRIGGER",
                    $"Gate-Indikator '{ind.Key}' (expect.series='pulse_01') braucht einen condition Trigger mit condition='Equals' und target_value=1.",
                    $"indicators[{ind.Index}]", new { indicator_key = ind.Key });
            }
        }

        // strategy.require_exit needs a DSL exit condition.
        if (spec.Strategy.RequireExit
            && !spec.LegGroups.Any(g => g.Has("dsl_exit_json"))
            && !spec.Legs.Any(l => l.Has("dsl_exit_json")))
        {
            f.Error("SPEC_REQUIRE_EXIT_MISSING_DSL_EXIT",
                "strategy.require_exit=true verlangt eine DSL Exit Condition (leg_groups[].dsl_exit_json oder legs[].dsl_exit_json).",
                "strategy.require_exit", null);
        }

        return f.ToResult();
    }

    private static void CheckLeg(Findings f, BBT_SpecLeg leg, HashSet<string> groupKeys, HashSet<string> legKeys)
    {
        const string c = "legs";
        var path = $"legs[{leg.Index}]";
        Require(f, c, leg, "key", "group_key", "execution_type", "option_type", "criterion_name", "criterion_value1");

        // A null group_key is left to Require; only a non-null value that names no leg group is a
        // reference error.
        if (leg.GroupKey != null && !groupKeys.Contains(leg.GroupKey))
        {
            UnknownReference(f, $"{path}.group_key", "leg_groups", leg.GroupKey);
        }

        // create_leg: execution_type exactly 'Sell' or 'Buy' (trimmed); option_type 'P' or 'C' (trimmed, any case).
        if (leg.Has("execution_type") && leg.ExecutionType?.Trim() is not ("Sell" or "Buy"))
        {
            f.Error("SPEC_INVALID_ENUM", "execution_type muss 'Sell' oder 'Buy' sein.", $"{path}.execution_type",
                new { received = RawText(leg.Raw, "execution_type"), allowed = new[] { "Buy", "Sell" } });
        }
        if (leg.Has("option_type") && leg.OptionType?.Trim().ToUpperInvariant() is not ("P" or "C"))
        {
            f.Error("SPEC_INVALID_ENUM", "option_type muss 'P' (Put) oder 'C' (Call) sein.", $"{path}.option_type",
                new { received = RawText(leg.Raw, "option_type"), allowed = new[] { "P", "C" } });
        }

        // Stays null unless the name resolves, so the Leg-to-Leg check below never fires on an
        // unknown or unsupported name.
        string? criterion = null;
        if (leg.Has("criterion_name"))
        {
            var name = leg.CriterionName;
            // Checked before Resolve, so an unimplemented name is reported as not supported, never
            // as unknown or alias.
            if (BBT_LegCriterionNameCatalog.IsNotImplemented(name))
            {
                f.Error("SPEC_LEG_CRITERION_NOT_SUPPORTED",
                    $"Kriterium '{name}' ist aktuell nicht implementiert und wird abgelehnt.", $"{path}.criterion_name",
                    new { criterion_name = name, validCriteria = BBT_LegCriterionNameCatalog.CanonicalNames });
            }
            else if ((criterion = BBT_LegCriterionNameCatalog.Resolve(name)) == null)
            {
                f.Error("SPEC_LEG_CRITERION_UNKNOWN", $"Ungültiges Kriterium '{name ?? RawText(leg.Raw, "criterion_name")}'.", $"{path}.criterion_name",
                    new { criterion_name = name, validCriteria = BBT_LegCriterionNameCatalog.CanonicalNames });
            }
            else if (criterion != name)
            {
                f.Error("SPEC_LEG_CRITERION_ALIAS", $"criterion_name '{name}' ist nicht kanonisch; kanonisch: '{criterion}'.", $"{path}.criterion_name",
                    new { criterion_name = name, canonical = criterion },
                    new BBT_PreflightFix(c, leg.Index, "criterion_name", JsonValue.Create(criterion),
                        $"{path}.criterion_name: '{name}' -> '{criterion}' (Alias normalisiert)."));
            }
        }

        // Tested on the canonical name, so aliases of Leg-to-Leg criteria are covered too.
        if (criterion != null && criterion.StartsWith("Leg to Leg", StringComparison.Ordinal) && string.IsNullOrWhiteSpace(leg.DependLegKey))
        {
            f.Error("SPEC_LEG_DEPEND_LEG_KEY_MISSING",
                "'Leg to Leg' Kriterien benötigen depend_leg_key (Key des Referenz-Legs).", $"{path}.depend_leg_key",
                new { criterion_name = criterion });
        }
        if (!string.IsNullOrWhiteSpace(leg.DependLegKey) && !legKeys.Contains(leg.DependLegKey))
        {
            UnknownReference(f, $"{path}.depend_leg_key", "legs", leg.DependLegKey);
        }

        // Absent values and JSON numbers pass. criterion_value2 is checked only when present.
        foreach (var field in new[] { "criterion_value1", "criterion_value2" })
        {
            if (!leg.Has(field) || leg.Raw.GetProperty(field).ValueKind == JsonValueKind.Number)
            {
                continue;
            }
            var value = leg.Raw.GetProperty(field);
            BBT_PreflightFix? fix = null;
            // Only a string that parses gets a fix; booleans, objects and unparsable strings are
            // reported without one. With invariant culture and NumberStyles.Float, ' -0.2 '
            // becomes -0.2 and '1e-1' becomes 0.1, while '0,2' fails.
            if (value.ValueKind == JsonValueKind.String
                && decimal.TryParse((value.GetString() ?? "").Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var number))
            {
                fix = new BBT_PreflightFix(c, leg.Index, field, JsonValue.Create(number),
                    $"{path}.{field}: String '{value.GetString()}' -> Number {number.ToString(CultureInfo.InvariantCulture)}.");
            }
            f.Error("SPEC_LEG_CRITERION_VALUE_NOT_NUMBER",
                $"{field} muss eine JSON Number sein (z.B. -0.2), kein String.", $"{path}.{field}",
                new { received = value.GetRawText() }, fix);
        }

        CheckExitDsl(f, c, leg);
    }

    /// <summary>dsl_exit_json: a DSL spec with outputType 'Bool'; persistValuesToDatabase is forced to false.</summary>
    private static void CheckExitDsl(Findings f, string collection, BBT_SpecEntity entity)
    {
        if (!entity.Has("dsl_exit_json"))
        {
            return;
        }

        var path = $"{collection}[{entity.Index}].dsl_exit_json";
        // Null when the value is neither an object nor a string holding one.
        var dsl = entity.GetJsonObject("dsl_exit_json");
        if (dsl == null)
        {
            f.Error("SPEC_INVALID_FIELD_TYPE", "dsl_exit_json muss eine DSL Spec sein (JSON-Objekt oder JSON-String).", path, null);
            return;
        }

        var outputType = BBT_SpecDsl.OutputType(dsl.Value);
        // A missing outputType arrives as null and fails here, unlike an indicator's dsl_json,
        // where a missing outputType passes.
        if (!string.Equals(outputType?.Trim(), "Bool", StringComparison.OrdinalIgnoreCase))
        {
            f.Error("SPEC_DSL_EXIT_OUTPUT_TYPE_NOT_BOOL", "Exit-DSL (dsl_exit_json) muss outputType='Bool' haben.", path,
                new { received = outputType });
        }

        // Only an explicit false passes; a missing flag arrives as null and also gets the fix.
        if (BBT_SpecDsl.PersistValuesToDatabase(dsl.Value) != false)
        {
            // The fix edits a copy of the parsed DSL. A dslSpec or dsl_spec wrapper is updated
            // inside, otherwise the root. The snake_case key is dropped so only one spelling
            // remains.
            var node = JsonNode.Parse(dsl.Value.GetRawText())!.AsObject();
            var inner = node["dslSpec"] as JsonObject ?? node["dsl_spec"] as JsonObject ?? node;
            inner.Remove("persist_values_to_database");
            inner["persistValuesToDatabase"] = false;
            // A DSL given as JSON string stays a string.
            JsonNode value = entity.Raw.GetProperty("dsl_exit_json").ValueKind == JsonValueKind.String
                ? JsonValue.Create(node.ToJsonString())
                : node;
            f.Error("SPEC_DSL_EXIT_PERSIST_NOT_FALSE", "Exit-DSL muss persistValuesToDatabase=false haben.", path, null,
                new BBT_PreflightFix(collection, entity.Index, "dsl_exit_json", value,
                    $"{path}: persistValuesToDatabase=false gesetzt (Exit-DSL)."));
        }
    }

    private static void CheckIndicator(Findings f, BBT_StrategySpec spec, BBT_SpecIndicator ind)
    {
        const string c = "indicators";
        var path = $"indicators[{ind.Index}]";
        Require(f, c, ind, "key", "kind");

        if (!HasText(ind, "name"))
        {
            // Only a non-blank key yields a derived-name fix; without a key the error carries
            // none.
            BBT_PreflightFix? fix = null;
            if (!string.IsNullOrWhiteSpace(ind.Key))
            {
                var derived = DeriveName(ind.Key);
                fix = new BBT_PreflightFix(c, ind.Index, "name", JsonValue.Create(derived),
                    $"{path}.name: aus key '{ind.Key}' abgeleitet -> '{derived}'.");
            }
            f.Error("SPEC_INDICATOR_NAME_MISSING", "Indikator ohne name (Pflicht für neue Indikatoren).", $"{path}.name", null, fix);
        }

        // Null when kind is absent. Then neither branch below runs and only Require reports.
        var kind = ind.Kind?.Trim().ToLowerInvariant();
        if (ind.Has("kind") && !IndicatorKinds.Contains(kind))
        {
            f.Error("SPEC_INVALID_ENUM", "kind muss 'data' oder 'dsl' sein.", $"{path}.kind",
                new { received = RawText(ind.Raw, "kind"), allowed = IndicatorKinds });
        }

        if (kind == "data")
        {
            Require(f, c, ind, "data_source");
            // Upper-cased but not trimmed, so ' SPX_EMA' is invalid. The sub-field requirements
            // run only for an exact listed source.
            var source = ind.DataSource?.ToUpperInvariant();
            if (ind.Has("data_source") && !DataSources.Contains(source))
            {
                f.Error("SPEC_INVALID_ENUM", $"Ungültige Datenquelle '{ind.DataSource}'.", $"{path}.data_source",
                    new { received = RawText(ind.Raw, "data_source"), valid_sources = DataSources });
            }
            if (source == "SPX_EMA") Require(f, c, ind, "ema_field");
            if (source == "SPX_SMA") Require(f, c, ind, "sma_field");
            if (source == "BBT_EVENT") Require(f, c, ind, "event_typ_id");
        }
        else if (kind == "dsl")
        {
            Require(f, c, ind, "dsl_json");
            if (ind.Has("dsl_json"))
            {
                if (ind.DslJson is not JsonElement dsl)
                {
                    f.Error("SPEC_INVALID_FIELD_TYPE", "dsl_json muss eine DSL Spec sein (JSON-Objekt oder JSON-String).", $"{path}.dsl_json", null);
                }
                else if (BBT_SpecDsl.OutputType(dsl)?.Trim() is { Length: > 0 } outputType
                         && !DslOutputTypes.Contains(outputType, StringComparer.OrdinalIgnoreCase))
                {
                    f.Error("SPEC_DSL_OUTPUT_TYPE_INVALID", "DSL Spec: outputType ist ungültig. Erlaubt: Decimal, Bool, Int.", $"{path}.dsl_json",
                        new { received = outputType, allowed = DslOutputTypes });
                }
            }
        }

        // A warning, so IsOk stays true. Only indicator_key counts; being some trigger's
        // dependent_indicator_key does not.
        if (ind.Key != null && !spec.Triggers.Any(t => t.IndicatorKey == ind.Key))
        {
            f.Warning("SPEC_INDICATOR_WITHOUT_TRIGGER",
                $"Indikator '{ind.Key}' hat keinen Trigger; ein Indikator ohne Trigger generiert keine Timestamps.", path);
        }
    }

    /// <summary>
    /// An instance method because the every-minute throttling rule reads the options.
    /// </summary>
    private void CheckTrigger(Findings f, BBT_SpecTrigger t, HashSet<string> indicatorKeys)
    {
        const string c = "triggers";
        var path = $"triggers[{t.Index}]";
        Require(f, c, t, "key", "type", "indicator_key");

        if (t.IndicatorKey != null && !indicatorKeys.Contains(t.IndicatorKey))
        {
            UnknownReference(f, $"{path}.indicator_key", "indicators", t.IndicatorKey);
        }

        var type = NormType(t);
        // Without a type, only the required-field and reference checks run. An unknown type
        // returns below as well, and both skip the floating checks.
        if (!t.Has("type"))
        {
            return;
        }
        if (!TriggerTypes.Contains(type))
        {
            f.Error("SPEC_INVALID_ENUM", "Unbekannter Trigger-Typ.", $"{path}.type",
                new { received = RawText(t.Raw, "type"), allowed = TriggerTypes });
            return;
        }

        switch (type)
        {
            case "condition":
                // All present scheduling fields are listed in one error.
                var scheduling = SchedulingFields.Where(t.Has).ToList();
                if (scheduling.Count > 0)
                {
                    f.Error("SPEC_CONDITION_TRIGGER_HAS_SCHEDULE_FIELDS",
                        "Condition Trigger darf KEINE Schedule-Felder enthalten.", path, new { fields = scheduling });
                }
                Require(f, c, t, "condition", "dependent_indicator_key");
                if (t.Has("condition") && !Conditions.Contains(t.Condition?.Trim(), StringComparer.OrdinalIgnoreCase))
                {
                    f.Error("SPEC_INVALID_ENUM", $"Ungültige Condition '{t.Condition}'.", $"{path}.condition",
                        new { received = RawText(t.Raw, "condition"), valid = Conditions });
                }
                if (t.DependentIndicatorKey != null && !indicatorKeys.Contains(t.DependentIndicatorKey))
                {
                    UnknownReference(f, $"{path}.dependent_indicator_key", "indicators", t.DependentIndicatorKey);
                }
                // Comparing an indicator with itself only works against a fixed value.
                if (t.DependentIndicatorKey != null && t.DependentIndicatorKey == t.IndicatorKey && !t.CompareToValue)
                {
                    InvalidValue(f, $"{path}.dependent_indicator_key",
                        "indicator_key und dependent_indicator_key dürfen nur dann gleich sein, wenn compare_to_value=true (Vergleich gegen festen Wert).");
                }
                if (t.CompareToValue && t.TargetValue == null)
                {
                    InvalidValue(f, $"{path}.target_value", "compare_to_value=true erfordert target_value (Number).");
                }
                break;

            case "weekday":
            case "date_range":
                Require(f, c, t, "times_of_day");
                CheckSchedule(f, t, path);
                break;

            case "simple":
                Require(f, c, t, "timestamps");
                // Each entry is parsed on its own, and each failure is a separate error. Any form
                // DateTime.TryParse accepts under invariant culture passes, not only 'YYYY-MM-DD
                // HH:mm'.
                foreach (var ts in t.Timestamps ?? Array.Empty<string>())
                {
                    if (!DateTime.TryParse(ts, CultureInfo.InvariantCulture, DateTimeStyles.None, out _))
                    {
                        InvalidValue(f, $"{path}.timestamps", $"Ungültiges Zeitstempel-Format '{ts}'. Verwende 'YYYY-MM-DD HH:mm'.");
                    }
                }
                break;

            case "schedule":
                Require(f, c, t, "schedule");
                // Null when schedule is absent. Then neither branch below runs.
                var schedule = t.Schedule?.Trim().ToLowerInvariant();
                if (t.Has("schedule") && !ScheduleValues.Contains(schedule))
                {
                    f.Error("SPEC_INVALID_ENUM", "schedule muss 'weekday_at_times' oder 'every_minute' sein.", $"{path}.schedule",
                        new { received = RawText(t.Raw, "schedule"), allowed = ScheduleValues });
                }
                if (schedule == "weekday_at_times")
                {
                    Require(f, c, t, "times_of_day");
                    CheckSchedule(f, t, path);
                }
                else if (schedule == "every_minute")
                {
                    // Lifted comparisons: absent values compare false and pass.
                    if (t.MinGapMinutes < 0) InvalidValue(f, $"{path}.min_gap_minutes", "min_gap_minutes muss >= 0 sein.");
                    if (t.MaxHitsPerDay < 0) InvalidValue(f, $"{path}.max_hits_per_day", "max_hits_per_day muss >= 0 sein.");
                    foreach (var (field, value) in new[] { ("session_start", t.SessionStart), ("session_end", t.SessionEnd) })
                    {
                        if (t.Has(field) && !TimeOnly.TryParse(value, CultureInfo.InvariantCulture, out _))
                        {
                            InvalidValue(f, $"{path}.{field}", $"{field} muss HH:mm sein.");
                        }
                    }
                    // Throttled means a trade gap or a daily hit limit (create_every_minute_when_true_trigger).
                    var throttled = (t.MinGapMinutes ?? 0) > 0 || (t.MaxHitsPerDay ?? 0) > 0;
                    if (!throttled && !_options.AllowEveryMinuteScheduleWithoutThrottling)
                    {
                        f.Error("SPEC_EVERY_MINUTE_SCHEDULE_WITHOUT_THROTTLING",
                            "Ein Jede-Minute-Schedule braucht eine Drosselung (min_gap_minutes > 0 oder max_hits_per_day > 0).", path,
                            new { min_gap_minutes = t.MinGapMinutes, max_hits_per_day = t.MaxHitsPerDay, setting = "BBT_PreflightEnterprise:AllowEveryMinuteScheduleWithoutThrottling" });
                    }
                }
                break;

            case "interval":
                Require(f, c, t, "interval_minutes");
                // !(x > 0) also fails a null value, since a lifted comparison with null is false.
                if (t.Has("interval_minutes") && !(t.IntervalMinutes > 0)) InvalidValue(f, $"{path}.interval_minutes", "interval_minutes muss > 0 sein.");
                if (t.MaxHitsPerDay < 0) InvalidValue(f, $"{path}.max_hits_per_day", "max_hits_per_day muss >= 0 sein.");
                break;
        }

        // Runs for every known type after the switch. every_minute schedules, condition triggers
        // and interval triggers reject use_floating.
        if (t.UseFloating)
        {
            var pointSchedule = type is "weekday" or "date_range" or "simple"
                                || (type == "schedule" && string.Equals(t.Schedule?.Trim(), "weekday_at_times", StringComparison.OrdinalIgnoreCase));
            if (!pointSchedule)
            {
                f.Error("SPEC_FLOATING_NOT_ALLOWED",
                    "use_floating ist nur für punktuelle Zeitpläne erlaubt (weekday/date_range/simple oder schedule='weekday_at_times').",
                    $"{path}.use_floating", new { type = t.Type, schedule = t.Schedule });
            }
            else
            {
                // Any one positive limit suffices. floating_max_duration_ms also counts, although
                // the message names only minutes and attempts.
                if (!((t.FloatingMaxDurationMinutes ?? 0) > 0 || (t.FloatingMaxDurationMs ?? 0) > 0 || (t.FloatingMaxAttempts ?? 0) > 0))
                {
                    InvalidValue(f, $"{path}.use_floating", "use_floating=true benötigt floating_max_duration_minutes oder floating_max_attempts.");
                }
                if (t.FloatingAttemptIntervalMs <= 0)
                {
                    InvalidValue(f, $"{path}.floating_attempt_interval_ms", "floating_attempt_interval_ms muss > 0 sein.");
                }
            }
        }
    }

    /// <summary>from_date/to_date, weekday_bitmask and times_of_day as create_weekday_trigger checks them.</summary>
    private static void CheckSchedule(Findings f, BBT_SpecTrigger t, string path)
    {
        // Initialised because the short-circuit leaves the out variables unassigned when a date is
        // null.
        DateTime from = default, to = default;
        var fromOk = t.FromDate != null && DateTime.TryParse(t.FromDate, CultureInfo.InvariantCulture, DateTimeStyles.None, out from);
        var toOk = t.ToDate != null && DateTime.TryParse(t.ToDate, CultureInfo.InvariantCulture, DateTimeStyles.None, out to);
        if (t.Has("from_date") && !fromOk) InvalidValue(f, $"{path}.from_date", "from_date muss im Format 'YYYY-MM-DD' sein.");
        if (t.Has("to_date") && !toOk) InvalidValue(f, $"{path}.to_date", "to_date muss im Format 'YYYY-MM-DD' sein.");
        // Compared only when both parse; equal dates pass.
        if (fromOk && toOk && to < from) InvalidValue(f, $"{path}.to_date", "to_date muss nach from_date liegen.");

        // A present null fails the pattern too. 1..127 is any non-empty set of the seven day bits
        // (So=1 up to Sa=64; all seven = 127).
        if (t.Has("weekday_bitmask") && !(t.WeekdayBitmask is >= 1 and <= 127))
        {
            InvalidValue(f, $"{path}.weekday_bitmask", "weekday_bitmask muss zwischen 1 und 127 liegen.");
        }

        if (t.Has("times_of_day"))
        {
            var times = t.TimesOfDay;
            // An empty list is one error, and each unparsable entry adds another.
            // TimeOnly.TryParse accepts '10:15' and also forms with seconds such as '10:15:30'.
            if (times == null || times.Count == 0)
            {
                InvalidValue(f, $"{path}.times_of_day", "times_of_day darf nicht leer sein.");
            }
            foreach (var time in times ?? Array.Empty<string>())
            {
                if (!TimeOnly.TryParse(time, CultureInfo.InvariantCulture, out _))
                {
                    InvalidValue(f, $"{path}.times_of_day", $"Ungültiges Zeitformat '{time}'. Verwende 'HH:mm' (z.B. '10:15').");
                }
            }
        }
    }

    /// <summary>
    /// One error per missing field. A non-string value such as 0 or false counts as present.
    /// </summary>
    private static void Require(Findings f, string collection, BBT_SpecEntity entity, params string[] fields)
    {
        foreach (var field in fields)
        {
            if (!HasText(entity, field))
            {
                f.Error("SPEC_MISSING_REQUIRED_FIELD", $"Pflichtfeld '{field}' fehlt.", $"{collection}[{entity.Index}].{field}",
                    new { key = entity.Key, field });
            }
        }
    }

    private static void UnknownReference(Findings f, string path, string collection, string key)
        => f.Error("SPEC_UNKNOWN_REFERENCE", $"'{key}' ist kein Key in {collection}[] dieser Spec.", path, new { key, collection });

    private static void InvalidValue(Findings f, string path, string message)
        => f.Error("SPEC_TRIGGER_INVALID_VALUE", message, path, null);

    /// <summary>Present, not null and, for a string, not blank.</summary>
    private static bool HasText(BBT_SpecEntity entity, string field)
        => entity.Has(field) && (entity.Raw.GetProperty(field).ValueKind != JsonValueKind.String || !string.IsNullOrWhiteSpace(entity.GetString(field)));

    private static bool Present(JsonElement obj, string field)
        => obj.TryGetProperty(field, out var v) && v.ValueKind != JsonValueKind.Null;

    /// <summary>
    /// Feeds the 'received' detail. Strings come back unquoted, other kinds as raw JSON text, and
    /// absent fields as null.
    /// </summary>
    private static string? RawText(JsonElement obj, string field)
        => obj.TryGetProperty(field, out var v) ? (v.ValueKind == JsonValueKind.String ? v.GetString() : v.GetRawText()) : null;

    private static string? NormType(BBT_SpecTrigger t) => t.Type?.Trim().ToLowerInvariant();

    private static HashSet<string> KeySet(IEnumerable<BBT_SpecEntity> entities)
        => entities.Select(e => e.Key).Where(k => !string.IsNullOrWhiteSpace(k)).Select(k => k!).ToHashSet(StringComparer.Ordinal);

    /// <summary>"vix_gate" -> "Vix Gate".</summary>
    private static string DeriveName(string key)
        => string.Join(" ", key.Split(new[] { '_', '-', '.', ' ' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(w => char.ToUpperInvariant(w[0]) + w[1..]));

    /// <summary>
    /// Errors are kept in insertion order, so the first check that failed in Validate becomes
    /// ErrorCode and ErrorMessage. Warnings never affect IsOk.
    /// </summary>
    private sealed class Findings
    {
        private readonly List<(string Code, string Message, string Path, object? Details, BBT_PreflightFix? Fix)> _errors = new();
        private readonly List<(string Code, string Message, string Path)> _warnings = new();

        public void Error(string code, string message, string path, object? details, BBT_PreflightFix? fix = null)
            => _errors.Add((code, message, path, details, fix));

        public void Warning(string code, string message, string path) => _warnings.Add((code, message, path));

        public BBT_PreflightResult ToResult() => new()
        {
            IsOk = _errors.Count == 0,
            ErrorCode = _errors.Count == 0 ? null : _errors[0].Code,
            ErrorMessage = _errors.Count == 0 ? null
                : _errors[0].Message + (_errors.Count > 1 ? $" (+{_errors.Count - 1} weitere, siehe errorDetails.errors)" : ""),
            ErrorDetails = _errors.Count == 0 ? null : new
            {
                errors = _errors.Select(e => new
                {
                    code = e.Code,
                    message = e.Message,
                    path = e.Path,
                    details = e.Details,
                    fix = e.Fix == null ? null : new { path = e.Fix.Path, value = e.Fix.Value }
                }).ToList()
            },
            Warnings = _warnings.Select(w => w.Message).ToList(),
            WarningObjects = _warnings.Select(w => (object)new { code = w.Code, message = w.Message, path = w.Path }).ToList(),
            Fixes = _errors.Where(e => e.Fix != null).Select(e => e.Fix!).ToList()
        };
    }
}
