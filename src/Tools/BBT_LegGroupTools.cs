/*
 * Exposes leg groups, the containers that hold legs, as four MCP tools that all go through one
 * shared database service. create_leg_group checks the name and quantity, inserts the row and
 * echoes the inputs with the new id. update_leg_group forwards each optional value with its clear
 * flag in one call and lists the requested changes. delete_leg_group and list_leg_groups work by
 * id. Listing reads the strategy's groups first and then each group's legs, nesting them in one
 * payload. The instance keeps no state between calls beyond the injected service, so the tools can
 * be called in any order.
 */
using System.ComponentModel;
using ModelContextProtocol.Server;
using DalvaRia.Services;

namespace DalvaRia.Tools;

/// <summary>
/// The attribute marks the class so the MCP server can find the tool methods below. Each method
/// tagged McpServerTool is published under the Name it gives, with its Description texts as the
/// tool and parameter help.
/// </summary>
[McpServerToolType]
public class BBT_LegGroupTools
{
    /// <summary>
    /// This is the only field. Every tool reads and writes through it, and nothing else is cached
    /// on the instance.
    /// </summary>
    private readonly BBT_DatabaseService _db;

    /// <summary>
    /// The constructor only stores the service and makes no connection or check, so a failing
    /// service shows up only on the first tool call.
    /// </summary>
    public BBT_LegGroupTools(BBT_DatabaseService db)
    {
        _db = db;
    }

    [McpServerTool(Name = "create_leg_group")]
    [Description(@"Erstellt eine LegGroup (Container für zusammengehörige Options-Positionen).
Eine LegGroup kann mehrere Legs enthalten, z.B. für Spreads oder Iron Condors.
StopLoss/TakeProfit werden auf Gruppenebene angewendet.")]
    public async Task<string> CreateLegGroup(
        [Description("ID der Strategie")] long strategy_id,
        [Description("Name der LegGroup, z.B. 'Daily Put Spread' oder 'Iron Condor'")] string name,
        [Description("Anzahl der Kontrakte (default: 1)")] int quantity = 1,
        [Description("ContractsFactor für Auto-Skalierung (nur ganze Zahlen, default: 1)")] int contracts_factor = 1,
        [Description("Minimale Days-To-Expiry, z.B. 0 für 0DTE, 7 für wöchentlich (optional)")] int? min_dte_days = null,
        [Description("Maximale Days-To-Expiry (optional)")] int? max_dte_days = null,
        [Description("StopLoss Faktor (Bruch): 1.0=100%, 1.5=150%, 2.0=200% (optional)")] decimal? stop_loss_pct = null,
        [Description("TakeProfit Faktor (Bruch): 0.5=50%, 1.0=100% (optional)")] decimal? take_profit_pct = null,
        [Description("Use High für StopLoss-Prüfung (OHLC). true = High statt MidPrice verwenden (optional)")] bool stop_loss_use_high = false,
        [Description("Early Exit Zeitpunkt in Millisekunden seit Mitternacht, z.B. 57600000 für 16:00 (optional)")] int? early_exit_ms = null,
        [Description("Slippage in Dollar pro Kontrakt (optional)")] decimal? slippage = null)
    {
        // A blank or whitespace-only name is rejected before any database call, so no row is
        // created.
        if (string.IsNullOrWhiteSpace(name))
        {
            // Errors are returned as a result string with a code rather than thrown, so the caller
            // receives a VALIDATION_ERROR payload instead of an exception.
            return BBT_ToolResult.Error("VALIDATION_ERROR", "Name darf nicht leer sein.");
        }

        // Only quantity is range-checked; contracts_factor, the DTE bounds and the exit factors go
        // to the database as given, including a min above max.
        if (quantity < 1)
        {
            return BBT_ToolResult.Error("VALIDATION_ERROR", "quantity muss mindestens 1 sein.", new { quantity });
        }

        // Omitted optional values stay null and are passed as null. stop_loss_use_high is not
        // nullable, so an omitted flag is passed as false. The id returned by this insert is the
        // value later legs need as their group_id.
        var id = await _db.CreateLegGroupAsync(strategy_id, name, quantity, contracts_factor, min_dte_days, max_dte_days, stop_loss_pct, take_profit_pct, stop_loss_use_high, early_exit_ms, slippage);
        // The reply echoes the input values together with the new id rather than a re-read row.
        return BBT_ToolResult.Ok(
            "leg_group",
            id,
            name,
            new
            {
                Id = id,
                StrategyId = strategy_id,
                Name = name,
                Quantity = quantity,
                ContractsFactor = contracts_factor,
                MinDteDays = min_dte_days,
                MaxDteDays = max_dte_days,
                StopLossPct = stop_loss_pct,
                TakeProfitPct = take_profit_pct,
                StopLossUseHigh = stop_loss_use_high,
                EarlyExitMs = early_exit_ms,
                Slippage = slippage
            },
            new[] { "Leg group is created but not trade-ready until it has legs." },
            new[] { "create_leg", "quick_sell_put", "quick_sell_call", "list_legs" });
    }

    [McpServerTool(Name = "update_leg_group")]
    [Description(@"Aktualisiert eine LegGroup. Nur angegebene Felder werden geändert.

BEISPIEL: StopLoss ändern
→ update_leg_group(group_id: 10, stop_loss_pct: 3.0)

BEISPIEL: DTE-Range ändern
→ update_leg_group(group_id: 10, min_dte_days: 7, max_dte_days: 14)

BEISPIEL: StopLoss entfernen (auf NULL setzen)
→ update_leg_group(group_id: 10, clear_stop_loss: true)")]
    public async Task<string> UpdateLegGroup(
        [Description("ID der LegGroup")] long group_id,
        [Description("Neuer Name (optional)")] string? name = null,
        [Description("Neue Quantity (optional)")] int? quantity = null,
        [Description("Neuer ContractsFactor (optional, nur ganze Zahlen >= 1)")] int? contracts_factor = null,
        [Description("Neue Min DTE (optional)")] int? min_dte_days = null,
        [Description("Neue Max DTE (optional)")] int? max_dte_days = null,
        [Description("Neuer StopLoss Faktor (Bruch): 1.0=100%, 1.5=150%, 2.0=200% (optional)")] decimal? stop_loss_pct = null,
        [Description("Neuer TakeProfit Faktor (Bruch): 0.5=50%, 1.0=100% (optional)")] decimal? take_profit_pct = null,
        [Description("Use High für StopLoss-Prüfung (optional)")] bool? stop_loss_use_high = null,
        [Description("Neuer Early Exit in ms (optional)")] int? early_exit_ms = null,
        [Description("Neue Slippage in USD (optional)")] decimal? slippage = null,
        [Description("DSL Exit Spec JSON (optional). Wird direkt in dsl_exit_json gespeichert.")] string? dsl_exit_json = null,
        [Description("Min DTE auf NULL setzen (entfernen)")] bool clear_min_dte = false,
        [Description("Max DTE auf NULL setzen (entfernen)")] bool clear_max_dte = false,
        [Description("StopLoss auf NULL setzen (entfernen)")] bool clear_stop_loss = false,
        [Description("TakeProfit auf NULL setzen (entfernen)")] bool clear_take_profit = false,
        [Description("Use High auf false setzen (reset)")] bool clear_stop_loss_use_high = false,
        [Description("Early Exit auf NULL setzen (entfernen)")] bool clear_early_exit = false,
        [Description("Slippage auf NULL setzen (entfernen)")] bool clear_slippage = false,
        [Description("DSL Exit JSON auf NULL setzen (entfernen)")] bool clear_dsl_exit_json = false)
    {
        // Every value and every clear flag goes in one call, and a null value means leave
        // unchanged. No range check runs here, unlike create_leg_group, so quantity 0 or a min DTE
        // above the max DTE reaches UpdateLegGroupAsync as given.
        var updated = await _db.UpdateLegGroupAsync(group_id, name, quantity, contracts_factor, min_dte_days, max_dte_days, stop_loss_pct, take_profit_pct, stop_loss_use_high, early_exit_ms, slippage, dsl_exit_json, clear_min_dte, clear_max_dte, clear_stop_loss, clear_take_profit, clear_stop_loss_use_high, clear_early_exit, clear_slippage, clear_dsl_exit_json);

        // A false result covers both an unknown group_id and a call with no fields given, so the
        // caller cannot tell the two apart from the error code.
        if (!updated)
        {
            return BBT_ToolResult.Error("NO_CHANGES", "Keine Änderungen vorgenommen (LegGroup nicht gefunden oder keine Werte angegeben).", new { group_id });
        }

        // The change list is rebuilt from the arguments, not read back from the database, so it
        // reports what was requested rather than what is stored.
        var changes = new List<string>();
        // Any non-null name is listed, even an empty string, since update runs no blank-name
        // check.
        if (name != null) changes.Add($"Name: '{name}'");
        if (quantity != null) changes.Add($"Quantity: {quantity}");
        if (contracts_factor != null) changes.Add($"ContractsFactor: {contracts_factor}");
        if (min_dte_days != null) changes.Add($"Min DTE: {min_dte_days}");
        if (max_dte_days != null) changes.Add($"Max DTE: {max_dte_days}");
        // P0 multiplies by 100 and rounds to a whole percent: a factor of 1.5 is shown as 150 %,
        // and 1.125 as 113 %.
        if (stop_loss_pct != null) changes.Add($"StopLoss: {stop_loss_pct:P0}");
        if (take_profit_pct != null) changes.Add($"TakeProfit: {take_profit_pct:P0}");
        if (stop_loss_use_high != null) changes.Add($"StopLossUseHigh: {stop_loss_use_high}");
        if (early_exit_ms != null) changes.Add($"Early Exit: {early_exit_ms}ms");
        // The dollar sign is literal text before the number, so a slippage of 1.5 is listed as
        // $1.5 with no rounding or currency formatting.
        if (slippage != null) changes.Add($"Slippage: ${slippage}");
        // Only the fact that DSL JSON was given is listed, not its content.
        if (dsl_exit_json != null) changes.Add("DSL Exit: gesetzt");
        // Clear flags are listed after the values. If a value and its clear flag are both given,
        // both entries appear, whichever one the database applied.
        if (clear_min_dte) changes.Add("Min DTE: entfernt");
        if (clear_max_dte) changes.Add("Max DTE: entfernt");
        if (clear_stop_loss) changes.Add("StopLoss: entfernt");
        if (clear_take_profit) changes.Add("TakeProfit: entfernt");
        if (clear_stop_loss_use_high) changes.Add("StopLossUseHigh: reset false");
        if (clear_early_exit) changes.Add("Early Exit: entfernt");
        if (clear_slippage) changes.Add("Slippage: entfernt");
        if (clear_dsl_exit_json) changes.Add("DSL Exit: entfernt");

        // The third argument is null here, whereas create passes the name, because the group name
        // is not reloaded for this reply.
        return BBT_ToolResult.Ok(
            "leg_group",
            group_id,
            null,
            new { group_id, changes = changes.ToArray() });
    }

    [McpServerTool(Name = "delete_leg_group")]
    [Description(@"Löscht eine LegGroup komplett. ACHTUNG: Alle Legs in dieser Gruppe werden ebenfalls gelöscht!

BEISPIEL: LegGroup entfernen
→ delete_leg_group(group_id: 10)")]
    public async Task<string> DeleteLegGroup(
        [Description("ID der zu löschenden LegGroup")] long group_id)
    {
        // Deleting the group also removes its legs, as the tool description warns; a false result
        // is reported as NOT_FOUND.
        var deleted = await _db.DeleteLegGroupAsync(group_id);
        if (deleted)
        {
            // The reply repeats the id but does not report how many legs were removed with the
            // group.
            return BBT_ToolResult.Ok("leg_group", group_id, null, new { deleted = true, group_id });
        }

        return BBT_ToolResult.Error("NOT_FOUND", $"LegGroup mit ID {group_id} wurde nicht gefunden.", new { group_id });
    }

    [McpServerTool(Name = "list_leg_groups")]
    [Description("Zeigt alle LegGroups einer Strategie mit ihren Einstellungen.")]
    public async Task<string> ListLegGroups(
        [Description("ID der Strategie")] long strategy_id)
    {
        var groups = await _db.ListLegGroupsAsync(strategy_id);
        // An empty strategy, or an unknown strategy_id, still returns Ok with an empty Groups
        // array rather than an error.
        if (groups.Count == 0)
        {
            return BBT_ToolResult.Ok("leg_group_list", null, null, null, null, null, new { strategy_id, Groups = Array.Empty<object>() });
        }

        var result = new List<object>();
        // Groups and their legs are emitted in the order the service returns them. A
        // CriterionValue2 of 0 becomes null in each leg entry, so a stored zero and an unset
        // second value look alike.
        foreach (var group in groups)
        {
            // One legs query per group, so listing a strategy with n groups costs n + 1 database
            // calls.
            var legs = await _db.ListLegsAsync(group.Id);
            // Only part of the group settings is listed; StopLossUseHigh, EarlyExitMs, Slippage
            // and the DSL exit JSON are not returned here.
            result.Add(new
            {
                group.Id,
                group.Name,
                group.Quantity,
                group.ContractsFactor,
                group.MinDteDays,
                group.MaxDteDays,
                group.StopLossPct,
                group.TakeProfitPct,
                Legs = legs.Select(leg => new
                {
                    leg.Id,
                    leg.ExecutionType,
                    leg.OptionType,
                    leg.CriterionName,
                    leg.CriterionValue1,
                    CriterionValue2 = leg.CriterionValue2 != 0 ? leg.CriterionValue2 : (decimal?)null,
                    leg.DependLegId
                }).ToArray()
            });
        }

        // The filled case uses the same kind label and null slots as the empty case, so callers
        // read Groups the same way whether or not it has entries.
        return BBT_ToolResult.Ok("leg_group_list", null, null, null, null, null, new { strategy_id, Groups = result.ToArray() });
    }
}
