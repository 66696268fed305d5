/*
 * Exposes six read-only German help texts as MCP server tools for building and backtesting options
 * strategies. Each text is a private constant raw string literal, and each tool method returns one
 * constant. The class therefore holds no mutable state, and its tools can be called in any order.
 * The texts point to each other by tool name; help_overview lists help_examples, help_dsl,
 * help_triggers, help_legs and help_leg_criteria as further help. Renaming a tool in its
 * McpServerTool attribute leaves stale names inside these strings unless they are edited too.
 */
using System.ComponentModel;
using ModelContextProtocol.Server;

namespace DalvaRia.Tools;

/// <summary>
/// McpServerToolType lets the ModelContextProtocol server find this class and register its
/// McpServerTool methods. Nothing here depends on instance state, so any instance the server
/// creates behaves the same.
/// </summary>
[McpServerToolType]
public class BBT_HelpTools
{
    /// <summary>
    /// In a raw string literal, the indentation of the closing triple quote is removed from every
    /// line, so each content line must be indented at least that far or the file will not compile.
    /// The text names the strategy parts and the rule that every indicator needs a trigger. It also
    /// sets out a build, validate, backtest and compare sequence. Percent-like fields are factors,
    /// so stop_loss_pct 1.5 means 150 percent.
    /// </summary>
    private const string Overview = """
        Grundübersicht

        Aufbau einer Strategie:
        - Strategie (create_strategy): Symbol (Default SPXW), Backtest-Zeitraum, trade_fee, use_margin, record_timeseries.
        - LegGroup (create_leg_group): Container für zusammengehörige Legs (Spread, Iron Condor); quantity, min_dte_days/max_dte_days, stop_loss_pct/take_profit_pct als Faktor (1.5 = 150%), early_exit_ms, slippage.
        - Leg (create_leg, quick_*): eine Options-Position mit Buy/Sell, Put/Call und Auswahlkriterium (help_legs, help_leg_criteria).
        - Indikator: Wertquelle. Data-Indikator (create_data_indicator: SPX_MINUTE, SPX_EMA, ...) oder DSL-Indikator (create_dsl_indicator, siehe help_dsl).
        - Trigger: hängen an einem Indikator. Zeitplan-Trigger (weekday, date_range, simple) erzeugen nur Zeitpunkte; Condition-Trigger prüfen Werte (help_triggers).

        Kernregeln:
        - Jeder Indikator braucht mindestens einen Trigger, und mindestens ein Zeitplan-Trigger muss existieren (validate_strategy_readiness).
        - Zeitplan-Trigger mit fire_type=3 (CAN), Condition-Trigger mit fire_type=1 (MUST) (validate_strategy_semantics).
        - 'Nur wenn ...' braucht immer einen Condition-Trigger.
        - Jede LegGroup sollte mindestens ein Leg haben.

        Ablauf:
        1. Aufbauen: Einzel-Tools oder komplett per apply_strategy_spec (Contract: get_strategy_spec_schema).
        2. Prüfen: validate_strategy_readiness, validate_strategy_semantics, show_strategy_details.
        3. Backtest: enqueue_strategy_run (oder enqueue_strategy_run_by_name), dann list_runs, get_run, get_run_summary.
        4. Vergleichen: create_portfolio, add_run_to_portfolio, list_portfolio_runs.

        Weitere Hilfe: help_examples, help_dsl, help_triggers, help_legs, help_leg_criteria.
        """;

    /// <summary>
    /// Each example is an ordered call sequence; an arrow marks the id a call returns, which later
    /// calls pass on, as leg_id 42 becomes short_put_leg_id:42. In example 1, weekday_bitmask 62 is
    /// 2+4+8+16+32, Monday to Friday per the table in Triggers. Example 4 checks EMA20 (indicator
    /// 11) LessThan SPX (indicator 10), which expresses SPX above EMA20. Only indicator 10 gets the
    /// schedule trigger.
    /// </summary>
    private const string Examples = """
        Beispiele (Tool-Aufrufe in Reihenfolge; IDs aus den Antworten übernehmen)

        1) Sell Put 10 Delta, 0DTE, Mo–Fr 10:15
        create_strategy(name:'Daily Put 10D')
        create_leg_group(strategy_id, name:'Main', min_dte_days:0, max_dte_days:0, stop_loss_pct:1.5)
        quick_sell_put(group_id, delta:0.10)
        create_data_indicator(strategy_id, name:'SPX', data_source:'SPX_MINUTE')
        create_weekday_trigger(indicator_id, name:'Mo-Fr 10:15', from_date:'2022-07-01', to_date:'2025-12-01', weekday_bitmask:62, times_of_day:'10:15')
        validate_strategy_readiness(strategy_id)
        enqueue_strategy_run(strategy_id)

        2) Put Credit Spread, 50 Punkte breit
        quick_sell_put(group_id, delta:0.10) -> leg_id 42
        quick_protective_put(group_id, short_put_leg_id:42, offset_points:50)

        3) Iron Condor: wie 2), dazu
        quick_sell_call(group_id, delta:0.10) -> leg_id 43
        quick_protective_call(group_id, short_call_leg_id:43, offset_points:50)

        4) Entry nur wenn SPX > EMA20
        create_data_indicator(strategy_id, 'SPX Price', 'SPX_MINUTE') -> 10
        create_data_indicator(strategy_id, 'EMA20', 'SPX_EMA', ema_field:'ema_20') -> 11
        create_condition_trigger(indicator_id:11, dependent_indicator_id:10, condition:'LessThan')  (EMA < SPX)
        create_weekday_trigger(indicator_id:10, ..., fire_type:3)

        5) Entry nur bei Overnight Gap > 20 Punkte
        create_dsl_indicator(strategy_id, name:'Gap', dsl_json:{dslSpec:{engineVersion:'1', outputType:'Decimal', expression:<Gap über SPX_EOD, siehe help_dsl>}}) -> 20
        create_weekday_trigger(indicator_id:20, ..., weekday_bitmask:62, times_of_day:'09:35')
        create_condition_trigger(indicator_id:20, dependent_indicator_id:20, condition:'GreaterThan', compare_to_value:true, target_value:20)

        6) Komplett als Spec
        get_strategy_spec_schema
        dry_run_apply_strategy_spec(spec_json als String)
        apply_strategy_spec(spec_json als JSON-Objekt)
        export_strategy_spec(strategy_id)

        Danach: validate_strategy_semantics(strategy_id), nach dem Run get_run_summary(run_id).
        """;

    /// <summary>
    /// Lists the DSL node kinds, the data sources with their fields, and the expression rules. The
    /// time-window example counts milliseconds since midnight: 10 hours times 3,600,000 ms gives
    /// 36000000 for 10:00, and 11 hours gives 39600000 for 11:00. pct_change yields a fraction, so
    /// 0.001 reads as 0.1 percent. The gap pattern subtracts the previous session's SPX_EOD close
    /// from today's SPX_EOD open and tests whether the difference exceeds 20.
    /// </summary>
    private const string Dsl = """
        DSL-Regeln und Datenquellen (Spezifikation: get_dsl_schema)

        Tools: create_dsl_indicator, lint_dsl_json, explain_dsl_json, generate_indicator_values.
        Format: { dslSpec: { engineVersion:'1', outputType:'Decimal'|'Bool'|'Int', expression:{ kind:'...', ... }, persistValuesToDatabase:true, session:{ open:'09:30', close:'16:00' } } } oder dieselbe Spec ohne Wrapper.
        Nicht unterstützt: andere outputTypes (z.B. Float), Graph-Format (nodes/edges), debugValueSeries (nutze debugOutputs).

        Knoten (kind): const, source, unary (abs/not/neg), binary (add/sub/mul/div/and/or/gt/gte/lt/lte/eq/neq), if, shift, rolling (sum/max/min/mean/std), rolling_mean, rolling_std, pct_change, ema, opening_range, session_value (session_open/session_close/prev_session_close/next_session_open), cross_up, cross_down, session_ms, ms_of_day, intraday_bucket_stat, option_quote.

        Datenquellen (source: data_source + field):
        - SPX_MINUTE, SPX_SECOND: value, open, high, low, close, volume, count
        - SPX_EMA: ema_5/ema_20/ema_40; SPX_SMA: sma_5/sma_20/sma_40; SPX_FLUCTUATION: fluc_5/fluc_20/fluc_40
        - SPX_EOD: open, close (exakte Tageswerte)
        - BBT_EVENT: field = event_typ_id, z.B. '4' = FED (list_event_types, resolve_event_type_id)
        Unbekannte data_source/field lehnt create_dsl_indicator ab.

        Regeln:
        - shift/pct_change: offset.minutes bzw. offset.sessions > 0.
        - pct_change liefert einen Bruch (0.001 = 0.1%). Prozent: const.value '0.1%' oder unit:'percent'.
        - Vergleiche liefern Bool; kein if(cond){true}else{false}.
        - Erste N Minuten ab Open: opening_range, nicht rolling (trailing).
        - Zeitfenster: ms_of_day oder session_ms (10:00–11:00: ms_of_day >= 36000000 AND < 39600000).
        - option_quote.granularity: MINUTE oder DAY.

        Profi-Pattern Overnight Gap (Open heute - Close Vorsession) exakt über SPX_EOD, nicht aus SPX_MINUTE:
        { kind:'binary', op:'gt',
          left:{ kind:'binary', op:'sub',
            left:{ kind:'session_value', mode:'session_open', expr:{ kind:'source', data_source:'SPX_EOD', field:'open' } },
            right:{ kind:'session_value', mode:'prev_session_close', expr:{ kind:'source', data_source:'SPX_EOD', field:'close' } } },
          right:{ kind:'const', value:20 } }
        lint_dsl_json warnt, wenn der Gap aus SPX_MINUTE approximiert wird.
        """;

    /// <summary>
    /// Separates schedule triggers, which only produce timestamps and use fire_type 3, from
    /// condition triggers, which compare values and use fire_type 1. The weekday bitmask gives each
    /// day a power of two from Sunday=1 to Saturday=64, so all seven days sum to 127. Monday,
    /// Wednesday and Friday give 2+8+32 = 42. With target_value_unit percent, a target_value of 5
    /// is read as 5/100 = 0.05.
    /// </summary>
    private const string Triggers = """
        Trigger-Typen (jeder Trigger hängt an einem Indikator: indicator_id)

        Zeitplan-Trigger: erzeugen nur Zeitpunkte, prüfen nie Werte; fire_type 3 (CAN).
        - create_weekday_trigger: Wochentage + Uhrzeit(en) von from_date bis to_date. weekday_bitmask: So=1, Mo=2, Di=4, Mi=8, Do=16, Fr=32, Sa=64 (Mo–Fr=62, Mo+Mi+Fr=42, Alle=127). times_of_day: '10:15' oder '09:35,14:30'.
        - create_date_range_trigger: jeden Tag von from_date bis to_date zu times_of_day. Nicht als Fülltrigger für fehlende Timestamps.
        - create_simple_trigger: konkrete Zeitpunkte, timestamps: '2022-07-15 10:00,2022-07-16 10:00'.
        Nur auf ausdrücklichen Wunsch: use_floating (floating_max_duration_minutes, floating_max_attempts, floating_attempt_interval_ms), use_closest mit allowed_time_span_ms.

        Condition-Trigger (Wertprüfung): create_condition_trigger, fire_type 1 (MUST).
        - dependent_indicator_id liefert die Zeitpunkte und braucht selbst einen Zeitplan-Trigger.
        - indicator_id ist der geprüfte Indikator: Vergleich mit dem Wert des dependent-Indikators oder, mit compare_to_value=true, mit target_value (target_value_unit:'percent' => X/100).
        - condition: GreaterThan, LessThan, GreaterEqualThan, LessEqualThan, Equals. interval_ms: Prüf-Intervall (0 = alle Zeitpunkte).

        Weitere:
        - create_every_minute_when_true_trigger: prüft jede Minute im Backtest-Zeitraum (session_start bis session_end), für 'immer wenn Indikatoren true'; min_gap_minutes, max_hits_per_day (0 = unendlich). Ersetzt keine Condition-Trigger.
        - create_interval_trigger: drosselt TRUE-Hits; interval_minutes seit dem letzten akzeptierten Hit, max_hits_per_day pro Tag, inner_trigger_type + inner_trigger_json.

        fire_type: 1=MUST, 2=NOT, 3=CAN.
        Prüfen: validate_strategy_readiness, validate_strategy_semantics. Verwalten: list_indicators_and_triggers, update_trigger, delete_trigger.
        """;

    /// <summary>
    /// Describes the criterion_name values for create_leg and how criterion_value1 and
    /// criterion_value2 are read for each. The sign rule matters most: users give positive numbers,
    /// and for Delta and Leg to Leg criteria the text says create_leg negates them for puts. A 10
    /// delta put is therefore entered as 0.10, while update_leg is described as storing values as
    /// given.
    /// </summary>
    private const string LegCriteria = """
        Leg-Kriterien (criterion_name bei create_leg)

        - 'Delta': Auswahl nach Delta; criterion_value1 = 0.10 für 10 Delta.
        - 'Premium Range': Prämie zwischen criterion_value1 (min) und criterion_value2 (max), z.B. 1.0 und 2.0. highest_in_range: true = höchste Prämie im Bereich, false = niedrigste.
        - 'Strike Offset': Abstand in Punkten vom aktuellen Underlying-Kurs, z.B. 100. Nicht für den Abstand zu einem anderen Leg.
        - 'Leg to Leg Strike Offset': Abstand in Punkten zum Strike eines anderen Legs (depend_leg_id); bei Puts darunter, bei Calls darüber. Für Spreads und Iron Condors.
        - 'Leg to Leg Strike Offset Closest': wie oben, nimmt den nächsten verfügbaren Strike.
        - 'Leg to Leg Strike MaxOffset maxPrice': criterion_value1 = Offset, criterion_value2 = maxPrice (z.B. Long Put max 0.15, 50 Punkte unter dem Short Put).
        - 'Percentage (OTM)', 'Fixed Premium': weitere Namen, die create_leg annimmt. Laut get_strategy_spec_schema ist 'Percentage (OTM)' nicht implementiert und wird von apply_strategy_spec abgelehnt.

        Regeln:
        - 'Leg to Leg ...' verlangt depend_leg_id (in apply_strategy_spec: depend_leg_key). Das Referenz-Leg zuerst anlegen.
        - '100 Punkte unter dem Short Put' = Leg to Leg Strike Offset; '100 Punkte unter dem aktuellen Kurs' = Strike Offset.
        - Vorzeichen: Bei 'Delta' und 'Leg to Leg ...' macht create_leg die Werte für Puts negativ und für Calls positiv; gib positive Werte an. maxPrice behält bei Puts sein Vorzeichen. update_leg speichert Werte unverändert.
        - Unbekannte Namen lehnt create_leg ab (Groß-/Kleinschreibung egal).
        """;

    /// <summary>
    /// A short reference for leg fields, the quick_* helpers and leg group DTE ranges; a '5-8DTE'
    /// request maps to min_dte_days 5 and max_dte_days 8. The weekday bitmask table repeats the one
    /// in Triggers, so an edit to either should keep both identical. Monday to Wednesday is 2+4+8 =
    /// 14.
    /// </summary>
    private const string Legs = """
        Legs: Kurzreferenz

        - execution_type: 'Sell' = Short (Prämie kassieren), 'Buy' = Long (Prämie zahlen); genau so geschrieben.
        - option_type: 'P' = Put, 'C' = Call.
        - criterion_name mit criterion_value1/criterion_value2: siehe help_leg_criteria.
        - Delta immer positiv angeben (0.10 = 10 Delta, 0.50 = ATM); bei Puts setzt create_leg das negative Vorzeichen selbst.
        - Optional pro Leg: stop_loss_pct/take_profit_pct als Faktor (1.5 = 150%, nicht 150), stop_loss_use_high, slippage; überschreiben die LegGroup-Werte.

        Schnell-Tools (delta 0.01 bis 0.50):
        - quick_sell_put, quick_sell_call(group_id, delta, optional stop_loss_pct, take_profit_pct)
        - quick_buy_put, quick_buy_call(group_id, delta)
        - quick_protective_put(group_id, short_put_leg_id, offset_points), quick_protective_call(group_id, short_call_leg_id, offset_points): Long-Absicherung offset_points (> 0) unter bzw. über dem Short-Leg.

        Verwalten: list_legs(group_id), update_leg(leg_id, ...; clear_* setzt Felder zurück), delete_leg(leg_id). Legs, die per depend_leg_id auf ein Leg zeigen, vorher anpassen.
        LegGroup: min_dte_days/max_dte_days ('5-8DTE' = 5 und 8, 0DTE = 0 und 0), quantity, contracts_factor (ganze Zahl >= 1).

        weekday_bitmask (create_weekday_trigger): So=1, Mo=2, Di=4, Mi=8, Do=16, Fr=32, Sa=64. Beispiele: Mo=2, Mo+Mi+Fr=42, Mo–Mi=14, Mo–Fr=62, Alle=127.
        """;

    /// <summary>
    /// Each tool method takes no arguments and returns its constant unchanged. Name is the
    /// identifier that clients call and that the help texts cite, and Description is what clients
    /// see when they list the tools.
    /// </summary>
    [McpServerTool(Name = "help_overview"), Description("Grundübersicht über Konzepte.")]
    public string HelpOverview() => Overview;

    /// <summary>
    /// Returns the ordered call examples; their tool names and parameters must match the tools they
    /// cite to stay usable.
    /// </summary>
    [McpServerTool(Name = "help_examples"), Description("Beispiele für typische Strategien.")]
    public string HelpExamples() => Examples;

    /// <summary>
    /// Returns the DSL reference; its description names the SPX_EOD overnight gap pattern kept at
    /// the end of that text.
    /// </summary>
    [McpServerTool(Name = "help_dsl"), Description("DSL-Regeln, Datenquellen und Profi-Patterns (Overnight Gap via SPX_EOD).")]
    public string HelpDsl() => Dsl;

    /// <summary>
    /// Returns the trigger reference, including the fire_type codes 1, 2 and 3 and the weekday
    /// bitmask weights.
    /// </summary>
    [McpServerTool(Name = "help_triggers"), Description("Trigger-Typen erklärt.")]
    public string HelpTriggers() => Triggers;

    /// <summary>
    /// Returns the leg criterion reference, which also explains the put and call sign convention
    /// for criterion values.
    /// </summary>
    [McpServerTool(Name = "help_leg_criteria"), Description("Leg-Kriterien erklärt.")]
    public string HelpLegCriteria() => LegCriteria;

    /// <summary>
    /// Returns the leg reference; its description lists weekday_bitmask because the Legs text
    /// repeats the bitmask table.
    /// </summary>
    [McpServerTool(Name = "help_legs"), Description("Kurzreferenz: Legs (Buy/Sell, Put/Call, Kriterien, Delta, weekday_bitmask).")]
    public string HelpLegs() => Legs;
}
