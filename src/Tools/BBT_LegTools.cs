/*
 * Validates option leg definitions sent by an MCP client and stores, changes, deletes and lists
 * them through BBT_DatabaseService, returning every outcome as a BBT_ToolResult string. CreateLeg
 * is the central path. It trims and checks execution and option type, matches the criterion
 * against a fixed list, and requires depend_leg_id for the Leg to Leg criteria. It then re-signs
 * Delta and Leg to Leg values so puts carry negative numbers and calls positive ones. The quick_*
 * tools check a delta range or a positive offset, then call CreateLeg with a fixed side, type and
 * criterion. UpdateLeg applies the same sign rule, using the stored option type and criterion when
 * the caller omits them.
 */
using ModelContextProtocol.Server;
using System.ComponentModel;
using System.Text.Json;
using DalvaRia.Services;

namespace DalvaRia.Tools;

/// <summary>
/// MCP Tools für die Verwaltung von Legs (Einzelpositionen) innerhalb einer LegGroup.
/// Jede Leg definiert, wie ein Kontrakt ausgewählt wird.
/// </summary>
[McpServerToolType]
public class BBT_LegTools
{
    /// <summary>
    /// Injected database service, awaited by every tool; apart from BuildOnly the class keeps no
    /// state of its own, so each tool call depends only on its arguments and what the database
    /// already holds.
    /// </summary>
    private readonly BBT_DatabaseService _db;

    public BBT_LegTools(BBT_DatabaseService db)
    {
        _db = db;
    }

    /// <summary>Set by the strategy spec apply: create_leg then writes no row (id 0) and only returns the values it would store.</summary>
    internal bool BuildOnly { get; init; }

    /// <summary>
    /// Runs its checks in a fixed order and returns the first failure as VALIDATION_ERROR. After
    /// that it adjusts signs and writes the row. Because the three Leg to Leg criteria need
    /// depend_leg_id, the referenced leg must already exist and its ID be known. The accepted list
    /// also includes "Percentage (OTM)" and "Fixed Premium", which the description above does not
    /// mention.
    /// </summary>
    [McpServerTool(Name = "create_leg")]
    [Description("""
        Erstellt ein Leg (einzelne Options-Position) in einer LegGroup.
        
        WICHTIGE KONZEPTE:
        - execution_type: 'Sell' = Prämie kassieren (Short), 'Buy' = Prämie zahlen (Long)
        - option_type: 'P' = Put, 'C' = Call
        
        === SELECTION CRITERIA (criterion_name) - WÄHLE DAS RICHTIGE! ===
        
        1. 'Delta' - Auswahl nach Delta-Wert (0.01-0.50)
           → WANN: Wenn eine bestimmte Wahrscheinlichkeit/Delta gewünscht ist
           → Beispiel: 'Sell Put bei 10 Delta' → criterion_value1=0.10
        
        2. 'Premium Range' - Auswahl nach Prämien-Bereich
           → WANN: Wenn eine bestimmte Prämie gewünscht ist (z.B. '$1-2 Premium')
           → criterion_value1=min, criterion_value2=max
           → Beispiel: 'Premium $1-2' → criterion_value1=1.0, criterion_value2=2.0
        
        3. 'Strike Offset' - Absoluter Abstand vom UNDERLYING-PREIS (ATM)
           → WANN: Wenn Strike X Punkte vom aktuellen Kurs entfernt sein soll
           → Beispiel: 'Put 100 Punkte unter dem aktuellen SPX' → criterion_value1=100
           ⚠️ NICHT verwenden wenn Abstand zu einem anderen Leg gemeint ist!
        
        4. 'Leg to Leg Strike Offset' - Abstand zu einem ANDEREN LEG ⭐
           → WANN: Bei Spreads, Iron Condors - wenn Strike relativ zu einem anderen Leg ist
           → BRAUCHT: depend_leg_id (ID des Referenz-Legs)
           → Beispiel: 'Buy Put 100 Punkte unter dem Short Put'
             → criterion_name='Leg to Leg Strike Offset', criterion_value1=100, depend_leg_id=<ID des Short Put>
        
        5. 'Leg to Leg Strike Offset Closest' - Wie #4, aber nimmt nächsten verfügbaren Strike
           → WANN: Wenn exakter Offset nicht verfügbar, nächster Strike akzeptabel
        
        6. 'Leg to Leg Strike MaxOffset maxPrice' - Max Offset mit Preis-Limit
           → WANN: 'Long Put max $0.15, mindestens 50 Punkte unter Short Put'
           → criterion_value1=Offset, criterion_value2=maxPrice, depend_leg_id erforderlich
        
        === IRON CONDOR / SPREAD BEISPIEL ===
        Für 'Buy Put 100 Punkte unter dem Short Put':
        1. ERST Short Put erstellen → merke dir die Leg-ID (z.B. ID 42)
        2. DANN Long Put: criterion_name='Leg to Leg Strike Offset', criterion_value1=100, depend_leg_id=42
        
        ⚠️ HÄUFIGER FEHLER: 'Strike Offset' statt 'Leg to Leg Strike Offset' verwenden!
        - '100 Punkte unter dem SHORT PUT' = Leg to Leg (relativ zum anderen Leg)
        - '100 Punkte unter dem AKTUELLEN KURS' = Strike Offset (absolut)
        
        AUTOMATISCHE VORZEICHEN-ANPASSUNG:
        Bei Put werden Delta/Offset-Werte AUTOMATISCH negativ gemacht!
        Du gibst immer den POSITIVEN Wert an (z.B. 100 für 100 Punkte).
        """)]
    public async Task<string> CreateLeg(
        [Description("ID der LegGroup")] long group_id,
        [Description("'Sell' = Short (Prämie kassieren), 'Buy' = Long (Prämie zahlen)")] string execution_type,
        [Description("'P' = Put, 'C' = Call")] string option_type,
        [Description("Auswahlkriterium: 'Delta', 'Premium Range', 'Strike Offset', 'Leg to Leg Strike Offset'")] string criterion_name,
        [Description("Hauptwert des Kriteriums, z.B. 0.10 für 10 Delta")] decimal criterion_value1,
        [Description("Zweiter Wert (für Ranges), z.B. max Premium (optional)")] decimal criterion_value2 = 0m,
        [Description("Bei Ranges: true = höchster Wert im Bereich, false = niedrigster (default: true)")] bool highest_in_range = true,
        [Description("ID eines anderen Legs für 'Leg to Leg' Kriterien (optional)")] long? depend_leg_id = null,
        [Description("StopLoss Faktor (Bruch) für dieses Leg (optional, überschreibt Group-Einstellung). Beispiele: 1.0=100%, 1.5=150%, 2.0=200%.")] decimal? stop_loss_pct = null,
        [Description("TakeProfit Faktor (Bruch) für dieses Leg (optional, überschreibt Group-Einstellung). Beispiele: 0.5=50%, 1.0=100%.")] decimal? take_profit_pct = null,
        [Description("Use High für StopLoss-Prüfung (OHLC). true = High statt MidPrice verwenden (optional)")] bool stop_loss_use_high = false,
        [Description("Slippage für dieses Leg (optional)")] decimal? slippage = null)
    {
        // Validate execution_type
        execution_type = execution_type.Trim();
        // The comparison is ordinal and case-sensitive after trimming, so " Sell " passes but
        // "sell" or "SELL" returns VALIDATION_ERROR.
        if (execution_type != "Sell" && execution_type != "Buy")
        {
            return BBT_ToolResult.Error("VALIDATION_ERROR", "execution_type muss 'Sell' oder 'Buy' sein.", new { execution_type });
        }
        
        // Validate option_type
        option_type = option_type.Trim().ToUpper();
        // Upper-casing makes "p" and "c" acceptable, and later checks compare against the
        // upper-case form only.
        if (option_type != "P" && option_type != "C")
        {
            return BBT_ToolResult.Error("VALIDATION_ERROR", "option_type muss 'P' (Put) oder 'C' (Call) sein.", new { option_type });
        }
        
        // Validate criterion_name
        string[] validCriteria = { "Delta", "Percentage (OTM)", "Fixed Premium", "Premium Range", "Strike Offset", "Leg to Leg Strike Offset", "Leg to Leg Strike Offset Closest", "Leg to Leg Strike MaxOffset maxPrice" };
        // The match ignores case, but criterion_name is not normalized, so a call with "delta"
        // passes and is stored with that lower-case spelling.
        if (!validCriteria.Any(c => c.Equals(criterion_name, StringComparison.OrdinalIgnoreCase)))
        {
            return BBT_ToolResult.Error("VALIDATION_ERROR", $"Ungültiges Kriterium '{criterion_name}'.", new { criterion_name, validCriteria });
        }
        
        // Leg to Leg requires depend_leg_id
        if (criterion_name.StartsWith("Leg to Leg", StringComparison.OrdinalIgnoreCase) && !depend_leg_id.HasValue)
        {
            // Reached for any criterion starting with "Leg to Leg" (prefix match ignoring case)
            // when no depend_leg_id was given; an ID that is given is not checked for existence
            // here.
            return BBT_ToolResult.Error("VALIDATION_ERROR", "'Leg to Leg' Kriterien benötigen eine depend_leg_id.", new { criterion_name });
        }

        // ============================================================
        // AUTOMATISCHE VORZEICHEN-ANPASSUNG FÜR PUT-OPTIONEN
        // Bei Put sind Delta/Strike-Werte immer NEGATIV.
        // Wenn der Benutzer einen positiven Wert gibt, wird er automatisch negativ gemacht.
        // ============================================================
        decimal adjustedValue1 = criterion_value1;
        // The originals stay untouched in criterion_value1/2 so the response can tell whether a
        // sign was flipped.
        decimal adjustedValue2 = criterion_value2;
        
        // Criteria whose values take the option type's sign (puts negative, calls positive)
        string[] criteriaRequiringSignAdjustment = { "Delta", "Leg to Leg Strike Offset", "Leg to Leg Strike Offset Closest", "Leg to Leg Strike MaxOffset maxPrice" };
        // Only Delta and the three Leg to Leg criteria are re-signed; values for Strike Offset,
        // Premium Range, Fixed Premium and Percentage (OTM) are stored exactly as passed. The
        // match ignores case, as the list check above does.
        bool needsSignAdjustment = criteriaRequiringSignAdjustment.Any(c => 
            c.Equals(criterion_name, StringComparison.OrdinalIgnoreCase));

        if (needsSignAdjustment)
        {
            // option_type is already "P" or "C" here, so exactly one branch runs.
            if (option_type == "P")
            {
                // PUT: Alle Werte müssen negativ sein
                // Wenn positiv → automatisch negativ machen
                if (adjustedValue1 > 0)
                {
                    // Example: Sell Put with Delta 0.10 is stored as -0.10; an input of -0.10
                    // stays -0.10, and zero stays zero.
                    adjustedValue1 = -adjustedValue1;
                }
                
                // Für Offset-Kriterien auch Value2 prüfen (außer maxPrice)
                bool isMaxOffsetMaxPrice = criterion_name.Equals("Leg to Leg Strike MaxOffset maxPrice", StringComparison.OrdinalIgnoreCase);
                // For the MaxOffset maxPrice criterion, value2 is a price limit and keeps its
                // sign. So a put with offset 50 and maxPrice 0.15 becomes -50 and 0.15.
                if (!isMaxOffsetMaxPrice && adjustedValue2 > 0)
                {
                    adjustedValue2 = -adjustedValue2;
                }
            }
            else if (option_type == "C")
            {
                // CALL: Alle Werte müssen positiv sein
                // Wenn negativ → automatisch positiv machen
                if (adjustedValue1 < 0)
                {
                    // Example: Sell Call with Delta -0.16 is stored as 0.16.
                    adjustedValue1 = -adjustedValue1;
                }
                
                // Für Offset-Kriterien auch Value2 prüfen
                if (adjustedValue2 < 0)
                {
                    // For calls value2 is made positive for every re-signed criterion, including a
                    // maxPrice.
                    adjustedValue2 = -adjustedValue2;
                }
            }
        }
        
        // Stores the sign-adjusted values; stop_loss_pct, take_profit_pct, slippage and
        // stop_loss_use_high are passed through as given.
        long id = BuildOnly ? 0 : await _db.CreateLegAsync(group_id, execution_type, option_type, criterion_name, adjustedValue1, adjustedValue2, highest_in_range, depend_leg_id, stop_loss_pct, take_profit_pct, stop_loss_use_high, slippage);
        
        string optionTypeName = option_type == "P" ? "Put" : "Call";
        // True only if a value actually changed. A put Delta given as -0.10 reports false, while
        // 0.10 reports true.
        bool autoAdjusted = needsSignAdjustment && (adjustedValue1 != criterion_value1 || adjustedValue2 != criterion_value2);
        // A value2 of zero is reported as null, so an explicit 0 and an omitted value2 look the
        // same in the response. The list of tool names is handed to the result as suggested
        // follow-up steps.
        return BBT_ToolResult.Ok("leg", id, $"{execution_type} {optionTypeName}", new
        {
            leg_id = id,
            group_id,
            execution_type,
            option_type,
            criterion = criterion_name,
            value1 = adjustedValue1,
            value2 = adjustedValue2 == 0 ? null : (decimal?)adjustedValue2,
            highest_in_range,
            depend_leg_id,
            stop_loss_pct,
            take_profit_pct,
            stop_loss_use_high,
            slippage,
            auto_adjusted_sign = autoAdjusted
        }, Array.Empty<string>(), new[]
        {
            "create_leg (repeat for more legs)",
            "create_data_indicator and/or create_dsl_indicator",
            "create_weekday_trigger",
            "create_condition_trigger",
            "validate_strategy_readiness",
            "validate_strategy_semantics",
        }, null);
    }

    /// <summary>
    /// Passes every argument to UpdateLegAsync, where null means "leave unchanged" and the clear_*
    /// flags set a column back. The summary of changes is rebuilt from the arguments after any sign
    /// adjustment.
    /// </summary>
    [McpServerTool(Name = "update_leg")]
    [Description("""
        Aktualisiert ein Leg. Nur angegebene Felder werden geändert.
        
        BEISPIEL: Delta ändern
        → update_leg(leg_id: 25, criterion_value1: 0.15)
        
        BEISPIEL: StopLoss hinzufügen
        → update_leg(leg_id: 25, stop_loss_pct: 2.0)
        
        BEISPIEL: Von Put auf Call ändern
        → update_leg(leg_id: 25, option_type: 'C')
        
        BEISPIEL: StopLoss entfernen
        → update_leg(leg_id: 25, clear_stop_loss: true)
        """)]
    public async Task<string> UpdateLeg(
        [Description("ID des Legs")] long leg_id,
        [Description("Neuer Execution Type: 'Sell' oder 'Buy' (optional)")] string? execution_type = null,
        [Description("Neuer Option Type: 'P' oder 'C' (optional)")] string? option_type = null,
        [Description("Neues Kriterium: 'Delta', 'Premium Range', etc. (optional)")] string? criterion_name = null,
        [Description("Neuer Hauptwert, z.B. 0.10 für Delta (optional)")] decimal? criterion_value1 = null,
        [Description("Neuer Zweitwert, z.B. für Ranges (optional)")] decimal? criterion_value2 = null,
        [Description("Highest in Range (optional)")] bool? highest_in_range = null,
        [Description("Neue depend_leg_id für Leg-to-Leg (optional)")] long? depend_leg_id = null,
        [Description("Neuer StopLoss als Dezimal (optional)")] decimal? stop_loss_pct = null,
        [Description("Neuer TakeProfit als Dezimal (optional)")] decimal? take_profit_pct = null,
        [Description("Use High für StopLoss-Prüfung (optional)")] bool? stop_loss_use_high = null,
        [Description("Neue Slippage in USD (optional)")] decimal? slippage = null,
        [Description("DSL Exit Spec JSON (optional). Wird direkt in dsl_exit_json gespeichert.")] string? dsl_exit_json = null,
        [Description("depend_leg_id auf NULL setzen")] bool clear_depend_leg = false,
        [Description("StopLoss auf NULL setzen")] bool clear_stop_loss = false,
        [Description("TakeProfit auf NULL setzen")] bool clear_take_profit = false,
        [Description("Use High auf false setzen (reset)")] bool clear_stop_loss_use_high = false,
        [Description("Slippage auf NULL setzen")] bool clear_slippage = false,
        [Description("DSL Exit JSON auf NULL setzen")] bool clear_dsl_exit_json = false)
    {
        // Validate execution_type if provided
        if (execution_type != null)
        {
            execution_type = execution_type.Trim();
            // Same case-sensitive check as create_leg: after trimming, only exactly "Sell" or
            // "Buy" is accepted.
            if (execution_type != "Sell" && execution_type != "Buy")
            {
                return BBT_ToolResult.Error("VALIDATION_ERROR", "execution_type muss 'Sell' oder 'Buy' sein.", new { execution_type });
            }
        }
        
        // Validate option_type if provided
        if (option_type != null)
        {
            // The upper-cased value is what gets stored and what drives the sign rule below.
            option_type = option_type.Trim().ToUpper();
            if (option_type != "P" && option_type != "C")
            {
                return BBT_ToolResult.Error("VALIDATION_ERROR", "option_type muss 'P' oder 'C' sein.", new { option_type });
            }
        }

        // Unlike create_leg, this path has no criterion-name check and no "Leg to Leg"
        // depend_leg_id check. New values take create_leg's sign rule for the leg's (new or
        // stored) option type and criterion, so a put Delta update of 0.15 is stored as -0.15.
        // Setting a value and its clear flag together is resolved by UpdateLegAsync.
        if (criterion_value1.HasValue || criterion_value2.HasValue)
        {
            // The stored row is only read when a value is being changed. A call that changes
            // option_type alone does not re-sign existing values: a put Delta leg at -0.10
            // switched to 'C' keeps -0.10.
            var stored = await _db.GetLegOptionAndCriterionAsync(leg_id);
            // If the leg is not found and no option_type is passed, signType is null and the
            // values go through unchanged; UpdateLegAsync then decides the outcome.
            var signType = option_type ?? stored?.OptionType;
            var signCriterion = criterion_name ?? stored?.CriterionName ?? "";
            string[] signCriteria = { "Delta", "Leg to Leg Strike Offset", "Leg to Leg Strike Offset Closest", "Leg to Leg Strike MaxOffset maxPrice" };
            if ((signType == "P" || signType == "C") && signCriteria.Any(c => c.Equals(signCriterion, StringComparison.OrdinalIgnoreCase)))
            {
                // Math.Abs forces the sign whatever the input: for a put, 0.15 and -0.15 both
                // become -0.15; for a call, -0.2 becomes 0.2. This gives the same result as
                // create_leg's conditional flips.
                decimal Signed(decimal v) => signType == "P" ? -Math.Abs(v) : Math.Abs(v);
                // As in create_leg, a put's maxPrice keeps its sign. For a call the maxPrice still
                // goes through Signed and becomes positive.
                bool keepMaxPrice = signType == "P" && signCriterion.Equals("Leg to Leg Strike MaxOffset maxPrice", StringComparison.OrdinalIgnoreCase);
                if (criterion_value1.HasValue) criterion_value1 = Signed(criterion_value1.Value);
                if (criterion_value2.HasValue && !keepMaxPrice) criterion_value2 = Signed(criterion_value2.Value);
            }
        }
        // Called even when only clear flags are set, so clearing a field alone counts as an
        // update.
        bool updated = await _db.UpdateLegAsync(
            leg_id, execution_type, option_type, criterion_name, 
            criterion_value1, criterion_value2, highest_in_range, depend_leg_id, 
            stop_loss_pct, take_profit_pct, stop_loss_use_high, slippage, dsl_exit_json,
            clear_depend_leg, clear_stop_loss, clear_take_profit, clear_stop_loss_use_high, clear_slippage, clear_dsl_exit_json);
        // A false result covers both a missing leg and a call that changed nothing, so the caller
        // cannot tell them apart from the error code.
        if (!updated)
        {
            return BBT_ToolResult.Error("NO_CHANGES", "Keine Änderungen vorgenommen (Leg nicht gefunden oder keine Werte angegeben).", new { leg_id });
        }
        
        // Lists what was requested rather than what the database reports as changed.
        var changes = new List<string>();
        if (execution_type != null) changes.Add($"Execution: {execution_type}");
        if (option_type != null) changes.Add($"Option: {(option_type == "P" ? "Put" : "Call")}");
        if (criterion_name != null) changes.Add($"Kriterium: {criterion_name}");
        if (criterion_value1.HasValue) changes.Add($"Value1: {criterion_value1}");
        if (criterion_value2.HasValue) changes.Add($"Value2: {criterion_value2}");
        if (highest_in_range.HasValue) changes.Add($"Highest: {highest_in_range}");
        if (depend_leg_id.HasValue) changes.Add($"DependLeg: {depend_leg_id}");
        // The P0 format shows a factor as a whole percentage, so a stop_loss_pct of 1.5 appears as
        // 150 percent and 0.5 as 50 percent.
        if (stop_loss_pct.HasValue) changes.Add($"StopLoss: {stop_loss_pct:P0}");
        if (take_profit_pct.HasValue) changes.Add($"TakeProfit: {take_profit_pct:P0}");
        if (stop_loss_use_high.HasValue) changes.Add($"StopLossUseHigh: {stop_loss_use_high}");
        // The dollar sign is literal text in the string, not a currency format.
        if (slippage.HasValue) changes.Add($"Slippage: ${slippage}");
        if (dsl_exit_json != null) changes.Add("DSL Exit: gesetzt");
        if (clear_depend_leg) changes.Add("DependLeg: entfernt");
        if (clear_stop_loss) changes.Add("StopLoss: entfernt");
        if (clear_take_profit) changes.Add("TakeProfit: entfernt");
        if (clear_stop_loss_use_high) changes.Add("StopLossUseHigh: reset false");
        if (clear_slippage) changes.Add("Slippage: entfernt");
        if (clear_dsl_exit_json) changes.Add("DSL Exit: entfernt");
        
        return BBT_ToolResult.Ok("leg", leg_id, null, new { leg_id, changes = changes.ToArray() });
    }

    /// <summary>
    /// Deletes only the named row. Legs whose depend_leg_id points at it are not checked or changed
    /// here, so the tool description asks the caller to handle them first.
    /// </summary>
    [McpServerTool(Name = "delete_leg")]
    [Description("""
        Löscht ein einzelnes Leg aus einer LegGroup.
        
        BEISPIEL: Leg entfernen
        → delete_leg(leg_id: 25)
        
        HINWEIS: Wenn andere Legs von diesem Leg abhängen (depend_leg_id), 
        solltest du diese zuerst aktualisieren oder löschen!
        """)]
    public async Task<string> DeleteLeg(
        [Description("ID des zu löschenden Legs")] long leg_id)
    {
        // A false result is reported as NOT_FOUND.
        bool deleted = await _db.DeleteLegAsync(leg_id);
        if (deleted)
        {
            return BBT_ToolResult.Ok("leg", leg_id, null, new { deleted = true, leg_id });
        }
        return BBT_ToolResult.Error("NOT_FOUND", $"Leg mit ID {leg_id} wurde nicht gefunden.", new { leg_id });
    }

    /// <summary>
    /// Both branches return the same payload shape, so a group without legs (or an unknown
    /// group_id) gives an empty legs array rather than an error.
    /// </summary>
    [McpServerTool(Name = "list_legs")]
    [Description("Zeigt alle Legs einer LegGroup mit ihren Auswahlkriterien.")]
    public async Task<string> ListLegs(
        [Description("ID der LegGroup")] long group_id)
    {
        var legs = await _db.ListLegsAsync(group_id);
        if (legs.Count == 0)
        {
            return BBT_ToolResult.Ok("leg_list", null, null, null, null, null, new { group_id, legs = Array.Empty<object>() });
        }
        
        // Only part of each row is returned: stop_loss_use_high, slippage and the DSL exit JSON
        // are left out. A value2 of zero shows as null, as in create_leg.
        var payload = legs.Select(leg => new
        {
            leg.Id,
            group_id,
            leg.ExecutionType,
            leg.OptionType,
            leg.CriterionName,
            value1 = leg.CriterionValue1,
            value2 = leg.CriterionValue2 == 0 ? null : (decimal?)leg.CriterionValue2,
            leg.DependLegId,
            leg.StopLossPct,
            leg.TakeProfitPct
        }).ToArray();
        
        return BBT_ToolResult.Ok("leg_list", null, null, null, null, null, new { group_id, legs = payload });
    }

    /// <summary>
    /// The range check runs before CreateLeg and is inclusive of 0.01 and 0.50. A negative delta
    /// such as -0.10 is rejected here, even though CreateLeg itself would accept it and flip it.
    /// CreateLeg then stores 0.10 as -0.10 because the type is "P".
    /// </summary>
    [McpServerTool(Name = "quick_sell_put")]
    [Description("Schnell-Tool: Erstellt einen Sell Put mit Delta-Auswahl. Für einfache Strategien ohne komplexe Konfiguration.")]
    public async Task<string> QuickSellPut(
        [Description("ID der LegGroup")] long group_id,
        [Description("Delta-Wert, z.B. 0.10 für 10 Delta, 0.16 für 16 Delta")] decimal delta,
        [Description("StopLoss Faktor (Bruch), z.B. 1.5 für 150% (optional)")] decimal? stop_loss_pct = null,
        [Description("TakeProfit Faktor (Bruch), z.B. 0.5 für 50% (optional)")] decimal? take_profit_pct = null)
    {
        if (delta < 0.01m || delta > 0.50m)
            return BBT_ToolResult.Error("VALIDATION_ERROR", "Delta sollte zwischen 0.01 und 0.50 liegen (1-50 Delta).", new { delta });
        // Slippage and stop_loss_use_high take CreateLeg's defaults.
        return await CreateLeg(group_id, "Sell", "P", "Delta", delta, 0, true, null, stop_loss_pct, take_profit_pct);
    }

    /// <summary>
    /// Same check and flow as quick_sell_put, but with "C", so the delta is stored positive as
    /// given.
    /// </summary>
    [McpServerTool(Name = "quick_sell_call")]
    [Description("Schnell-Tool: Erstellt einen Sell Call mit Delta-Auswahl. Für einfache Strategien ohne komplexe Konfiguration.")]
    public async Task<string> QuickSellCall(
        [Description("ID der LegGroup")] long group_id,
        [Description("Delta-Wert, z.B. 0.10 für 10 Delta")] decimal delta,
        [Description("StopLoss Faktor (Bruch) (optional)")] decimal? stop_loss_pct = null,
        [Description("TakeProfit Faktor (Bruch) (optional)")] decimal? take_profit_pct = null)
    {
        if (delta < 0.01m || delta > 0.50m)
            return BBT_ToolResult.Error("VALIDATION_ERROR", "Delta sollte zwischen 0.01 und 0.50 liegen.", new { delta });
        // Both stop_loss_pct and take_profit_pct are forwarded; value2 is zero and
        // highest_in_range is true.
        return await CreateLeg(group_id, "Sell", "C", "Delta", delta, 0, true, null, stop_loss_pct, take_profit_pct);
    }

    /// <summary>
    /// Unlike the sell variants, this takes no stop loss or take profit, so the leg uses
    /// CreateLeg's defaults for every optional field; a delta of 0.05 is stored as -0.05.
    /// </summary>
    [McpServerTool(Name = "quick_buy_put")]
    [Description("Schnell-Tool: Erstellt einen Buy Put (Long Put) mit Delta-Auswahl. Häufig als Absicherung in Credit Spreads verwendet.")]
    public async Task<string> QuickBuyPut(
        [Description("ID der LegGroup")] long group_id,
        [Description("Delta-Wert, z.B. 0.05 für 5 Delta (typisch für Absicherung)")] decimal delta)
    {
        if (delta < 0.01m || delta > 0.50m)
            return BBT_ToolResult.Error("VALIDATION_ERROR", "Delta sollte zwischen 0.01 und 0.50 liegen.", new { delta });
        return await CreateLeg(group_id, "Buy", "P", "Delta", delta);
    }

    /// <summary>
    /// Same as quick_buy_put but for calls, so a delta of 0.05 is stored as 0.05.
    /// </summary>
    [McpServerTool(Name = "quick_buy_call")]
    [Description("Schnell-Tool: Erstellt einen Buy Call (Long Call) mit Delta-Auswahl. Häufig als Absicherung in Call Credit Spreads verwendet.")]
    public async Task<string> QuickBuyCall(
        [Description("ID der LegGroup")] long group_id,
        [Description("Delta-Wert, z.B. 0.05 für 5 Delta (typisch für Absicherung)")] decimal delta)
    {
        if (delta < 0.01m || delta > 0.50m)
            return BBT_ToolResult.Error("VALIDATION_ERROR", "Delta sollte zwischen 0.01 und 0.50 liegen.", new { delta });
        return await CreateLeg(group_id, "Buy", "C", "Delta", delta);
    }

    /// <summary>
    /// Builds a Buy Put whose strike is tied to another leg. CreateLeg re-signs the offset, so 100
    /// points is stored as -100 with depend_leg_id set to short_put_leg_id.
    /// </summary>
    [McpServerTool(Name = "quick_protective_put")]
    [Description("""
        Erstellt einen Long Put mit Strike-Abstand zu einem anderen Leg (Absicherung).
        
        VERWENDEN FÜR:
        - Iron Condor: 'Buy Put 100 Punkte unter dem Short Put'
        - Put Credit Spread: 'Long Put als Absicherung'
        
        WICHTIG: Der Short Put muss ZUERST erstellt werden, dann diese Funktion mit dessen ID aufrufen!
        """)]
    public async Task<string> QuickProtectivePut(
        [Description("ID der LegGroup")] long group_id,
        [Description("ID des Short Put Legs (muss vorher erstellt worden sein)")] long short_put_leg_id,
        [Description("Abstand in Punkten zum Short Put Strike (z.B. 100 für '100 Punkte unter dem Short Put')")] decimal offset_points)
    {
        // Zero and negative offsets are rejected here, though CreateLeg would accept a negative
        // one and flip it.
        if (offset_points <= 0)
            return BBT_ToolResult.Error("VALIDATION_ERROR", "offset_points muss positiv sein (z.B. 100 für 100 Punkte Abstand).", new { offset_points });
        
        // Long Put (Buy) mit Leg to Leg Strike Offset
        return await CreateLeg(
            group_id,
            execution_type: "Buy",
            option_type: "P",
            criterion_name: "Leg to Leg Strike Offset",
            criterion_value1: offset_points,
            criterion_value2: 0,
            highest_in_range: true,
            depend_leg_id: short_put_leg_id);
    }

    /// <summary>
    /// Mirror of quick_protective_put for calls: the offset keeps its positive sign, so 100 is
    /// stored as 100, and the referenced leg is passed as depend_leg_id without being looked up
    /// here.
    /// </summary>
    [McpServerTool(Name = "quick_protective_call")]
    [Description("""
        Erstellt einen Long Call mit Strike-Abstand zu einem anderen Leg (Absicherung).
        
        VERWENDEN FÜR:
        - Iron Condor: 'Buy Call 100 Punkte über dem Short Call'
        - Call Credit Spread: 'Long Call als Absicherung'
        
        WICHTIG: Der Short Call muss ZUERST erstellt werden, dann diese Funktion mit dessen ID aufrufen!
        """)]
    public async Task<string> QuickProtectiveCall(
        [Description("ID der LegGroup")] long group_id,
        [Description("ID des Short Call Legs (muss vorher erstellt worden sein)")] long short_call_leg_id,
        [Description("Abstand in Punkten zum Short Call Strike (z.B. 100 für '100 Punkte über dem Short Call')")] decimal offset_points)
    {
        // Same positive-offset check as the put variant, run before any database access.
        if (offset_points <= 0)
            return BBT_ToolResult.Error("VALIDATION_ERROR", "offset_points muss positiv sein (z.B. 100 für 100 Punkte Abstand).", new { offset_points });
        
        // Long Call (Buy) mit Leg to Leg Strike Offset
        return await CreateLeg(
            group_id,
            execution_type: "Buy",
            option_type: "C",
            criterion_name: "Leg to Leg Strike Offset",
            criterion_value1: offset_points,
            criterion_value2: 0,
            highest_in_range: true,
            depend_leg_id: short_call_leg_id);
    }
}
