/*
 * Simulates the strategy-spec apply pipeline in memory and reports what it would do, without
 * touching a database. The input is parsed as a V1 spec and passed through two canonicalizers in a
 * fixed order. After each rewrite the output is parsed again, and that reparsed spec replaces the
 * current one. The current spec is then preflight-validated, and a failing result gets up to two
 * auto-repair passes, each followed by a new parse and validation. The outcome is the final
 * preflight result, the deduplicated logs from both stages and, on request, the canonical and
 * repaired JSON.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using ModelContextProtocol.Server;
using DalvaRia.Specs;
using DalvaRia.Specs.Validation;

namespace DalvaRia.Tools
{
    /// <summary>
    /// Debug-Tools für Spec-Migration: Dry-Run ohne DB, um zu sehen was der Server macht:
    /// Parse -> Canonicalize -> Preflight -> AutoRepair.
    /// </summary>
    [McpServerToolType]
    public sealed class BBT_SpecDebugTools
    {
        private readonly BBT_StrategySpecParser _parser;
        private readonly BBT_StrategySpecPreflightValidator _validator;

        public BBT_SpecDebugTools(BBT_StrategySpecParser parser, BBT_StrategySpecPreflightValidator validator)
        {
            // Both collaborators are required; a missing one fails at construction rather than on
            // the first tool call.
            _parser = parser ?? throw new ArgumentNullException(nameof(parser));
            _validator = validator ?? throw new ArgumentNullException(nameof(validator));
        }

        [McpServerTool(Name = "dry_run_apply_strategy_spec")]
        [Description(
            "Dry-Run für apply_strategy_spec (ohne DB). Ideal um zu debuggen, warum der Server Canonicalization/AutoRepair macht.\r\n\r\n" +
            "Eingabe:\r\n" +
            "- spec_json: Spec JSON als String (kein Tool-Envelope), z.B. { \"version\":\"1\", ... }\r\n" +
            "- include_specs: Wenn true, liefert canonical_spec_json und repaired_spec_json (kann groß sein)."
        )]
        public string DryRunApplyStrategySpec(
            [Description("Spec JSON String (V1).")] string spec_json,
            [Description("Wenn true, return enthält canonical_spec_json / repaired_spec_json. Default: false.")] bool include_specs = false)
        {
            // Parser errors are passed through; generic code and message fallbacks apply only when
            // the parser left them null.
            if (!_parser.TryParseV1(spec_json, out var spec, out var errorCode, out var errorMessage, out var errorDetails))
            {
                return BBT_ToolResult.Error(
                    errorCode ?? "SPEC_PARSE_ERROR",
                    errorMessage ?? "Spec parse failed.",
                    errorDetails);
            }

            var canonicalizationLog = new List<string>();
            var autoRepairLog = new List<string>();

            // rawJson holds the text of the current spec and is refreshed after each canonicalizer
            // that changes something. The second canonicalizer and the canonicalSpecJson output
            // therefore both see the rewritten form.
            string rawJson = spec.RootRaw.GetRawText();

            // Canonicalization
            if (BBT_StrategySpecCanonicalizer.TryCanonicalizeRedundantGateIndicators(rawJson, out var gateCanonicalized, out var gateLog))
            {
                canonicalizationLog.AddRange(gateLog);
                // Reparsing checks that the rewrite is still a valid V1 spec and replaces spec. On
                // failure the whole dry run stops with SPEC_CANONICALIZE_FAILED instead of
                // continuing with the old spec.
                if (!_parser.TryParseV1(gateCanonicalized, out spec, out _, out _, out _))
                {
                    return BBT_ToolResult.Error("SPEC_CANONICALIZE_FAILED", "Canonicalizer produced invalid spec (gate).", null);
                }
                rawJson = spec.RootRaw.GetRawText();
            }

            // Works on the output of the gate canonicalizer, so the host rewrite always sees
            // gate-canonicalized JSON.
            if (BBT_StrategySpecCanonicalizer.TryCanonicalizeRedundantScheduleHosts(rawJson, out var hostCanonicalized, out var hostLog))
            {
                canonicalizationLog.AddRange(hostLog);
                if (!_parser.TryParseV1(hostCanonicalized, out spec, out _, out _, out _))
                {
                    return BBT_ToolResult.Error("SPEC_CANONICALIZE_FAILED", "Canonicalizer produced invalid spec (schedule host).", null);
                }
                rawJson = spec.RootRaw.GetRawText();
            }

            // Preflight
            var preflight = _validator.Validate(spec);

            // AutoRepair loop
            string? repairedJson = null;
            // Repair is attempted only when the preflight fails; a passing spec skips straight to
            // the result.
            if (!preflight.IsOk)
            {
                // There are at most two passes, and each one uses the spec and preflight from the
                // previous pass. For example, if pass 1 fixes one of two problems, pass 2 works on
                // the remaining failure. If that still fails, the final preflight is reported as
                // not ok.
                for (int pass = 1; pass <= 2; pass++)
                {
                    if (!BBT_StrategySpecAutoRepair.TryApplyFixSuggestions(spec, preflight, out var patched, out var passLog))
                    {
                        // If the repair step reports no applicable fixes, the loop ends and the
                        // current failing preflight stands.
                        break;
                    }

                    autoRepairLog.AddRange(passLog);

                    // A patch that does not parse is dropped. spec, preflight and repairedJson
                    // keep the values from the last good pass.
                    if (!_parser.TryParseV1(patched, out var patchedSpec, out _, out _, out _))
                    {
                        break;
                    }

                    spec = patchedSpec;
                    // rawJson is not updated here, so canonicalSpecJson stays the pre-repair
                    // canonical text while repairedJson holds the latest parsed patch.
                    repairedJson = patched;
                    preflight = _validator.Validate(spec);
                    if (preflight.IsOk)
                    {
                        break;
                    }
                }
            }

            // Distinct removes repeated log lines while keeping first-occurrence order.
            // repairedSpecJson falls back to the canonical text when no repair pass produced a
            // parseable patch.
            var data = new
            {
                ok = preflight.IsOk,
                errorCode = preflight.ErrorCode,
                errorMessage = preflight.ErrorMessage,
                errorDetails = preflight.ErrorDetails,
                warnings = preflight.Warnings,
                warningObjects = preflight.WarningObjects,
                canonicalizationLog = canonicalizationLog.Distinct().ToArray(),
                autoRepairLog = autoRepairLog.Distinct().ToArray(),
                canonicalSpecJson = include_specs ? rawJson : null,
                repairedSpecJson = include_specs ? (repairedJson ?? rawJson) : null
            };

            // The dry-run outcome goes in data, so a failing preflight still returns a successful
            // tool envelope with ok=false inside.
            return BBT_ToolResult.Ok("dry_run_apply_strategy_spec_result", data: data);
        }
    }
}
