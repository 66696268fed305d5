/*
 * Exposes strategy management as MCP tools that a client calls by name: list, create, update,
 * delete and show strategies. Each tool reads or writes through the injected BBT_DatabaseService
 * and returns a string built by BBT_ToolResult.Ok or BBT_ToolResult.Error, so validation and
 * lookup failures come back as coded results. Per-strategy settings live in one JSON text field.
 * CreateStrategy writes it, UpdateStrategy merges changes into it, and ShowStrategyDetails and
 * ListStrategies read it, so all of them rely on the same keys (backtestStartDate,
 * backtestEndDate, trade_fee, use_margin, margin_value, record_timeseries). ShowStrategyDetails
 * walks the strategy, then its leg groups and legs, then its indicators and triggers, and renders
 * them as a text report.
 */
using System.ComponentModel;
using System.Globalization;
using System.Text.Json;
using MySql.Data.MySqlClient;
using ModelContextProtocol.Server;
using DalvaRia.Services;

namespace DalvaRia.Tools;

/// <summary>
/// The McpServerToolType attribute lets the ModelContextProtocol server find this class and publish
/// each method tagged McpServerTool under the given Name, with the Description texts offered to the
/// client as tool and parameter help.
/// </summary>
[McpServerToolType]
public class BBT_StrategyTools
{
    /// <summary>
    /// Sole dependency, supplied by the constructor; every tool method performs its reads and
    /// writes through it.
    /// </summary>
    private readonly BBT_DatabaseService _db;

    public BBT_StrategyTools(BBT_DatabaseService db)
    {
        _db = db;
    }

    [McpServerTool(Name = "list_strategies")]
    [Description("Listet alle vorhandenen Backtest-Strategien auf. " +
                 "Zeigt ID, Name, Symbol, Settings-Status und Erstellungsdatum.")]
    public async Task<string> ListStrategies()
    {
        var strategies = await _db.ListStrategiesAsync();

        // The empty branch returns the same shape as the normal path: an object with a strategies
        // array, here of length zero.
        if (strategies.Count == 0)
        {
            return BBT_ToolResult.Ok("strategy_list", null, null, null, null, null, new { strategies = Array.Empty<object>() });
        }

        // has_settings is true for any non-empty config string, whether or not it parses as JSON,
        // and created_at keeps only the date part.
        var payload = strategies.Select(s => new
        {
            id = s.Id,
            name = s.Name,
            symbol = s.OptionSymbol,
            has_settings = !string.IsNullOrEmpty(s.ConfigJson),
            created_at = s.CreatedAt.ToString("yyyy-MM-dd")
        }).ToArray();

        return BBT_ToolResult.Ok("strategy_list", null, null, null, null, null, new { strategies = payload });
    }

    /// <summary>
    /// Fills defaults, validates the name and both dates, and serializes the settings into the
    /// config JSON before inserting the row. The new id from the database is echoed back with
    /// warnings and next steps, since the strategy has no legs or triggers yet.
    /// </summary>
    [McpServerTool(Name = "create_strategy")]
    [Description("Erstellt eine neue Backtest-Strategie. " +
                 "Nach dem Erstellen müssen LegGroups, Legs und Trigger hinzugefügt werden.\n\n" +
                 "ENTERPRISE:\n" +
                 "- backtest_start_date/backtest_end_date sind optional. Wenn nicht angegeben, werden Defaults verwendet.\n" +
                 "- symbol ist optional. Wenn nicht angegeben, wird 'SPXW' verwendet.")]
    public async Task<string> CreateStrategy(
        [Description("Name der Strategie, z.B. 'Daily Put Sell 10 Delta'")] string name,
        [Description("Options-Symbol, z.B. 'SPY', 'QQQ', 'SPXW' (optional, Default: SPXW)")] string? symbol = null,
        [Description("Backtest Startdatum im Format 'YYYY-MM-DD', z.B. '2022-07-01' (optional, Default: 2022-07-01)")] string? backtest_start_date = null,
        [Description("Backtest Enddatum im Format 'YYYY-MM-DD', z.B. '2023-01-01' (optional, Default: 2025-12-01)")] string? backtest_end_date = null,
        [Description("Handelsgebühr pro Trade in USD (Default: 1.5)")] decimal trade_fee = 1.5m,
        [Description("Ob Margin berechnet werden soll (Default: false)")] bool use_margin = false,
        [Description("Margin-Wert falls use_margin=true (optional)")] decimal? margin_value = null,
        [Description("Ob Zeitserien für Charts aufgezeichnet werden (Default: true)")] bool record_timeseries = true)
    {
        // ENTERPRISE: Apply defaults when optional parameters are null
        symbol = string.IsNullOrWhiteSpace(symbol) ? "SPXW" : symbol.Trim();
        // Defaults are applied before validation, so a blank or whitespace-only date counts as
        // missing and is replaced. A non-empty value is trimmed and must then pass the strict
        // format check below.
        backtest_start_date = string.IsNullOrWhiteSpace(backtest_start_date) ? "2022-07-01" : backtest_start_date.Trim();
        backtest_end_date = string.IsNullOrWhiteSpace(backtest_end_date) ? "2025-12-01" : backtest_end_date.Trim();

        if (string.IsNullOrWhiteSpace(name))
        {
            return BBT_ToolResult.Error("VALIDATION_ERROR", "Name darf nicht leer sein.");
        }

        if (string.IsNullOrWhiteSpace(symbol))
            return BBT_ToolResult.Error("VALIDATION_ERROR", "Symbol darf nicht leer sein.");

        // ENTERPRISE: Validate date formats
        if (!DateTime.TryParseExact(backtest_start_date, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var startDate))
        {
            // TryParseExact with "yyyy-MM-dd" and the invariant culture accepts only zero-padded
            // digits, so "2022-07-01" passes while "2022-7-1" or "01.07.2022" return this error.
            return BBT_ToolResult.Error(
                "VALIDATION_ERROR",
                "backtest_start_date muss im Format 'YYYY-MM-DD' sein.",
                new { backtest_start_date });
        }

        if (!DateTime.TryParseExact(backtest_end_date, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var endDate))
        {
            return BBT_ToolResult.Error(
                "VALIDATION_ERROR",
                "backtest_end_date muss im Format 'YYYY-MM-DD' sein.",
                new { backtest_end_date });
        }

        // ENTERPRISE: Ensure end date is after start date
        if (endDate <= startDate)
        {
            // Equal dates fail too: start "2023-01-01" and end "2023-01-01" give endDate <=
            // startDate, so a valid range must span at least one day.
            return BBT_ToolResult.Error(
                "VALIDATION_ERROR",
                "backtest_end_date muss nach backtest_start_date liegen.",
                new { backtest_start_date, backtest_end_date });
        }

        // Config-JSON erstellen
        // ENTERPRISE: Store dates as YYYY-MM-DD strings for proper EA deserialization
        var configJson = JsonSerializer.Serialize(new
        {
            backtestStartDate = backtest_start_date,
            backtestEndDate = backtest_end_date,
            trade_fee = trade_fee,
            use_margin = use_margin,
            margin_value = margin_value,
            record_timeseries = record_timeseries
        });

        // The dates go into the config as the validated input strings, not as the parsed DateTime
        // values, so the stored text is exactly the yyyy-MM-dd form the caller sent.
        var id = await _db.CreateStrategyAsync(name, symbol.ToUpper(), configJson);

        return BBT_ToolResult.Ok(
            "strategy",
            id,
            name,
            new
            {
                id,
                name,
                symbol = symbol.ToUpperInvariant(),
                backtest_start_date,
                backtest_end_date,
                trade_fee,
                use_margin,
                margin_value,
                record_timeseries
            },
            warnings: new[] { "Strategy is created but not run-ready until leg groups, legs, indicators and triggers exist." },
            nextSteps: new[]
            {
                "create_leg_group",
                "create_leg or quick_*",
                "create_data_indicator and/or create_dsl_indicator",
                "create_weekday_trigger and create_condition_trigger",
                "validate_strategy_readiness",
                "validate_strategy_semantics"
            });
    }

    [McpServerTool(Name = "delete_strategy")]
    [Description("Löscht eine Strategie komplett. " +
                 "ACHTUNG: Alle zugehörigen LegGroups, Legs, Indikatoren und Trigger werden ebenfalls gelöscht!")]
    public async Task<string> DeleteStrategy(
        [Description("ID der zu löschenden Strategie")] long strategy_id)
    {
        // A false result from the database service is reported as NOT_FOUND for this id.
        var deleted = await _db.DeleteStrategyAsync(strategy_id);

        if (deleted)
        {
            return BBT_ToolResult.Ok("strategy", strategy_id, data: new { deleted = true, strategy_id = strategy_id });
        }

        return BBT_ToolResult.Error("NOT_FOUND", $"Strategie mit ID {strategy_id} wurde nicht gefunden.", new { strategy_id = strategy_id });
    }

    /// <summary>
    /// Only non-null parameters change anything. Name and symbol go straight to the database
    /// service, while the date, fee, margin and timeseries settings are merged into the stored
    /// config JSON, so keys not set here, such as margin_value, keep their stored values.
    /// </summary>
    [McpServerTool(Name = "update_strategy")]
    [Description("Aktualisiert eine bestehende Strategie. " +
                 "Nur die angegebenen Felder werden geändert.\n\n" +
                 "BEISPIEL: Backtest-Zeitraum ändern\n" +
                 "→ update_strategy(strategy_id: 5, backtest_start_date: '2023-01-01', backtest_end_date: '2024-01-01')\n\n" +
                 "BEISPIEL: Name und Trade Fee ändern\n" +
                 "→ update_strategy(strategy_id: 5, name: 'Neue Strategie Name', trade_fee: 2.0)")]
    public async Task<string> UpdateStrategy(
        [Description("ID der zu aktualisierenden Strategie")] long strategy_id,
        [Description("Neuer Name der Strategie (optional)")] string? name = null,
        [Description("Neues Options-Symbol (optional)")] string? symbol = null,
        [Description("Neues Backtest Startdatum 'YYYY-MM-DD' (optional)")] string? backtest_start_date = null,
        [Description("Neues Backtest Enddatum 'YYYY-MM-DD' (optional)")] string? backtest_end_date = null,
        [Description("Neue Trade Fee in USD (optional)")] decimal? trade_fee = null,
        [Description("Margin-Berechnung aktivieren/deaktivieren (optional)")] bool? use_margin = null,
        [Description("Zeitserien-Aufzeichnung aktivieren/deaktivieren (optional)")] bool? record_timeseries = null)
    {
        // Prüfen ob Strategie existiert
        var strategies = await _db.ListStrategiesAsync();
        // The strategy is found by loading the full list and filtering in memory, which also
        // supplies the current ConfigJson needed for the merge below.
        var strategy = strategies.FirstOrDefault(s => s.Id == strategy_id);

        if (strategy == null)
        {
            return BBT_ToolResult.Error("NOT_FOUND", $"Strategie mit ID {strategy_id} nicht gefunden.", new { strategy_id });
        }

        // ConfigJSON aktualisieren falls eines der Settings geändert werden soll
        string? newConfigJson = null;
        // When none of the config-backed parameters is given, newConfigJson stays null and only
        // the name and/or symbol are passed on.
        if (backtest_start_date != null || backtest_end_date != null || 
            trade_fee != null || use_margin != null || record_timeseries != null)
        {
            // Bestehende Config parsen und ergänzen
            var config = new Dictionary<string, object?>();
            if (!string.IsNullOrEmpty(strategy.ConfigJson))
            {
                try
                {
                    // Existing values are copied as JsonElement so they serialize back unchanged.
                    // If the stored text does not parse as an object, the empty catch leaves the
                    // dictionary empty, and the rewritten config then holds only the keys set in
                    // this call.
                    var existingConfig = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(strategy.ConfigJson);
                    if (existingConfig != null)
                    {
                        foreach (var kvp in existingConfig)
                        {
                            config[kvp.Key] = kvp.Value;
                        }
                    }
                }
                catch { }
            }

            // ENTERPRISE: Validate and store dates as YYYY-MM-DD strings
            if (backtest_start_date != null) 
            {
                // Each date is checked before anything is written, so an invalid date returns an
                // error and neither the name, the symbol nor the config is stored. As in
                // CreateStrategy, the end date must come after the start date (checked below).
                if (!DateTime.TryParseExact(backtest_start_date, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out _))
                {
                    return BBT_ToolResult.Error(
                        "VALIDATION_ERROR",
                        "backtest_start_date muss im Format 'YYYY-MM-DD' sein.",
                        new { backtest_start_date });
                }
                config["backtestStartDate"] = backtest_start_date;
            }
            
            if (backtest_end_date != null)
            {
                if (!DateTime.TryParseExact(backtest_end_date, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out _))
                {
                    return BBT_ToolResult.Error(
                        "VALIDATION_ERROR",
                        "backtest_end_date muss im Format 'YYYY-MM-DD' sein.",
                        new { backtest_end_date });
                }
                config["backtestEndDate"] = backtest_end_date;
            }

            // The range check uses the merged values, so changing one date is checked against the
            // other stored one: a stored start of "2024-06-01" with a new end of "2024-01-01"
            // fails here. If either side is absent or unparsable, the check is skipped. It uses
            // DateTime.TryParse with the current culture, unlike the exact format checks above.
            if ((backtest_start_date != null || backtest_end_date != null)
                && DateTime.TryParse(config.GetValueOrDefault("backtestStartDate")?.ToString(), out var newStart)
                && DateTime.TryParse(config.GetValueOrDefault("backtestEndDate")?.ToString(), out var newEnd)
                && newEnd <= newStart)
            {
                return BBT_ToolResult.Error(
                    "VALIDATION_ERROR",
                    "backtest_end_date muss nach backtest_start_date liegen.",
                    new { backtest_start_date = newStart.ToString("yyyy-MM-dd"), backtest_end_date = newEnd.ToString("yyyy-MM-dd") });
            }
            
            // Assigning an existing key overwrites the copied JsonElement, so the new typed value
            // replaces the old one in the serialized output.
            if (trade_fee != null) config["trade_fee"] = trade_fee.Value;
            if (use_margin != null) config["use_margin"] = use_margin.Value;
            if (record_timeseries != null) config["record_timeseries"] = record_timeseries.Value;

            // The merged dictionary is written back as a whole, so the new config text replaces
            // the stored one rather than patching it.
            newConfigJson = JsonSerializer.Serialize(config);
        }

        // The symbol is upper-cased before storing, as in CreateStrategy, so "spy" is saved as
        // "SPY".
        var updated = await _db.UpdateStrategyAsync(
            strategy_id,
            name: name,
            optionSymbol: symbol?.ToUpper(),
            configJson: newConfigJson);

        // A false return from the service is reported as NO_CHANGES. The strategy's existence was
        // already confirmed above, so NOT_FOUND is not used on this path.
        if (!updated)
        {
            return BBT_ToolResult.Error("NO_CHANGES", "Keine Änderungen vorgenommen (alle Werte waren bereits identisch oder keine Werte angegeben).", new { strategy_id });
        }

        // Erfolgsmeldung mit geänderten Feldern
        var changes = new List<string>();
        // The change list repeats the inputs as given rather than reading back the stored row. For
        // example, trade_fee 2.0 is listed as "Fee: $2.0", formatted in the current culture.
        if (name != null) changes.Add($"Name: '{name}'");
        if (symbol != null) changes.Add($"Symbol: '{symbol.ToUpper()}'");
        if (backtest_start_date != null) changes.Add($"Start: {backtest_start_date}");
        if (backtest_end_date != null) changes.Add($"Ende: {backtest_end_date}");
        if (trade_fee != null) changes.Add($"Fee: ${trade_fee}");
        if (use_margin != null) changes.Add($"Margin: {use_margin}");
        if (record_timeseries != null) changes.Add($"Timeseries: {record_timeseries}");

        return BBT_ToolResult.Ok("strategy", strategy_id, data: new { strategy_id, changes = changes.ToArray() });
    }

    /// <summary>
    /// Builds a plain-text report by string concatenation and returns it as the details field. The
    /// report lists, in order, the header, the settings, the leg groups with their legs, and then
    /// the indicators with their triggers.
    /// </summary>
    [McpServerTool(Name = "show_strategy_details")]
    [Description("Zeigt alle Details einer Strategie: LegGroups, Legs, Indikatoren und Trigger.")]
    public async Task<string> ShowStrategyDetails(
        [Description("ID der Strategie")] long strategy_id)
    {
        // Uses the same in-memory lookup as UpdateStrategy; an unknown id returns NOT_FOUND before
        // any other query runs.
        var strategies = await _db.ListStrategiesAsync();
        var strategy = strategies.FirstOrDefault(s => s.Id == strategy_id);

        if (strategy == null)
        {
            return BBT_ToolResult.Error("NOT_FOUND", $"Strategie mit ID {strategy_id} nicht gefunden.", new { strategy_id });
        }

        // Header
        var result = $"=== Strategie: {strategy.Name} (ID: {strategy.Id}) ===\n";
        result += $"Symbol: {strategy.OptionSymbol}\n";
        result += $"Erstellt: {strategy.CreatedAt:yyyy-MM-dd HH:mm}\n";
        
        // Strategy Settings (ConfigJSON)
        if (!string.IsNullOrEmpty(strategy.ConfigJson))
        {
            result += "\n--- Strategy Settings ---\n";
            try
            {
                // Each setting is printed only if its key exists. GetString, GetDecimal and
                // GetBoolean throw if the stored value has another JSON kind, which lands in the
                // catch below.
                var config = JsonSerializer.Deserialize<JsonElement>(strategy.ConfigJson);
                if (config.TryGetProperty("backtestStartDate", out var startDate))
                {
                    result += $"Backtest Start: {startDate.GetString()}\n";
                }
                if (config.TryGetProperty("backtestEndDate", out var endDate))
                {
                    result += $"Backtest Ende: {endDate.GetString()}\n";
                }
                if (config.TryGetProperty("trade_fee", out var fee))
                {
                    result += $"Trade Fee: ${fee.GetDecimal()}\n";
                }
                if (config.TryGetProperty("use_margin", out var useMargin))
                {
                    result += $"Use Margin: {useMargin.GetBoolean()}\n";
                }
                if (config.TryGetProperty("record_timeseries", out var recordTs))
                {
                    result += $"Record Timeseries: {recordTs.GetBoolean()}\n";
                }
            }
            catch
            {
                // Lines appended before the failure stay in the report. A config whose trade_fee
                // is stored as a string therefore shows both date lines followed by the raw config
                // text.
                result += $"Config: {strategy.ConfigJson}\n";
            }
        }
        else
        {
            // An empty config is still reported, with leg groups and indicators listed after it,
            // instead of stopping the report.
            result += "\n⚠️ WARNUNG: Keine Strategy Settings (config_json ist leer)!\n";
        }
        
        result += "\n";

        // LegGroups & Legs
        var legGroups = await _db.ListLegGroupsAsync(strategyId: strategy_id);
        // One ListLegsAsync call is made per leg group, each awaited in sequence inside the loop.
        result += $"--- LegGroups ({legGroups.Count}) ---\n";

        foreach (var group in legGroups)
        {
            result += $"\nLegGroup '{group.Name}' (ID: {group.Id}):\n";
            result += $"  Quantity: {group.Quantity}\n";
            // A missing bound prints as 0: MinDteDays null and MaxDteDays 7 give "DTE: 0 - 7
            // Tage".
            if (group.MinDteDays.HasValue || group.MaxDteDays.HasValue)
                result += $"  DTE: {group.MinDteDays ?? 0} - {group.MaxDteDays ?? 0} Tage\n";
            // P2 multiplies by 100 and keeps two decimals, so a stored 0.25 prints as 25.00 with
            // the percent sign placed by the current culture. The leg-level values below use P0
            // and show no decimals.
            if (group.StopLossPct.HasValue)
                result += $"  StopLoss: {group.StopLossPct:P2}\n";
            if (group.TakeProfitPct.HasValue)
                result += $"  TakeProfit: {group.TakeProfitPct:P2}\n";

            var legs = await _db.ListLegsAsync(group.Id);
            foreach (var leg in legs)
            {
                // Any OptionType other than "P", including null or an unexpected code, is shown as
                // Call.
                var optionTypeName = leg.OptionType == "P" ? "Put" : "Call";
                result += $"  - Leg {leg.Id}: {leg.ExecutionType} {optionTypeName}, ";
                result += $"{leg.CriterionName}={leg.CriterionValue1}";
                // A second criterion value of 0 is treated as absent. Otherwise both values print
                // as a range: values 10 and 20 appear as "=10-20" after the criterion name.
                if (leg.CriterionValue2 != 0)
                    result += $"-{leg.CriterionValue2}";
                if (leg.StopLossPct.HasValue)
                    result += $", SL={leg.StopLossPct:P0}";
                if (leg.TakeProfitPct.HasValue)
                    result += $", TP={leg.TakeProfitPct:P0}";
                result += "\n";
            }
        }

        // Indikatoren
        var indicators = await _db.ListIndicatorsAsync(strategyId: strategy_id);
        result += $"\n--- Indikatoren ({indicators.Count}) ---\n";

        foreach (var ind in indicators)
        {
            result += $"\nIndikator '{ind.Name}' (ID: {ind.Id}):\n";
            result += $"  Typ: {ind.Type}\n";
            // The accuracy line appears only when a value is set; a null AccuracyMs omits it
            // entirely rather than printing 0.
            if (ind.AccuracyMs.HasValue)
                result += $"  Genauigkeit: {ind.AccuracyMs}ms\n";

            // Triggers are fetched per indicator, so the report shows only triggers returned for
            // this strategy's indicator ids, each with its raw trigger JSON when that is
            // non-empty.
            var triggers = await _db.ListTriggersAsync(indicatorId: ind.Id);
            foreach (var trig in triggers)
            {
                result += $"  - Trigger '{trig.TriggerName}': {trig.TriggerType}\n";
                if (!string.IsNullOrEmpty(trig.TriggerJson))
                {
                    result += $"    Config: {trig.TriggerJson}\n";
                }
            }
        }

        // The whole report travels as one string in data.details, with the strategy id passed as
        // the result's id.
        return BBT_ToolResult.Ok("strategy_details", strategy_id, null, null, null, null, new { details = result });
    }
}
