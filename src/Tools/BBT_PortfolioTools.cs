/*
 * Exposes portfolio and strategy-run operations as MCP tools. Each method checks its arguments,
 * calls the shared BBT_DatabaseService and wraps the outcome in a BBT_ToolResult string, either Ok
 * or Error with a code such as VALIDATION_ERROR or NOT_FOUND. The portfolio methods create, read,
 * update and delete portfolio records. The link methods attach runs to a portfolio or detach them.
 * list_runs and get_run read runs so their ids can be passed to add_run_to_portfolio. Where a
 * "next" list is returned it names follow-up tools, such as create_portfolio, then list_runs, then
 * add_run_to_portfolio, then list_portfolio_runs.
 */
using System.ComponentModel;
using System.Text.Json;
using ModelContextProtocol.Server;
using DalvaRia.Services;

namespace DalvaRia.Tools;

/// <summary>
/// Portfolio-Management Tools.
/// 
/// Portfolios gruppieren mehrere Strategy-Runs zusammen (z.B. "Top 10 ORATS PCS Ergebnisse").
/// 
/// Verwendung:
/// 1. create_portfolio - Erstellt ein neues Portfolio
/// 2. add_run_to_portfolio - Fügt Runs zum Portfolio hinzu
/// 3. list_portfolio_runs - Zeigt alle Runs in einem Portfolio
/// </summary>
[McpServerToolType]
public class BBT_PortfolioTools
{
    /// <summary>
    /// The class's only field; every tool reads and writes through this service, so each call
    /// stands on its own.
    /// </summary>
    private readonly BBT_DatabaseService _databaseService;

    public BBT_PortfolioTools(BBT_DatabaseService databaseService)
    {
        _databaseService = databaseService;
    }

    /// <summary>
    /// Listet alle Portfolios auf.
    /// </summary>
    [McpServerTool(Name = "list_portfolios")]
    [Description("Listet Portfolios auf (neueste zuerst). Nutze dies, um Portfolio-IDs zu finden.")]
    public async Task<string> ListPortfolios(
        [Description("Maximale Anzahl (1-500), Default 100")] int limit = 100)
    {
        // limit is handed to the service unchanged; this method does no clamping of its own.
        var portfolios = await _databaseService.ListPortfoliosAsync(limit);
        
        // The empty case keeps the same type and data shape, with an empty items array, so a
        // caller can always read items.
        if (portfolios.Count == 0)
        {
            return BBT_ToolResult.Ok(
                type: "portfolio_list",
                data: new
                {
                    limit = limit,
                    items = Array.Empty<object>()
                });
        }
        
        // Each portfolio becomes a flat object; both timestamps are cut to minute precision with
        // the "yyyy-MM-dd HH:mm" pattern, so seconds are dropped.
        var payload = portfolios.Select(p => new
        {
            id = p.Id,
            name = p.Name,
            description = p.Description,
            createdAt = p.CreatedAt.ToString("yyyy-MM-dd HH:mm"),
            updatedAt = p.UpdatedAt.ToString("yyyy-MM-dd HH:mm")
        }).ToArray();

        return BBT_ToolResult.Ok(
            type: "portfolio_list",
            data: new
            {
                limit = limit,
                items = payload
            });
    }

    /// <summary>
    /// Ruft ein einzelnes Portfolio ab.
    /// </summary>
    [McpServerTool(Name = "get_portfolio")]
    [Description("Zeigt Details zu einem Portfolio (Name, Beschreibung, Timestamps).")]
    public async Task<string> GetPortfolio(
        [Description("Portfolio-ID")] long portfolio_id)
    {
        // Zero and negative ids are rejected before any database call, and the id is echoed back;
        // the same guard opens most tools below.
        if (portfolio_id <= 0)
        {
            return BBT_ToolResult.Error(
                code: "VALIDATION_ERROR",
                message: "portfolio_id muss > 0 sein.",
                data: new { portfolio_id });
        }

        var portfolio = await _databaseService.GetPortfolioByIdAsync(portfolio_id);
        
        // A null result from the service means no portfolio row has this id.
        if (portfolio == null)
        {
            return BBT_ToolResult.Error(
                code: "NOT_FOUND",
                message: $"Portfolio {portfolio_id} nicht gefunden.",
                data: new { portfolio_id });
        }

        // On success, id and name are also given at the top level next to data, and the caller is
        // pointed to list_portfolio_runs.
        return BBT_ToolResult.Ok(
            type: "portfolio",
            id: portfolio.Id,
            name: portfolio.Name,
            next: new[] { "list_portfolio_runs" },
            data: new
            {
                id = portfolio.Id,
                name = portfolio.Name,
                description = portfolio.Description,
                createdAt = portfolio.CreatedAt.ToString("yyyy-MM-dd HH:mm"),
                updatedAt = portfolio.UpdatedAt.ToString("yyyy-MM-dd HH:mm")
            });
    }

    /// <summary>
    /// Erstellt ein neues Portfolio.
    /// </summary>
    [McpServerTool(Name = "create_portfolio")]
    [Description(@"Erstellt ein neues Portfolio. Danach kannst du Runs mit 'add_run_to_portfolio' hinzufügen.")]
    public async Task<string> CreatePortfolio(
        [Description("Name des Portfolios (Pflicht)")] string name,
        [Description("Beschreibung (optional)")] string? description = null)
    {
        // Null, empty and whitespace-only names are rejected, so "   " fails here.
        if (string.IsNullOrWhiteSpace(name))
        {
            return BBT_ToolResult.Error(
                code: "VALIDATION_ERROR",
                message: "name darf nicht leer sein.");
        }

        // Only the name is trimmed before storage, so "  Top 10  " is stored as "Top 10"; the
        // description is stored exactly as given. The service returns the new id.
        var id = await _databaseService.CreatePortfolioAsync(name.Trim(), description);

        // The name is trimmed again for the reply so it matches the stored value; this reply uses
        // items instead of data.
        return BBT_ToolResult.Ok(
            type: "portfolio",
            id: id,
            name: name.Trim(),
            items: new { id = id, name = name.Trim(), description = description },
            next: new[] { "list_runs", "add_run_to_portfolio" });
    }

    /// <summary>
    /// Aktualisiert ein Portfolio.
    /// </summary>
    [McpServerTool(Name = "update_portfolio")]
    [Description(@"Aktualisiert ein Portfolio. Nur angegebene Felder werden geändert.

BEISPIEL: Beschreibung entfernen
→ update_portfolio(portfolio_id: 1, clear_description: true)")]
    public async Task<string> UpdatePortfolio(
        [Description("Portfolio-ID")] long portfolio_id,
        [Description("Neuer Name (optional)")] string? name = null,
        [Description("Neue Beschreibung (optional)")] string? description = null,
        [Description("Beschreibung auf NULL setzen (entfernen)")] bool clear_description = false)
    {
        // A non-positive id fails before the name check or any database work.
        if (portfolio_id <= 0)
        {
            return BBT_ToolResult.Error(
                code: "VALIDATION_ERROR",
                message: "portfolio_id muss > 0 sein.",
                data: new { portfolio_id });
        }

        // A null name means the name stays unchanged, but a supplied blank name is an error, so
        // the name cannot be cleared with "".
        if (name != null && string.IsNullOrWhiteSpace(name))
        {
            return BBT_ToolResult.Error(
                code: "VALIDATION_ERROR",
                message: "name darf nicht leer sein, wenn angegeben.",
                data: new { name });
        }

        // description and clear_description are both passed on as given; this method does not
        // decide between them when both are set.
        var updated = await _databaseService.UpdatePortfolioAsync(portfolio_id, name, description, clear_description);

        // A false result covers two cases, an unknown portfolio and nothing to change, and they
        // cannot be told apart here.
        if (!updated)
        {
            return BBT_ToolResult.Error(
                code: "NO_CHANGES",
                message: "Keine Änderungen vorgenommen (Portfolio nicht gefunden oder keine Werte angegeben).",
                data: new { portfolio_id });
        }

        // The change list is built from the arguments, not read back from the database. For
        // example, name " A " with clear_description true gives "Name: 'A'" and "Beschreibung:
        // entfernt". If both description and clear_description are set, both description entries
        // appear.
        var changes = new List<string>();
        if (name != null) changes.Add($"Name: '{name.Trim()}'");
        if (description != null) changes.Add("Beschreibung: aktualisiert");
        if (clear_description) changes.Add("Beschreibung: entfernt");

        return BBT_ToolResult.Ok(
            type: "portfolio",
            id: portfolio_id,
            items: new
            {
                portfolioId = portfolio_id,
                changes = changes.ToArray()
            });
    }

    /// <summary>
    /// Löscht ein Portfolio (CASCADE löscht auch Verknüpfungen).
    /// </summary>
    [McpServerTool(Name = "delete_portfolio")]
    [Description("Löscht ein Portfolio. Achtung: Die Zuordnungen zu Runs werden ebenfalls gelöscht (CASCADE).")]
    public async Task<string> DeletePortfolio(
        [Description("Portfolio-ID")] long portfolio_id)
    {
        if (portfolio_id <= 0)
        {
            return BBT_ToolResult.Error(
                code: "VALIDATION_ERROR",
                message: "portfolio_id muss > 0 sein.",
                data: new { portfolio_id });
        }

        // The service reports false when nothing was deleted, and that is returned as NOT_FOUND.
        var deleted = await _databaseService.DeletePortfolioAsync(portfolio_id);

        if (!deleted)
        {
            return BBT_ToolResult.Error(
                code: "NOT_FOUND",
                message: $"Portfolio {portfolio_id} wurde nicht gefunden.",
                data: new { portfolio_id });
        }

        // The reply holds only a deleted flag and the id; nothing is read back.
        return BBT_ToolResult.Ok(
            type: "portfolio",
            id: portfolio_id,
            items: new { deleted = true, portfolioId = portfolio_id });
    }

    /// <summary>
    /// Listet alle Runs in einem Portfolio auf.
    /// </summary>
    [McpServerTool(Name = "list_portfolio_runs")]
    [Description("Listet alle Runs eines Portfolios auf (neueste zuerst).")]
    public async Task<string> ListPortfolioRuns(
        [Description("Portfolio-ID")] long portfolio_id,
        [Description("Maximale Anzahl (1-1000), Default 200")] int limit = 200)
    {
        // The id is checked before the portfolio lookup and before the run query.
        if (portfolio_id <= 0)
        {
            return BBT_ToolResult.Error(
                code: "VALIDATION_ERROR",
                message: "portfolio_id muss > 0 sein.",
                data: new { portfolio_id });
        }

        // Portfolio-Info abrufen
        var portfolio = await _databaseService.GetPortfolioByIdAsync(portfolio_id);
        
        // The portfolio is loaded first so that a missing portfolio gives NOT_FOUND instead of an
        // empty run list, and so its name can go into the reply.
        if (portfolio == null)
        {
            return BBT_ToolResult.Error(
                code: "NOT_FOUND",
                message: $"Portfolio {portfolio_id} nicht gefunden.",
                data: new { portfolio_id });
        }

        // Runs im Portfolio abrufen
        var runs = await _databaseService.ListPortfolioRunsAsync(portfolio_id, limit);

        // An existing portfolio with no linked runs is Ok with empty items, and the caller is
        // pointed to list_runs and add_run_to_portfolio to fill it.
        if (runs.Count == 0)
        {
            return BBT_ToolResult.Ok(
                type: "portfolio_runs",
                id: portfolio_id,
                next: new[] { "add_run_to_portfolio", "list_runs" },
                data: new
                {
                    portfolioId = portfolio_id,
                    name = portfolio.Name,
                    limit = limit,
                    items = Array.Empty<object>()
                });
        }
        
        // finishedAt is null for runs with no finish time, not a formatted string. addedAt comes
        // from the link, not from the run itself.
        var payload = runs.Select(run => new
        {
            runId = run.RunId,
            strategyId = run.StrategyId,
            strategyName = run.StrategyName,
            status = run.Status,
            startedAt = run.StartedAt.ToString("yyyy-MM-dd HH:mm"),
            finishedAt = run.FinishedAt?.ToString("yyyy-MM-dd HH:mm"),
            addedAt = run.AddedAt.ToString("yyyy-MM-dd HH:mm")
        }).ToArray();

        // The non-empty reply carries no next list.
        return BBT_ToolResult.Ok(
            type: "portfolio_runs",
            id: portfolio_id,
            data: new
            {
                portfolioId = portfolio_id,
                name = portfolio.Name,
                limit = limit,
                items = payload
            });
    }

    /// <summary>
    /// Fügt einen Run zu einem Portfolio hinzu.
    /// </summary>
    [McpServerTool(Name = "add_run_to_portfolio")]
    [Description("Fügt einen bestehenden Run zu einem Portfolio hinzu. Ist der Run bereits enthalten, wird das als OK behandelt.")]
    public async Task<string> AddRunToPortfolio(
        [Description("Portfolio-ID")] long portfolio_id,
        [Description("Run-ID (strategy_run.id)")] long run_id)
    {
        if (portfolio_id <= 0)
        {
            return BBT_ToolResult.Error(
                code: "VALIDATION_ERROR",
                message: "portfolio_id muss > 0 sein.",
                data: new { portfolio_id });
        }

        // Both ids must be positive. The portfolio id is checked first, so if both are invalid
        // only portfolio_id is reported.
        if (run_id <= 0)
        {
            return BBT_ToolResult.Error(
                code: "VALIDATION_ERROR",
                message: "run_id muss > 0 sein.",
                data: new { run_id });
        }

        // Prüfe ob Portfolio existiert
        var portfolio = await _databaseService.GetPortfolioByIdAsync(portfolio_id);
        // The two lookups are separate so the error names which one is missing; the portfolio
        // comes first, so if both are missing only the portfolio is reported.
        if (portfolio == null)
        {
            return BBT_ToolResult.Error(
                code: "NOT_FOUND",
                message: $"Portfolio {portfolio_id} nicht gefunden.",
                data: new { portfolio_id });
        }

        // Prüfe ob Run existiert
        var run = await _databaseService.GetStrategyRunByIdAsync(run_id);
        // The run must exist before a link is written, so an unknown run_id never reaches
        // AddRunToPortfolioAsync.
        if (run == null)
        {
            return BBT_ToolResult.Error(
                code: "NOT_FOUND",
                message: $"Run {run_id} nicht gefunden.",
                data: new { run_id });
        }

        // The result's AlreadyExists flag tells a duplicate link apart from a new one.
        var addResult = await _databaseService.AddRunToPortfolioAsync(portfolio_id, run_id);

        // This duplicate branch returns alreadyExists and no next list.
        if (addResult.AlreadyExists)
        {
            // Idempotent: bereits vorhanden ist für AI ein normales Ergebnis.
            return BBT_ToolResult.Ok(
                type: "portfolio_run_link",
                items: new
                {
                    portfolioId = portfolio_id,
                    runId = run_id,
                    alreadyExists = true
                });
        }

        // A new link reports added = true and points to list_portfolio_runs.
        return BBT_ToolResult.Ok(
            type: "portfolio_run_link",
            items: new
            {
                portfolioId = portfolio_id,
                runId = run_id,
                added = true
            },
            next: new[] { "list_portfolio_runs" });
    }

    /// <summary>
    /// Entfernt einen Run aus einem Portfolio.
    /// </summary>
    [McpServerTool(Name = "remove_run_from_portfolio")]
    [Description("Entfernt einen Run aus einem Portfolio (nur die Zuordnung, nicht den Run selbst).")]
    public async Task<string> RemoveRunFromPortfolio(
        [Description("Portfolio-ID")] long portfolio_id,
        [Description("Run-ID (strategy_run.id)")] long run_id)
    {
        if (portfolio_id <= 0)
        {
            return BBT_ToolResult.Error(
                code: "VALIDATION_ERROR",
                message: "portfolio_id muss > 0 sein.",
                data: new { portfolio_id });
        }

        if (run_id <= 0)
        {
            return BBT_ToolResult.Error(
                code: "VALIDATION_ERROR",
                message: "run_id muss > 0 sein.",
                data: new { run_id });
        }

        // No existence lookups are made first. An unknown portfolio, an unknown run and a run that
        // is not linked all come back as false.
        var removed = await _databaseService.RemoveRunFromPortfolioAsync(portfolio_id, run_id);

        // A missing link is still an Ok result, with removed false and notFound true, so removing
        // the same link twice does not produce an error.
        if (!removed)
        {
            return BBT_ToolResult.Ok(
                type: "portfolio_run_link",
                items: new
                {
                    portfolioId = portfolio_id,
                    runId = run_id,
                    removed = false,
                    notFound = true
                });
        }

        return BBT_ToolResult.Ok(
            type: "portfolio_run_link",
            items: new
            {
                portfolioId = portfolio_id,
                runId = run_id,
                removed = true
            });
    }

    /// <summary>
    /// Alle Runs aus einem Portfolio entfernen.
    /// </summary>
    [McpServerTool(Name = "clear_portfolio_runs")]
    [Description("Entfernt alle Runs aus einem Portfolio (nur die Zuordnungen).")]
    public async Task<string> ClearPortfolioRuns(
        [Description("Portfolio-ID")] long portfolio_id)
    {
        if (portfolio_id <= 0)
        {
            return BBT_ToolResult.Error(
                code: "VALIDATION_ERROR",
                message: "portfolio_id muss > 0 sein.",
                data: new { portfolio_id });
        }

        // Prüfe ob Portfolio existiert
        var portfolio = await _databaseService.GetPortfolioByIdAsync(portfolio_id);
        // The lookup makes a missing portfolio a NOT_FOUND error, while an existing portfolio with
        // no links returns Ok with removedRuns 0.
        if (portfolio == null)
        {
            return BBT_ToolResult.Error(
                code: "NOT_FOUND",
                message: $"Portfolio {portfolio_id} nicht gefunden.",
                data: new { portfolio_id });
        }

        // The service returns how many link rows were removed; the runs themselves are not touched
        // here.
        var removedCount = await _databaseService.RemoveAllRunsFromPortfolioAsync(portfolio_id);

        return BBT_ToolResult.Ok(
            type: "portfolio_runs",
            id: portfolio_id,
            items: new
            {
                portfolioId = portfolio_id,
                removedRuns = removedCount
            });
    }

    /// <summary>
    /// Listet zuletzt gestartete Runs auf (vereinfacht).
    /// </summary>
    [McpServerTool(Name = "list_runs")]
    [Description(@"Listet zuletzt gestartete Strategy-Runs auf (read-only). 
Nutze dies, um run_id Werte zu finden, die du in Portfolios hinzufügen willst.")]
    public async Task<string> ListRuns(
        [Description("Optional: nur diese Strategy-ID")] long? strategy_id = null,
        [Description("Optional: Status-Filter (preparing/running/finished/failed/canceled)")] string? status = null,
        [Description("Maximale Anzahl (1-500), Default 50")] int limit = 50)
    {
        // strategy_id, status and limit are passed on unchanged; status is not checked here
        // against the values listed in the description.
        var runs = await _databaseService.ListStrategyRunsAsync(strategy_id, status, limit);

        if (runs.Count == 0)
        {
            // The filters are echoed in the empty result so the caller can see which filter
            // combination matched nothing.
            return BBT_ToolResult.Ok(
                type: "run_list",
                data: new
                {
                    strategyId = strategy_id,
                    status = status,
                    limit = limit,
                    items = Array.Empty<object>()
                });
        }
        
        // Runs are keyed by run.Id here, while list_portfolio_runs uses RunId. Unlike get_run, a
        // blank strategyName is passed on as is.
        var payload = runs.Select(run => new
        {
            id = run.Id,
            strategyId = run.StrategyId,
            strategyName = run.StrategyName,
            status = run.Status,
            startedAt = run.StartedAt.ToString("yyyy-MM-dd HH:mm"),
            finishedAt = run.FinishedAt?.ToString("yyyy-MM-dd HH:mm"),
            progressPercent = run.ProgressPercent,
            exitMode = run.ExitMode
        }).ToArray();

        return BBT_ToolResult.Ok(
            type: "run_list",
            data: new
            {
                strategyId = strategy_id,
                status = status,
                limit = limit,
                items = payload
            });
    }

    /// <summary>
    /// Holt Details zu einem einzelnen Run.
    /// </summary>
    [McpServerTool(Name = "get_run")]
    [Description("Zeigt Details zu einem Strategy-Run (read-only), inkl. Status, Zeiten, Exit-Mode, Params/Summary JSON falls vorhanden.")]
    public async Task<string> GetRun(
        [Description("Run-ID (strategy_run.id)")] long run_id)
    {
        if (run_id <= 0)
        {
            return BBT_ToolResult.Error(
                code: "VALIDATION_ERROR",
                message: "run_id muss > 0 sein.",
                data: new { run_id });
        }

        // The same lookup as in add_run_to_portfolio; null means no run with this id.
        var run = await _databaseService.GetStrategyRunByIdAsync(run_id);
        if (run == null)
        {
            return BBT_ToolResult.Error(
                code: "NOT_FOUND",
                message: $"Run {run_id} nicht gefunden.",
                data: new { run_id });
        }

        // A null, empty or whitespace name is replaced by "(unbekannt)", and only in this tool.
        var strategyName = string.IsNullOrWhiteSpace(run.StrategyName) ? "(unbekannt)" : run.StrategyName;

        // Only this tool returns paramsJson and summaryJson; list_runs leaves them out.
        return BBT_ToolResult.Ok(
            type: "run",
            id: run.Id,
            data: new
            {
                id = run.Id,
                strategyId = run.StrategyId,
                strategyName = strategyName,
                status = run.Status,
                startedAt = run.StartedAt.ToString("yyyy-MM-dd HH:mm"),
                finishedAt = run.FinishedAt?.ToString("yyyy-MM-dd HH:mm"),
                progressPercent = run.ProgressPercent,
                exitMode = run.ExitMode,
                paramsJson = run.ParamsJson,
                summaryJson = run.SummaryJson
            });
    }
}
