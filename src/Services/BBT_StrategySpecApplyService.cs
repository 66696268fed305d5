/*
 * Writes a strategy spec into the database in one pass. ApplyAsync first runs the spec through the
 * dry run (canonicalize, preflight, auto-repair) and returns its errors unchanged or wrapped; only
 * the repaired spec text is reparsed and handed to an ApplyRun. ApplyRun loads the rows stored
 * under the strategy's spec key and works out which of them would be deleted, refusing before any
 * write when deletes are not allowed. It then upserts in a fixed order: strategy, leg groups, legs
 * in dependency order, indicators, triggers, and only then runs the deletions. Later steps read
 * the id map and key maps filled by earlier ones, and writes made before an ApplyException are
 * reported in the error's counts rather than undone here.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using DalvaRia.Specs;
using DalvaRia.Specs.Validation;
using DalvaRia.Tools;
using Microsoft.Extensions.Logging;

namespace DalvaRia.Services;

/// <summary>
/// apply_strategy_spec: writes a spec v1 through the single-entity tools, idempotent over the keys
/// (spec_key columns). A leg group, leg, indicator or trigger of the spec is described by its
/// fields, an absent field meaning the tool's default; the strategy's settings change only where
/// the spec names them (as update_strategy). merge adds and updates; desired_state and the
/// delete_* options also remove what the spec does not name, and only when the context allows
/// deletes.
/// </summary>
public class BBT_StrategySpecApplyService
{
    /// <summary>The entity kinds: spec array (and id_map name) and spec_key kind.</summary>
    internal static readonly (string Spec, string Kind)[] Kinds =
    {
        ("leg_groups", "leg_group"), ("legs", "leg"), ("indicators", "indicator"), ("triggers", "trigger")
    };

    /// <summary>Strategy settings the strategy tools do not take; kept in config_json under their spec names.</summary>
    internal static readonly string[] ExtraStrategySettings =
    {
        "margin_value", "scale_contracts_based_on_current_capital", "capital_scaling_mode", "carry_forward_unused_entry_slot_budget", "require_exit"
    };

    private readonly BBT_DatabaseService _db;
    private readonly BBT_StrategySpecPreflightValidator _validator;
    private readonly BBT_StrategySpecParser _parser;
    private readonly ILogger<BBT_StrategySpecApplyService> _logger;

    public BBT_StrategySpecApplyService(BBT_DatabaseService db, BBT_StrategySpecPreflightValidator validator, BBT_StrategySpecParser parser, ILogger<BBT_StrategySpecApplyService> logger)
    {
        _db = db;
        _validator = validator;
        _parser = parser;
        _logger = logger;
    }

    /// <summary>
    /// Gates the write on the dry run's JSON: an outer ok of false is returned verbatim, an inner
    /// data.ok of false becomes an error with details, warnings and the repair log, and only a spec
    /// that passes both is written.
    /// </summary>
    public async Task<string> ApplyAsync(BBT_StrategySpec spec, BBT_ApplyContext? ctx)
    {
        // Canonicalize -> preflight -> auto-repair, run by the dry run itself.
        var dryRun = JsonDocument.Parse(new BBT_SpecDebugTools(_parser, _validator)
            .DryRunApplyStrategySpec(spec.RootRaw.GetRawText(), include_specs: true)).RootElement.Clone();
        if (!dryRun.GetProperty("ok").GetBoolean())
        {
            return dryRun.GetRawText();
        }

        var check = dryRun.GetProperty("data");
        // Warnings are gathered before the inner check so they appear in every result; the same
        // list is handed to ApplyRun, which appends its own.
        var warnings = check.GetProperty("warnings").EnumerateArray().Select(w => w.GetString()!).ToList();
        if (!check.GetProperty("ok").GetBoolean())
        {
            return BBT_ToolResult.Error(check.GetProperty("errorCode").GetString()!, check.GetProperty("errorMessage").GetString()!, new
            {
                errorDetails = check.GetProperty("errorDetails"),
                warnings,
                autoRepairLog = check.GetProperty("autoRepairLog")
            });
        }

        // The repaired JSON, not the caller's original spec, is what gets written; the parse
        // outcome itself is not checked here.
        _parser.TryParseV1(check.GetProperty("repairedSpecJson").GetString()!, out var ready, out _, out _, out _);
        // Created outside the try so the catch can still report the id map and counts of whatever
        // was written before the failure.
        var run = new ApplyRun(_db, ready!, ctx, warnings);
        try
        {
            await run.ExecuteAsync();
            _logger.LogInformation("apply_strategy_spec: strategy {StrategyId} created {Created} updated {Updated} deleted {Deleted}",
                run.StrategyId, run.Created.Values.Sum(), run.Updated.Values.Sum(), run.Deleted.Values.Sum());
            return BBT_ToolResult.Ok("strategy_spec_apply", run.StrategyId, ready!.Strategy.Name, data: new
            {
                strategy_id = run.StrategyId,
                apply_mode = run.ApplyMode,
                id_map = run.IdMap,
                created = run.Created,
                updated = run.Updated,
                deleted = run.Deleted,
                canonicalization_log = check.GetProperty("canonicalizationLog"),
                auto_repair_log = check.GetProperty("autoRepairLog")
            }, warnings: warnings);
        }
        catch (ApplyException ex)
        {
            // The error carries id_map and the counts so far, because rows written before the
            // failing step stay written.
            return BBT_ToolResult.Error(ex.Code, ex.Message, new
            {
                details = ex.Details,
                id_map = run.IdMap,
                created = run.Created,
                updated = run.Updated,
                deleted = run.Deleted,
                warnings
            });
        }
    }

    /// <summary>
    /// Carries a tool-style error code and optional details; ApplyRun throws it to stop the apply,
    /// and ApplyAsync turns it into an error result, while any other exception propagates out of
    /// ApplyAsync.
    /// </summary>
    private sealed class ApplyException : Exception
    {
        public ApplyException(string code, string message, object? details) : base(message)
        {
            Code = code;
            Details = details;
        }

        public string Code { get; }
        public object? Details { get; }
    }

    /// <summary>One apply: the strategy's current rows, the id map and the counts.</summary>
    private sealed class ApplyRun
    {
        private readonly BBT_DatabaseService _db;
        private readonly BBT_StrategySpec _spec;
        private readonly BBT_ApplyContext? _ctx;
        private readonly List<string> _warnings;

        private readonly BBT_StrategyTools _strategyTools;
        private readonly BBT_LegGroupTools _groupTools;
        private readonly BBT_LegTools _legTools;
        /// <summary>
        /// A second leg tool instance with BuildOnly set, used only to get the values a create
        /// would produce so they can be compared with an existing row.
        /// </summary>
        private readonly BBT_LegTools _legBuilder;
        private readonly BBT_TriggerTools _triggerTools;
        /// <summary>
        /// Build-only counterpart for indicators and triggers; after each build call the code reads
        /// BuiltRow from this instance.
        /// </summary>
        private readonly BBT_TriggerTools _triggerBuilder;

        // Current rows of the strategy (none for a new one) and their keys: kind -> id -> key.
        private readonly Dictionary<long, LegGroupInfo> _groups = new();
        private readonly Dictionary<long, LegInfo> _legs = new();
        private readonly Dictionary<long, IndicatorInfo> _indicators = new();
        private readonly Dictionary<long, TriggerInfo> _triggers = new();
        /// <summary>
        /// Spec keys per kind (leg_group, leg, indicator, trigger); a row without a spec_key maps
        /// to null. The map is updated as rows are created or re-created so that later TryFind
        /// calls see them.
        /// </summary>
        private readonly Dictionary<string, Dictionary<long, string?>> _keys = new();

        /// <summary>
        /// Backtest dates read back from the stored config after the strategy upsert; triggers
        /// without dates fall back to them, which is why the strategy is written before any
        /// trigger.
        /// </summary>
        private string? _backtestStart;
        private string? _backtestEnd;

        public ApplyRun(BBT_DatabaseService db, BBT_StrategySpec spec, BBT_ApplyContext? ctx, List<string> warnings)
        {
            _db = db;
            _spec = spec;
            _ctx = ctx;
            _warnings = warnings;
            _strategyTools = new BBT_StrategyTools(db);
            _groupTools = new BBT_LegGroupTools(db);
            _legTools = new BBT_LegTools(db);
            _legBuilder = new BBT_LegTools(db) { BuildOnly = true };
            _triggerTools = new BBT_TriggerTools(db);
            _triggerBuilder = new BBT_TriggerTools(db) { BuildOnly = true };
            // A blank apply_mode means merge; FindDeletions only treats the exact text
            // "desired_state" specially, so any other value acts like merge there.
            ApplyMode = string.IsNullOrWhiteSpace(spec.ApplyMode) ? "merge" : spec.ApplyMode.Trim();
            IdMap["strategy"] = new();
            // Every count starts at zero so increments and the Sum calls in ApplyAsync work and
            // every kind appears in the result; the strategy has no Deleted entry.
            Created["strategy"] = Updated["strategy"] = 0;
            foreach (var (name, kind) in Kinds)
            {
                IdMap[name] = new();
                Created[name] = Updated[name] = Deleted[name] = 0;
                _keys[kind] = new();
            }
        }

        public long? StrategyId { get; private set; }
        public string ApplyMode { get; }
        public Dictionary<string, Dictionary<string, long>> IdMap { get; } = new();
        public Dictionary<string, int> Created { get; } = new();
        public Dictionary<string, int> Updated { get; } = new();
        public Dictionary<string, int> Deleted { get; } = new();

        public async Task ExecuteAsync()
        {
            // The strategy is looked up only by its key, so a spec without strategy.key always
            // creates a new strategy.
            if (!string.IsNullOrWhiteSpace(_spec.Strategy.Key))
            {
                StrategyId = await _db.FindStrategyIdBySpecKeyAsync(_spec.Strategy.Key);
            }
            if (StrategyId is long existingId)
            {
                await LoadAsync(existingId);
            }

            // Computed from the rows loaded before any write, so rows created during this run are
            // never in the deletion lists.
            var doomed = FindDeletions();
            // A null context counts as not allowing deletes. The check runs before any write, and
            // would_delete names each row by its key, or as "id N" when it has none.
            if (doomed.Values.Any(ids => ids.Count > 0) && _ctx?.AllowDeletes != true)
            {
                throw new ApplyException("DELETES_NOT_ALLOWED",
                    $"Die Spec (apply_mode '{ApplyMode}' bzw. delete_*) würde {doomed.Values.Sum(ids => ids.Count)} Entities löschen, "
                    + "aber Löschen ist für diesen Request nicht erlaubt (Header X-BBT-Allow-Deletes: 1). Nichts wurde geändert.",
                    new { would_delete = doomed.ToDictionary(d => d.Key, d => d.Value.Select(id => _keys[KindOf(d.Key)][id] ?? $"id {id}").ToList()) });
            }

            // Order matters: legs look up group ids in IdMap, and triggers need indicator ids and
            // the backtest dates set by the strategy upsert.
            var strategyId = await UpsertStrategyAsync();
            foreach (var group in _spec.LegGroups)
            {
                await UpsertLegGroupAsync(strategyId, group);
            }
            await UpsertLegsAsync();
            foreach (var indicator in _spec.Indicators)
            {
                await UpsertIndicatorAsync(strategyId, indicator);
            }
            foreach (var trigger in _spec.Triggers)
            {
                await UpsertTriggerAsync(trigger);
            }

            // Triggers before their indicators and legs before their groups, so each removal is counted once.
            foreach (var name in new[] { "triggers", "indicators", "legs", "leg_groups" })
            {
                // Every kind has an entry here, because FindDeletions builds the dictionary over
                // all of Kinds.
                foreach (var id in doomed[name])
                {
                    var removed = name switch
                    {
                        "triggers" => await _db.DeleteTriggerAsync(id),
                        "indicators" => await _db.DeleteIndicatorAsync(id),
                        "legs" => await _db.DeleteLegAsync(id),
                        _ => await _db.DeleteLegGroupAsync(id)
                    };
                    // A delete call that returns false is not counted.
                    if (removed) Deleted[name]++;
                }
            }
        }

        /// <summary>
        /// Maps a spec array name to its spec_key kind, e.g. "legs" to "leg"; First throws for a
        /// name not in Kinds.
        /// </summary>
        private static string KindOf(string specName) => Kinds.First(k => k.Spec == specName).Kind;

        /// <summary>
        /// Replaces the empty key maps with the stored ones, then loads legs through their groups
        /// and triggers through their indicators, so only rows reachable from this strategy's
        /// groups and indicators land in the row maps.
        /// </summary>
        private async Task LoadAsync(long strategyId)
        {
            foreach (var (_, kind) in Kinds)
            {
                _keys[kind] = await _db.ListSpecKeysAsync(strategyId, kind);
            }
            foreach (var group in await _db.ListLegGroupsAsync(strategyId))
            {
                _groups[group.Id] = group;
                foreach (var leg in await _db.ListLegsAsync(group.Id))
                {
                    _legs[leg.Id] = leg;
                }
            }
            foreach (var indicator in await _db.ListIndicatorsAsync(strategyId))
            {
                _indicators[indicator.Id] = indicator;
                foreach (var trigger in await _db.ListTriggersAsync(indicator.Id))
                {
                    _triggers[trigger.Id] = trigger;
                }
            }
        }

        /// <summary>The current rows the spec removes: per kind, those whose key the spec does not name.</summary>
        private Dictionary<string, List<long>> FindDeletions()
        {
            // Example: with desired_state and stored legs {5:"a", 6:"b", 7:null} and spec legs
            // keyed only "a", legs 6 and 7 are doomed. Under merge without delete_legs, none are.
            var desiredState = ApplyMode == "desired_state";
            var enabled = new Dictionary<string, bool>
            {
                ["leg_groups"] = desiredState || _spec.DeleteLegGroups,
                ["legs"] = desiredState || _spec.DeleteLegs,
                ["indicators"] = desiredState || _spec.DeleteIndicators,
                ["triggers"] = desiredState || _spec.DeleteTriggers
            };
            var specKeys = new Dictionary<string, HashSet<string?>>
            {
                ["leg_groups"] = _spec.LegGroups.Select(e => e.Key).ToHashSet(),
                ["legs"] = _spec.Legs.Select(e => e.Key).ToHashSet(),
                ["indicators"] = _spec.Indicators.Select(e => e.Key).ToHashSet(),
                ["triggers"] = _spec.Triggers.Select(e => e.Key).ToHashSet()
            };
            // A stored row with a null key is always doomed once deletion for its kind is enabled,
            // because no spec entry can match it.
            return Kinds.ToDictionary(k => k.Spec, k => !enabled[k.Spec]
                ? new List<long>()
                : _keys[k.Kind].Where(e => e.Value == null || !specKeys[k.Spec].Contains(e.Value)).Select(e => e.Key).ToList());
        }

        private bool TryFind(string kind, string? key, out long id)
        {
            // FirstOrDefault yields a default pair with Key 0 when nothing matches, so id 0 means
            // not found; a null key never matches.
            id = _keys[kind].FirstOrDefault(e => e.Value != null && e.Value == key).Key;
            return id != 0;
        }

        /// <summary>
        /// Awaits the create call, takes the new id from its result, and stores the spec key both
        /// in the database and in _keys so later lookups in this run find the row; Created is
        /// incremented only after all of that succeeds.
        /// </summary>
        private async Task<long> CreatedAsync(string name, string path, string key, Task<string> toolCall)
        {
            var id = Check(await toolCall, path).GetProperty("id").GetInt64();
            await _db.SetSpecKeyAsync(KindOf(name), id, key);
            _keys[KindOf(name)][id] = key;
            Created[name]++;
            return id;
        }

        /// <summary>The tool result when ok; otherwise the apply stops with the tool's error.</summary>
        private static JsonElement Check(string toolResult, string path)
        {
            // Clone detaches the element from the JsonDocument so it can be returned. On failure
            // the message is prefixed with the spec path, e.g. "legs[2]: ...", and the tool's
            // data, if any, becomes the details.
            var root = JsonDocument.Parse(toolResult).RootElement.Clone();
            if (root.GetProperty("ok").GetBoolean())
            {
                return root;
            }
            var error = root.GetProperty("error");
            throw new ApplyException(error.GetProperty("code").GetString()!, $"{path}: {error.GetProperty("message").GetString()}",
                root.TryGetProperty("data", out var data) ? data : null);
        }

        private async Task<long> UpsertStrategyAsync()
        {
            var s = _spec.Strategy;
            var symbol = s.Symbol?.Trim();
            // The settings the strategy tools take, by their config_json name, where the spec names them.
            var toolSettings = new (string Config, JsonNode? Value)[]
            {
                ("backtestStartDate", JsonValue.Create(s.BacktestStartDate?.Trim())),
                ("backtestEndDate", JsonValue.Create(s.BacktestEndDate?.Trim())),
                ("trade_fee", JsonValue.Create(s.TradeFee)),
                ("use_margin", JsonValue.Create(s.UseMargin)),
                ("record_timeseries", JsonValue.Create(s.RecordTimeseries))
            }.Where(v => v.Value != null).ToList();

            long id;
            if (StrategyId is not long existingId)
            {
                // New strategies take defaults for unnamed settings: name "", trade fee 1.5,
                // use_margin false, record_timeseries true.
                id = Check(await _strategyTools.CreateStrategy(s.Name ?? "", symbol, s.BacktestStartDate, s.BacktestEndDate, s.TradeFee ?? 1.5m,
                    s.UseMargin ?? false, s.MarginValue, s.RecordTimeseries ?? true), "strategy").GetProperty("id").GetInt64();
                var key = s.Key;
                if (string.IsNullOrWhiteSpace(key))
                {
                    // A keyless new strategy gets "strategy_{id}", e.g. id 42 gives "strategy_42".
                    // A later apply finds it only if that key is given.
                    key = $"strategy_{id}";
                    _warnings.Add($"strategy.key fehlt; die Strategie hat den Key '{key}' bekommen (für spätere Applies angeben).");
                }
                await _db.SetSpecKeyAsync("strategy", id, key);
                StrategyId = id;
                Created["strategy"]++;
                await SetExtraSettingsAsync(id);
            }
            else
            {
                id = existingId;
                var current = (await _db.GetStrategyByIdAsync(id))!;
                var config = ParseObject(current.ConfigJson);
                // The symbol is compared upper-cased against the stored OptionSymbol, so "spy"
                // against "SPY" is no change; a config entry that is missing from the stored
                // config but named by the spec counts as changed.
                var changed = (s.Name != null && s.Name != current.Name)
                              || (symbol != null && symbol.ToUpper() != current.OptionSymbol)
                              || toolSettings.Any(v => !JsonNode.DeepEquals(config[v.Config], v.Value));
                if (changed)
                {
                    Check(await _strategyTools.UpdateStrategy(id, s.Name, symbol, s.BacktestStartDate, s.BacktestEndDate, s.TradeFee, s.UseMargin,
                        s.RecordTimeseries), "strategy");
                }
                // SetExtraSettingsAsync comes first in the condition so it always runs; with
                // changed first, a true value would short-circuit and skip it.
                if (await SetExtraSettingsAsync(id) || changed)
                {
                    Updated["strategy"]++;
                }
            }

            // The id map entry uses the stored key, so a keyless new strategy appears under its
            // generated key.
            IdMap["strategy"][(await _db.ListSpecKeysAsync(id, "strategy"))[id]!] = id;
            // Reread after all writes. A date is only taken when the stored value is a JSON
            // string; otherwise it stays null.
            var stored = ParseObject((await _db.GetStrategyByIdAsync(id))!.ConfigJson);
            _backtestStart = stored["backtestStartDate"] is JsonValue start && start.TryGetValue<string>(out var startText) ? startText : null;
            _backtestEnd = stored["backtestEndDate"] is JsonValue end && end.TryGetValue<string>(out var endText) ? endText : null;
            return id;
        }

        /// <summary>Writes the extra settings the spec names into config_json; true when that changed it.</summary>
        private async Task<bool> SetExtraSettingsAsync(long strategyId)
        {
            // Reads the stored config fresh rather than reusing the copy taken before
            // UpdateStrategy. Each named setting's raw spec JSON is compared by content, and the
            // whole config is written once if any setting differs.
            var config = ParseObject((await _db.GetStrategyByIdAsync(strategyId))!.ConfigJson);
            var changed = false;
            foreach (var field in ExtraStrategySettings.Where(_spec.Strategy.Has))
            {
                var value = JsonNode.Parse(_spec.Strategy.Raw.GetProperty(field).GetRawText());
                if (!JsonNode.DeepEquals(config[field], value))
                {
                    config[field] = value;
                    changed = true;
                }
            }
            if (changed)
            {
                await _db.UpdateStrategyAsync(strategyId, configJson: config.ToJsonString());
            }
            return changed;
        }

        private async Task UpsertLegGroupAsync(long strategyId, BBT_SpecLegGroup g)
        {
            var path = $"leg_groups[{g.Index}]";
            // These defaults are also used for comparison, so an absent field that equals its
            // default is not seen as a change.
            var quantity = g.Quantity ?? 1;
            var contractsFactor = g.ContractsFactor ?? 1;
            var stopLossUseHigh = g.StopLossUseHigh ?? false;
            var earlyExitMs = g.EarlyExitMs;
            // early_exit_ms wins over early_exit_time. Example: "15:45" gives 15·3,600,000 +
            // 45·60,000 = 56,700,000 ms; text that does not parse stops the apply.
            if (earlyExitMs == null && g.EarlyExitTime != null)
            {
                if (!TimeOnly.TryParse(g.EarlyExitTime, CultureInfo.InvariantCulture, out var time))
                {
                    throw new ApplyException("VALIDATION_ERROR", $"{path}.early_exit_time muss HH:mm sein.", new { early_exit_time = g.EarlyExitTime });
                }
                earlyExitMs = (int)time.ToTimeSpan().TotalMilliseconds;
            }
            var dslExit = g.DslExitJson?.GetRawText();

            if (!TryFind("leg_group", g.Key, out var id))
            {
                id = await CreatedAsync("leg_groups", path, g.Key!, _groupTools.CreateLegGroup(strategyId, g.Name!, quantity, contractsFactor,
                    g.MinDteDays, g.MaxDteDays, g.StopLossPct, g.TakeProfitPct, stopLossUseHigh, earlyExitMs, g.Slippage));
                if (dslExit != null)
                {
                    // create_leg_group takes no exit DSL; update_leg_group stores it.
                    await _db.UpdateLegGroupAsync(id, null, null, null, null, null, null, null, null, null, null, dslExit,
                        false, false, false, false, false, false, false, false);
                }
            }
            else
            {
                var cur = _groups[id];
                // The exit DSL is compared by JSON content through SameJson, not by its text.
                var same = cur.Name == g.Name && cur.Quantity == quantity && cur.ContractsFactor == contractsFactor
                           && cur.MinDteDays == g.MinDteDays && cur.MaxDteDays == g.MaxDteDays
                           && cur.StopLossPct == g.StopLossPct && cur.TakeProfitPct == g.TakeProfitPct
                           && cur.StopLossUseHigh == stopLossUseHigh && cur.EarlyExitMs == earlyExitMs && cur.Slippage == g.Slippage
                           && SameJson(cur.DslExitJson, dslExit);
                if (!same)
                {
                    // Each trailing boolean is true exactly when the matching optional value is
                    // null, except the fifth, which is always false because stopLossUseHigh is
                    // never null here.
                    await _db.UpdateLegGroupAsync(id, g.Name, quantity, contractsFactor, g.MinDteDays, g.MaxDteDays, g.StopLossPct, g.TakeProfitPct,
                        stopLossUseHigh, earlyExitMs, g.Slippage, dslExit,
                        g.MinDteDays == null, g.MaxDteDays == null, g.StopLossPct == null, g.TakeProfitPct == null, false,
                        earlyExitMs == null, g.Slippage == null, dslExit == null);
                    Updated["leg_groups"]++;
                }
            }
            // Recorded for both new and existing groups, since UpsertLegAsync resolves group keys
            // only through IdMap.
            IdMap["leg_groups"][g.Key!] = id;
        }

        /// <summary>Legs in an order where each depend_leg_key is written before the leg that names it.</summary>
        private async Task UpsertLegsAsync()
        {
            // Writes legs in rounds: each round takes every leg whose depend_leg_key is absent or
            // already in IdMap. Example: A depends on B, B on nothing, so round one writes B and
            // round two writes A. A depend_leg_key that names no spec leg also leaves a round
            // empty and ends in the cycle error, after earlier rounds were already written.
            var pending = _spec.Legs.ToList();
            while (pending.Count > 0)
            {
                var ready = pending.Where(l => l.DependLegKey == null || IdMap["legs"].ContainsKey(l.DependLegKey)).ToList();
                if (ready.Count == 0)
                {
                    throw new ApplyException("SPEC_LEG_DEPENDENCY_CYCLE", "depend_leg_key der Legs bildet einen Zyklus.",
                        new { legs = pending.Select(l => l.Key).ToList() });
                }
                foreach (var leg in ready)
                {
                    await UpsertLegAsync(leg);
                    pending.Remove(leg);
                }
            }
        }

        private async Task UpsertLegAsync(BBT_SpecLeg l)
        {
            var path = $"legs[{l.Index}]";
            var groupId = IdMap["leg_groups"][l.GroupKey!];
            long? dependLegId = l.DependLegKey == null ? null : IdMap["legs"][l.DependLegKey];
            var highestInRange = l.HighestInRange ?? true;
            var stopLossUseHigh = l.StopLossUseHigh ?? false;
            var dslExit = l.DslExitJson?.GetRawText();
            // One local function serves both the real create and the build-only call, so both
            // receive identical arguments.
            Task<string> CreateLeg(BBT_LegTools tools) => tools.CreateLeg(groupId, l.ExecutionType!, l.OptionType!, l.CriterionName!,
                l.CriterionValue1 ?? 0m, l.CriterionValue2 ?? 0m, highestInRange, dependLegId, l.StopLossPct, l.TakeProfitPct, stopLossUseHigh, l.Slippage);

            var found = TryFind("leg", l.Key, out var id);
            // A leg found under a different group is deleted and created again in the new group;
            // it keeps its spec key but gets a new id.
            var moved = found && _legs[id].GroupId != groupId;
            if (moved)
            {
                // A leg cannot change its group: it is written anew in the other one.
                await _db.DeleteLegAsync(id);
                // Dropping the old id keeps TryFind from returning the deleted row.
                _keys["leg"].Remove(id);
                _warnings.Add($"{path}: Leg '{l.Key}' wechselt die LegGroup und wurde dort neu angelegt.");
                found = false;
            }

            if (!found)
            {
                id = await CreatedAsync("legs", path, l.Key!, CreateLeg(_legTools));
                if (dslExit != null)
                {
                    // create_leg takes no exit DSL; update_leg stores it.
                    await _db.UpdateLegAsync(id, null, null, null, null, null, null, null, null, null, null, null, dslExit,
                        false, false, false, false, false, false);
                }
                // A moved leg counts as updated, not created.
                if (moved)
                {
                    Created["legs"]--;
                    Updated["legs"]++;
                }
            }
            else
            {
                // The values create_leg would store (sign rule of puts and calls), compared with the row.
                var built = Check(await CreateLeg(_legBuilder), path).GetProperty("data");
                var executionType = built.GetProperty("execution_type").GetString()!;
                var optionType = built.GetProperty("option_type").GetString()!;
                var criterion = built.GetProperty("criterion").GetString()!;
                var value1 = built.GetProperty("value1").GetDecimal();
                // A value2 that is not a number compares as 0, matching the 0 default passed to
                // the create call.
                var value2 = built.GetProperty("value2").ValueKind == JsonValueKind.Number ? built.GetProperty("value2").GetDecimal() : 0m;
                var cur = _legs[id];
                var same = cur.ExecutionType == executionType && cur.OptionType == optionType && cur.CriterionName == criterion
                           && cur.CriterionValue1 == value1 && cur.CriterionValue2 == value2 && cur.HighestInRange == highestInRange
                           && cur.DependLegId == dependLegId && cur.StopLossPct == l.StopLossPct && cur.TakeProfitPct == l.TakeProfitPct
                           && cur.StopLossUseHigh == stopLossUseHigh && cur.Slippage == l.Slippage && SameJson(cur.DslExitJson, dslExit);
                if (!same)
                {
                    // As for groups, each trailing boolean is true exactly when its optional value
                    // is null, except the fourth, which is always false because stopLossUseHigh is
                    // never null here.
                    await _db.UpdateLegAsync(id, executionType, optionType, criterion, value1, value2, highestInRange, dependLegId,
                        l.StopLossPct, l.TakeProfitPct, stopLossUseHigh, l.Slippage, dslExit,
                        dependLegId == null, l.StopLossPct == null, l.TakeProfitPct == null, false, l.Slippage == null, dslExit == null);
                    Updated["legs"]++;
                }
            }
            IdMap["legs"][l.Key!] = id;
        }

        private async Task UpsertIndicatorAsync(long strategyId, BBT_SpecIndicator i)
        {
            var path = $"indicators[{i.Index}]";
            // Accuracy defaults to 60000 ms. A kind of "dsl", ignoring case and spaces, builds a
            // DSL indicator; every other kind builds a data indicator.
            var accuracyMs = i.AccuracyMs ?? 60000;
            Task<string> CreateIndicator(BBT_TriggerTools tools) => i.Kind!.Trim().ToLowerInvariant() == "dsl"
                ? tools.CreateDslIndicator(strategyId, i.Name!, i.DslJson!.Value.GetRawText(), accuracyMs)
                : tools.CreateDataIndicator(strategyId, i.Name!, i.DataSource!, i.EmaField, i.SmaField, i.EventTypId, accuracyMs);

            if (!TryFind("indicator", i.Key, out var id))
            {
                id = await CreatedAsync("indicators", path, i.Key!, CreateIndicator(_triggerTools));
            }
            else
            {
                Check(await CreateIndicator(_triggerBuilder), path);
                // BuiltRow is read right after this instance's build call, before any other build
                // call is made on it.
                var (type, indicatorType, configJson) = _triggerBuilder.BuiltRow;
                var cur = _indicators[id];
                var changed = false;
                // Name and accuracy are updated apart from the definition; Updated rises at most
                // once per indicator, and only if a database update reports a change.
                if (cur.Name != i.Name || cur.AccuracyMs != accuracyMs)
                {
                    changed = await _db.UpdateIndicatorAsync(id, i.Name, accuracyMs);
                }
                if (cur.Type != type || cur.IndicatorType != indicatorType || cur.ConfigJson != configJson)
                {
                    // The update call comes before "|| changed" so it always runs once the
                    // definition differs.
                    changed = await _db.UpdateIndicatorDefinitionAsync(id, type, indicatorType!, configJson) || changed;
                }
                if (changed) Updated["indicators"]++;
            }
            IdMap["indicators"][i.Key!] = id;
        }

        private async Task UpsertTriggerAsync(BBT_SpecTrigger t)
        {
            var path = $"triggers[{t.Index}]";
            var indicatorId = IdMap["indicators"][t.IndicatorKey!];
            // A trigger without a name is named after its key.
            var name = string.IsNullOrWhiteSpace(t.Name) ? t.Key! : t.Name;

            var found = TryFind("trigger", t.Key, out var id);
            // As with legs, a trigger on another indicator is deleted and created again, keeping
            // its key under a new id, and it is counted as updated rather than created.
            var moved = found && _triggers[id].IndicatorId != indicatorId;
            if (moved)
            {
                // A trigger cannot change its indicator: it is written anew on the other one.
                await _db.DeleteTriggerAsync(id);
                _keys["trigger"].Remove(id);
                _warnings.Add($"{path}: Trigger '{t.Key}' wechselt den Indikator und wurde dort neu angelegt.");
                found = false;
            }

            if (!found)
            {
                id = await CreatedAsync("triggers", path, t.Key!, CreateTrigger(_triggerTools, t, indicatorId, name));
                if (moved)
                {
                    Created["triggers"]--;
                    Updated["triggers"]++;
                }
            }
            else
            {
                Check(await CreateTrigger(_triggerBuilder, t, indicatorId, name), path);
                var triggerJson = _triggerBuilder.BuiltRow.Json;
                var cur = _triggers[id];
                // Both the name and the trigger JSON built from the spec are compared by text with
                // the stored row.
                if (cur.TriggerName != name || cur.TriggerJson != triggerJson)
                {
                    await _db.UpdateTriggerAsync(id, name, triggerJson);
                    Updated["triggers"]++;
                }
            }
            IdMap["triggers"][t.Key!] = id;
        }

        /// <summary>The create tool of the trigger's type with the spec's fields (absent: the tool's defaults).</summary>
        private Task<string> CreateTrigger(BBT_TriggerTools tools, BBT_SpecTrigger t, long indicatorId, string name)
        {
            // The type is matched after trimming and lowercasing; "schedule" with schedule
            // "every_minute" takes the every-minute tool, and any unmatched type falls through to
            // the interval trigger.
            var type = t.Type!.Trim().ToLowerInvariant();
            var everyMinute = type == "schedule" && string.Equals(t.Schedule?.Trim(), "every_minute", StringComparison.OrdinalIgnoreCase);
            var times = string.Join(",", t.TimesOfDay ?? Array.Empty<string>());
            // floating_max_duration_ms is taken in whole minutes, rounded up.
            var floatingMinutes = t.FloatingMaxDurationMinutes ?? ((t.FloatingMaxDurationMs ?? 0) + 59999) / 60000;
            var floatingAttempts = t.FloatingMaxAttempts ?? 0;
            var attemptIntervalMs = t.FloatingAttemptIntervalMs ?? 60000;
            var allowedTimeSpanMs = t.AllowedTimeSpanMs ?? 0;

            if (everyMinute)
            {
                return tools.CreateEveryMinuteWhenTrueTrigger(indicatorId, name, t.MinGapMinutes ?? 0, t.MaxHitsPerDay ?? 0,
                    t.SessionStart ?? "09:30", t.SessionEnd ?? "16:00", t.FireType ?? 3);
            }
            // Fire type defaults to 3, except for condition triggers, which default to 1.
            // Condition triggers resolve their dependent indicator through IdMap, which works
            // because every spec indicator is written before any trigger.
            return type switch
            {
                // A weekday trigger without dates runs over the strategy's backtest period; without bitmask Mo-Fr.
                "weekday" or "schedule" => tools.CreateWeekdayTrigger(indicatorId, name, t.FromDate ?? _backtestStart!, t.ToDate ?? _backtestEnd!,
                    t.WeekdayBitmask ?? 62, times, t.FireType ?? 3, t.UseFloating, floatingMinutes, floatingAttempts, attemptIntervalMs,
                    t.UseClosest, allowedTimeSpanMs),
                "date_range" => tools.CreateDateRangeTrigger(indicatorId, name, t.FromDate ?? _backtestStart!, t.ToDate ?? _backtestEnd!, times,
                    t.FireType ?? 3, t.UseFloating, floatingMinutes, floatingAttempts, attemptIntervalMs, t.UseClosest, allowedTimeSpanMs),
                "simple" => tools.CreateSimpleTrigger(indicatorId, name, string.Join(",", t.Timestamps ?? Array.Empty<string>()),
                    t.FireType ?? 3, t.UseFloating, floatingMinutes, floatingAttempts, attemptIntervalMs, t.UseClosest, allowedTimeSpanMs),
                "condition" => tools.CreateConditionTrigger(indicatorId, IdMap["indicators"][t.DependentIndicatorKey!], t.Condition!.Trim(), name,
                    t.FireType ?? 1, t.CompareToValue, t.TargetValue, t.TargetValueUnit, t.IntervalMs ?? 0),
                _ => tools.CreateIntervalTrigger(indicatorId, name, t.IntervalMinutes ?? 0, t.MaxHitsPerDay ?? 0,
                    t.InnerTriggerType ?? "BBT_WeekDayTrigger", t.InnerTriggerJson?.GetRawText() ?? "{}", t.FireType ?? 3)
            };
        }

        private static JsonObject ParseObject(string? json)
        {
            try
            {
                // Blank text, JSON that is not an object, and invalid JSON all give an empty
                // object, so a config written back from this starts empty.
                return string.IsNullOrWhiteSpace(json) ? new JsonObject() : JsonNode.Parse(json) as JsonObject ?? new JsonObject();
            }
            catch (JsonException)
            {
                return new JsonObject();
            }
        }

        /// <summary>Two stored JSON texts (exit DSL) with the same content, or both absent.</summary>
        private static bool SameJson(string? a, string? b)
        {
            // Example: '{"a":1}' and '{ "a": 1 }' are equal; if either text fails to parse, the
            // texts are compared exactly.
            if (a == null || b == null) return a == b;
            try
            {
                return JsonNode.DeepEquals(JsonNode.Parse(a), JsonNode.Parse(b));
            }
            catch (JsonException)
            {
                return a == b;
            }
        }
    }
}
