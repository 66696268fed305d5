/*
 * Computes a performance summary for one stored strategy run on demand, exposed as an MCP tool.
 * The tool rejects non-positive run IDs, then loads the run's trade payload through the injected
 * database service. It folds the UI-style toggles, filters and start capital into a settings
 * object and hands payload and settings to a statistics service. The summary is computed from the
 * trades on every call rather than read from anything stored. The settings and the summary are
 * returned together inside the shared tool envelope.
 */
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using ModelContextProtocol.Server;
using DalvaRia.Services;

namespace DalvaRia.Tools
{
    /// <summary>
    /// MCP Tools für Run-Statistiken/Auswertungen (1:1 nah am Frontend run-analysis.js).
    /// </summary>
    [McpServerToolType]
    public class BBT_RunStatsTools
    {
        /// <summary>
        /// Only the database service comes from the caller; the statistics service is built by the
        /// constructor itself.
        /// </summary>
        private readonly BBT_DatabaseService _databaseService;
        private readonly BBT_RunStatisticsService _runStatisticsService;

        public BBT_RunStatsTools(BBT_DatabaseService databaseService)
        {
            _databaseService = databaseService;
            // Created directly rather than injected, so each instance of this tool type gets its
            // own statistics service.
            _runStatisticsService = new BBT_RunStatisticsService();
        }

        [McpServerTool(Name = "get_run_summary")]
        [Description(
            "Berechnet die Run-Statistiken (Summary) 1:1 wie im Frontend (run-analysis.js).\r\n" +
            "Settings entsprechen den UI-Toggles: use_slippage, use_fees, cap_non_opening_losses_at_sl sowie Filter.\r\n\r\n" +
            "Hinweis: Dieses Tool berechnet die Summary selbst (nicht aus summary_json), damit es exakt den UI-Parametern folgt.")]
        public async Task<string> GetRunSummary(
            [Description("Run-ID (strategy_run.id)")] long run_id,
            [Description("UseSlippage Toggle (Default: true)")] bool use_slippage = true,
            [Description("UseFees Toggle (Default: true)")] bool use_fees = true,
            [Description("CapNonOpeningLossesAtSL Toggle (Default: true)")] bool cap_non_opening_losses_at_sl = true,
            [Description("Startkapital für Return%/Drawdown (Default: 10000)")] double start_capital = 10000,
            [Description("Wochentag-Filter aktivieren (Default: false). Werte: 0=So,1=Mo..6=Sa")] bool use_weekday_filter = false,
            [Description("Ausgewählte Wochentage, z.B. [1,2,3,4,5] (Default: leer = alle)")] int[] selected_weekdays = null,
            [Description("Uhrzeit-Filter aktivieren (Default: false). Werte: \"HH:MM:SS\" wie in open_ts")] bool use_time_filter = false,
            [Description("Ausgewählte Zeiten, z.B. [\"10:15:00\",\"11:00:00\"] (Default: leer = alle)")] string[] selected_times = null,
            [Description("Datums-Filter aktivieren (Default: false). Format: YYYY-MM-DD")] bool use_date_filter = false,
            [Description("Datum von (inkl.) im Format YYYY-MM-DD (optional)")] string date_from = null,
            [Description("Datum bis (inkl.) im Format YYYY-MM-DD (optional)")] string date_to = null)
        {
            // Checked before any database access, so a call with 0 or -5 never reaches the
            // database.
            if (run_id <= 0)
            {
                return BBT_ToolResult.Error("VALIDATION_ERROR", "run_id muss > 0 sein.", new { run_id });
            }

            var payload = await _databaseService.GetRunTradesForStatisticsAsync(run_id);
            // A null payload covers both an unknown run and a run with nothing to evaluate; both
            // are reported as NOT_FOUND.
            if (payload == null)
            {
                return BBT_ToolResult.Error("NOT_FOUND", $"Run {run_id} nicht gefunden oder keine Daten verfügbar.", new { run_id });
            }

            // Null arrays become empty lists and null dates become empty strings, so the service
            // never receives null filter values. The parameter descriptions define an empty
            // selection as "all".
            var settings = new BBT_RunSummarySettings
            {
                UseSlippage = use_slippage,
                UseFees = use_fees,
                CapNonOpeningLossesAtSL = cap_non_opening_losses_at_sl,
                UseWeekdayFilter = use_weekday_filter,
                SelectedWeekdays = selected_weekdays != null ? selected_weekdays.ToList() : new List<int>(),
                UseTimeFilter = use_time_filter,
                SelectedTimes = selected_times != null ? selected_times.ToList() : new List<string>(),
                UseDateFilter = use_date_filter,
                DateFrom = date_from ?? "",
                DateTo = date_to ?? "",
                StartCapital = start_capital,
            };

            // The summary is derived from the raw trades with the caller's settings, so different
            // toggles on the same run give different results.
            var summary = _runStatisticsService.ComputeRunSummary(payload, settings);

            // The normalized settings are returned next to the summary, so the caller sees the
            // values actually used, including the empty lists that replaced nulls.
            return BBT_ToolResult.Ok(
                tool: "run_summary",
                runId: run_id,
                warnings: null,
                fixes: null,
                notes: null,
                data: new
                {
                    RunId = run_id,
                    Settings = settings,
                    Summary = summary
                });
        }
    }
}
