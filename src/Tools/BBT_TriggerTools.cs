/*
 * Exposes Model Context Protocol tools that build and inspect a backtest strategy's indicators and
 * triggers. They cover data and DSL indicators, schedule, interval and condition triggers, update,
 * delete and list, plus two strategy validators. Each create tool validates its arguments,
 * serializes a config or trigger JSON string and hands it to CreateIndicatorRowAsync or
 * CreateTriggerRowAsync, which either write a row through the database service or, when BuildOnly
 * is set, keep it in BuiltRow and report id 0. Triggers are stored as a UniversalTrigger envelope
 * whose mainTriggerType and string-encoded mainTriggerJson the validators later parse back. DSL
 * text passes through NormalizeDslConfigJson, the BBT_DslSpec parser and two tree walks: one for
 * unknown sources and fields, one for advisory warnings.
 */
using System.ComponentModel;
using ModelContextProtocol.Server;
using DalvaRia.Services;
using BestBackTester;
using System.Text.Json;

namespace DalvaRia.Tools;

/// <summary>
/// Marks the class as a holder of tools. An instance holds one database service and the BuildOnly
/// flag, and BuiltRow is instance state that each create call overwrites. So an instance in
/// build-only mode reflects only the most recent create call.
/// </summary>
[McpServerToolType]
public class BBT_TriggerTools
{
    /// <summary>
    /// Database service used by the update, delete, list and validation tools. The create tools
    /// write only through the two row helpers below; the every-minute tool also reads the indicator
    /// and the strategy directly.
    /// </summary>
    private readonly BBT_DatabaseService _db;

    public BBT_TriggerTools(BBT_DatabaseService db)
    {
        _db = db;
    }

    /// <summary>
    /// Set by the strategy spec apply: the create tools then write no row and keep the row they
    /// would write in <see cref="BuiltRow"/>; the id in their result is 0.
    /// </summary>
    internal bool BuildOnly { get; init; }

    /// <summary>type, indicator_type (null for a trigger) and config_json or trigger_json of the last row built.</summary>
    internal (string Type, string? IndicatorType, string Json) BuiltRow { get; private set; }

    /// <summary>
    /// Single write point for indicator rows. It returns the database id, or in build-only mode
    /// records type, indicator type and config JSON and returns 0 without touching the database.
    /// Callers put this id straight into their result, so an id of 0 means nothing was stored.
    /// </summary>
    private async Task<long> CreateIndicatorRowAsync(long strategyId, string name, string type, string indicatorType, int accuracyMs, string configJson)
    {
        if (!BuildOnly) return await _db.CreateIndicatorAsync(strategyId, name, type, indicatorType, accuracyMs, configJson);
        BuiltRow = (type, indicatorType, configJson);
        return 0;
    }

    /// <summary>
    /// Trigger counterpart of CreateIndicatorRowAsync. The recorded row carries a null indicator
    /// type next to the trigger type and trigger JSON, and indicatorId is not used when nothing is
    /// written.
    /// </summary>
    private async Task<long> CreateTriggerRowAsync(long indicatorId, string name, string triggerType, string triggerJson)
    {
        if (!BuildOnly) return await _db.CreateTriggerAsync(indicatorId, name, triggerType, triggerJson);
        BuiltRow = (triggerType, null, triggerJson);
        return 0;
    }

    /// <summary>
    /// Validates the name and data source, then builds a config whose data_source is upper-cased
    /// plus the one extra field its source needs: ema_field for SPX_EMA, sma_field for SPX_SMA,
    /// event_typ_id for BBT_EVENT. The source check goes through ToUpper, so 'spx_ema' is accepted
    /// and stored as 'SPX_EMA'. ema_field and sma_field are only checked for being non-blank, not
    /// against the listed names. Fields passed for other sources stay out of the config but are
    /// still echoed in the result. Example: ('EMA20', 'SPX_EMA', ema_field 'ema_20') serializes to
    /// {"data_source":"SPX_EMA","ema_field":"ema_20"}.
    /// </summary>
    [McpServerTool(Name = "create_data_indicator"), Description("Erstellt einen Data-Indikator für bedingte Strategien.\n\n⚠️ KERNREGEL: JEDER Indikator MUSS mindestens einen Trigger haben!\nEin Indikator ohne Trigger generiert keine Timestamps und funktioniert nicht.\n\nWICHTIG (ENTERPRISE-REGEL):\n- create_data_indicator ist eine WERTQUELLE (Marktdaten). Verwende es NICHT nur, um einen Zeittrigger zu haben.\n- Wenn du nur tägliche Uhrzeiten brauchst (z.B. täglich 13:28): setze create_weekday_trigger DIREKT auf einen existierenden Indikator (DSL/Data).\n- Wenn wirklich kein Indikator existiert/gewünscht ist: erstelle einen Indikator als Schedule-Host und setze den Zeit-Trigger darauf.\n- Bedingungen gehören DIREKT auf den Indikator, der die Bedingung repräsentiert (z.B. DSL-Indikator für OvernightGap>20).\n\nWORKFLOW für 'Entry nur wenn SPX > EMA20':\n1. create_data_indicator(strategy_id, 'SPX Price', 'SPX_MINUTE') → Haupt-Indikator (ID z.B. 10)\n2. create_data_indicator(strategy_id, 'EMA20', 'SPX_EMA', ema_field='ema_20') → Vergleichs-Indikator (ID z.B. 11)\n3. create_condition_trigger(indicator_id: 11, dependent_indicator_id: 10, condition: 'LessThan')\n   → Trigger auf EMA (11), vergleicht mit SPX (10). 'EMA < SPX' = 'SPX > EMA'!\n4. create_weekday_trigger(indicator_id: 10, fire_type: 3) → Zeit-Trigger auf SPX\n\nDATENQUELLEN:\n- 'SPX_MINUTE': Wertquelle (nur wenn SPX-Werte wirklich gebraucht werden)\n- 'SPX_EMA' + ema_field: Wertquelle (ema_5, ema_20, ema_40)\n- 'SPX_SMA' + sma_field: Wertquelle (sma_5, sma_20, sma_40)\n\nENTERPRISE: Zeittrigger niemals auf einen extra Indikator nur als Zeitträger setzen, wenn bereits ein DSL/Data Indikator existiert.\nSetze den Weekday-Trigger dann DIREKT auf den existierenden Indikator.")]
    public async Task<string> CreateDataIndicator(
        [Description("ID der Strategie")] long strategy_id,
        [Description("Name des Indikators, z.B. 'SPX Price' oder 'EMA20'")] string name,
        [Description("Datenquelle: 'SPX_MINUTE', 'SPX_SECOND', 'SPX_EMA', 'SPX_SMA', 'SPX_FLUCTUATION', 'BBT_EVENT'")] string data_source,
        [Description("EMA-Feld bei SPX_EMA: 'ema_5', 'ema_20', 'ema_40' (optional)")] string? ema_field = null,
        [Description("SMA-Feld bei SPX_SMA: 'sma_5', 'sma_20', 'sma_40' (optional)")] string? sma_field = null,
        [Description("Event-Typ-ID bei BBT_EVENT (z.B. 4=FED).")] int? event_typ_id = null,
        [Description("Genauigkeit in Millisekunden (default: 60000 = 1 Minute)")] int accuracy_ms = 60000)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return BBT_ToolResult.Error("VALIDATION_ERROR", "Name darf nicht leer sein.");
        }

        // Sources accepted for a data indicator. SPX_EOD is usable inside DSL expressions but is
        // not in this list, so this tool rejects it.
        var validSources = new[] { "SPX_MINUTE", "SPX_SECOND", "SPX_EMA", "SPX_SMA", "SPX_FLUCTUATION", "BBT_EVENT" };
        if (!validSources.Contains(data_source.ToUpper()))
        {
            return BBT_ToolResult.Error("VALIDATION_ERROR", $"Ungültige Datenquelle '{data_source}'.", new { received = data_source, valid_sources = validSources });
        }

        // Build config JSON
        var config = new Dictionary<string, object> { { "data_source", data_source.ToUpper() } };

        if (data_source.ToUpper() == "SPX_EMA")
        {
            if (string.IsNullOrWhiteSpace(ema_field))
            {
                return BBT_ToolResult.Error("VALIDATION_ERROR", "Bei SPX_EMA muss ema_field angegeben werden ('ema_5', 'ema_20', 'ema_40').", new { data_source, ema_field });
            }
            config["ema_field"] = ema_field;
        }

        if (data_source.ToUpper() == "SPX_SMA")
        {
            if (string.IsNullOrWhiteSpace(sma_field))
            {
                return BBT_ToolResult.Error("VALIDATION_ERROR", "Bei SPX_SMA muss sma_field angegeben werden ('sma_5', 'sma_20', 'sma_40').", new { data_source, sma_field });
            }
            config["sma_field"] = sma_field;
        }

        if (data_source.ToUpper() == "BBT_EVENT")
        {
            // Zero is accepted as an event type id; only a missing or negative value is rejected.
            if (event_typ_id == null || event_typ_id.Value < 0)
            {
                return BBT_ToolResult.Error("VALIDATION_ERROR", "Bei BBT_EVENT muss event_typ_id angegeben werden (z.B. 4=FED).", new { data_source, event_typ_id });
            }
            config["event_typ_id"] = event_typ_id.Value;
        }

        // Dictionary insertion order puts data_source first, followed by the source-specific field
        // if one was added.
        var configJson = JsonSerializer.Serialize(config);

        var id = await CreateIndicatorRowAsync(strategy_id, name, "BBT_DataIndicator", "DataIndicator", accuracy_ms, configJson);

        // Only SPX_MINUTE counts as a main indicator. That choice only changes the suggested next
        // steps: schedule triggers and further data indicators are offered only for that source.
        var isMainIndicator = data_source.ToUpper() == "SPX_MINUTE";

        return BBT_ToolResult.Ok(
            entityType: "indicator",
            id: id,
            name: name,
            data: new
            {
                indicator_id = id,
                strategy_id,
                name,
                type = "BBT_DataIndicator",
                indicator_type = "DataIndicator",
                data_source = data_source.ToUpperInvariant(),
                ema_field,
                sma_field,
                event_typ_id,
                accuracy_ms,
                is_main_indicator = isMainIndicator
            },
            warnings: new[]
            {
                "Indicator is created but has no triggers until you add schedule/condition triggers."
            },
            next_steps: isMainIndicator
                ? new[] { "create_weekday_trigger", "create_condition_trigger", "create_data_indicator", "validate_strategy_readiness", "validate_strategy_semantics" }
                : new[] { "create_condition_trigger", "validate_strategy_readiness", "validate_strategy_semantics" }
        );
    }

    /// <summary>
    /// Turns DSL text into a stored indicator through four gates, each with its own error. These
    /// are blank input, JSON syntax (JSON_PARSE_ERROR), normalization plus spec parsing
    /// (DSL_SCHEMA_ERROR), and the hard source and field check (DSL_UNKNOWN_SOURCE_OR_FIELD). The
    /// stored config is the normalized dslSpec wrapper, not the caller's text, so snake_case keys
    /// and omitted defaults are rewritten before saving. Warnings from the advisory walk never
    /// block creation; they only travel back with the result.
    /// </summary>
    [McpServerTool(Name = "create_dsl_indicator"), Description("Erstellt einen DSL-Indikator (frei definierbar über JSON-DSL).\n\n⚠️ KERNREGEL: JEDER Indikator MUSS mindestens einen Trigger haben!\nEin Indikator ohne Trigger generiert keine Timestamps und funktioniert nicht.\n\nWICHTIG:\n- Dieses Tool speichert nur die DSL-Spezifikation.\n- Die Berechnung der Werte erfolgt deterministisch im BestBackTester beim Laden/Run.\n\nPARAMETER:\n- dsl_json: JSON Objekt der DSL Spec oder Wrapper { \"dslSpec\": { ... } }.\n  Minimum: { \"engineVersion\": \"1\", \"outputType\": \"Bool|Decimal|Int\", \"expression\": { ... } }")]
    public async Task<string> CreateDslIndicator(
        [Description("ID der Strategie")] long strategy_id,
        [Description("Name des Indikators")] string name,
        [Description("DSL JSON Spec oder Wrapper mit dslSpec")] string dsl_json,
        [Description("Genauigkeit in Millisekunden (default: 60000 = 1 Minute)")] int accuracy_ms = 60000)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return BBT_ToolResult.Error("VALIDATION_ERROR", "Name darf nicht leer sein.");
        }

        // Checked before parsing so blank input gets its own message instead of a JSON syntax
        // error.
        if (string.IsNullOrWhiteSpace(dsl_json))
        {
            return BBT_ToolResult.Error("VALIDATION_ERROR", "dsl_json darf nicht leer sein.");
        }

        JsonElement root;
        try
        {
            using var doc = JsonDocument.Parse(dsl_json);
            // Clone detaches the root from the document, which is disposed when the using block
            // ends. The element is read afterwards by NormalizeDslConfigJson, so it must not
            // depend on the document.
            root = doc.RootElement.Clone();
        }
        catch (Exception ex)
        {
            return BBT_ToolResult.Error("JSON_PARSE_ERROR", "dsl_json ist kein gültiges JSON.", new { details = ex.Message });
        }

        string configJson;
        BBT_DslSpec parsedSpec;
        try
        {
            // Accept either direct spec object or wrapper { dslSpec: {...} }
            configJson = NormalizeDslConfigJson(root);
            // Parsing the normalized text rather than the input keeps the stored JSON and the
            // validated model identical. Any exception from normalization or the parser is
            // reported as a schema mismatch carrying its message.
            parsedSpec = BBT_DslSpec.ParseFromConfigJson(configJson);
        }
        catch (Exception ex)
        {
            return BBT_ToolResult.Error("DSL_SCHEMA_ERROR", "DSL Spec ist syntaktisch gültiges JSON, aber nicht kompatibel mit dem BBT DSL Schema.", new { details = ex.Message });
        }

        // Unknown sources or fields stop the tool before any row is written.
        var hardValidation = CollectDslHardValidation(parsedSpec.Expression);
        if (hardValidation.unknownSources.Count > 0 || hardValidation.unknownFields.Count > 0)
        {
            return BBT_ToolResult.Error(
                "DSL_UNKNOWN_SOURCE_OR_FIELD",
                "DSL enthält unbekannte data_source oder field. Bitte nutze nur erlaubte Werte aus get_dsl_schema.",
                new { unknown_sources = hardValidation.unknownSources, unknown_fields = hardValidation.unknownFields });
        }

        // Type and kind are fixed for DSL indicators: BBT_DslIndicator and DslIndicator.
        var id = await CreateIndicatorRowAsync(strategy_id, name, "BBT_DslIndicator", "DslIndicator", accuracy_ms, configJson);
        // Warnings are gathered after the row is written and have no effect on it.
        var warnings = CollectDslWarnings(parsedSpec.Expression);

        return BBT_ToolResult.Ok(
            entityType: "indicator",
            id: id,
            name: name,
            data: new
            {
                indicator_id = id,
                strategy_id,
                name,
                type = "BBT_DslIndicator",
                indicator_type = "DslIndicator",
                accuracy_ms,
                dslSpec = configJson
            },
            warnings: warnings,
            next_steps: new[]
            {
                "create_weekday_trigger (schedule, fire_type=3 / CAN)",
                "create_condition_trigger (condition, fire_type=1 / MUST)",
                "validate_strategy_readiness",
                "validate_strategy_semantics"
            }
        );
    }

    /// <summary>
    /// Runs four raw-JSON checks, each returning its own error shape, before any spec parsing. They
    /// catch a schema or graph payload passed by mistake, an outputType outside Decimal/Bool/Int,
    /// the unsupported debugValueSeries key, and shift or pct_change offsets of zero or less. Only
    /// then is the text parsed into a spec and walked for warnings and for unknown sources or
    /// fields. ok turns false only for unknown sources or fields; warnings alone leave it true. Any
    /// exception in the later steps, including a parser failure, becomes {ok:false, error}.
    /// </summary>
    [McpServerTool(Name = "lint_dsl_json"), Description("Prüft DSL JSON und gibt Warnungen/Empfehlungen zurück.\nWICHTIG: Übergib HIER eine DSL-SPEC (oder Wrapper mit dslSpec), NICHT den Output von get_dsl_schema/help_dsl.\n\nGültige Formen:\n- { \"dslSpec\": { \"engineVersion\": \"1\", \"outputType\": \"Bool|Decimal|Int\", \"expression\": { \"kind\": \"...\", ... } } }\n- { \"engineVersion\": \"1\", \"outputType\": \"Decimal\", \"expression\": { \"kind\": \"...\", ... } }\n\nBeispiele für Warnungen:\n- Overnight Gap wird aus Minutenwerten abgeleitet -> Empfehlung SPX_EOD open/close zu nutzen\n- unnötiges if(true/false)\n- Vergleich Open > PrevClose ohne Schwellwert/Gap-Berechnung")]
    public async Task<string> LintDslJson(
        [Description("DSL JSON Spec oder Wrapper mit dslSpec")] string dsl_json)
    {
        // The yield lets the method fit the async tool signature, although all of its work is
        // synchronous.
        await Task.Yield();

        if (string.IsNullOrWhiteSpace(dsl_json))
        {
            // Blank input returns ok false with a message but no error_code.
            return JsonSerializer.Serialize(new { ok = false, error = "dsl_json darf nicht leer sein." }, new JsonSerializerOptions { WriteIndented = true });
        }

        try
        {
            // The schema check runs first so that pasting get_dsl_schema output yields a targeted
            // hint instead of reaching the spec parser.
            if (TryDetectDslSchemaPayload(dsl_json, out var schemaDetails))
            {
                return JsonSerializer.Serialize(new
                {
                    ok = false,
                    error_code = "DSL_LINT_EXPECTS_SPEC_NOT_SCHEMA",
                    error = "lint_dsl_json erwartet eine DSL-SPEC (mit property 'expression'), aber du hast offenbar das DSL-Schema (get_dsl_schema Output) übergeben.",
                    details = schemaDetails,
                    hint = "Baue eine DSL Spec wie { dslSpec: { engineVersion:'1', outputType:'Decimal', expression:{ kind:'...', ... } } } und übergib DIESE an lint_dsl_json."
                }, new JsonSerializerOptions { WriteIndented = true });
            }

            // Invalid output types are caught from the raw JSON so the answer can list the allowed
            // values alongside the received one.
            if (TryDetectInvalidOutputTypeJson(dsl_json, out var invalidOutputType))
            {
                return JsonSerializer.Serialize(new
                {
                    ok = false,
                    error_code = "DSL_OUTPUTTYPE_INVALID",
                    error = "DSL Spec: outputType ist ungültig. Erlaubt: Decimal, Bool, Int.",
                    details = new
                    {
                        received = invalidOutputType,
                        allowed = new[] { "Decimal", "Bool", "Int" }
                    },
                    hint = "Beispiel: outputType='Decimal' für numerische Serien."
                }, new JsonSerializerOptions { WriteIndented = true });
            }

            // Detection covers both debugValueSeries and debug_value_series, at the top level or
            // inside a dslSpec or dsl_spec wrapper.
            if (TryDetectUnsupportedDebugValueSeriesJson(dsl_json))
            {
                return JsonSerializer.Serialize(new
                {
                    ok = false,
                    error_code = "DSL_DEBUGVALUESERIES_NOT_SUPPORTED",
                    error = "DSL Spec: 'debugValueSeries' wird nicht unterstützt. Verwende 'debugOutputs' (Name + Expression).",
                    hint = "Beispiel: { dslSpec:{ outputType:'Decimal', expression:{kind:'intraday_bucket_stat',...}, debugOutputs:[{name:'dbg_mo', outputType:'Decimal', expression:{kind:'intraday_bucket_stat',..., weekday_bitmask:2}}, ...] } }"
                }, new JsonSerializerOptions { WriteIndented = true });
            }

            // All offset problems are reported together, each with the JSON path where it was
            // found.
            if (TryDetectInvalidOffsetJson(dsl_json, out var offsetErrors))
            {
                return JsonSerializer.Serialize(new
                {
                    ok = false,
                    error = "Ungültiger offset in DSL (shift/pct_change). Offsets müssen > 0 sein.",
                    details = new { problems = offsetErrors, hint = "" }
                }, new JsonSerializerOptions { WriteIndented = true });
            }

            // The raw text is parsed here, not the NormalizeDslConfigJson output used by
            // create_dsl_indicator. So values such as persistValuesToDatabase are whatever
            // BBT_DslSpec produces from the raw text, not the true that normalization writes when
            // the key is absent.
            var spec = BBT_DslSpec.ParseFromConfigJson(dsl_json);
            var warnings = CollectDslWarnings(spec.Expression);

            // Only a top-level intraday_bucket_stat gets this warning; one nested inside another
            // node is not looked at here.
            if (spec.Expression is BBT_DslIntradayBucketStatExpression && !spec.PersistValuesToDatabase)
            {
                warnings.Add("intraday_bucket_stat: persistValuesToDatabase=false ist meistens ungewollt. Empfehlung: persistValuesToDatabase=true, außer der User verlangt explizit 'nicht speichern' (runtime-only).");
            }

            // Hard validation runs on the same parsed tree, so the unknown sources and fields
            // reported here are the ones create_dsl_indicator would refuse.
            var hard = CollectDslHardValidation(spec.Expression);
            var ok = hard.unknownSources.Count == 0 && hard.unknownFields.Count == 0;

            return JsonSerializer.Serialize(new
            {
                ok,
                warnings,
                unknown_sources = hard.unknownSources,
                unknown_fields = hard.unknownFields
            }, new JsonSerializerOptions { WriteIndented = true });
        }
        catch (Exception ex)
        {
            return JsonSerializer.Serialize(new { ok = false, error = ex.Message }, new JsonSerializerOptions { WriteIndented = true });
        }
    }

    /// <summary>
    /// Returns true only when a string outputType is present, non-blank and not Decimal, Bool or
    /// Int in any casing. A missing, blank or non-string outputType, a non-object spec, or
    /// unparseable text all return false and are left to the spec parser. Example: 'decimal'
    /// passes, while ' Float ' is trimmed and reported as 'Float'.
    /// </summary>
    private static bool TryDetectInvalidOutputTypeJson(string dslJson, out string? invalidOutputType)
    {
        invalidOutputType = null;

        try
        {
            using var doc = JsonDocument.Parse(dslJson);
            var root = doc.RootElement;

            // dslSpec takes precedence; dsl_spec is looked at only when dslSpec is absent. The
            // same precedence is used by the other raw checks and by NormalizeDslConfigJson.
            if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty("dslSpec", out var dslSpec))
            {
                root = dslSpec;
            }
            else if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty("dsl_spec", out var dslSpecSnake))
            {
                root = dslSpecSnake;
            }

            // A top-level array, or a wrapper holding a non-object, returns false here.
            if (root.ValueKind != JsonValueKind.Object) return false;
            if (!root.TryGetProperty("outputType", out var outputTypeEl) || outputTypeEl.ValueKind != JsonValueKind.String) return false;

            // Surrounding spaces are trimmed before comparing, and a blank value counts as absent
            // rather than invalid.
            var raw = (outputTypeEl.GetString() ?? "").Trim();
            if (raw.Length == 0) return false;

            if (!string.Equals(raw, "Decimal", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(raw, "Bool", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(raw, "Int", StringComparison.OrdinalIgnoreCase))
            {
                invalidOutputType = raw;
                return true;
            }

            return false;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Recognizes three non-spec shapes by their top-level keys. The first is an { ok, schema }
    /// wrapper whose schema object has nodes, data_sources or engineVersion, which is what
    /// get_dsl_schema returns. The second is a bare object with nodes and data_sources. The third
    /// is a graph payload with a graph key or with both nodes and edges. On a match, details
    /// carries the mode and the top-level key names. Spec wrappers such as dslSpec are not
    /// unwrapped, so a schema nested inside one is not detected.
    /// </summary>
    private static bool TryDetectDslSchemaPayload(string json, out object? details)
    {
        details = null;

        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            // Only top-level objects are inspected; arrays and scalars return false.
            if (root.ValueKind != JsonValueKind.Object) return false;

            // Schema wrapper { ok, schema }
            if (root.TryGetProperty("ok", out _)
                && root.TryGetProperty("schema", out var schemaEl)
                && schemaEl.ValueKind == JsonValueKind.Object)
            {
                if (schemaEl.TryGetProperty("nodes", out _)
                    || schemaEl.TryGetProperty("data_sources", out _)
                    || schemaEl.TryGetProperty("engineVersion", out _))
                {
                    details = new
                    {
                        mode = "schema_wrapper",
                        top_keys = root.EnumerateObject().Select(p => p.Name).ToArray()
                    };
                    return true;
                }
            }

            // Direct schema object
            if (root.TryGetProperty("nodes", out _) && root.TryGetProperty("data_sources", out _))
            {
                details = new
                {
                    mode = "schema_direct",
                    top_keys = root.EnumerateObject().Select(p => p.Name).ToArray()
                };
                return true;
            }

            // Graph payload (also not a DSL spec)
            if (root.TryGetProperty("graph", out _) || (root.TryGetProperty("nodes", out _) && root.TryGetProperty("edges", out _)))
            {
                details = new
                {
                    mode = "graph_payload",
                    top_keys = root.EnumerateObject().Select(p => p.Name).ToArray()
                };
                return true;
            }

            return false;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Unwraps dslSpec or dsl_spec, then walks the JSON expression tree collecting offset problems,
    /// and returns true only when at least one was found. Unparseable text, a non-object spec or a
    /// missing expression return false, leaving those errors to the spec parser. Only the main
    /// expression is walked; debugOutputs are not.
    /// </summary>
    private static bool TryDetectInvalidOffsetJson(string dslJson, out List<string> problems)
    {
        problems = new List<string>();

        try
        {
            using var doc = JsonDocument.Parse(dslJson);
            var root = doc.RootElement;

            // Accept wrapper
            if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty("dslSpec", out var dslSpec))
            {
                root = dslSpec;
            }
            else if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty("dsl_spec", out var dslSpecSnake))
            {
                root = dslSpecSnake;
            }

            if (root.ValueKind != JsonValueKind.Object) return false;
            if (!root.TryGetProperty("expression", out var expr)) return false;

            WalkExpr(expr, "expression", problems);
        }
        catch
        {
            return false;
        }

        return problems.Count > 0;
    }

    /// <summary>
    /// Walks raw JSON rather than the parsed model so offsets can be reported before BBT_DslSpec
    /// parsing. For shift and pct_change nodes, offset.minutes and offset.sessions are flagged when
    /// they are integers of zero or less. Numbers that do not fit an Int32, such as 1.5, and
    /// non-numeric values are skipped. The path grows with each step: a shift under the left
    /// operand of a binary root with minutes 0 is reported as expression.left.offset.minutes=0.
    /// Kinds missing from the switch, such as intraday_bucket_stat or session_ms, are not
    /// descended.
    /// </summary>
    private static void WalkExpr(JsonElement element, string path, List<string> problems)
    {
        if (element.ValueKind != JsonValueKind.Object) return;

        string kind = "";
        if (element.TryGetProperty("kind", out var kEl) && kEl.ValueKind == JsonValueKind.String)
        {
            // Kind matching is trimmed and case-insensitive, so ' Shift ' is handled as shift; a
            // missing or non-string kind leaves it empty and the node is ignored.
            kind = (kEl.GetString() ?? "").Trim().ToLowerInvariant();
        }

        if (kind == "shift" || kind == "pct_change")
        {
            // offset must be an object; a numeric or missing offset is not checked here.
            if (element.TryGetProperty("offset", out var offEl) && offEl.ValueKind == JsonValueKind.Object)
            {
                if (offEl.TryGetProperty("minutes", out var mEl) && mEl.ValueKind == JsonValueKind.Number && mEl.TryGetInt32(out var m))
                {
                    if (m <= 0)
                    {
                        problems.Add($"{path}.offset.minutes={m} ist ungültig. Erwartet: int>0.");
                    }
                }

                if (offEl.TryGetProperty("sessions", out var sEl) && sEl.ValueKind == JsonValueKind.Number && sEl.TryGetInt32(out var s))
                {
                    if (s <= 0)
                    {
                        problems.Add($"{path}.offset.sessions={s} ist ungültig. Erwartet: int>0.");
                    }
                }
            }
        }

        // Child keys follow the DSL node layout: left and right for binary and cross nodes, arg
        // for unary, condition, then and else for if, and expr for the single-input nodes. const,
        // source and option_quote are leaves.
        switch (kind)
        {
            case "binary":
                if (element.TryGetProperty("left", out var bl)) WalkExpr(bl, path + ".left", problems);
                if (element.TryGetProperty("right", out var br)) WalkExpr(br, path + ".right", problems);
                break;
            case "cross_up":
            case "cross_down":
                if (element.TryGetProperty("left", out var cl)) WalkExpr(cl, path + ".left", problems);
                if (element.TryGetProperty("right", out var cr)) WalkExpr(cr, path + ".right", problems);
                break;
            case "unary":
                if (element.TryGetProperty("arg", out var ua)) WalkExpr(ua, path + ".arg", problems);
                break;
            case "if":
                if (element.TryGetProperty("condition", out var ifCond)) WalkExpr(ifCond, path + ".condition", problems);
                if (element.TryGetProperty("then", out var thenEl)) WalkExpr(thenEl, path + ".then", problems);
                if (element.TryGetProperty("else", out var elseEl)) WalkExpr(elseEl, path + ".else", problems);
                break;
            case "shift":
            case "pct_change":
            case "rolling":
            case "rolling_mean":
            case "rolling_std":
            case "opening_range":
            case "session_value":
            case "ema":
                if (element.TryGetProperty("expr", out var exprEl)) WalkExpr(exprEl, path + ".expr", problems);
                break;
            case "const":
                break;
            case "source":
                break;
            case "option_quote":
                break;
        }
    }

    /// <summary>
    /// True when the spec object, after unwrapping dslSpec or dsl_spec, has a debugValueSeries or
    /// debug_value_series key, whatever its value. Parse failures and non-object specs return
    /// false.
    /// </summary>
    private static bool TryDetectUnsupportedDebugValueSeriesJson(string dslJson)
    {
        try
        {
            using var doc = JsonDocument.Parse(dslJson);
            var root = doc.RootElement;
            if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty("dslSpec", out var dslSpec))
            {
                root = dslSpec;
            }
            else if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty("dsl_spec", out var dslSpecSnake))
            {
                root = dslSpecSnake;
            }

            if (root.ValueKind != JsonValueKind.Object) return false;

            return root.TryGetProperty("debugValueSeries", out _)
                || root.TryGetProperty("debug_value_series", out _);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Returns a fixed, hand-written description of the DSL: node kinds with their required and
    /// optional keys, operators, data sources with fields, and modelling rules. No other method
    /// reads this back. The allowed sources and fields in CollectDslHardValidation are separate
    /// literals, so a new data source must be added there as well, and to CreateDataIndicator's
    /// list if that tool should accept it.
    /// </summary>
    [McpServerTool(Name = "get_dsl_schema"), Description("Gibt die DSL-Spezifikation als JSON zurück: erlaubte Knotenarten, Operatoren, Datenquellen, Limits und Beispiele.")]
    public async Task<string> GetDslSchema()
    {
        await Task.Yield();

        // Only the option_quote field list is derived from code, from the names of the
        // BBT_DslOptionQuoteField enum. The ms_of_day examples are hours times 3,600,000: 10:00 is
        // 36,000,000 and 11:00 is 39,600,000.
        var schema = new Dictionary<string, object?>
        {
            { "engineVersion", "1" },
            { "output_types", new[] { "Decimal", "Bool", "Int" } },
            { "nodes", new Dictionary<string, object?>
                {
                    {
                        "const",
                        new
                        {
                            required = new[] { "value" },
                            optional = new[] { "unit" },
                            value_types = new[] { "number", "bool", "string" },
                            unit = new[] { "percent", "%", "fraction", "raw" },
                            notes = new[] { "Wenn unit='percent' oder value als String mit '%' angegeben ist (z.B. '0.1%'), wird automatisch X/100 als Bruch gespeichert.", "Wichtig: pct_change liefert bereits den Bruch (0.001 = 0.1%)." }
                        }
                    },
                    { "source", new { required = new[] { "data_source" }, optional = new[] { "field" } } },
                    {
                        "intraday_bucket_stat",
                        new
                        {
                            required = new[] { "data_source", "metric" },
                            optional = new[] { "lookback_years", "from_date", "to_date", "weekday", "weekday_bitmask" },
                            data_sources = new[] { "SPX_MINUTE" },
                            metrics = new[] { "close_minus_open", "minute_close_minus_open" },
                            notes = new[]
                            {
                                "Enterprise v1: deterministisch & extrem performant via Cache.",
                                "Empfehlung: persistValuesToDatabase=true (sonst wird die Serie bei Bedarf erneut berechnet).",
                                "Semantik: liefert pro Timestamp den historischen Durchschnitt für den Minute-Slot (Session-Minute) über die letzten N Jahre.",
                                "metric='close_minus_open' bedeutet: Close(minute) - Open(SessionOpen) für jeden Tag, dann Durchschnitt pro Minute-Slot.",
                                "metric='minute_close_minus_open' bedeutet: Close(dieser Minute) - Open(dieser Minute) für jeden Tag, dann Durchschnitt pro Minute-Slot.",
                                "Zeitraum: Entweder lookback_years (rolling, Anchor=BacktestEndDate) ODER fixer Zeitraum (from_date/to_date, YYYY-MM-DD).",
                                "Optional: weekday/weekday_bitmask um die Aggregation auf bestimmte Wochentage zu filtern (z.B. Debug-Serien pro Wochentag)."
                            }
                        }
                    },
                    { "unary", new { required = new[] { "op", "arg" }, ops = new[] { "abs", "not", "neg" } } },
                    { "binary", new { required = new[] { "op", "left", "right" }, ops = new[] { "add", "sub", "mul", "div", "and", "or", "gt", "gte", "lt", "lte", "eq", "neq" } } },
                    { "if", new { required = new[] { "condition", "then", "else" } } },
                    { "shift", new { required = new[] { "expr", "offset" }, offset = new { minutes = "int>0", sessions = "int>0" }, notes = new[] { "WICHTIG: offset.minutes/offset.sessions müssen > 0 sein. Negative oder 0 Offsets sind ungültig (werden nicht still 'geklemmt').", "Für 'vorherige Minute' nutze: { kind:'shift', expr:..., offset:{ minutes: 1 } }." } } },
                    {
                        "rolling",
                        new
                        {
                            required = new[] { "op", "expr", "window" },
                            ops = new[] { "sum", "max", "min", "mean", "std" },
                            window = new { unit = new[] { "minute", "session" }, size = "int>0" }
                        }
                    },
                    { "rolling_mean", new { required = new[] { "expr", "window" }, notes = new[] { "Alias für rolling(op='mean', ...). Reduziert LLM-Fehler und AST-Größe." } } },
                    { "rolling_std", new { required = new[] { "expr", "window" }, notes = new[] { "Alias für rolling(op='std', ...). Population-Std (Varianz über n)." } } },
                    { "pct_change", new { required = new[] { "expr", "offset" }, offset = new { minutes = "int>0", sessions = "int>0" }, notes = new[] { "WICHTIG: offset.minutes/offset.sessions müssen > 0 sein. Negative oder 0 Offsets sind ungültig.", "pct_change liefert einen Bruch (0.001 = 0.1%)." } } },
                    { "ema", new { required = new[] { "expr", "period" }, notes = new[] { "EMA ist stateful/rekursiv und läuft CONTINUOUS über den Datensatz (kein Tages-Reset).", "Formel: EMA_t = α*x_t + (1-α)*EMA_{t-1}, α = 2/(period+1).", "Seed: erster nicht-null Inputwert => EMA existiert ab der ersten Minute mit Daten." } } },
                    {
                        "opening_range",
                        new
                        {
                            required = new[] { "expr", "minutes" },
                            optional = new[] { "mode" },
                            modes = new[] { "points", "percent_of_open" },
                            notes = new[]
                            {
                                "Berechnet High-Low der ERSTEN N Minuten ab Session-Open (nicht trailing window).",
                                "mode='points' => Punkte; mode='percent_of_open' => (High-Low)/Open (Bruch, 0.001 = 0.1%)."
                            }
                        }
                    },
                    { "session_value", new { required = new[] { "mode", "expr" }, modes = new[] { "session_open", "session_close", "prev_session_close", "next_session_open" } } },
                    { "cross_up", new { required = new[] { "left", "right" }, notes = new[] { "Bool: left kreuzt right nach oben (now: left>right AND prev: left<=right).", "Ersetzt das fehleranfällige Shift+Compare Muster." } } },
                    { "cross_down", new { required = new[] { "left", "right" }, notes = new[] { "Bool: left kreuzt right nach unten (now: left<right AND prev: left>=right).", "Ersetzt das fehleranfällige Shift+Compare Muster." } } },
                    { "session_ms", new { required = Array.Empty<string>(), optional = Array.Empty<string>(), notes = new[] { "Millisecond-Zeitfunktion: ms seit Session-Open (0 am Open, dann +60000 pro Minute im Minute-Grid).", "Typisch für Zeitfilter: (session_ms >= 30min) AND (session_ms < 90min)." } } },
                    { "ms_of_day", new { required = Array.Empty<string>(), optional = Array.Empty<string>(), notes = new[] { "Millisecond-Zeitfunktion: ms seit 00:00 (Tagesbeginn) basierend auf dem aktuellen Timestamp.", "Typisch für Zeitfilter: ms_of_day >= 36000000 (10:00) AND ms_of_day < 39600000 (11:00)." } } },
                    {
                        "option_quote",
                        new
                        {
                            required = new[] { "selector", "field", "granularity" },
                            granularity = new[] { "MINUTE", "DAY" },
                            fields = Enum.GetNames(typeof(BBT_DslOptionQuoteField))
                        }
                    }
                }
            },
            { "data_sources", new object[] {
                new { name = "SPX_MINUTE", description = "SPX Minutenwerte (index_data).", fields = new[] { "value", "open", "high", "low", "close", "volume", "count" } },
                new { name = "SPX_SECOND", description = "SPX Sekundenwerte (index_data_seconds).", fields = new[] { "value", "open", "high", "low", "close", "volume", "count" } },
                new { name = "SPX_EMA", description = "EMA auf Minutenbasis.", fields = new[] { "ema_5", "ema_20", "ema_40" } },
                new { name = "SPX_SMA", description = "SMA auf Minutenbasis.", fields = new[] { "sma_5", "sma_20", "sma_40" } },
                new { name = "SPX_FLUCTUATION", description = "Fluctuation auf Minutenbasis.", fields = new[] { "fluc_5", "fluc_20", "fluc_40" } },
                new { name = "SPX_EOD", description = "Exakte Tageswerte aus index_data_eod.", fields = new[] { "open", "close" } },
                new { name = "BBT_EVENT", description = "Calendar Events Marker (0/1) aus events. field muss event_typ_id sein (z.B. '4' für FED).", fields = new[] { "<event_typ_id>" } }
            } },
            { "professional_rules", new object[]
                {
                    new { topic = "Overnight Gap exakt", rule = "Für Overnight Gap (Open heute - Close vorher) nutze SPX_EOD field open/close. Nicht aus SPX_MINUTE approximieren." },
                    new { topic = "Bool", rule = "Vergleiche liefern Bool. Vermeide if(cond){true}else{false}." },
                    new { topic = "Prozent normalisieren", rule = "Wenn der User Prozent erwähnt: X% => X/100 als Bruch modellieren. Für DSL kannst du const.value als '0.1%' schreiben oder unit='percent' verwenden. pct_change liefert bereits Bruch." },
                    new { topic = "Availability-First (GLOBAL)", rule = "GLOBAL: Prüfe zuerst, ob die exakt verlangte Größe direkt als data_source+field existiert (Schema ist Source-of-Truth). Wenn nicht verfügbar: leite sie deterministisch via DSL ab (z.B. ema(expr,period), rolling(sum)/n). Wenn weder verfügbar noch ableitbar: frage gezielt nach oder nenne Alternativen." },
                    new { topic = "Opening Range", rule = "Für 'Opening Range der ersten N Minuten ab Open' nutze opening_range(expr=SPX_MINUTE, minutes=N, mode='percent_of_open' oder 'points'). Rolling-Fenster sind trailing und oft falsch." },
                    new { topic = "Intraday Bucket Stats", rule = "Für 'Durchschnitt (Close-Open) pro MinuteSlot über X Jahre' nutze intraday_bucket_stat(data_source='SPX_MINUTE', metric='close_minus_open', lookback_years=X)." },
                    new { topic = "Zeitfilter", rule = "Für Zeitfenster nutze ms_of_day oder session_ms. Beispiel: 10:00–11:00 => ms_of_day >= 36000000 AND ms_of_day < 39600000." },
                    new { topic = "Options", rule = "option_quote.granularity nur MINUTE oder DAY." }
                }
            }
        };

        // The schema is wrapped as { ok: true, schema }, the shape TryDetectDslSchemaPayload
        // reports as schema_wrapper if it is pasted back into lint_dsl_json.
        return JsonSerializer.Serialize(new { ok = true, schema }, new JsonSerializerOptions { WriteIndented = true });
    }

    /// <summary>
    /// Parses the text with BBT_DslSpec directly, without NormalizeDslConfigJson, and renders the
    /// expression tree as nested German phrases through ExplainExpression. The result also carries
    /// output type, null handling, session open and close as HH:mm, the sorted data sources met
    /// during rendering, and the advisory warnings. Sources are collected case-insensitively, so
    /// 'spx_minute' and 'SPX_MINUTE' appear once. Any exception becomes {ok:false, error}.
    /// </summary>
    [McpServerTool(Name = "explain_dsl_json"), Description("Erklärt ein DSL JSON in verständlichen Worten (inkl. verwendete Datenquellen) und gibt Hinweise/Warnungen zurück.")]
    public async Task<string> ExplainDslJson(
        [Description("DSL JSON Spec oder Wrapper mit dslSpec")] string dsl_json)
    {
        await Task.Yield();

        if (string.IsNullOrWhiteSpace(dsl_json))
        {
            return JsonSerializer.Serialize(new { ok = false, error = "dsl_json darf nicht leer sein." }, new JsonSerializerOptions { WriteIndented = true });
        }

        try
        {
            var spec = BBT_DslSpec.ParseFromConfigJson(dsl_json);

            var sources = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var explanation = ExplainExpression(spec.Expression, sources);

            var warnings = CollectDslWarnings(spec.Expression);

            return JsonSerializer.Serialize(new
            {
                ok = true,
                outputType = spec.OutputType.ToString(),
                nullHandling = spec.NullHandling.ToString(),
                session = new { open = spec.Session.SessionOpen.ToString("HH:mm"), close = spec.Session.SessionClose.ToString("HH:mm") },
                explanation,
                based_on_data_sources = sources.OrderBy(s => s).ToArray(),
                warnings
            }, new JsonSerializerOptions { WriteIndented = true });
        }
        catch (Exception ex)
        {
            return JsonSerializer.Serialize(new { ok = false, error = ex.Message }, new JsonSerializerOptions { WriteIndented = true });
        }
    }

    /// <summary>
    /// A fresh list is created on each call and filled by the recursive Walk. LintDslJson appends
    /// to the returned list, so it must not be shared between calls.
    /// </summary>
    private static List<string> CollectDslWarnings(BBT_DslExpression expression)
    {
        var warnings = new List<string>();
        Walk(expression, warnings);
        return warnings;
    }

    /// <summary>
    /// Walks the parsed expression and reports data sources outside the allowed set and fields not
    /// valid for their source. Both lists are case-insensitive, de-duplicated and returned sorted.
    /// Only source nodes, intraday_bucket_stat data sources and the operands of composite nodes are
    /// visited; constants, time functions and option_quote carry nothing to check. Example: a
    /// source SPX_EMA with field ema_10 yields unknownFields ['SPX_EMA.ema_10'] and no unknown
    /// source.
    /// </summary>
    private static (List<string> unknownSources, List<string> unknownFields) CollectDslHardValidation(BBT_DslExpression expression)
    {
        // These are the same seven sources that get_dsl_schema lists, including SPX_EOD.
        var allowedSources = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "SPX_MINUTE", "SPX_SECOND", "SPX_EMA", "SPX_SMA", "SPX_FLUCTUATION", "SPX_EOD", "BBT_EVENT"
        };

        var unknownSources = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var unknownFields = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Field lists per source. BBT_EVENT has no entry because its field is checked as a number
        // instead.
        var allowedFieldsBySource = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase)
        {
            ["SPX_EOD"] = new(new[] { "open", "close" }, StringComparer.OrdinalIgnoreCase),
            ["SPX_MINUTE"] = new(new[] { "value", "open", "high", "low", "close", "volume", "count" }, StringComparer.OrdinalIgnoreCase),
            ["SPX_SECOND"] = new(new[] { "value", "open", "high", "low", "close", "volume", "count" }, StringComparer.OrdinalIgnoreCase),
            ["SPX_EMA"] = new(new[] { "ema_5", "ema_20", "ema_40" }, StringComparer.OrdinalIgnoreCase),
            ["SPX_SMA"] = new(new[] { "sma_5", "sma_20", "sma_40" }, StringComparer.OrdinalIgnoreCase),
            ["SPX_FLUCTUATION"] = new(new[] { "fluc_5", "fluc_20", "fluc_40" }, StringComparer.OrdinalIgnoreCase)
        };

        void ValidateSource(BBT_DslSourceExpression src)
        {
            // A blank data_source is neither allowed nor reported, so it passes this check.
            var ds = (src.DataSource ?? "").Trim();
            if (!allowedSources.Contains(ds))
            {
                if (!string.IsNullOrWhiteSpace(ds)) unknownSources.Add(ds);
                return;
            }

            // BBT_EVENT's field must be a non-negative integer event type id written as text. '4'
            // passes, 'FED' is reported as BBT_EVENT.FED, and a missing field is reported as
            // BBT_EVENT.<missing>.
            if (string.Equals(ds, "BBT_EVENT", StringComparison.OrdinalIgnoreCase))
            {
                var f = (src.Field ?? "").Trim();
                if (string.IsNullOrWhiteSpace(f) || !int.TryParse(f, out var evId) || evId < 0)
                {
                    unknownFields.Add(ds + "." + (string.IsNullOrWhiteSpace(f) ? "<missing>" : f));
                }
                return;
            }

            // For the other sources a missing field is allowed, and only a given field is checked
            // against that source's list. Every allowed source other than BBT_EVENT has an entry,
            // so the lookup does not miss here.
            if (!string.IsNullOrWhiteSpace(src.Field)
                && allowedFieldsBySource.TryGetValue(ds, out var allowed))
            {
                var f = src.Field.Trim();
                if (!allowed.Contains(f))
                {
                    unknownFields.Add(ds + "." + f);
                }
            }
        }

        // Local recursion that fills the sets declared above. Its cases cover every composite node
        // whose operands can hold sources.
        void WalkExpr(BBT_DslExpression expr)
        {
            switch (expr)
            {
                case BBT_DslSourceExpression src:
                    ValidateSource(src);
                    break;
                case BBT_DslSessionValueExpression sess:
                    WalkExpr(sess.Expression);
                    break;
                case BBT_DslUnaryExpression un:
                    WalkExpr(un.Argument);
                    break;
                case BBT_DslBinaryExpression bin:
                    WalkExpr(bin.Left);
                    WalkExpr(bin.Right);
                    break;
                case BBT_DslCrossUpExpression cu:
                    WalkExpr(cu.Left);
                    WalkExpr(cu.Right);
                    break;
                case BBT_DslCrossDownExpression cd:
                    WalkExpr(cd.Left);
                    WalkExpr(cd.Right);
                    break;
                case BBT_DslIfExpression ifx:
                    WalkExpr(ifx.Condition);
                    WalkExpr(ifx.ThenExpression);
                    WalkExpr(ifx.ElseExpression);
                    break;
                case BBT_DslShiftExpression sh:
                    WalkExpr(sh.Expression);
                    break;
                case BBT_DslRollingExpression rol:
                    WalkExpr(rol.Expression);
                    break;
                case BBT_DslPctChangeExpression pc:
                    WalkExpr(pc.Expression);
                    break;
                case BBT_DslEmaExpression ema:
                    WalkExpr(ema.Expression);
                    break;
                case BBT_DslOpeningRangeExpression or:
                    WalkExpr(or.Expression);
                    break;
                // Only the data source of an intraday_bucket_stat is checked, against the same
                // global set used for source nodes.
                case BBT_DslIntradayBucketStatExpression ibs:
                {
                    var ds = (ibs.DataSource ?? "").Trim();
                    if (!allowedSources.Contains(ds))
                    {
                        if (!string.IsNullOrWhiteSpace(ds)) unknownSources.Add(ds);
                    }
                    break;
                }
                case BBT_DslOptionQuoteExpression:
                    break;
            }
        }

        WalkExpr(expression);

        // Sorting makes the lists come out in the same order for the same input, whatever order
        // the tree held them in.
        return (unknownSources.OrderBy(s => s).ToList(), unknownFields.OrderBy(s => s).ToList());
    }

    /// <summary>
    /// Recursive advisory pass. Each binary node is matched against several shapes and warnings are
    /// added in the order found. Its children are walked afterwards, so a nested pattern adds its
    /// own warning too. Warnings are not de-duplicated, so a pattern appearing twice gives two
    /// identical entries. intraday_bucket_stat is treated as a leaf.
    /// </summary>
    private static void Walk(BBT_DslExpression expression, List<string> warnings)
    {
        switch (expression)
        {
            case BBT_DslIntradayBucketStatExpression:
                break;

            case BBT_DslIfExpression ifx:
                // Matches only the exact if(cond){true}else{false} shape with constant Bool
                // branches; if(cond){false}else{true} is not flagged.
                if (ifx.ThenExpression is BBT_DslConstantBoolExpression thenB
                    && ifx.ElseExpression is BBT_DslConstantBoolExpression elseB
                    && thenB.Value && !elseB.Value)
                {
                    warnings.Add("Unnötiges Muster: if(Bedingung){true}else{false}. Nutze direkt die Bedingung als Bool.");
                }
                Walk(ifx.Condition, warnings);
                Walk(ifx.ThenExpression, warnings);
                Walk(ifx.ElseExpression, warnings);
                break;

            case BBT_DslBinaryExpression bin:
                // A sub of session_open over SPX_MINUTE minus prev_session_close over SPX_MINUTE
                // is an overnight gap built from minute data. In the thresholded form (gap) gt
                // const, this inner sub node is walked as the left child. It therefore adds this
                // warning in addition to the threshold warning further below.
                if (string.Equals(bin.Operator, "sub", StringComparison.OrdinalIgnoreCase)
                    && LooksLikeSessionOpenOnMinuteSource(bin.Left)
                    && LooksLikePrevSessionCloseOnMinuteSource(bin.Right))
                {
                    warnings.Add("Overnight-Gap wird aus SPX_MINUTE approximiert. Für exakte Tages-Open/Close nutze SPX_EOD mit field 'open'/'close'.");
                }

                // Comparing the two session values directly only tests the sign of the gap, not
                // its size, hence the separate hint.
                if (IsComparison(bin.Operator)
                    && LooksLikeSessionOpenOnMinuteSource(bin.Left)
                    && LooksLikePrevSessionCloseOnMinuteSource(bin.Right))
                {
                    warnings.Add("Vergleich Open > PrevClose ist NICHT 'Gap > 20'. Für Gap: (Open - PrevClose) > 20 und idealerweise SPX_EOD nutzen.");
                }

                if (LooksLikeOpeningRangeTrailingWindowPattern(bin))
                {
                    warnings.Add("Opening-Range Pattern erkannt, aber das ist ein TRAILING Rolling-Fenster (letzte N Minuten). Für 'erste N Minuten ab Session-Open' nutze opening_range(expr=SPX_MINUTE, minutes=N, mode='percent_of_open' oder 'points').");
                }

                // Flags a comparison of pct_change, or abs of it, against a constant strictly
                // between 0 and 1, where percent and fraction may have been confused. Example:
                // abs(pct_change(...)) gt 0.5 warns, and so does gt 0.001, since any value in that
                // open range triggers it; gt 2 does not.
                if (IsComparison(bin.Operator)
                    && (LooksLikePctChangeOrAbsPctChange(bin.Left) || LooksLikePctChangeOrAbsPctChange(bin.Right)))
                {
                    // The outer test only decides whether a numeric constant exists on either
                    // side. The nested conditional then re-reads it, preferring the left side; the
                    // 0 fallback lies outside the warning range.
                    if (TryGetConstantDecimal(bin.Left, out _) || TryGetConstantDecimal(bin.Right, out _))
                    {
                        var threshold = TryGetConstantDecimal(bin.Left, out var leftConst)
                            ? leftConst
                            : TryGetConstantDecimal(bin.Right, out var rightConst) ? rightConst : 0m;
                        if (threshold > 0m && threshold < 1m)
                        {
                            warnings.Add("Hinweis zu Prozent: pct_change liefert einen BRUCH (z.B. 0.001 = 0.1%). Wenn du im Text Prozent meinst, nutze '0.1%' (String) oder const.unit='percent' bzw. teile durch 100.");
                        }
                    }
                }

                // Matches (session_open − prev_session_close) gt constant on SPX_MINUTE. Only gt
                // with the gap on the left is recognized, so gte or a reversed comparison does not
                // add this warning.
                if (string.Equals(bin.Operator, "gt", StringComparison.OrdinalIgnoreCase)
                    && bin.Left is BBT_DslBinaryExpression gapMul
                    && string.Equals(gapMul.Operator, "sub", StringComparison.OrdinalIgnoreCase)
                    && LooksLikeSessionOpenOnMinuteSource(gapMul.Left)
                    && LooksLikePrevSessionCloseOnMinuteSource(gapMul.Right)
                    && bin.Right is BBT_DslConstantExpression)
                {
                    warnings.Add("Overnight-Gap mit Schwellwert erkannt, aber Basis ist SPX_MINUTE. Für professionelle, exakte Werte nutze SPX_EOD open/close.");
                }

                Walk(bin.Left, warnings);
                Walk(bin.Right, warnings);
                break;

            case BBT_DslCrossUpExpression cu:
                Walk(cu.Left, warnings);
                Walk(cu.Right, warnings);
                break;
            case BBT_DslCrossDownExpression cd:
                Walk(cd.Left, warnings);
                Walk(cd.Right, warnings);
                break;

            case BBT_DslUnaryExpression un:
                Walk(un.Argument, warnings);
                break;

            case BBT_DslShiftExpression sh:
                Walk(sh.Expression, warnings);
                break;

            case BBT_DslRollingExpression r:
                Walk(r.Expression, warnings);
                break;

            case BBT_DslPctChangeExpression pc:
                Walk(pc.Expression, warnings);
                break;

            case BBT_DslEmaExpression ema:
                Walk(ema.Expression, warnings);
                break;

            case BBT_DslOpeningRangeExpression or:
                Walk(or.Expression, warnings);
                break;

            case BBT_DslSessionValueExpression sess:
                Walk(sess.Expression, warnings);
                break;
        }
    }

    /// <summary>
    /// Accepts both word operators and symbolic forms, trimmed and case-insensitive, so ' GTE ' and
    /// '&gt;=' are both comparisons.
    /// </summary>
    private static bool IsComparison(string op)
    {
        return op.Trim().ToLowerInvariant() switch
        {
            "gt" or "gte" or "lt" or "lte" or "eq" or "neq" or ">" or ">=" or "<" or "<=" or "==" or "!=" => true,
            _ => false
        };
    }

    /// <summary>
    /// True only for a session_value with mode session_open applied directly to a source node whose
    /// data source is SPX_MINUTE, whatever its field. Any node in between defeats the match.
    /// </summary>
    private static bool LooksLikeSessionOpenOnMinuteSource(BBT_DslExpression expr)
    {
        if (expr is not BBT_DslSessionValueExpression sess) return false;
        if (!string.Equals(sess.Mode, "session_open", StringComparison.OrdinalIgnoreCase)) return false;
        if (sess.Expression is not BBT_DslSourceExpression src) return false;
        return string.Equals(src.DataSource, "SPX_MINUTE", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Same shape test for prev_session_close. Neither helper looks at the source field, so open,
    /// close and value all match.
    /// </summary>
    private static bool LooksLikePrevSessionCloseOnMinuteSource(BBT_DslExpression expr)
    {
        if (expr is not BBT_DslSessionValueExpression sess) return false;
        if (!string.Equals(sess.Mode, "prev_session_close", StringComparison.OrdinalIgnoreCase)) return false;
        if (sess.Expression is not BBT_DslSourceExpression src) return false;
        return string.Equals(src.DataSource, "SPX_MINUTE", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Only numeric constants count. Bool constants are a separate node type and return false with
    /// value 0.
    /// </summary>
    private static bool TryGetConstantDecimal(BBT_DslExpression expr, out decimal value)
    {
        if (expr is BBT_DslConstantExpression c)
        {
            value = c.Value;
            return true;
        }
        value = 0m;
        return false;
    }

    /// <summary>
    /// True for a bare pct_change node or for abs applied directly to one; neg of pct_change and
    /// other wrappers are not matched.
    /// </summary>
    private static bool LooksLikePctChangeOrAbsPctChange(BBT_DslExpression expr)
    {
        if (expr is BBT_DslPctChangeExpression) return true;
        if (expr is BBT_DslUnaryExpression un && string.Equals(un.Operator, "abs", StringComparison.OrdinalIgnoreCase) && un.Argument is BBT_DslPctChangeExpression)
        {
            return true;
        }
        return false;
    }

    /// <summary>
    /// Detects (rolling max N − rolling min N) / session_open, all on SPX_MINUTE, inside a
    /// comparison. That is a trailing N-minute range, not the first N minutes after the open.
    /// Example: (max over 30 minutes − min over 30 minutes) / open gt 0.002 matches, while windows
    /// of 30 and 20 do not.
    /// </summary>
    private static bool LooksLikeOpeningRangeTrailingWindowPattern(BBT_DslBinaryExpression bin)
    {
        if (!IsComparison(bin.Operator))
        {
            return false;
        }

        // If the left operand is any binary node it is taken even when it is not a div, and a div
        // on the right is then not examined.
        var div = (bin.Left as BBT_DslBinaryExpression) ?? (bin.Right as BBT_DslBinaryExpression);
        if (div == null || !string.Equals(div.Operator, "div", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        if (!LooksLikeSessionOpenOnMinuteSource(div.Right))
        {
            return false;
        }

        if (div.Left is not BBT_DslBinaryExpression sub || !string.Equals(sub.Operator, "sub", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        if (!LooksLikeRollingExtremumOnMinuteSource(sub.Left, "max", out var maxN)) return false;
        if (!LooksLikeRollingExtremumOnMinuteSource(sub.Right, "min", out var minN)) return false;

        // When both helpers return true both sizes are set, so this test only guards the equality
        // that follows.
        if (maxN == null || minN == null) return false;
        return maxN.Value == minN.Value;
    }

    /// <summary>
    /// Accepts window unit minute or minutes in any casing and requires a positive size; session
    /// windows return false.
    /// </summary>
    private static bool LooksLikeRollingExtremumOnMinuteSource(BBT_DslExpression expr, string expectedOp, out int? windowSize)
    {
        windowSize = null;
        if (expr is not BBT_DslRollingExpression r) return false;
        if (!string.Equals(r.Operator, expectedOp, StringComparison.OrdinalIgnoreCase)) return false;
        if (r.Expression is not BBT_DslSourceExpression src) return false;
        if (!string.Equals(src.DataSource, "SPX_MINUTE", StringComparison.OrdinalIgnoreCase)) return false;

        if (!string.Equals(r.Window.Unit, "minute", StringComparison.OrdinalIgnoreCase) && !string.Equals(r.Window.Unit, "minutes", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        windowSize = r.Window.Size;
        return windowSize is > 0;
    }

    /// <summary>
    /// Renders each node as German text by recursion and adds a data source to the set each time a
    /// source node is reached. Nodes without a case here, such as intraday_bucket_stat, render as
    /// '(unbekannter Ausdruck: TypeName)' and add no source.
    /// </summary>
    private static string ExplainExpression(BBT_DslExpression expression, ISet<string> sources)
    {
        switch (expression)
        {
            case BBT_DslConstantExpression c:
                return c.Value.ToString();

            case BBT_DslConstantBoolExpression cb:
                return cb.Value ? "WAHR" : "FALSCH";

            case BBT_DslSourceExpression src:
                // Sources are recorded only at source nodes, so a source inside a node type with
                // no case is never seen.
                sources.Add(src.DataSource);
                return ExplainSource(src);

            case BBT_DslSessionValueExpression sess:
                return ExplainSessionValue(sess, sources);

            case BBT_DslSessionMsExpression:
                return "Zeit seit Session-Open (ms)";

            case BBT_DslMsOfDayExpression:
                return "Zeit seit Tagesbeginn (ms)";

            case BBT_DslUnaryExpression un:
                return ExplainUnary(un, sources);

            case BBT_DslBinaryExpression bin:
                return ExplainBinary(bin, sources);

            case BBT_DslCrossUpExpression cu:
                return $"Cross-Up: ({ExplainExpression(cu.Left, sources)}) kreuzt ({ExplainExpression(cu.Right, sources)}) nach oben";

            case BBT_DslCrossDownExpression cd:
                return $"Cross-Down: ({ExplainExpression(cd.Left, sources)}) kreuzt ({ExplainExpression(cd.Right, sources)}) nach unten";

            case BBT_DslIfExpression ifx:
                return $"WENN ({ExplainExpression(ifx.Condition, sources)}) DANN ({ExplainExpression(ifx.ThenExpression, sources)}) SONST ({ExplainExpression(ifx.ElseExpression, sources)})";

            case BBT_DslShiftExpression sh:
                // Minutes win when both offsets are set, and with neither set the text reads '0
                // Sessions'. Example: shift of an SPX_MINUTE value source by minutes 1 renders as
                // 'SPX Kurs (Minute) vor 1 Minuten'.
                var shOff = sh.Offset.Minutes is not null ? $"{sh.Offset.Minutes} Minuten" : $"{sh.Offset.Sessions ?? 0} Sessions";
                return ExplainExpression(sh.Expression, sources) + " vor " + shOff;

            case BBT_DslRollingExpression rol:
                return $"{rol.Operator.ToUpperInvariant()} über Fenster ({rol.Window.Size} {rol.Window.Unit}) von {ExplainExpression(rol.Expression, sources)}";

            case BBT_DslPctChangeExpression pc:
                var pcOff = pc.Offset.Minutes is not null ? $"{pc.Offset.Minutes} Minuten" : $"{pc.Offset.Sessions ?? 0} Sessions";
                return $"prozentuale Veränderung von {ExplainExpression(pc.Expression, sources)} gegenüber vor {pcOff}";

            case BBT_DslEmaExpression ema:
                return $"EMA({ema.Period}) von {ExplainExpression(ema.Expression, sources)} (continuous, kein Tages-Reset)";

            case BBT_DslOpeningRangeExpression or:
                // A missing mode is described as points, and so is any mode other than
                // percent_of_open.
                var mode = (or.Mode ?? "points").Trim().ToLowerInvariant();
                var modeText = mode == "percent_of_open" ? "als Prozent vom Open" : "in Punkten";
                return $"Opening-Range (High-Low) der ersten {or.Minutes} Minuten ab Session-Open {modeText} von {ExplainExpression(or.Expression, sources)}";

            case BBT_DslOptionQuoteExpression oq:
            {
                // Only the selector's runtime type name is shown, not its settings.
                return $"Optionswert {oq.Field} ({oq.Granularity}) über Selector {oq.Selector.GetType().Name}";
            }
        }

        return "(unbekannter Ausdruck: " + expression.GetType().Name + ")";
    }

    /// <summary>
    /// Maps known source and field pairs to labels. For SPX_MINUTE and SPX_SECOND a null or empty
    /// field means the plain value. For SPX_EMA and SPX_SMA a null field is labelled ema_20 or
    /// sma_20, which affects only the text. Any other source prints as its name plus the field in
    /// parentheses.
    /// </summary>
    private static string ExplainSource(BBT_DslSourceExpression src)
    {
        if (string.Equals(src.DataSource, "SPX_EOD", StringComparison.OrdinalIgnoreCase))
        {
            var f = (src.Field ?? "").Trim().ToLowerInvariant();
            if (f == "open") return "Tages-Eröffnungskurs (EOD)";
            if (f == "close") return "Tages-Schlusskurs (EOD)";
            return "SPX Tagesdaten (EOD)";
        }

        if (string.Equals(src.DataSource, "SPX_MINUTE", StringComparison.OrdinalIgnoreCase))
        {
            // Lower-casing makes 'Close' and 'close' the same label; an unknown field prints in
            // its original casing.
            var f = (src.Field ?? "value").Trim().ToLowerInvariant();
            return f switch
            {
                "value" or "" => "SPX Kurs (Minute)",
                "open" => "SPX Open (Minute)",
                "high" => "SPX High (Minute)",
                "low" => "SPX Low (Minute)",
                "close" => "SPX Close (Minute)",
                "volume" => "SPX Volume (Minute)",
                "count" => "SPX Count (Minute)",
                _ => "SPX_MINUTE (" + src.Field + ")"
            };
        }

        if (string.Equals(src.DataSource, "SPX_SECOND", StringComparison.OrdinalIgnoreCase))
        {
            var f = (src.Field ?? "value").Trim().ToLowerInvariant();
            return f switch
            {
                "value" or "" => "SPX Kurs (Sekunde)",
                "open" => "SPX Open (Sekunde)",
                "high" => "SPX High (Sekunde)",
                "low" => "SPX Low (Sekunde)",
                "close" => "SPX Close (Sekunde)",
                "volume" => "SPX Volume (Sekunde)",
                "count" => "SPX Count (Sekunde)",
                _ => "SPX_SECOND (" + src.Field + ")"
            };
        }

        if (string.Equals(src.DataSource, "SPX_EMA", StringComparison.OrdinalIgnoreCase))
        {
            return "SPX EMA (" + (src.Field ?? "ema_20") + ")";
        }

        if (string.Equals(src.DataSource, "SPX_SMA", StringComparison.OrdinalIgnoreCase))
        {
            return "SPX SMA (" + (src.Field ?? "sma_20") + ")";
        }

        return src.DataSource + (src.Field is null ? "" : " (" + src.Field + ")");
    }

    private static string ExplainSessionValue(BBT_DslSessionValueExpression sess, ISet<string> sources)
    {
        var inner = ExplainExpression(sess.Expression, sources);
        // The inner part is explained first, so its sources are recorded even when the mode is
        // unknown. An unknown mode prints trimmed and lower-cased.
        var mode = sess.Mode.Trim().ToLowerInvariant();

        return mode switch
        {
            "session_open" => $"Erster Wert des Tages ({inner})",
            "session_close" => $"Letzter Wert des Tages ({inner})",
            "prev_session_close" => $"Schlusskurs vom vorherigen Handelstag ({inner})",
            "next_session_open" => $"Eröffnungskurs vom nächsten Handelstag ({inner})",
            _ => $"{mode}({inner})"
        };
    }

    private static string ExplainUnary(BBT_DslUnaryExpression unary, ISet<string> sources)
    {
        // Unknown operators fall back to op(arg) using the operator exactly as written.
        var op = unary.Operator.Trim().ToLowerInvariant();
        var arg = ExplainExpression(unary.Argument, sources);

        return op switch
        {
            "abs" => $"Betrag von ({arg})",
            "not" => $"NICHT ({arg})",
            "neg" => $"Negativ von ({arg})",
            _ => unary.Operator + "(" + arg + ")"
        };
    }

    private static string ExplainBinary(BBT_DslBinaryExpression bin, ISet<string> sources)
    {
        // Left is explained before right, so source discovery follows operand order. Unknown
        // operators print as op(left, right).
        var op = bin.Operator.Trim().ToLowerInvariant();
        var left = ExplainExpression(bin.Left, sources);
        var right = ExplainExpression(bin.Right, sources);

        return op switch
        {
            "add" or "+" => $"({left}) + ({right})",
            "sub" or "-" => $"({left}) - ({right})",
            "mul" or "*" => $"({left}) * ({right})",
            "div" or "/" => $"({left}) / ({right})",
            "gt" or ">" => $"({left}) ist größer als ({right})",
            "gte" or ">=" => $"({left}) ist größer oder gleich ({right})",
            "lt" or "<" => $"({left}) ist kleiner als ({right})",
            "lte" or "<=" => $"({left}) ist kleiner oder gleich ({right})",
            "eq" or "==" => $"({left}) ist gleich ({right})",
            "neq" or "!=" => $"({left}) ist ungleich ({right})",
            "and" => $"({left}) UND ({right})",
            "or" => $"({left}) ODER ({right})",
            _ => $"{bin.Operator}({left}, {right})"
        };
    }

    /// <summary>
    /// Unwraps dslSpec or dsl_spec and requires an object with an expression. It rebuilds the spec
    /// with camelCase keys and these defaults: engineVersion '1', outputType 'Decimal',
    /// nullHandling 'PropagateNulls', forceRecompute false, persistValuesToDatabase true. Keys not
    /// read here are dropped. Example: {"output_type":"Bool","expression":E} becomes
    /// {"dslSpec":{"engineVersion":"1","outputType":"Bool","nullHandling":"PropagateNulls","forceRecompute":false,"persistValuesToDatabase":true,"expression":E}}.
    /// The ArgumentExceptions thrown here surface as DSL_SCHEMA_ERROR in create_dsl_indicator.
    /// </summary>
    private static string NormalizeDslConfigJson(JsonElement inputRoot)
    {
        // Accept wrapper { dslSpec: {...} }
        var root = inputRoot;
        if (root.ValueKind == JsonValueKind.Object)
        {
            // If both wrapper keys exist, dslSpec wins and dsl_spec is ignored.
            if (root.TryGetProperty("dslSpec", out var wrapped)) root = wrapped;
            else if (root.TryGetProperty("dsl_spec", out var wrappedSnake)) root = wrappedSnake;
        }

        // Also rejects a wrapper whose dslSpec value is not an object.
        if (root.ValueKind != JsonValueKind.Object)
        {
            throw new ArgumentException("DSL Spec muss ein JSON Object sein.");
        }

        if (!root.TryGetProperty("expression", out var expression))
        {
            throw new ArgumentException("DSL Spec benötigt property 'expression'.");
        }

        // A new dictionary keeps only the known keys, and its insertion order sets the key order
        // of the stored JSON.
        var normalized = new Dictionary<string, object?>();

        // Accept camelCase and snake_case input, normalize to camelCase output
        normalized["engineVersion"] = ReadString(root, "engineVersion") ?? ReadString(root, "engine_version") ?? "1";
        normalized["outputType"] = ReadString(root, "outputType") ?? ReadString(root, "output_type") ?? "Decimal";
        normalized["nullHandling"] = ReadString(root, "nullHandling") ?? ReadString(root, "null_handling") ?? "PropagateNulls";
        normalized["forceRecompute"] = ReadBool(root, "forceRecompute") ?? ReadBool(root, "force_recompute") ?? false;
        normalized["persistValuesToDatabase"] = ReadBool(root, "persistValuesToDatabase") ?? ReadBool(root, "persist_values_to_database") ?? true;

        // The expression element is written back verbatim; it is neither walked nor renamed here.
        normalized["expression"] = expression;
        // Only the camelCase debugOutputs key is carried over; debug_outputs and debugValueSeries
        // are dropped.
        if (root.TryGetProperty("debugOutputs", out var debugOutputs)) normalized["debugOutputs"] = debugOutputs;

        // Optional session passthrough
        if (root.TryGetProperty("session", out var session) && session.ValueKind == JsonValueKind.Object)
        {
            // Each session time accepts three spellings. Blank values are skipped, so a session
            // object with neither time still produces an empty session entry.
            var open = ReadString(session, "open") ?? ReadString(session, "sessionOpen") ?? ReadString(session, "session_open");
            var close = ReadString(session, "close") ?? ReadString(session, "sessionClose") ?? ReadString(session, "session_close");

            var sess = new Dictionary<string, object?>();
            if (!string.IsNullOrWhiteSpace(open)) sess["open"] = open;
            if (!string.IsNullOrWhiteSpace(close)) sess["close"] = close;
            normalized["session"] = sess;
        }

        // Wrap into dslSpec for storage compatibility with BBT_DslSpec.ParseFromConfigJson
        var wrapper = new Dictionary<string, object?> { { "dslSpec", normalized } };
        return JsonSerializer.Serialize(wrapper);
    }

    /// <summary>
    /// Returns null for a non-object, a missing key or a non-string value, which lets callers chain
    /// alias lookups with ??. An empty string is returned as is and stops the chain.
    /// </summary>
    private static string? ReadString(JsonElement obj, string name)
    {
        if (obj.ValueKind != JsonValueKind.Object) return null;
        if (!obj.TryGetProperty(name, out var el)) return null;
        if (el.ValueKind != JsonValueKind.String) return null;
        return el.GetString();
    }

    /// <summary>
    /// Recognizes only the JSON literals true and false. A string such as "true" or a number gives
    /// null, so the next alias or the default is used.
    /// </summary>
    private static bool? ReadBool(JsonElement obj, string name)
    {
        if (obj.ValueKind != JsonValueKind.Object) return null;
        if (!obj.TryGetProperty(name, out var el)) return null;
        if (el.ValueKind == JsonValueKind.True) return true;
        if (el.ValueKind == JsonValueKind.False) return false;
        return null;
    }


    /// <summary>
    /// Validates dates, bitmask and times, builds the weekday schedule as mainTriggerJson, and
    /// wraps it in a UniversalTrigger envelope stored as BBT_UniversalTrigger. Dates and times are
    /// only checked for parseability and order; the caller's strings are stored unchanged, so
    /// '9:35' stays '9:35'. fire_type is not range-checked: values other than 1, 2 or 3 are stored
    /// and shown as '?'.
    /// </summary>
    [McpServerTool(Name = "create_weekday_trigger"), Description("Erstellt einen UniversalTrigger mit WeekDay-Untertrigger.\nFür wiederkehrende Entries an bestimmten Wochentagen zu bestimmten Zeiten.\n\nWICHTIG:\nWeekdayTrigger erzeugt nur Zeitpunkte und matched immer; er prüft nie Indikatorwerte.\nFür nur wenn ... musst du zusätzlich create_condition_trigger erstellen.\n\nBEISPIEL: Jeden Wochentag (Mo-Fr) um 10:15 von Juli 2022 bis Juli 2023:\n- weekday_bitmask: 62 (Mo-Fr)\n- times_of_day: '10:15' oder '10:15,14:30' für mehrere Zeiten\n- from_date: '2022-07-01'\n- to_date: '2023-07-01'\n\nWEEKDAY BITMASK Berechnung:\n- Sonntag = 1, Montag = 2, Dienstag = 4, Mittwoch = 8\n- Donnerstag = 16, Freitag = 32, Samstag = 64\n- Mo-Fr = 2+4+8+16+32 = 62\n- Alle Tage = 127\n- Nur Montag = 2\n- Mo+Mi+Fr = 2+8+32 = 42")]
    public async Task<string> CreateWeekdayTrigger(
        [Description("ID des Indikators")] long indicator_id,
        [Description("Name des Triggers, z.B. 'Täglich 10:15'")] string name,
        [Description("Startdatum im Format 'YYYY-MM-DD'")] string from_date,
        [Description("Enddatum im Format 'YYYY-MM-DD'")] string to_date,
        [Description("Wochentag-Bitmask: Mo-Fr=62, Alle=127, Mo=2, Di=4, Mi=8, Do=16, Fr=32, Sa=64, So=1")] int weekday_bitmask,
        [Description("Entry-Zeit(en) als String, z.B. '10:15' oder '9:35,14:30' für mehrere")] string times_of_day,
        [Description("FireType: IMMER 3 (CAN) verwenden! Nur ändern wenn User es explizit verlangt. 1=MUST, 2=NOT, 3=CAN")] int fire_type = 3,
        [Description("UseFloating: IMMER false! Nur true wenn User Floating explizit verlangt")] bool use_floating = false,
        [Description("Floating: Maximale Dauer in Minuten (nur wenn use_floating=true). Beispiel: 20 => 20 Minuten Retry. Alternativ: floating_max_attempts verwenden.")] int floating_max_duration_minutes = 0,
        [Description("Floating: Maximale Anzahl Versuche (nur wenn use_floating=true). Alternative zu floating_max_duration_minutes.")] int floating_max_attempts = 0,
        [Description("Floating: Retry-Intervall in ms (nur wenn use_floating=true). Default: 60000 (1 Minute).")] int floating_attempt_interval_ms = 60000,
        [Description("UseClosest: IMMER false! Nur true wenn User Closest explizit verlangt")] bool use_closest = false,
        [Description("AllowedTimeSpan in ms für Closest-Logik (Default: 0)")] int allowed_time_span_ms = 0)
    {
        // Validate dates
        if (!DateTime.TryParse(from_date, out var fromDt))
        {
            return BBT_ToolResult.Error("VALIDATION_ERROR", "from_date muss im Format 'YYYY-MM-DD' sein.", new { from_date });
        }
        // Both dates go through DateTime.TryParse with the current culture, so spellings other
        // than YYYY-MM-DD can pass. Only the parsed values are compared; the original strings are
        // what gets stored.
        if (!DateTime.TryParse(to_date, out var toDt))
        {
            return BBT_ToolResult.Error("VALIDATION_ERROR", "to_date muss im Format 'YYYY-MM-DD' sein.", new { to_date });
        }
        // Equal dates are allowed, so a single-day range passes.
        if (toDt < fromDt)
        {
            return BBT_ToolResult.Error("VALIDATION_ERROR", "to_date muss nach from_date liegen.", new { from_date, to_date });
        }

        // Validate bitmask
        if (weekday_bitmask < 1 || weekday_bitmask > 127)
        {
            return BBT_ToolResult.Error("VALIDATION_ERROR", "weekday_bitmask muss zwischen 1 und 127 liegen.", new { weekday_bitmask });
        }

        // Parse times
        if (string.IsNullOrWhiteSpace(times_of_day))
        {
            return BBT_ToolResult.Error("VALIDATION_ERROR", "times_of_day darf nicht leer sein.");
        }

        // Times are split on commas and trimmed, so '10:15, 14:30' becomes ['10:15','14:30']. An
        // empty element, for example from a trailing comma, fails the parse below.
        var timesList = times_of_day.Split(',').Select(t => t.Trim()).ToList();
        foreach (var time in timesList)
        {
            if (!TimeOnly.TryParse(time, out _))
            {
                return BBT_ToolResult.Error("VALIDATION_ERROR", $"Ungültiges Zeitformat '{time}'. Verwende 'HH:mm' (z.B. '10:15').", new { time });
            }
        }

        // Build JSON with UniversalTrigger structure
        var mainTriggerJson = JsonSerializer.Serialize(new
        {
            fromDateTime = from_date,
            toDateTime = to_date,
            weekDayBitMask = weekday_bitmask,
            timesOfDay = timesList // Array!
        });

        // The envelope nests the schedule as a JSON string, not an object; TryParseUniversal and
        // the other readers expect mainTriggerJson to be a string.
        var triggerObj = new Dictionary<string, object>
        {
            ["fireType"] = fire_type,
            ["useClosest"] = use_closest,
            ["useFloating"] = use_floating,
            ["allowedTimeSpanMs"] = allowed_time_span_ms,
            ["mainTriggerType"] = "BBT_WeekDayTrigger",
            ["mainTriggerJson"] = mainTriggerJson
        };

        // Floating adds a retry block: the schedule is copied into baseTriggerJson and at least
        // one limit is required. Example: floating_max_duration_minutes 20 gives maxDurationMs
        // 1,200,000, while attempts of 0 or less mean no attempt limit and are left out. When
        // use_floating is false the floating arguments are not stored, though they are still
        // echoed in the result.
        if (use_floating)
        {
            if (floating_attempt_interval_ms <= 0)
            {
                return BBT_ToolResult.Error("VALIDATION_ERROR", "floating_attempt_interval_ms muss > 0 sein.", new { floating_attempt_interval_ms });
            }

            int? maxAttempts = floating_max_attempts <= 0 ? null : floating_max_attempts;
            int? maxDurationMs = floating_max_duration_minutes <= 0 ? null : floating_max_duration_minutes * 60000;

            if (maxAttempts == null && maxDurationMs == null)
            {
                return BBT_ToolResult.Error("VALIDATION_ERROR", "use_floating=true benötigt floating_max_duration_minutes oder floating_max_attempts.", new { floating_max_duration_minutes, floating_max_attempts });
            }

            // baseTriggerType and baseTriggerJson repeat the main trigger type and JSON unchanged.
            triggerObj["baseTriggerType"] = "BBT_WeekDayTrigger";
            triggerObj["baseTriggerJson"] = mainTriggerJson;
            triggerObj["attemptIntervalMs"] = floating_attempt_interval_ms;
            if (maxAttempts != null) triggerObj["maxAttempts"] = maxAttempts.Value;
            if (maxDurationMs != null) triggerObj["maxDurationMs"] = maxDurationMs.Value;
        }

        var triggerJson = JsonSerializer.Serialize(triggerObj);

        var id = await CreateTriggerRowAsync(indicator_id, name, "BBT_UniversalTrigger", triggerJson);

        // The decoded days are for the response only: 62 gives 'Mo-Fr' and 42 gives 'Mo, Mi, Fr'.
        var days = DecodeWeekdayBitmask(weekday_bitmask);
        // Display-only label; the stored fireType is the raw integer.
        var fireTypeStr = fire_type switch { 1 => "MUST", 2 => "NOT", 3 => "CAN", _ => "?" };

        return BBT_ToolResult.Ok(
            entityType: "trigger",
            id: id,
            name: name,
            data: new
            {
                trigger_id = id,
                indicator_id,
                trigger_type = "BBT_UniversalTrigger",
                main_trigger_type = "BBT_WeekDayTrigger",
                fire_type,
                fireTypeStr,
                from_date,
                to_date,
                weekday_bitmask,
                days,
                times = timesList.ToArray(),
                use_floating,
                floating_max_duration_minutes,
                floating_max_attempts,
                floating_attempt_interval_ms,
                use_closest,
                allowed_time_span_ms,
                trigger_json = triggerJson
            },
            warnings: new[]
            {
                "Schedule trigger only generates timestamps and does not check indicator values."
            },
            next_steps: new[]
            {
                "create_condition_trigger (if conditions are required)",
                "validate_strategy_readiness",
                "validate_strategy_semantics"
            }
        );
    }

    /// <summary>
    /// Uses the same envelope and floating rules as the weekday tool, but the schedule holds only
    /// the date range and times, without a weekday mask. Unlike the weekday tool, parse errors for
    /// either date share one message, and an empty times_of_day is not rejected by a separate
    /// check.
    /// </summary>
    [McpServerTool(Name = "create_date_range_trigger"), Description("Erstellt einen UniversalTrigger mit DateRange-Untertrigger.\nFür Entries an JEDEM Tag in einem Datumsbereich zu bestimmten Zeiten.\n\nBEISPIEL: Jeden Tag vom 01.07.2022 bis 01.01.2023 um 9:35:\n- from_date: '2022-07-01'\n- to_date: '2023-01-01'\n- times_of_day: '9:35'")]
    public async Task<string> CreateDateRangeTrigger(
        [Description("ID des Indikators")] long indicator_id,
        [Description("Name des Triggers")] string name,
        [Description("Startdatum 'YYYY-MM-DD'")] string from_date,
        [Description("Enddatum 'YYYY-MM-DD'")] string to_date,
        [Description("Entry-Zeit(en), z.B. '10:15' oder '9:35,14:30'")] string times_of_day,
        [Description("FireType: 1=MUST, 2=NOT, 3=CAN")] int fire_type = 3,
        [Description("UseFloating")] bool use_floating = false,
        [Description("Floating: Maximale Dauer in Minuten (nur wenn use_floating=true). Beispiel: 20 => 20 Minuten Retry. Alternativ: floating_max_attempts verwenden.")] int floating_max_duration_minutes = 0,
        [Description("Floating: Maximale Anzahl Versuche (nur wenn use_floating=true). Alternative zu floating_max_duration_minutes.")] int floating_max_attempts = 0,
        [Description("Floating: Retry-Intervall in ms (nur wenn use_floating=true). Default: 60000 (1 Minute).")] int floating_attempt_interval_ms = 60000,
        [Description("UseClosest")] bool use_closest = false,
        [Description("AllowedTimeSpan in ms")] int allowed_time_span_ms = 0)
    {
        // Validate dates
        if (!DateTime.TryParse(from_date, out var fromDt) || !DateTime.TryParse(to_date, out var toDt))
        {
            return BBT_ToolResult.Error("VALIDATION_ERROR", "Datum muss im Format 'YYYY-MM-DD' sein.", new { from_date, to_date });
        }
        if (toDt < fromDt)
        {
            return BBT_ToolResult.Error("VALIDATION_ERROR", "to_date muss nach from_date liegen.", new { from_date, to_date });
        }

        // A null or empty times_of_day becomes a single empty entry that fails TryParse, so it is
        // reported as the invalid format '' rather than as missing.
        var timesList = (times_of_day ?? "").Split(',').Select(t => t.Trim()).ToList();
        // Split entries are never null, so FirstOrDefault returns null only when every entry
        // parses.
        var badTime = timesList.FirstOrDefault(t => !TimeOnly.TryParse(t, out _));
        if (badTime != null)
        {
            return BBT_ToolResult.Error("VALIDATION_ERROR", $"Ungültiges Zeitformat '{badTime}'. Verwende 'HH:mm' (z.B. '10:15').", new { time = badTime });
        }

        // Build JSON with UniversalTrigger structure
        var mainTriggerJson = JsonSerializer.Serialize(new
        {
            fromDateTime = from_date,
            toDateTime = to_date,
            timesOfDay = timesList // Array!
        });

        var triggerObj = new Dictionary<string, object>
        {
            ["fireType"] = fire_type,
            ["useClosest"] = use_closest,
            ["useFloating"] = use_floating,
            ["allowedTimeSpanMs"] = allowed_time_span_ms,
            ["mainTriggerType"] = "BBT_DateRangeTrigger",
            ["mainTriggerJson"] = mainTriggerJson
        };

        if (use_floating)
        {
            if (floating_attempt_interval_ms <= 0)
            {
                return BBT_ToolResult.Error("VALIDATION_ERROR", "floating_attempt_interval_ms muss > 0 sein.", new { floating_attempt_interval_ms });
            }

            int? maxAttempts = floating_max_attempts <= 0 ? null : floating_max_attempts;
            int? maxDurationMs = floating_max_duration_minutes <= 0 ? null : floating_max_duration_minutes * 60000;

            if (maxAttempts == null && maxDurationMs == null)
            {
                return BBT_ToolResult.Error("VALIDATION_ERROR", "use_floating=true benötigt floating_max_duration_minutes oder floating_max_attempts.", new { floating_max_duration_minutes, floating_max_attempts });
            }

            triggerObj["baseTriggerType"] = "BBT_DateRangeTrigger";
            triggerObj["baseTriggerJson"] = mainTriggerJson;
            triggerObj["attemptIntervalMs"] = floating_attempt_interval_ms;
            if (maxAttempts != null) triggerObj["maxAttempts"] = maxAttempts.Value;
            if (maxDurationMs != null) triggerObj["maxDurationMs"] = maxDurationMs.Value;
        }

        var triggerJson = JsonSerializer.Serialize(triggerObj);

        var id = await CreateTriggerRowAsync(indicator_id, name, "BBT_UniversalTrigger", triggerJson);

        var fireTypeStr = fire_type switch { 1 => "MUST", 2 => "NOT", 3 => "CAN", _ => "?" };

        return BBT_ToolResult.Ok(
            entityType: "trigger",
            id: id,
            name: name,
            data: new
            {
                trigger_id = id,
                indicator_id,
                trigger_type = "BBT_UniversalTrigger",
                main_trigger_type = "BBT_DateRangeTrigger",
                fire_type,
                fireTypeStr,
                from_date,
                to_date,
                times = timesList.ToArray(),
                use_floating,
                floating_max_duration_minutes,
                floating_max_attempts,
                floating_attempt_interval_ms,
                use_closest,
                allowed_time_span_ms,
                trigger_json = triggerJson
            },
            warnings: new[]
            {
                "Schedule trigger only generates timestamps and does not check indicator values."
            },
            next_steps: new[]
            {
                "create_condition_trigger (if conditions are required)",
                "validate_strategy_readiness",
                "validate_strategy_semantics"
            }
        );
    }

    /// <summary>
    /// Builds a UniversalTrigger whose main trigger lists explicit timestamps. Each one is checked
    /// with DateTime.TryParse under the current culture and stored as the trimmed original string.
    /// Floating follows the same rules as the other schedule tools. There is no separate empty
    /// check, so an empty string becomes one empty entry and fails the format check.
    /// </summary>
    [McpServerTool(Name = "create_simple_trigger"), Description("Erstellt einen UniversalTrigger mit einfachem Trigger für spezifische Zeitpunkte.\nFür Entries zu ganz bestimmten Datum+Zeit Kombinationen.\n\nBEISPIEL: Entry am 15.07.2022 um 10:00:\n- timestamps: '2022-07-15 10:00'\n- Mehrere: '2022-07-15 10:00,2022-07-16 10:00,2022-07-17 14:30'")]
    public async Task<string> CreateSimpleTrigger(
        [Description("ID des Indikators")] long indicator_id,
        [Description("Name des Triggers")] string name,
        [Description("Konkrete Zeitpunkte als kommaseparierte Liste, Format 'YYYY-MM-DD HH:mm'")] string timestamps,
        [Description("FireType: 1=MUST, 2=NOT, 3=CAN")] int fire_type = 3,
        [Description("UseFloating")] bool use_floating = false,
        [Description("Floating: Maximale Dauer in Minuten (nur wenn use_floating=true). Beispiel: 20 => 20 Minuten Retry. Alternativ: floating_max_attempts verwenden.")] int floating_max_duration_minutes = 0,
        [Description("Floating: Maximale Anzahl Versuche (nur wenn use_floating=true). Alternative zu floating_max_duration_minutes.")] int floating_max_attempts = 0,
        [Description("Floating: Retry-Intervall in ms (nur wenn use_floating=true). Default: 60000 (1 Minute).")] int floating_attempt_interval_ms = 60000,
        [Description("UseClosest")] bool use_closest = false,
        [Description("AllowedTimeSpan in ms")] int allowed_time_span_ms = 0)
    {
        var timestampList = timestamps.Split(',').Select(t => t.Trim()).ToList();

        foreach (var ts in timestampList)
        {
            if (!DateTime.TryParse(ts, out _))
            {
                return BBT_ToolResult.Error("VALIDATION_ERROR", $"Ungültiges Zeitstempel-Format '{ts}'. Verwende 'YYYY-MM-DD HH:mm'.", new { timestamp = ts });
            }
        }

        // Build JSON with UniversalTrigger structure
        var mainTriggerJson = JsonSerializer.Serialize(new
        {
            timestamps = timestampList // Array!
        });

        var triggerObj = new Dictionary<string, object>
        {
            ["fireType"] = fire_type,
            ["useClosest"] = use_closest,
            ["useFloating"] = use_floating,
            ["allowedTimeSpanMs"] = allowed_time_span_ms,
            ["mainTriggerType"] = "BBT_Trigger",
            ["mainTriggerJson"] = mainTriggerJson
        };

        if (use_floating)
        {
            if (floating_attempt_interval_ms <= 0)
            {
                return BBT_ToolResult.Error("VALIDATION_ERROR", "floating_attempt_interval_ms muss > 0 sein.", new { floating_attempt_interval_ms });
            }

            int? maxAttempts = floating_max_attempts <= 0 ? null : floating_max_attempts;
            int? maxDurationMs = floating_max_duration_minutes <= 0 ? null : floating_max_duration_minutes * 60000;

            if (maxAttempts == null && maxDurationMs == null)
            {
                return BBT_ToolResult.Error("VALIDATION_ERROR", "use_floating=true benötigt floating_max_duration_minutes oder floating_max_attempts.", new { floating_max_duration_minutes, floating_max_attempts });
            }

            triggerObj["baseTriggerType"] = "BBT_Trigger";
            triggerObj["baseTriggerJson"] = mainTriggerJson;
            triggerObj["attemptIntervalMs"] = floating_attempt_interval_ms;
            if (maxAttempts != null) triggerObj["maxAttempts"] = maxAttempts.Value;
            if (maxDurationMs != null) triggerObj["maxDurationMs"] = maxDurationMs.Value;
        }

        var triggerJson = JsonSerializer.Serialize(triggerObj);

        var id = await CreateTriggerRowAsync(indicator_id, name, "BBT_UniversalTrigger", triggerJson);

        var fireTypeStr = fire_type switch { 1 => "MUST", 2 => "NOT", 3 => "CAN", _ => "?" };

        return BBT_ToolResult.Ok(
            entityType: "trigger",
            id: id,
            name: name,
            data: new
            {
                trigger_id = id,
                indicator_id,
                trigger_type = "BBT_UniversalTrigger",
                main_trigger_type = "BBT_Trigger",
                fire_type,
                fireTypeStr,
                timestamps = timestampList.ToArray(),
                use_floating,
                floating_max_duration_minutes,
                floating_max_attempts,
                floating_attempt_interval_ms,
                use_closest,
                allowed_time_span_ms,
                trigger_json = triggerJson
            },
            warnings: new[]
            {
                "Schedule trigger only generates timestamps and does not check indicator values."
            },
            next_steps: new[]
            {
                "create_condition_trigger (if conditions are required)",
                "validate_strategy_readiness",
                "validate_strategy_semantics"
            }
        );
    }

    /// <summary>
    /// Wraps an inner trigger, given as a type name and JSON text, in BBT_IntervalTrigger inside
    /// the UniversalTrigger envelope. Interval minutes become milliseconds, so 3 gives 180,000. The
    /// inner JSON is neither parsed nor checked here; it is stored as a string inside
    /// mainTriggerJson, one more level of encoding. Closest and floating are fixed off, and this
    /// tool adds no dates or weekdays of its own.
    /// </summary>
    [McpServerTool(Name = "create_interval_trigger"), Description("Erstellt einen UniversalTrigger mit Interval-Untertrigger.\n\nSemantik:\n- Interval gilt seit letztem AKZEPTIERTEN TRUE-Hit (global).\n- MaxHits gilt pro Tag.\n\nParameter:\n- interval_minutes: Mindestabstand zwischen TRUE-Hits.\n- max_hits_per_day: 0 = unendlich.\n- inner_trigger_type: Trigger-Typ, der als Basis verwendet wird (z.B. 'BBT_WeekDayTrigger', 'BBT_DependentTrigger', ...).\n- inner_trigger_json: JSON-Konfiguration für den inneren Trigger (als String oder JSON Objekt).")]
    public async Task<string> CreateIntervalTrigger(
        [Description("ID des Indikators")] long indicator_id,
        [Description("Name des Triggers")] string name,
        [Description("Mindestabstand zwischen TRUE-Hits in Minuten (z.B. 3)")] int interval_minutes,
        [Description("Maximale TRUE-Hits pro Tag (0 = unendlich)")] int max_hits_per_day = 0,
        [Description("Innerer Trigger-Typ (z.B. 'BBT_WeekDayTrigger', 'BBT_DependentTrigger', 'BBT_Trigger')")] string inner_trigger_type = "BBT_WeekDayTrigger",
        [Description("Innerer Trigger JSON (String oder JSON Objekt).")]
        string inner_trigger_json = "{}",
        [Description("FireType: 1=MUST, 2=NOT, 3=CAN")] int fire_type = 3
    )
    {
        // All checks run before any JSON is built, so an invalid call stores nothing.
        if (interval_minutes <= 0)
        {
            return BBT_ToolResult.Error("VALIDATION_ERROR", "interval_minutes muss > 0 sein.", new { interval_minutes });
        }

        if (max_hits_per_day < 0)
        {
            return BBT_ToolResult.Error("VALIDATION_ERROR", "max_hits_per_day muss >= 0 sein.", new { max_hits_per_day });
        }

        if (string.IsNullOrWhiteSpace(inner_trigger_type))
        {
            return BBT_ToolResult.Error("VALIDATION_ERROR", "inner_trigger_type darf nicht leer sein.");
        }

        // Default to an empty JSON object
        if (string.IsNullOrWhiteSpace(inner_trigger_json))
        {
            inner_trigger_json = "{}";
        }

        var intervalMs = interval_minutes * 60_000;

        // A daily limit of 0 means unlimited and is serialized as maxHitsPerDay null rather than
        // 0.
        int? maxHitsPerDay = null;
        if (max_hits_per_day > 0)
        {
            maxHitsPerDay = max_hits_per_day;
        }

        var mainTriggerJson = JsonSerializer.Serialize(new
        {
            intervalMs,
            maxHitsPerDay,
            innerTriggerType = inner_trigger_type,
            innerTriggerJson = inner_trigger_json
        });

        var triggerJson = JsonSerializer.Serialize(new
        {
            fireType = fire_type,
            useClosest = false,
            useFloating = false,
            allowedTimeSpanMs = 0,
            mainTriggerType = "BBT_IntervalTrigger",
            mainTriggerJson
        });

        var id = await CreateTriggerRowAsync(indicator_id, name, "BBT_UniversalTrigger", triggerJson);

        var fireTypeStr = fire_type switch { 1 => "MUST", 2 => "NOT", 3 => "CAN", _ => "?" };

        return BBT_ToolResult.Ok(
            entityType: "trigger",
            id: id,
            name: name,
            data: new
            {
                trigger_id = id,
                indicator_id,
                trigger_type = "BBT_UniversalTrigger",
                main_trigger_type = "BBT_IntervalTrigger",
                fire_type,
                fireTypeStr,
                interval_minutes,
                intervalMs,
                max_hits_per_day,
                inner_trigger_type,
                inner_trigger_json,
                trigger_json = triggerJson
            },
            warnings: new[]
            {
                "IntervalTrigger throttles TRUE hits globally and enforces per-day max hits."
            },
            next_steps: new[]
            {
                "validate_strategy_readiness",
                "validate_strategy_semantics"
            }
        );
    }

    /// <summary>
    /// Builds a timing host that steps through every minute of the strategy's backtest window. It
    /// loads the indicator to find its strategy, then reads backtestStartDate and backtestEndDate
    /// from the strategy's config_json. It therefore reads the database even in build-only mode and
    /// needs a stored indicator. The schedule runs from the start day at session_start to the end
    /// day at session_end, Monday to Friday, and is always wrapped in BBT_IntervalTrigger to apply
    /// the minimum gap and the daily cap.
    /// </summary>
    [McpServerTool(Name = "create_every_minute_when_true_trigger"), Description("Erstellt einen UniversalTrigger, der jede Minute im Backtest-Zeitraum prüft (FromTo über BacktestStart/End, intervalMs=60000) – gedacht für Formulierungen wie:\n- 'immer wenn Indikatoren true sagen'\n- 'sobald alle Bedingungen stimmen'\n- 'whenever indicators are true'\n\nSemantik:\n- Baseline Schedule: BBT_DateTimeRangeTrigger von BacktestStartDate 09:30 bis BacktestEndDate 16:00, intervalMs=60000.\n- Dieser Trigger ist ein reiner Timing-Host (Condition/Target werden serverseitig so gesetzt, dass er bei nicht-null Werten matcht).\n- Optionaler Interval-Wrapper: wenn min_gap_minutes>0 ODER max_hits_per_day>0, wird BBT_IntervalTrigger verwendet (Trade-basiert via GroupOpened).\n\nDefaults:\n- min_gap_minutes=0: kein Gap (wenn max_hits_per_day>0 wird intern ein minimaler Gap von 1ms verwendet, um den Wrapper zu aktivieren ohne praktisch zu drosseln).\n- max_hits_per_day=0: unendlich.\n\nWICHTIG:\n- Dieser Trigger ersetzt NICHT die Conditions. Conditions müssen als separate Condition-Trigger (fireType=MUST) auf den Bedingungs-Indikatoren existieren.")]
    public async Task<string> CreateEveryMinuteWhenTrueTrigger(
        [Description("ID des Indikators (Host), auf den der UniversalTrigger gelegt wird")] long indicator_id,
        [Description("Name des Triggers")] string name,
        [Description("Min. Abstand zwischen tatsächlichen Trades (Minuten). 0 = kein Gap.")] int min_gap_minutes = 0,
        [Description("Maximale Trades pro Tag. 0 = unendlich. Pro Timestamp zählt genau 1.")] int max_hits_per_day = 0,
        [Description("Session Start (HH:mm). Default 09:30.")] string session_start = "09:30",
        [Description("Session End (HH:mm). Default 16:00.")] string session_end = "16:00",
        [Description("FireType: 1=MUST, 2=NOT, 3=CAN. Für Schedule i.d.R. CAN (3).")] int fire_type = 3
    )
    {
        // All argument checks run before the two database reads, so bad arguments never reach the
        // database.
        if (indicator_id <= 0)
        {
            return BBT_ToolResult.Error("VALIDATION_ERROR", "indicator_id muss > 0 sein.", new { indicator_id });
        }
        if (string.IsNullOrWhiteSpace(name))
        {
            return BBT_ToolResult.Error("VALIDATION_ERROR", "name darf nicht leer sein.");
        }
        if (min_gap_minutes < 0)
        {
            return BBT_ToolResult.Error("VALIDATION_ERROR", "min_gap_minutes muss >= 0 sein.", new { min_gap_minutes });
        }
        if (max_hits_per_day < 0)
        {
            return BBT_ToolResult.Error("VALIDATION_ERROR", "max_hits_per_day muss >= 0 sein.", new { max_hits_per_day });
        }
        // Session times are parsed only to build the window; the original strings are echoed in
        // the result.
        if (!TimeOnly.TryParse(session_start, out var startTime))
        {
            return BBT_ToolResult.Error("VALIDATION_ERROR", "session_start muss HH:mm sein.", new { session_start });
        }
        if (!TimeOnly.TryParse(session_end, out var endTime))
        {
            return BBT_ToolResult.Error("VALIDATION_ERROR", "session_end muss HH:mm sein.", new { session_end });
        }

        // A missing indicator or strategy gives NOT_FOUND before any config parsing.
        var ind = await _db.GetIndicatorDetailAsync(indicator_id);
        if (ind == null)
        {
            return BBT_ToolResult.Error("NOT_FOUND", "Indikator nicht gefunden.", new { indicator_id });
        }

        var strat = await _db.GetStrategyByIdAsync(ind.StrategyId);
        if (strat == null)
        {
            return BBT_ToolResult.Error("NOT_FOUND", "Strategie nicht gefunden.", new { strategy_id = ind.StrategyId });
        }

        // Without config_json there is no backtest window to read, so the tool stops here.
        if (string.IsNullOrWhiteSpace(strat.ConfigJson))
        {
            return BBT_ToolResult.Error("VALIDATION_ERROR", "Strategie hat keine config_json mit backtestStartDate/backtestEndDate.", new { strategy_id = strat.Id });
        }

        // Parse backtest dates from config_json (YYYY-MM-DD)
        DateOnly? backtestStart = null;
        DateOnly? backtestEnd = null;
        // A missing, non-string or unparseable date leaves its variable null, and both are
        // reported together below. Malformed JSON as a whole is reported as JSON_PARSE_ERROR
        // instead.
        try
        {
            using var doc = JsonDocument.Parse(strat.ConfigJson);
            var root = doc.RootElement;
            if (root.TryGetProperty("backtestStartDate", out var bs) && bs.ValueKind == JsonValueKind.String)
            {
                var s = bs.GetString();
                if (!string.IsNullOrWhiteSpace(s) && DateOnly.TryParse(s, out var d)) backtestStart = d;
            }
            if (root.TryGetProperty("backtestEndDate", out var be) && be.ValueKind == JsonValueKind.String)
            {
                var s = be.GetString();
                if (!string.IsNullOrWhiteSpace(s) && DateOnly.TryParse(s, out var d)) backtestEnd = d;
            }
        }
        catch (Exception ex)
        {
            return BBT_ToolResult.Error("JSON_PARSE_ERROR", "Strategie config_json ist ungültig.", new { details = ex.Message });
        }

        if (backtestStart == null || backtestEnd == null)
        {
            return BBT_ToolResult.Error("VALIDATION_ERROR", "Strategie config_json benötigt backtestStartDate und backtestEndDate (YYYY-MM-DD).", new { strategy_id = strat.Id, backtestStartDate = backtestStart, backtestEndDate = backtestEnd });
        }

        // Session times attach only to the first and last backtest day. A start day D with
        // session_start 09:30 gives D at 09:30:00, later formatted as yyyy-MM-ddTHH:mm:ss.
        var fromInclusive = backtestStart.Value.ToDateTime(startTime);
        var toInclusive = backtestEnd.Value.ToDateTime(endTime);
        // The comparison includes the session times, so a single-day window whose session_end is
        // before session_start is rejected.
        if (toInclusive < fromInclusive)
        {
            return BBT_ToolResult.Error("VALIDATION_ERROR", "Backtest-Ende liegt vor Backtest-Start (mit Session-Zeiten).", new { fromInclusive, toInclusive });
        }

        // Build schedule
        var scheduleMain = new
        {
            fromDateTime = fromInclusive.ToString("yyyy-MM-ddTHH:mm:ss"),
            toDateTime = toInclusive.ToString("yyyy-MM-ddTHH:mm:ss"),
            condition = "GreaterEqualThan",
            targetValue = -1_000_000_000_000_000_000m,
            intervalMs = 60000,
            weekDayBitMask = 62
        };

        // Always wrapped in BBT_IntervalTrigger; 1 ms interval when no min gap is set
        int wrapperIntervalMs = (min_gap_minutes > 0) ? (min_gap_minutes * 60000) : 1;
        // A max_hits_per_day of 0 or less becomes null, meaning no daily cap. With min_gap_minutes
        // 5 the wrapper interval is 300,000 ms.
        int? maxHitsPerDay = (max_hits_per_day <= 0) ? null : max_hits_per_day;

        // The inner schedule uses GreaterEqualThan against a target of minus 10^21, so any
        // non-null indicator value passes and the host does timing only. intervalMs 60000 gives
        // one-minute steps, and weekDayBitMask 62 is Monday to Friday (2+4+8+16+32).
        var mainTriggerType = "BBT_IntervalTrigger";
        object mainTriggerObj = new
        {
            intervalMs = wrapperIntervalMs,
            maxHitsPerDay = maxHitsPerDay,
            innerTriggerType = "BBT_DateTimeRangeTrigger",
            innerTriggerJson = JsonSerializer.Serialize(scheduleMain)
        };

        // Schedule and wrapper are each serialized to strings before nesting. The stored trigger
        // JSON therefore holds three levels: the envelope, the interval wrapper text, and the
        // schedule text inside it.
        var triggerJson = JsonSerializer.Serialize(new
        {
            fireType = fire_type,
            useClosest = false,
            useFloating = false,
            allowedTimeSpanMs = 0,
            mainTriggerType = mainTriggerType,
            mainTriggerJson = JsonSerializer.Serialize(mainTriggerObj)
        });

        var id = await CreateTriggerRowAsync(indicator_id, name, "BBT_UniversalTrigger", triggerJson);

        return BBT_ToolResult.Ok(
            entityType: "trigger",
            id: id,
            name: name,
            data: new
            {
                trigger_id = id,
                indicator_id,
                trigger_type = "BBT_UniversalTrigger",
                main_trigger_type = mainTriggerType,
                fire_type,
                backtest_start_date = backtestStart.Value.ToString("yyyy-MM-dd"),
                backtest_end_date = backtestEnd.Value.ToString("yyyy-MM-dd"),
                session_start,
                session_end,
                min_gap_minutes,
                max_hits_per_day,
                trigger_json = triggerJson
            },
            warnings: new[]
            {
                "This tool creates a schedule host only. Add condition triggers (fireType=MUST) separately for your indicators."
            },
            next_steps: new[]
            {
                "create_condition_trigger",
                "validate_strategy_readiness",
                "validate_strategy_semantics"
            }
        );
    }

    /// <summary>
    /// Creates a DependentTrigger on indicator_id. The dependent indicator supplies the timestamps,
    /// and the condition compares this indicator either with the dependent indicator's value or, in
    /// value mode, with a constant. Checks run in this order: known condition name, distinct
    /// indicators unless comparing to a value, then a target value when value mode needs one.
    /// </summary>
    [McpServerTool(Name = "create_condition_trigger"), Description("Erstellt einen Bedingungs-Trigger der zwei Indikatoren vergleicht.\n\n⚠️ KERNREGEL: Trigger auf den Vergleichs-Indikator setzen!\nDer Condition-Trigger generiert seine Timestamps aus dem dependent_indicator.\n\n\nZWECK:\n- Das ist der VALUE-CHECK. Er entscheidet, ob ein Entry am jeweiligen Zeitpunkt erlaubt ist.\n\nWICHTIGSTE REGEL:\n- Zeitplan-Trigger (z.B. Weekday/DateRange) erzeugen nur ZEITPUNKTE und prüfen KEINE Werte.\n  Wenn du  nur wenn ...  willst, brauchst du IMMER einen Condition Trigger.\n- Lege immer den Dependent Indicator fest, auch wenn es der eigene ist, und du dann gegen einen wert testen willst, aktiviere compare_to_value=true\n\nWIE ES FUNKTIONIERT:\n- dependent_indicator_id = Timestamp-Quelle (Schedule/Host). Von dort kommen die Zeitpunkte, an denen geprüft wird.\n- indicator_id = der Indikator, dessen Wert geprüft wird (die Bedingung liegt hier).\n\nVERGLEICH:\n- Standard: indicator_id wird mit dem WERT des dependent_indicator_id verglichen.\n- Option: compare_to_value=true -> indicator_id wird gegen target_value (Konstante) verglichen.\n  Trotzdem bleibt dependent_indicator_id die Timestamp-Quelle.\n\nFIRE TYPE:\n- 1 (MUST): Bedingung muss erfüllt sein, sonst kein Entry. (bei Condition IMMER MUST, da die bedingung immer eingehalten werden muss)\n\n\nERGEBNIS: Beide Indikatoren haben Trigger → System funktioniert!")]
    public async Task<string> CreateConditionTrigger(
        [Description("ID des Haupt-Indikators (auf den der Trigger gesetzt wird)")] long indicator_id,
        [Description("ID des Vergleichs-Indikators (mit dem verglichen wird)")] long dependent_indicator_id,
        [Description("Vergleichsbedingung: 'GreaterThan', 'LessThan', 'GreaterEqualThan', 'LessEqualThan', 'Equals'")] string condition,
        [Description("Name des Triggers")] string name = "Condition Trigger",
        [Description("FireType: 1=MUST (Pflicht), 2=NOT (darf nicht), 3=CAN (optional)")] int fire_type = 1,
        [Description("Wenn true: vergleicht den Haupt-Indikator gegen einen festen Wert (target_value). Timestamps kommen weiterhin vom dependent_indicator.")] bool compare_to_value = false,
        [Description("Nur wenn compare_to_value=true: Der feste Vergleichswert (Decimal).")] decimal? target_value = null,
        [Description("Optional: Einheit für target_value. Wenn 'percent' oder '%': target_value wird als Prozent interpretiert (X% => X/100).")] string? target_value_unit = null,
        [Description("Prüf-Intervall in ms (0 = alle Timestamps des abhängigen Indikators)")] int interval_ms = 0
    )
    {
        // Validate condition
        var validConditions = new[] { "GreaterThan", "LessThan", "GreaterEqualThan", "LessEqualThan", "Equals" };
        // Matching is case-insensitive, so 'lessthan' passes and is stored in exactly that casing.
        if (!validConditions.Any(c => c.Equals(condition, StringComparison.OrdinalIgnoreCase)))
        {
            return BBT_ToolResult.Error("VALIDATION_ERROR", $"Ungültige Condition '{condition}'.", new { condition, valid = validConditions });
        }

        // The same id on both sides is allowed only in value mode, where the indicator serves as
        // its own timestamp source.
        if (indicator_id == dependent_indicator_id && !compare_to_value)
        {
            return BBT_ToolResult.Error(
                "VALIDATION_ERROR",
                "indicator_id und dependent_indicator_id dürfen nur dann gleich sein, wenn compare_to_value=true (Vergleich gegen festen Wert).",
                new { indicator_id, dependent_indicator_id, compare_to_value });
        }

        if (compare_to_value && target_value == null)
        {
            return BBT_ToolResult.Error(
                "VALIDATION_ERROR",
                "compare_to_value=true erfordert target_value (Decimal).",
                new { compare_to_value, target_value });
        }

        // target_value is ignored unless compare_to_value is true. In value mode a percent unit
        // divides it by 100, so 0.5 with '%' becomes 0.005.
        decimal? normalizedTargetValue = null;
        if (compare_to_value && target_value != null)
        {
            normalizedTargetValue = NormalizePercentUnit(target_value.Value, target_value_unit);
        }

        // The inner trigger always carries condition, intervalMs and dependentIndicatorId; the
        // value fields are added below only in value mode.
        var mainTriggerObj = new Dictionary<string, object>
        {
            ["condition"] = condition,
            ["intervalMs"] = interval_ms,
            ["dependentIndicatorId"] = dependent_indicator_id
        };

        // compareTo and value are written only together. validate_strategy_semantics flags a value
        // without compareTo 'value', and the reverse.
        if (compare_to_value)
        {
            mainTriggerObj["compareTo"] = "value";
            mainTriggerObj["value"] = normalizedTargetValue!.Value;
        }

        var mainTriggerJson = JsonSerializer.Serialize(mainTriggerObj);

        // dependentIndicatorId appears both inside mainTriggerJson and on the envelope; the
        // semantic validator reads the copy inside mainTriggerJson.
        var triggerJson = JsonSerializer.Serialize(new
        {
            fireType = fire_type,
            useClosest = false,
            useFloating = false,
            allowedTimeSpanMs = 0,
            mainTriggerType = "BBT_DependentTrigger",
            mainTriggerJson = mainTriggerJson,
            dependentIndicatorId = dependent_indicator_id
        });

        var id = await CreateTriggerRowAsync(indicator_id, name, "BBT_UniversalTrigger", triggerJson);

        // Display text only; fire_type is not validated, so any other number shows '?'.
        var fireTypeStr = fire_type switch { 1 => "MUST (Bedingung muss erfüllt sein)", 2 => "NOT (Bedingung darf nicht erfüllt sein)", 3 => "CAN (optional)", _ => "?" };
        var compareText = compare_to_value
            ? $"(Vergleich gegen festen Wert: {normalizedTargetValue!.Value})"
            : $"(Vergleich gegen Indikator {dependent_indicator_id})";

        return BBT_ToolResult.Ok(
            entityType: "trigger",
            id: id,
            name: name,
            data: new
            {
                trigger_id = id,
                indicator_id,
                trigger_type = "BBT_UniversalTrigger",
                main_trigger_type = "BBT_DependentTrigger",
                fire_type,
                fireTypeStr,
                dependent_indicator_id,
                condition,
                compare_to_value,
                target_value = normalizedTargetValue,
                interval_ms,
                comparison = compareText,
                trigger_json = triggerJson
            },
            warnings: new[]
            {
                "Condition trigger checks values; timestamps come from dependent_indicator_id. Ensure the dependent indicator has a schedule trigger."
            },
            next_steps: new[]
            {
                "create_weekday_trigger (on the timestamp host indicator, fire_type=3 / CAN)",
                "validate_strategy_readiness",
                "validate_strategy_semantics"
            }
        );
    }

    /// <summary>
    /// Divides by 100 for '%', 'percent', 'percentage' or 'prozent', in any casing and with
    /// surrounding spaces. A blank or any other unit keeps the value unchanged, without an error.
    /// </summary>
    private static decimal NormalizePercentUnit(decimal value, string? unit)
    {
        if (string.IsNullOrWhiteSpace(unit)) return value;

        switch (unit.Trim().ToLowerInvariant())
        {
            case "%":
            case "percent":
            case "percentage":
            case "prozent":
                return value / 100m;
            default:
                return value;
        }
    }

    /// <summary>
    /// Passes the optional name and accuracy to the database service. A false result is reported as
    /// NO_CHANGES, which covers both not-found and nothing-to-change. The changes list echoes the
    /// arguments given, not values read back.
    /// </summary>
    [McpServerTool(Name = "update_indicator"), Description("Aktualisiert einen Indikator. Nur angegebene Felder werden geändert.\n\nBEISPIEL: Name ändern\n→ update_indicator(indicator_id: 15, name: 'Neuer Indikator Name')\n\nBEISPIEL: Genauigkeit ändern\n→ update_indicator(indicator_id: 15, accuracy_ms: 30000)")]
    public async Task<string> UpdateIndicator(
        [Description("ID des Indikators")] long indicator_id,
        [Description("Neuer Name (optional)")] string? name = null,
        [Description("Neue Genauigkeit in ms (optional)")] int? accuracy_ms = null)
    {
        var updated = await _db.UpdateIndicatorAsync(indicator_id, name, accuracy_ms);

        if (!updated)
        {
            return BBT_ToolResult.Error("NO_CHANGES", "Keine Änderungen vorgenommen (Indikator nicht gefunden oder keine Werte angegeben).", new { indicator_id });
        }

        var changes = new List<string>();
        if (name != null) changes.Add($"Name: '{name}'");
        if (accuracy_ms != null) changes.Add($"Genauigkeit: {accuracy_ms}ms");

        return BBT_ToolResult.Ok(
            entityType: "indicator",
            id: indicator_id,
            data: new { indicator_id, changes = changes.ToArray() }
        );
    }

    /// <summary>
    /// A false result from the database service is reported as NOT_FOUND.
    /// </summary>
    [McpServerTool(Name = "delete_indicator"), Description("Löscht einen Indikator komplett. ACHTUNG: Alle Trigger dieses Indikators werden ebenfalls gelöscht!\n\nBEISPIEL: Indikator entfernen\n→ delete_indicator(indicator_id: 15)\n\nHINWEIS: Eine Strategie braucht mindestens einen Indikator mit Trigger um zu funktionieren!")]
    public async Task<string> DeleteIndicator(
        [Description("ID des zu löschenden Indikators")] long indicator_id)
    {
        var deleted = await _db.DeleteIndicatorAsync(indicator_id);

        if (deleted)
        {
            return BBT_ToolResult.Ok(
                entityType: "indicator",
                id: indicator_id,
                data: new { deleted = true, indicator_id }
            );
        }
        return BBT_ToolResult.Error("NOT_FOUND", $"Indikator mit ID {indicator_id} wurde nicht gefunden.", new { indicator_id });
    }

    /// <summary>
    /// Works like update_indicator, but trigger_json is passed on without any parsing or shape
    /// check. The validators skip trigger JSON they cannot parse as a UniversalTrigger envelope.
    /// </summary>
    [McpServerTool(Name = "update_trigger"), Description("Aktualisiert einen Trigger. \n\nWICHTIG: Für komplexe Änderungen (z.B. Wochentage, Zeiten) ist es oft einfacher,\nden alten Trigger zu löschen und einen neuen zu erstellen.\n\nBEISPIEL: Trigger umbenennen\n→ update_trigger(trigger_id: 30, name: 'Neuer Trigger Name')")]
    public async Task<string> UpdateTrigger(
        [Description("ID des Triggers")] long trigger_id,
        [Description("Neuer Name (optional)")] string? name = null,
        [Description("Neue Trigger-Konfiguration als JSON (optional, für Experten)")] string? trigger_json = null)
    {
        var updated = await _db.UpdateTriggerAsync(trigger_id, name, trigger_json);

        if (!updated)
        {
            return BBT_ToolResult.Error("NO_CHANGES", "Keine Änderungen vorgenommen (Trigger nicht gefunden oder keine Werte angegeben).", new { trigger_id });
        }

        var changes = new List<string>();
        if (name != null) changes.Add($"Name: '{name}'");
        if (trigger_json != null) changes.Add("Config: aktualisiert");

        return BBT_ToolResult.Ok(
            entityType: "trigger",
            id: trigger_id,
            data: new { trigger_id, changes = changes.ToArray() }
        );
    }

    [McpServerTool(Name = "delete_trigger"), Description("Löscht einen einzelnen Trigger von einem Indikator.\n\nBEISPIEL: Trigger entfernen\n→ delete_trigger(trigger_id: 30)\n\nHINWEIS: Jeder Indikator braucht mindestens einen Trigger um Timestamps zu generieren!\nWenn du den letzten Trigger löschst, funktioniert der Indikator nicht mehr.")]
    public async Task<string> DeleteTrigger(
        [Description("ID des zu löschenden Triggers")] long trigger_id)
    {
        var deleted = await _db.DeleteTriggerAsync(trigger_id);

        if (deleted)
        {
            return BBT_ToolResult.Ok(
                entityType: "trigger",
                id: trigger_id,
                data: new { deleted = true, trigger_id }
            );
        }
        return BBT_ToolResult.Error("NOT_FOUND", $"Trigger mit ID {trigger_id} wurde nicht gefunden.", new { trigger_id });
    }

    /// <summary>
    /// Loads the indicators, then each indicator's triggers in a separate query, one round trip per
    /// indicator. Each trigger carries its raw JSON and, when that JSON parses to an object, the
    /// parsed form as trigger_config. Anything else, including invalid JSON, gives null without
    /// failing the listing.
    /// </summary>
    [McpServerTool(Name = "list_indicators_and_triggers"), Description("Zeigt alle Indikatoren und deren Trigger für eine Strategie.")]
    public async Task<string> ListIndicatorsAndTriggers(
        [Description("ID der Strategie")] long strategy_id)
    {
        var indicators = await _db.ListIndicatorsAsync(strategy_id);

        // A strategy without indicators returns success with an empty indicator array, not an
        // error.
        if (indicators.Count == 0)
        {
            return BBT_ToolResult.Ok(
                entityType: "indicator_trigger_list",
                items: new
                {
                    strategy_id,
                    indicators = Array.Empty<object>()
                }
            );
        }

        var indicatorPayload = new List<object>();
        foreach (var indicator in indicators)
        {
            var triggers = await _db.ListTriggersAsync(indicator.Id);
            var triggerPayload = new List<object>();

            foreach (var trigger in triggers)
            {
                object? parsed = null;
                // Blank trigger JSON skips parsing and reports trigger_config as null.
                if (!string.IsNullOrWhiteSpace(trigger.TriggerJson))
                {
                    try
                    {
                        var json = JsonSerializer.Deserialize<JsonElement>(trigger.TriggerJson);
                        parsed = json.ValueKind == JsonValueKind.Object ? json : null;
                    }
                    catch
                    {
                        parsed = null;
                    }
                }

                triggerPayload.Add(new
                {
                    trigger_id = trigger.Id,
                    trigger_name = trigger.TriggerName,
                    trigger_type = trigger.TriggerType,
                    trigger_json = trigger.TriggerJson,
                    trigger_config = parsed
                });
            }

            indicatorPayload.Add(new
            {
                indicator_id = indicator.Id,
                indicator_name = indicator.Name,
                indicator_type = indicator.Type,
                indicator_kind = indicator.IndicatorType,
                accuracy_ms = indicator.AccuracyMs,
                triggers = triggerPayload.ToArray()
            });
        }

        return BBT_ToolResult.Ok(
            entityType: "indicator_trigger_list",
            items: new
            {
                strategy_id,
                indicators = indicatorPayload.ToArray()
            }
        );
    }

    /// <summary>
    /// Counts indicators, triggers, time triggers and condition triggers, and reports
    /// NO_INDICATORS, INDICATORS_WITHOUT_TRIGGERS or NO_TIME_TRIGGER in missing; ok is true only
    /// when missing is empty. A trigger counts as time when its stored type is a time type, when it
    /// is a UniversalTrigger whose main type is one, or when that main type is an interval whose
    /// inner type is one. Condition triggers are counted but never make a strategy unready.
    /// </summary>
    [McpServerTool(Name = "validate_strategy_readiness"), Description("Prüft, ob eine Strategie lauffähig ist (objektiv, serverseitig).\n\nWird verwendet, um zu verhindern, dass die AI zu früh stoppt oder Dinge erfindet.\n\nChecks:\n- Mindestens 1 Indikator vorhanden\n- Jeder Indikator hat mindestens 1 Trigger\n- Mindestens 1 Zeitplan-Trigger existiert (Weekday/DateRange/Simple; auch als UniversalTrigger mainTriggerType)\n\nRückgabe ist JSON: { ok, missing:[], stats:{...}, details:{...} }")]
    public async Task<string> ValidateStrategyReadiness(
        [Description("ID der Strategie")] long strategy_id)
    {
        var missing = new List<string>();

        // With no indicators the result returns at once, with zeroed stats and only NO_INDICATORS,
        // since no trigger check can apply.
        var indicators = await _db.ListIndicatorsAsync(strategy_id);
        if (indicators.Count == 0)
        {
            missing.Add("NO_INDICATORS");
            return JsonSerializer.Serialize(new
            {
                ok = false,
                missing,
                stats = new { strategy_id, indicators = 0, triggers = 0, timeTriggers = 0, conditionTriggers = 0 },
                details = new { indicatorsWithoutTriggers = Array.Empty<long>() }
            }, new JsonSerializerOptions { WriteIndented = true });
        }

        var indicatorsWithoutTriggers = new List<long>();
        int triggerCount = 0;
        int timeTriggerCount = 0;
        int conditionTriggerCount = 0;

        foreach (var ind in indicators)
        {
            var triggers = await _db.ListTriggersAsync(ind.Id);
            if (triggers.Count == 0)
            {
                indicatorsWithoutTriggers.Add(ind.Id);
            }

            foreach (var trig in triggers)
            {
                triggerCount++;

                var triggerType = trig.TriggerType ?? string.Empty;
                // A bare time trigger type is counted and skips the envelope inspection below.
                if (IsTimeTriggerType(triggerType))
                {
                    timeTriggerCount++;
                    continue;
                }

                // Only UniversalTrigger envelopes are inspected further. Any other non-time type
                // counts as a trigger but as neither time nor condition.
                if (string.Equals(triggerType, "BBT_UniversalTrigger", StringComparison.OrdinalIgnoreCase))
                {
                    var mainType = TryGetUniversalMainTriggerType(trig.TriggerJson);
                    if (!string.IsNullOrWhiteSpace(mainType) && IsTimeTriggerType(mainType))
                    {
                        timeTriggerCount++;
                    }
                    else if (string.Equals(mainType, "BBT_DependentTrigger", StringComparison.OrdinalIgnoreCase))
                    {
                        conditionTriggerCount++;
                        _ = TryGetUniversalFireTypeLegacy(trig.TriggerJson);
                    }
                    else if (string.Equals(mainType, "BBT_IntervalTrigger", StringComparison.OrdinalIgnoreCase))
                    {
                        // When the inspector reports an inner time type, such as
                        // BBT_DateTimeRangeTrigger, the interval wrapper counts as a time trigger;
                        // an inner DependentTrigger counts as a condition.
                        var innerType = DalvaRia.Triggers.BBT_UniversalTriggerInspector.TryGetIntervalInnerTriggerType(trig.TriggerJson);
                        if (!string.IsNullOrWhiteSpace(innerType) && IsTimeTriggerType(innerType))
                        {
                            timeTriggerCount++;
                        }
                        else if (string.Equals(innerType, "BBT_DependentTrigger", StringComparison.OrdinalIgnoreCase))
                        {
                            conditionTriggerCount++;
                        }
                    }
                }
            }
        }

        // On this path missing can only gain INDICATORS_WITHOUT_TRIGGERS and NO_TIME_TRIGGER.
        if (indicatorsWithoutTriggers.Count > 0)
        {
            missing.Add("INDICATORS_WITHOUT_TRIGGERS");
        }

        if (timeTriggerCount <= 0)
        {
            missing.Add("NO_TIME_TRIGGER");
        }

        return JsonSerializer.Serialize(new
        {
            ok = missing.Count == 0,
            missing,
            stats = new
            {
                strategy_id,
                indicators = indicators.Count,
                triggers = triggerCount,
                timeTriggers = timeTriggerCount,
                conditionTriggers = conditionTriggerCount
            },
            details = new
            {
                indicatorsWithoutTriggers
            }
        }, new JsonSerializerOptions { WriteIndented = true });
    }

    /// <summary>
    /// Collects violations in two passes. First, leg groups are checked for having legs and for
    /// Leg-to-Leg criteria without a depend leg. Then all triggers of the strategy's indicators are
    /// loaded into a map, and each UniversalTrigger envelope is checked for fire type, a dependent
    /// timestamp source, and consistency of value comparison. Triggers whose JSON is not a full
    /// envelope are skipped without a violation. ok is true only when no violation was added.
    /// </summary>
    [McpServerTool(Name = "validate_strategy_semantics"), Description("Enterprise Semantik-Validator für Strategien.\n\nPrüft u.a.:\n- Zeitplan-Trigger (Weekday/DateRange/Simple) sollten fireType=CAN (3) sein.\n- Condition-Trigger (DependentTrigger) sollten fireType=MUST (1) sein.\n- Jeder Condition-Trigger muss eine gültige Timestamp-Quelle (dependentIndicatorId) haben, und diese muss einen Zeitplan-Trigger besitzen.\n- Jede LegGroup sollte mindestens 1 Leg besitzen.\n\nRückgabe ist JSON: { ok, violations:[], stats:{...} }")]
    public async Task<string> ValidateStrategySemantics(
        [Description("ID der Strategie")] long strategy_id)
    {
        var violations = new List<object>();

        // LegGroups and their legs
        var legGroups = await _db.ListLegGroupsAsync(strategy_id);
        int legsTotal = 0;
        // Legs are loaded per group, one query each, and summed for the stats.
        foreach (var group in legGroups)
        {
            var legs = await _db.ListLegsAsync(group.Id);
            legsTotal += legs.Count;

            if (legs.Count == 0)
            {
                violations.Add(new
                {
                    rule = "LEGGROUP_EMPTY",
                    message = "LegGroup hat keine Legs.",
                    legGroupId = group.Id,
                    legGroupName = group.Name
                });
            }

            // Leg-to-Leg Konsistenz: Spreads/Iron Condor benötigen depend_leg_id (sonst müssten Strikes per Name/Spaghetti-String geguessed werden)
            foreach (var leg in legs)
            {
                try
                {
                    var crit = leg.CriterionName ?? string.Empty;
                    // The criterion test is a case-insensitive substring match on 'Leg to Leg' or
                    // 'Leg-to-Leg'; a null criterion name never matches.
                    var isLegToLeg = crit.Contains("Leg to Leg", StringComparison.OrdinalIgnoreCase)
                                    || crit.Contains("Leg-to-Leg", StringComparison.OrdinalIgnoreCase);

                    if (isLegToLeg && !leg.DependLegId.HasValue)
                    {
                        violations.Add(new
                        {
                            rule = "LEG_LEG_TO_LEG_MISSING_DEPEND_LEG",
                            message = "Leg verwendet ein Leg-to-Leg Kriterium, aber depend_leg_id ist NULL. Für Spreads/Iron Condor muss ein Referenz-Leg gesetzt sein.",
                            legGroupId = group.Id,
                            legGroupName = group.Name,
                            legId = leg.Id,
                            criterionName = leg.CriterionName
                        });
                    }
                }
                catch
                {
                    // Best-effort only; never fail the semantic validation here.
                }
            }
        }

        // Indicators + triggers
        var indicators = await _db.ListIndicatorsAsync(strategy_id);
        // All triggers are loaded first so HasScheduleTrigger can look up any dependent indicator
        // of this strategy. A dependent indicator from another strategy is not in the map and is
        // reported as having no schedule trigger.
        var triggersByIndicator = new Dictionary<long, List<TriggerInfo>>();
        foreach (var ind in indicators)
        {
            triggersByIndicator[ind.Id] = await _db.ListTriggersAsync(ind.Id);
        }

        int scheduleTriggers = 0;
        int conditionTriggers = 0;

        foreach (var kvp in triggersByIndicator)
        {
            var indicatorId = kvp.Key;
            foreach (var trig in kvp.Value)
            {
                // Triggers that do not parse as an envelope are neither counted nor checked.
                if (!TryParseUniversal(trig.TriggerJson, out var parsed)) continue;
                var mainTriggerType = parsed.mainTriggerType;
                // IsScheduleTrigger also counts BBT_IntervalTrigger whatever its inner type, so
                // interval wrappers are expected to use CAN as well. isCondition uses an exact,
                // case-sensitive match on BBT_DependentTrigger.
                var isSchedule = IsScheduleTrigger(mainTriggerType);
                var isCondition = mainTriggerType == "BBT_DependentTrigger";

                if (isSchedule) scheduleTriggers++;
                if (isCondition) conditionTriggers++;

                // Expected fire types are CAN (3) for schedules and MUST (1) for conditions; other
                // main types are not checked for fire type.
                if (isSchedule && parsed.fireType != 3)
                {
                    violations.Add(new
                    {
                        rule = "SCHEDULE_TRIGGER_NOT_CAN",
                        message = "Zeitplan-Trigger sollte fireType=CAN (3) sein.",
                        indicatorId,
                        triggerId = trig.Id,
                        fireType = parsed.fireType,
                        mainTriggerType
                    });
                }

                if (isCondition && parsed.fireType != 1)
                {
                    violations.Add(new
                    {
                        rule = "CONDITION_TRIGGER_NOT_MUST",
                        message = "Condition-Trigger sollte fireType=MUST (1) sein.",
                        indicatorId,
                        triggerId = trig.Id,
                        fireType = parsed.fireType,
                        mainTriggerType
                    });
                }

                if (isCondition)
                {
                    if (!TryParseDependentIndicatorId(parsed.mainTriggerJson, out var dependentIndicatorId))
                    {
                        violations.Add(new
                        {
                            rule = "CONDITION_TRIGGER_MISSING_DEPENDENT",
                            message = "Condition-Trigger hat keine gültige dependentIndicatorId (Timestamp-Quelle).",
                            indicatorId,
                            triggerId = trig.Id
                        });
                        // Without a usable dependent id, the remaining checks for this trigger are
                        // skipped.
                        continue;
                    }

                    if (!HasScheduleTrigger(dependentIndicatorId, triggersByIndicator))
                    {
                        violations.Add(new
                        {
                            rule = "DEPENDENT_HAS_NO_SCHEDULE_TRIGGER",
                            message = "dependentIndicatorId hat keinen Zeitplan-Trigger. Condition-Trigger kann dann keine stabilen Timestamps beziehen.",
                            indicatorId,
                            triggerId = trig.Id,
                            dependentIndicatorId
                        });
                    }

                    // Basic value-semantics checks
                    try
                    {
                        // The inner JSON is parsed again to check that compare-to-value mode and a
                        // numeric value appear together; the two rules below are mirror images.
                        var inner = JsonSerializer.Deserialize<JsonElement>(parsed.mainTriggerJson);
                        if (inner.ValueKind == JsonValueKind.Object)
                        {
                            bool hasCompareTo = inner.TryGetProperty("compareTo", out var ct) && ct.ValueKind == JsonValueKind.String;
                            bool compareToValue = hasCompareTo && string.Equals(ct.GetString(), "value", StringComparison.OrdinalIgnoreCase);

                            // A value that is not a JSON number, such as a quoted string, counts
                            // as missing.
                            bool hasValue = inner.TryGetProperty("value", out var v) && v.ValueKind == JsonValueKind.Number;

                            if (compareToValue && !hasValue)
                            {
                                violations.Add(new
                                {
                                    rule = "CONDITION_TRIGGER_COMPARE_TO_VALUE_MISSING_VALUE",
                                    message = "Condition-Trigger hat compareTo='value', aber keinen numerischen 'value'.",
                                    indicatorId,
                                    triggerId = trig.Id,
                                    dependentIndicatorId
                                });
                            }

                            if (!compareToValue && hasValue)
                            {
                                violations.Add(new
                                {
                                    rule = "CONDITION_TRIGGER_HAS_VALUE_BUT_NOT_COMPARE_TO_VALUE",
                                    message = "Condition-Trigger hat 'value' gesetzt, aber compareTo!='value'. Vermutlich sollte compare_to_value=true verwendet werden.",
                                    indicatorId,
                                    triggerId = trig.Id,
                                    dependentIndicatorId
                                });
                            }
                        }
                    }
                    catch
                    {
                        // ignore parse errors here
                    }
                }
            }
        }

        // The stats count only triggers that parse as envelopes, so they can be lower than the
        // trigger count from validate_strategy_readiness.
        var stats = new
        {
            strategy_id,
            legGroups = legGroups.Count,
            legs = legsTotal,
            indicators = indicators.Count,
            scheduleTriggers,
            conditionTriggers
        };

        return JsonSerializer.Serialize(new
        {
            ok = violations.Count == 0,
            violations,
            stats
        }, new JsonSerializerOptions { WriteIndented = true });
    }

    /// <summary>
    /// Accepts only an object with a numeric fireType, a string mainTriggerType and a string
    /// mainTriggerJson, the shape the create tools write. A fractional fireType makes GetInt32
    /// throw, which the catch turns into false.
    /// </summary>
    private static bool TryParseUniversal(string? triggerJson, out (int fireType, string mainTriggerType, string mainTriggerJson) parsed)
    {
        parsed = default;
        if (string.IsNullOrWhiteSpace(triggerJson)) return false;

        try
        {
            var root = JsonSerializer.Deserialize<JsonElement>(triggerJson);
            if (root.ValueKind != JsonValueKind.Object) return false;

            if (!root.TryGetProperty("fireType", out var fireTypeEl) || fireTypeEl.ValueKind != JsonValueKind.Number) return false;
            if (!root.TryGetProperty("mainTriggerType", out var mainTypeEl) || mainTypeEl.ValueKind != JsonValueKind.String) return false;
            if (!root.TryGetProperty("mainTriggerJson", out var mainJsonEl) || mainJsonEl.ValueKind != JsonValueKind.String) return false;

            // The mainTriggerJson string is returned unparsed; TryParseDependentIndicatorId and
            // the value checks parse it themselves.
            parsed = (fireTypeEl.GetInt32(), mainTypeEl.GetString() ?? "", mainJsonEl.GetString() ?? "{}");
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Reads dependentIndicatorId from the inner JSON text and accepts only positive whole numbers.
    /// Null or invalid text, a missing or non-number id, or a value that does not fit Int64 all
    /// return false.
    /// </summary>
    private static bool TryParseDependentIndicatorId(string? mainTriggerJson, out long dependentIndicatorId)
    {
        dependentIndicatorId = 0;

        try
        {
            var inner = JsonSerializer.Deserialize<JsonElement>(mainTriggerJson);
            if (inner.ValueKind != JsonValueKind.Object) return false;

            if (!inner.TryGetProperty("dependentIndicatorId", out var depEl) || depEl.ValueKind != JsonValueKind.Number) return false;
            // GetInt64 throws for fractional numbers, which the catch turns into false; zero and
            // negative ids are rejected by the final test.
            dependentIndicatorId = depEl.GetInt64();
            return dependentIndicatorId > 0;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Bits from 1 upward stand for Sunday through Saturday (1 So, 2 Mo, up to 64 Sa). All seven
    /// give 'Täglich', exactly Monday to Friday gives 'Mo-Fr', and anything else gives a comma list
    /// in Sunday-first order; 65 gives 'So, Sa'. Bits above 64 are ignored.
    /// </summary>
    private static string DecodeWeekdayBitmask(int bitmask)
    {
        var days = new List<string>();
        if ((bitmask & 1) != 0) days.Add("So");
        if ((bitmask & 2) != 0) days.Add("Mo");
        if ((bitmask & 4) != 0) days.Add("Di");
        if ((bitmask & 8) != 0) days.Add("Mi");
        if ((bitmask & 16) != 0) days.Add("Do");
        if ((bitmask & 32) != 0) days.Add("Fr");
        if ((bitmask & 64) != 0) days.Add("Sa");

        if (days.Count == 7) return "Täglich";
        // Five days with neither Sunday nor Saturday can only be Monday to Friday.
        if (days.Count == 5 && !days.Contains("So") && !days.Contains("Sa")) return "Mo-Fr";
        return string.Join(", ", days);
    }

    /// <summary>
    /// Case-insensitive list of the trigger types treated as timestamp sources in readiness checks.
    /// Unlike IsScheduleTrigger it excludes BBT_IntervalTrigger.
    /// </summary>
    internal static bool IsTimeTriggerType(string triggerType)
    {
        return string.Equals(triggerType, "BBT_WeekDayTrigger", StringComparison.OrdinalIgnoreCase)
               || string.Equals(triggerType, "BBT_DateRangeTrigger", StringComparison.OrdinalIgnoreCase)
               || string.Equals(triggerType, "BBT_Trigger", StringComparison.OrdinalIgnoreCase)
               || string.Equals(triggerType, "BBT_DateTimeRangeTrigger", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns the envelope's mainTriggerType. It gives null for blank, invalid or non-object JSON,
    /// a missing key, or a non-string value.
    /// </summary>
    internal static string? TryGetUniversalMainTriggerType(string? triggerJson)
    {
        if (string.IsNullOrWhiteSpace(triggerJson)) return null;

        try
        {
            var root = JsonSerializer.Deserialize<JsonElement>(triggerJson);
            if (root.ValueKind != JsonValueKind.Object) return null;
            if (!root.TryGetProperty("mainTriggerType", out var mainTypeEl)) return null;
            return mainTypeEl.ValueKind == JsonValueKind.String ? mainTypeEl.GetString() : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Returns fireType from the envelope and falls back to 1 (MUST) in several cases: blank,
    /// invalid or non-object JSON, no fireType, a non-number, or a number that does not fit Int32.
    /// </summary>
    internal static int TryGetUniversalFireTypeLegacy(string? triggerJson)
    {
        if (string.IsNullOrWhiteSpace(triggerJson)) return 1;

        try
        {
            var root = JsonSerializer.Deserialize<JsonElement>(triggerJson);
            if (root.ValueKind != JsonValueKind.Object) return 1;
            if (!root.TryGetProperty("fireType", out var fireTypeEl)) return 1;
            return fireTypeEl.ValueKind == JsonValueKind.Number ? fireTypeEl.GetInt32() : 1;
        }
        catch
        {
            return 1;
        }
    }

    /// <summary>
    /// Schedule types for the semantic checks are the four time types plus BBT_IntervalTrigger,
    /// matched case-insensitively; null or blank gives false.
    /// </summary>
    internal static bool IsScheduleTrigger(string? mainTriggerType)
    {
        if (string.IsNullOrWhiteSpace(mainTriggerType))
        {
            return false;
        }

        return string.Equals(mainTriggerType, "BBT_WeekDayTrigger", StringComparison.OrdinalIgnoreCase)
            || string.Equals(mainTriggerType, "BBT_DateRangeTrigger", StringComparison.OrdinalIgnoreCase)
            || string.Equals(mainTriggerType, "BBT_Trigger", StringComparison.OrdinalIgnoreCase)
            || string.Equals(mainTriggerType, "BBT_DateTimeRangeTrigger", StringComparison.OrdinalIgnoreCase)
            || string.Equals(mainTriggerType, "BBT_IntervalTrigger", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// True when any trigger of the given indicator in the preloaded map parses as an envelope with
    /// a schedule main type.
    /// </summary>
    private static bool HasScheduleTrigger(long indicatorId, Dictionary<long, List<TriggerInfo>> triggersByIndicator)
    {
        // An id missing from the map, such as an indicator of another strategy, gives false.
        if (!triggersByIndicator.TryGetValue(indicatorId, out var triggers)) return false;

        foreach (var trig in triggers)
        {
            if (!TryParseUniversal(trig.TriggerJson, out var parsed)) continue;
            if (IsScheduleTrigger(parsed.mainTriggerType)) return true;
        }

        return false;
    }
}
