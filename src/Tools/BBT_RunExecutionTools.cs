/*
 * Lets an MCP client queue a backtest job for a strategy, either by id or by first narrowing a
 * name down to exactly one strategy. Both paths end in EnqueueStrategyRunAsync on the shared
 * BBT_DatabaseService. Results are written straight to indented JSON with System.Text.Json, not
 * through BBT_ToolResult. The service's ok, jobId, position, note, error and runningRunId values
 * are copied into the reply unchanged.
 */
using System.ComponentModel;
using System.Text.Json;
using ModelContextProtocol.Server;
using DalvaRia.Services;

namespace DalvaRia.Tools;

/// <summary>
/// Run-Execution Tools für MCP.
/// 
/// Ermöglicht dem MCP, Backtest-Runs zu enqueuen.
/// Der StrategyWorker pollt die Queue und startet den Backtest.
/// </summary>
[McpServerToolType]
public class BBT_RunExecutionTools
{
    private readonly BBT_DatabaseService _databaseService;

    public BBT_RunExecutionTools(BBT_DatabaseService databaseService)
    {
        _databaseService = databaseService;
    }

    /// <summary>
    /// Enqueued einen Backtest-Run (Job) für eine Strategie.
    /// </summary>
    [McpServerTool(Name = "enqueue_strategy_run")]
    [Description(@"Enqueued einen Backtest-Run (Job in BBT.job_queue). Der Worker startet anschließend den Backtest.

Rückgabe: JSON mit ok, jobId, position (+ optional note/error).

Hinweis zu user_id:
- Wenn user_id angegeben ist, gilt Duplicate-Schutz pro (user_id, strategy_id).
- Wenn user_id nicht angegeben ist, gilt Duplicate-Schutz nur für Jobs mit user_id = NULL.")]
    public async Task<string> EnqueueStrategyRun(
        [Description("Strategie-ID (strategy.id)")] long strategy_id,
        [Description("Optional: User-ID (für Duplicate-Schutz in der zentralen Queue)")] long? user_id = null,
        [Description("Optional: Priorität (Default 0). Höher = früher dran.")] int priority = 0)
    {
        // No arguments are checked here; strategy_id, user_id and priority go straight to the
        // service, and any rejection shows up in result.Ok and result.Error.
        var result = await _databaseService.EnqueueStrategyRunAsync(strategy_id, user_id, priority);

        var payload = new
        {
            ok = result.Ok,
            jobId = result.JobId,
            position = result.Position,
            note = result.Note,
            error = result.Error,
            runningRunId = result.RunningRunId
        };

        // With no naming policy set, the property names appear exactly as declared in the
        // anonymous object, for example jobId and runningRunId.
        return JsonSerializer.Serialize(payload, new JsonSerializerOptions
        {
            WriteIndented = true
        });
    }

    /// <summary>
    /// Enqueued einen Backtest-Run per Strategie-Name.
    /// Für Ultra-einfache Bedienung im Chat (User muss keine ID kennen).
    /// </summary>
    [McpServerTool(Name = "enqueue_strategy_run_by_name")]
    [Description(@"Enqueued einen Backtest-Run anhand des Strategie-Namens (User muss keine ID kennen).

Matching:
- Zuerst exakter Match (case-insensitive)
- Dann LIKE (contains, case-insensitive)

Wenn 0 oder mehrere Treffer: gibt candidates zurück (AI soll dann nachfragen).")]
    public async Task<string> EnqueueStrategyRunByName(
        [Description("Strategie-Name (oder Teilstring)")] string strategy_name,
        [Description("Optional: User-ID (für Duplicate-Schutz in der zentralen Queue)")] long? user_id = null,
        [Description("Optional: Priorität (Default 0). Höher = früher dran.")] int priority = 0)
    {
        // A blank name is rejected before any database call; this error reply has no candidates
        // field.
        if (string.IsNullOrWhiteSpace(strategy_name))
        {
            return JsonSerializer.Serialize(new
            {
                ok = false,
                error = "strategy_name darf nicht leer sein."
            }, new JsonSerializerOptions { WriteIndented = true });
        }

        // The trimmed name is searched with a limit of 10 candidates.
        var candidates = await _databaseService.FindStrategiesByNameAsync(strategy_name.Trim(), 10);

        if (candidates.Count == 0)
        {
            return JsonSerializer.Serialize(new
            {
                ok = false,
                error = $"Keine Strategie gefunden für '{strategy_name.Trim()}'.",
                candidates = Array.Empty<object>()
            }, new JsonSerializerOptions { WriteIndented = true });
        }

        // Any count other than one is ambiguous here. The candidates are returned with id, name
        // and optionSymbol so the caller can retry with a more exact name or use
        // enqueue_strategy_run with an id. The count in the message is the length of the returned
        // list.
        if (candidates.Count != 1)
        {
            var list = candidates.Select(s => new
            {
                id = s.Id,
                name = s.Name,
                optionSymbol = s.OptionSymbol
            }).ToArray();

            return JsonSerializer.Serialize(new
            {
                ok = false,
                error = $"Strategie-Name ist nicht eindeutig ({candidates.Count} Treffer). Bitte präzisieren.",
                candidates = list
            }, new JsonSerializerOptions { WriteIndented = true });
        }

        // Exactly one match was found, and its id is what gets queued.
        var resolved = candidates[0];
        var enqueueResult = await _databaseService.EnqueueStrategyRunAsync(resolved.Id, user_id, priority);

        // resolvedStrategy is added so the caller can confirm which strategy a partial name
        // matched.
        var payload = new
        {
            ok = enqueueResult.Ok,
            jobId = enqueueResult.JobId,
            position = enqueueResult.Position,
            note = enqueueResult.Note,
            error = enqueueResult.Error,
            runningRunId = enqueueResult.RunningRunId,
            resolvedStrategy = new
            {
                id = resolved.Id,
                name = resolved.Name,
                optionSymbol = resolved.OptionSymbol
            }
        };

        return JsonSerializer.Serialize(payload, new JsonSerializerOptions
        {
            WriteIndented = true
        });
    }

}
