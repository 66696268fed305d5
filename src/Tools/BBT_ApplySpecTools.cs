/*
 * Provides two MCP tools: one applies a declarative strategy spec and one exports an existing
 * strategy as spec JSON. Applying turns the argument into text and parses the optional context. It
 * then rewrites the spec JSON with server-side defaults before the parser validates it and the
 * apply service receives the typed spec. Parser failures become an error tool result instead of an
 * apply call. The defaults step can fill apply_mode from the apply intent, copy enterprise_policy
 * from the context, mirror start and end dates into backtest dates and generate a strategy key
 * from the name and request id.
 */
using System.ComponentModel;
using System.Text.Json;
using System.Text.Json.Nodes;
using DalvaRia.Services;
using DalvaRia.Specs;
using ModelContextProtocol.Server;

namespace DalvaRia.Tools
{
    // ============================================================
    // BBT_ApplySpecTools (Apply/Export)
    // ============================================================
    [McpServerToolType]
    public sealed class BBT_ApplySpecTools
    {
        /// <summary>
        /// Supplied by the constructor. The apply and export services produce the tool results, and
        /// the parser turns spec text into the typed spec.
        /// </summary>
        private readonly BBT_StrategySpecApplyService _applyService;
        private readonly BBT_StrategySpecExportService _exportService;
        private readonly BBT_StrategySpecParser _parser;

        public BBT_ApplySpecTools(
            BBT_StrategySpecApplyService applyService,
            BBT_StrategySpecExportService exportService,
            BBT_StrategySpecParser parser)
        {
            _applyService = applyService;
            _exportService = exportService;
            _parser = parser;
        }

        // ----------------------------
        // apply_strategy_spec
        // JSON-only return
        // ----------------------------
        [McpServerTool(Name = "apply_strategy_spec"), Description(@"Upsert/Patch einer Strategie als deklaratives JSON (idempotent über keys).

Input ist ein Spec-JSON mit stabilen Keys (keine IDs nötig). Der Server erstellt/aktualisiert:
- Strategie
- LegGroups
- Legs (inkl. depend_leg_key Auflösung)
- Indikatoren (Data/DSL)
- Trigger (weekday/date_range/simple/condition/schedule/interval)

Return ist JSON-only mit ok + id_map + created/updated counts + warnings.")]
        public async Task<string> ApplyStrategySpec(
            [Description("Strategy Spec JSON (version 1) als JSON-Objekt oder als JSON-String.")]
            JsonElement spec_json,
            [Description("Optional: server-trusted context (Multi-User policy gates, apply intent, etc.). In HTTP mode the server overwrites critical fields from headers.")]
            JsonElement? context_json = null)
        {
            // An object or array argument becomes its raw JSON text and a string argument becomes
            // its content. Numbers, booleans and null become empty and are rejected just below.
            var specJsonText = NormalizeJsonArgument(spec_json);

            if (string.IsNullOrWhiteSpace(specJsonText))
            {
                return BBT_ToolResult.Error(
                    "VALIDATION_ERROR",
                    "spec_json ist leer oder hat einen ungültigen Typ (erlaubt: object|string).",
                    null);
            }

            // A missing context gives default(JsonElement), whose kind is Undefined, so
            // contextText is empty.
            var contextText = NormalizeJsonArgument(context_json.GetValueOrDefault());
            var ctx = BBT_ApplyContext.TryParse(contextText);
            // Defaults go into the text before parsing, so the parser sees a filled apply_mode,
            // enterprise_policy, backtest dates or key as if the caller had sent them.
            specJsonText = ApplyServerSideSpecDefaults(specJsonText, ctx, contextText);

            if (!_parser.TryParseV1(specJsonText, out var spec, out var errorCode, out var errorMessage, out var errorDetails))
            {
                // The parser's code and message pass through unchanged. VALIDATION_ERROR and the
                // generic message are used only when the parser leaves them null.
                return BBT_ToolResult.Error(errorCode ?? "VALIDATION_ERROR", errorMessage ?? "Spec ist ungültig.", errorDetails);
            }

            // spec! relies on TryParseV1 having set spec whenever it returns true.
            return await _applyService.ApplyAsync(spec!, ctx);
        }

        // Zusätzliche Methode für robustere Übergabe (JSON-String).
        public async Task<string> ApplyStrategySpecJsonString(
            string spec_json,
            string? context_json = null)
        {
            // Same flow as ApplyStrategySpec but takes plain strings and has no McpServerTool
            // attribute. There is no empty check here: a blank spec passes the defaults step
            // unchanged and the parser reports it.
            var ctx = BBT_ApplyContext.TryParse(context_json);
            var specJsonText = ApplyServerSideSpecDefaults(spec_json, ctx, context_json);

            if (!_parser.TryParseV1(specJsonText, out var spec, out var errorCode, out var errorMessage, out var errorDetails))
            {
                return BBT_ToolResult.Error(errorCode ?? "VALIDATION_ERROR", errorMessage ?? "Spec ist ungültig.", errorDetails);
            }

            return await _applyService.ApplyAsync(spec!, ctx);
        }

        /// <summary>
        /// Returns the input unchanged when it is blank, not valid JSON or not a JSON object;
        /// otherwise returns compact JSON with defaults added. Fields the spec already sets are
        /// kept, except a strategy.key that is not a non-empty string.
        /// </summary>
        private static string ApplyServerSideSpecDefaults(string specJsonText, BBT_ApplyContext? ctx, string? contextJsonText)
        {
            if (string.IsNullOrWhiteSpace(specJsonText))
            {
                return specJsonText;
            }

            JsonNode? rootNode;
            try
            {
                rootNode = JsonNode.Parse(specJsonText);
            }
            catch
            {
                // Parsing/validation happens later and returns the canonical error.
                return specJsonText;
            }

            // A top-level array or scalar has nowhere to put defaults, so it goes to the parser as
            // sent.
            if (rootNode is not JsonObject rootObj)
            {
                return specJsonText;
            }

            // apply_mode defaulting:
            // - create => desired_state
            // - update => merge (safe default; avoids accidental pruning by older client builds)
            var applyMode = (ctx?.StrategyApplyIntent ?? "").Trim().ToLowerInvariant();
            // Used only when the typed context gives no intent. If strategy_apply_intent is not a
            // string, GetValue throws, the empty catch swallows it and applyMode stays empty.
            if (string.IsNullOrWhiteSpace(applyMode) && !string.IsNullOrWhiteSpace(contextJsonText))
            {
                // Best-effort raw parse (in case ctx parsing dropped fields).
                try
                {
                    var ctxNode = JsonNode.Parse(contextJsonText);
                    if (ctxNode is JsonObject ctxObj)
                    {
                        var intent = (ctxObj["strategy_apply_intent"] as JsonValue)?.GetValue<string>();
                        applyMode = (intent ?? "").Trim().ToLowerInvariant();
                    }
                }
                catch { }
            }

            // Copy enterprise_policy into the Spec body for parser + downstream apply.
            if (!rootObj.ContainsKey("enterprise_policy") && !string.IsNullOrWhiteSpace(contextJsonText))
            {
                try
                {
                    var ctxNode = JsonNode.Parse(contextJsonText);
                    // The context is parsed again here, independently of the intent lookup. Only
                    // an object-valued policy is copied, and DeepClone is needed because a
                    // JsonNode can have only one parent.
                    if (ctxNode is JsonObject ctxObj && ctxObj["enterprise_policy"] is JsonObject ep)
                    {
                        rootObj["enterprise_policy"] = ep.DeepClone();
                    }
                }
                catch { }
            }

            // Any other intent, including empty, leaves apply_mode unset. For example, intent
            // "Create " trims and lowercases to "create" and yields desired_state.
            if (!rootObj.ContainsKey("apply_mode"))
            {
                if (applyMode == "create")
                {
                    rootObj["apply_mode"] = "desired_state";
                }
                else if (applyMode == "update")
                {
                    rootObj["apply_mode"] = "merge";
                }
            }

            // If backtest dates are missing, derive from strategy.start_date/end_date (if present).
            if (rootObj["strategy"] is JsonObject strategyObj)
            {
                // Dates are copied only from scalar values, so an object or array start_date is
                // ignored. The clone gives the backtest field its own node.
                if (!strategyObj.ContainsKey("backtest_start_date") && strategyObj["start_date"] is JsonValue startVal)
                {
                    strategyObj["backtest_start_date"] = startVal.DeepClone();
                }

                if (!strategyObj.ContainsKey("backtest_end_date") && strategyObj["end_date"] is JsonValue endVal)
                {
                    strategyObj["backtest_end_date"] = endVal.DeepClone();
                }

                // The key counts as present only if it is a non-empty string. A whitespace or
                // non-string key counts as absent and may be replaced; a failed read also leaves
                // it absent.
                var keyPresent = false;
                try
                {
                    if (strategyObj["key"] is JsonValue keyVal && keyVal.TryGetValue<string>(out var keyStr) && !string.IsNullOrWhiteSpace(keyStr))
                    {
                        keyPresent = true;
                    }
                }
                catch { }

                var hasStableRequestId = !string.IsNullOrWhiteSpace(ctx?.RequestId);
                // A non-empty ctx?.RequestId already implies ctx is not null, so the last clause
                // always holds there. A key is therefore generated exactly when it is absent and
                // the context carries a request id.
                var shouldGenerateKey = !keyPresent
                                        && hasStableRequestId
                                        && (string.Equals(applyMode, "create", StringComparison.OrdinalIgnoreCase)
                                            || ctx is not null
                                            || !string.IsNullOrWhiteSpace(contextJsonText));

                if (shouldGenerateKey)
                {
                    // A missing or non-string name leaves nameStr null, and GenerateStrategyKey
                    // then uses "strategy".
                    string? nameStr = null;
                    try
                    {
                        if (strategyObj["name"] is JsonValue nameVal)
                            nameVal.TryGetValue<string>(out nameStr);
                    }
                    catch { }

                    // GenerateStrategyKey throws InvalidOperationException when the request id has
                    // no letters or digits. Nothing in this class catches it.
                    strategyObj["key"] = GenerateStrategyKey(nameStr, ctx?.RequestId);
                }
            }

            // The parser receives this re-serialized text, not the caller's original formatting.
            return rootObj.ToJsonString(new JsonSerializerOptions { WriteIndented = false });
        }

        /// <summary>
        /// Builds name_requestid from the lowercased name reduced to a-z, 0-9 and underscores, and
        /// the request id reduced to letters and digits. For example, " My Iron-Condor " with
        /// "req-42" gives "my_iron_condor_req42".
        /// </summary>
        private static string GenerateStrategyKey(string? name, string? requestId)
        {
            // Deterministic identity source (required for idempotent strategy creation).
            var baseName = string.IsNullOrWhiteSpace(name) ? "strategy" : name.Trim().ToLowerInvariant();
            // Non-ASCII letters such as 'ä' also become '_'. A name made only of such characters
            // trims to empty and falls back to "strategy".
            var chars = baseName.Select(c => (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') ? c : '_').ToArray();
            var cleanName = new string(chars).Trim('_');
            if (string.IsNullOrWhiteSpace(cleanName)) cleanName = "strategy";

            if (string.IsNullOrWhiteSpace(requestId))
            {
                throw new InvalidOperationException("Cannot generate strategy.key without a stable request_id (idempotency).");
            }

            var rid = requestId.Trim();
            // Keep the key filesystem/DB safe.
            rid = new string(rid.Where(char.IsLetterOrDigit).ToArray());
            if (string.IsNullOrWhiteSpace(rid))
            {
                throw new InvalidOperationException("Cannot generate strategy.key because request_id contains no alphanumeric characters.");
            }

            return cleanName + "_" + rid;
        }

        /// <summary>
        /// A spec sent as a JSON string is unwrapped to its content, so it is parsed the same as an
        /// object argument.
        /// </summary>
        private static string NormalizeJsonArgument(JsonElement element)
        {
            if (element.ValueKind == JsonValueKind.String)
            {
                return element.GetString() ?? string.Empty;
            }

            if (element.ValueKind == JsonValueKind.Object || element.ValueKind == JsonValueKind.Array)
            {
                return element.GetRawText();
            }

            return string.Empty;
        }

        // ----------------------------
        // export_strategy_spec
        // ----------------------------
        [McpServerTool(Name = "export_strategy_spec"), Description(@"Exportiert eine bestehende Strategie als Spec-JSON (version 1) für Roundtrip mit apply_strategy_spec.

Falls Entities noch keinen Key haben (alte Strategien), werden stabile Fallback-Keys generiert und im Key-Map gespeichert:
- strategy_<id>
- leg_group_<id>
- leg_<id>
- indicator_<id>
- trigger_<id>")]
        public async Task<string> ExportStrategySpec(
            [Description("ID der Strategie")] long strategy_id)
        {
            // The id is passed straight to the export service without any check here.
            return await _exportService.ExportAsync(strategy_id);
        }
    }
}
