/*
 * Describes the V1 strategy-spec contract as a single JSON document for clients to read before
 * building specs. The document is assembled from fixed literals. The one value taken from
 * elsewhere is the list of canonical leg criterion names from a catalog, so output changes only
 * when that catalog or this code changes. It covers required root and mutation fields, UI-required
 * fields, leg, indicator and trigger rules, and the weekday bitmask. No I/O or validation happens
 * here.
 */
using System;
using System.ComponentModel;
using System.Text.Json;
using System.Threading.Tasks;
using ModelContextProtocol.Server;
using DalvaRia.Specs;

namespace DalvaRia.Tools
{
    /// <summary>
    /// MCP Tools für Strategy Spec Schema/Constraints.
    /// </summary>
    [McpServerToolType]
    public sealed class BBT_StrategySpecSchemaTools
    {
        /// <summary>
        /// Returns an already completed task because the work is synchronous; the Task signature
        /// only fits the tool method shape.
        /// </summary>
        [McpServerTool(Name = "get_strategy_spec_schema")]
        [Description("Gibt das serverseitige Schema/Contract für apply_strategy_spec (Spec v1) zurück: Kernfelder, erlaubte Enums, Trigger-Contracts, Weekday-Bitmask Mapping, DSL Wrapper Format.")]
        public Task<string> GetStrategySpecSchema()
        {
            // Weekday bits follow the 0=Sunday numbering used elsewhere, so a day d has the value
            // 1 << d: Sunday 1, Monday 2, up to Saturday 64. The examples add up this way: Monday
            // through Wednesday is 2+4+8 = 14, Monday through Friday is 14+16+32 = 62, and all
            // seven days is 127. Stop loss and take profit are factors, so 1.5 means 150%. A DTE
            // range such as 5-8 maps to min 5 and max 8.
            var schema = new
            {
                schemaVersion = "1",
                required = new
                {
                    specRoot = new[] { "version", "strategy", "leg_groups", "legs", "indicators", "triggers" },
                    mutationOptions = new[] { "apply_mode", "delete_indicators", "delete_triggers", "delete_leg_groups", "delete_legs", "enterprise_policy" },
                    applyMode = new[] { "merge", "desired_state" }
                },
                required_ui = new
                {
                    strategy = new[] { "key", "name", "symbol" },
                    backtest = new[] { "backtest_start_date", "backtest_end_date", "trade_fee", "use_margin", "margin_value", "scale_contracts_based_on_current_capital", "capital_scaling_mode", "carry_forward_unused_entry_slot_budget", "record_timeseries", "require_exit" },
                    backtest_required = new { start = "backtest_start_date", end = "backtest_end_date" }
                },
                required_ui_entities = new
                {
                    legGroup = new[] { "key", "name" },
                    leg = new[] { "quantity", "contracts_factor", "min_dte_days", "max_dte_days", "stop_loss_pct", "take_profit_pct", "stop_loss_use_high", "slippage", "early_exit_time", "early_exit_ms", "dsl_exit_json" },
                    dte_semantics = new[]
                    {
                        "DTE: '5-8DTE' => min_dte_days=5, max_dte_days=8. 'exakt 5 DTE' => min=max=5.",
                        "StopLoss/TakeProfit: Faktor (1.5=150%), NICHT Prozentpunkte (150)."
                    }
                },
                leg = new
                {
                    required = new[] { "key", "group_key", "execution_type", "option_type", "criterion_name", "criterion_value1" },
                    executionTypes = new[] { "Buy", "Sell" },
                    optionTypes = new[] { "P", "C" },
                    criterionNames = BBT_LegCriterionNameCatalog.CanonicalNames,
                    optional = new[] { "name", "criterion_value2", "highest_in_range", "depend_leg_key", "stop_loss_pct", "take_profit_pct", "stop_loss_use_high", "slippage", "dsl_exit_json" },
                    notes = new[]
                    {
                        "WICHTIG: criterion_value1/criterion_value2 müssen echte JSON Numbers sein (z.B. -0.2), NICHT Strings (\"-0.2\").",
                        "Server-Canonicalizer kann numerische Strings oft reparieren, aber Clients/LLMs sollten Numbers senden.",
                        "criterion_name muss einer der oben gelisteten kanonischen Werte sein. Der Server normalisiert häufige Aliases (z.B. 'delta', 'premium', 'strike_offset_points'), aber unknown Werte werden hart abgelehnt (damit kein kaputter Name in die DB gelangt).",
                        "Hinweis: 'Percentage (OTM)' ist aktuell nicht implementiert und wird serverseitig abgelehnt."
                    }
                },
                indicator = new
                {
                    required = new[] { "key", "kind", "name" },
                    kinds = new[] { "data", "dsl" },
                    notes = new[]
                    {
                        "ENTERPRISE CONTRACT: Für neu anzulegende Indikatoren ist 'name' Pflicht. Der Server kann fehlende Namen deterministisch aus dem key ableiten, aber Clients sollten name immer senden."
                    },
                    data = new
                    {
                        required = new[] { "data_source" },
                        optional = new[] { "ema_field", "sma_field", "accuracy_ms" }
                    },
                    dsl = new
                    {
                        required = new[] { "dsl_json" },
                        dslJsonFormat = "{ dslSpec: { engineVersion:'1', outputType:'Decimal|Bool|Int', expression:{kind:'...'}, persistValuesToDatabase:true, session:{open:'09:30',close:'16:00'} } }",
                        outputTypes = new[] { "Decimal", "Bool", "Int" },
                        notSupported = new[] { "outputType='Float'", "Graph-Format (nodes/edges/root)", "debugValueSeries (nutze debugOutputs)" }
                    }
                },
                trigger = new
                {
                    required = new[] { "key", "type", "indicator_key" },
                    types = new[] { "weekday", "date_range", "simple", "condition", "schedule", "interval" },
                    weekdayBitmask = new
                    {
                        Montag = 2,
                        Dienstag = 4,
                        Mittwoch = 8,
                        Donnerstag = 16,
                        Freitag = 32,
                        Samstag = 64,
                        Sonntag = 1,
                        examples = new[] { "Mo-Mi = 14", "Mo-Fr = 62", "Alle = 127" }
                    },
                    notes = new[]
                    {
                        "Condition Trigger darf KEINE Schedule-Felder enthalten (from_date/to_date/times_of_day/weekday_bitmask/schedule/...).",
                        "Pro indicator_key ist genau EIN Schedule-Trigger erlaubt (sonst SPEC_MULTIPLE_SCHEDULE_TRIGGERS).",
                        "use_floating ist nur für punktuelle Zeitpläne sinnvoll (weekday/date_range/simple oder schedule='weekday_at_times')."
                    },
                    floating = new
                    {
                        fields = new[] { "use_floating", "floating_max_duration_minutes", "floating_max_duration_ms", "floating_max_attempts", "floating_attempt_interval_ms" },
                        defaults = new { floating_attempt_interval_ms = 60000 }
                    }
                }
            };

            // No naming policy is set, so member names appear exactly as written, for example
            // required_ui and Montag. The envelope here is built directly with just ok and data,
            // and WriteIndented produces multi-line, human-readable output.
            return Task.FromResult(JsonSerializer.Serialize(new { ok = true, data = schema }, new JsonSerializerOptions { WriteIndented = true }));
        }
    }
}
