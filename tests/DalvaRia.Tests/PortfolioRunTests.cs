/*
 * Tests the portfolio, run, run-summary, job-queue and audit tools over HTTP against the fixture's
 * per-user schema. Strategies, runs and trades are written directly with SQL through InsertAsync
 * and ExecAsync, and the tools are then called to read, link or aggregate them. job_queue and
 * mcp_audit_log are read and cleaned through AuthConnection, which points at the BBT database
 * rather than the user schema. xUnit creates a new instance for each test, so every test gets its
 * own random _tag appended to names; this keeps name searches and listings apart from rows that
 * other tests or earlier runs left behind. Enqueue calls send the AllowRun header, and
 * DisposeAsync removes the queue jobs of this schema after each test.
 */
using System.Net;
using System.Text.Json;
using Xunit;

namespace DalvaRia.Tests;

/// <summary>
/// Portfolios, runs, run summary, the run queue and the audit row, over HTTP. Strategies, runs and
/// trades are inserted with SQL as create_strategy and the backtest worker would.
/// </summary>
[Collection("server")]
public class PortfolioRunTests : IAsyncLifetime
{
    /// <summary>
    /// Root connection with Database=BBT, where job_queue and mcp_audit_log are queried, outside
    /// the fixture's user schema.
    /// </summary>
    private const string AuthConnection = ServerFixture.RootConnection + "Database=BBT;";
    /// <summary>
    /// Header name and value sent with every enqueue call below.
    /// </summary>
    private static readonly (string, string) AllowRun = ("X-BBT-Allow-Run", "1");

    private readonly ServerFixture _f;
    /// <summary>
    /// First six hex characters of a new GUID; names built with it are unlikely to collide with
    /// earlier rows.
    /// </summary>
    private readonly string _tag = Guid.NewGuid().ToString("N")[..6];

    public PortfolioRunTests(ServerFixture f) => _f = f;

    /// <summary>
    /// Nothing to set up; IAsyncLifetime is implemented for the cleanup in DisposeAsync.
    /// </summary>
    public Task InitializeAsync() => Task.CompletedTask;

    /// <summary>job_queue is shared: remove the jobs of the fixture's schema.</summary>
    public Task DisposeAsync() => ServerFixture.ExecAsync(AuthConnection,
        "DELETE FROM job_queue WHERE schema_name = @s", ("@s", _f.UserSchema));

    /// <summary>
    /// LAST_INSERT_ID() runs in the same command on the same connection, so it returns the id of
    /// the row just inserted; Convert.ToInt64 accepts whatever integer type the provider returns.
    /// </summary>
    private async Task<long> InsertAsync(string sql, params (string, object?)[] p)
        => Convert.ToInt64(await ServerFixture.ScalarAsync(_f.UserConnection, sql + "; SELECT LAST_INSERT_ID();", p));

    /// <summary>
    /// Minimal strategy row with option symbol SPX and an empty config.
    /// </summary>
    private Task<long> StrategyAsync(string name)
        => InsertAsync("INSERT INTO strategy (name, option_symbol, config_json) VALUES (@n, 'SPX', '{}')", ("@n", name));

    /// <summary>
    /// Fixed progress 42.5, exit mode 'group' and small params and summary JSON are inserted so
    /// get_run can be checked field by field; a null finishedAt stores NULL.
    /// </summary>
    private Task<long> RunAsync(long strategyId, string status, string startedAt, string? finishedAt = null)
        => InsertAsync(@"INSERT INTO strategy_run (strategy_id, status, started_at, finished_at, progress_percent, exit_mode, params_json, summary_json)
VALUES (@s, @st, @start, @fin, 42.5, 'group', '{""p"":1}', '{""pnl"":7}')",
            ("@s", strategyId), ("@st", status), ("@start", startedAt), ("@fin", finishedAt));

    /// <summary>
    /// These tools nest the error code under error.code.
    /// </summary>
    private static string Code(JsonElement r) => r.GetProperty("error").GetProperty("code").GetString()!;

    [Fact]
    public async Task PortfolioLifecycle()
    {
        // Leading and trailing spaces in the name are trimmed before storing, as the SELECT on
        // portfolio.name checks.
        var created = await _f.CallAsync("create_portfolio", new { name = "  Top PCS " + _tag, description = "erste" });
        Assert.True(created.GetProperty("ok").GetBoolean());
        long id = created.GetProperty("id").GetInt64();
        Assert.Equal("Top PCS " + _tag, await ServerFixture.ScalarAsync(_f.UserConnection, "SELECT name FROM portfolio WHERE id=@id", ("@id", id)));
        // Created second, so it must come first in the newest-first listing.
        long newer = (await _f.CallAsync("create_portfolio", new { name = "Neuer " + _tag })).GetProperty("id").GetInt64();

        var items = (await _f.CallAsync("list_portfolios")).GetProperty("data").GetProperty("items").EnumerateArray()
            .Select(p => p.GetProperty("id").GetInt64()).ToList();
        // The >= 0 check stops a missing newer id (IndexOf returns -1) from passing as "before"
        // the older one.
        Assert.True(items.IndexOf(newer) < items.IndexOf(id) && items.IndexOf(newer) >= 0, "newest first");

        var got = (await _f.CallAsync("get_portfolio", new { portfolio_id = id })).GetProperty("data");
        Assert.Equal("erste", got.GetProperty("description").GetString());

        // Renames and sets description to NULL in one call through clear_description.
        var upd = await _f.CallAsync("update_portfolio", new { portfolio_id = id, name = "Umbenannt " + _tag, clear_description = true });
        Assert.True(upd.GetProperty("ok").GetBoolean());
        got = (await _f.CallAsync("get_portfolio", new { portfolio_id = id })).GetProperty("data");
        Assert.Equal("Umbenannt " + _tag, got.GetProperty("name").GetString());
        Assert.Equal(JsonValueKind.Null, got.GetProperty("description").ValueKind);
        // Description alone is enough to update; the new value is checked directly in the table.
        await _f.CallAsync("update_portfolio", new { portfolio_id = id, description = "zweite" });
        Assert.Equal("zweite", await ServerFixture.ScalarAsync(_f.UserConnection, "SELECT description FROM portfolio WHERE id=@id", ("@id", id)));

        // Nothing to change, or an unknown portfolio: NO_CHANGES.
        Assert.Equal("NO_CHANGES", Code(await _f.CallAsync("update_portfolio", new { portfolio_id = id })));
        // An unknown portfolio id also yields NO_CHANGES rather than NOT_FOUND.
        Assert.Equal("NO_CHANGES", Code(await _f.CallAsync("update_portfolio", new { portfolio_id = 987654321, name = "x" })));

        // The links go with the portfolio; a second delete is NOT_FOUND.
        long run = await RunAsync(await StrategyAsync("Del " + _tag), "finished", "2024-01-02 09:00:00");
        await _f.CallAsync("add_run_to_portfolio", new { portfolio_id = id, run_id = run });
        Assert.True((await _f.CallAsync("delete_portfolio", new { portfolio_id = id })).GetProperty("ok").GetBoolean());
        // After the delete no portfolio_run row refers to the portfolio.
        Assert.Equal(0L, Convert.ToInt64(await ServerFixture.ScalarAsync(_f.UserConnection,
            "SELECT COUNT(*) FROM portfolio_run WHERE portfolio_id=@id", ("@id", id))));
        Assert.Equal("NOT_FOUND", Code(await _f.CallAsync("delete_portfolio", new { portfolio_id = id })));
        Assert.Equal("NOT_FOUND", Code(await _f.CallAsync("get_portfolio", new { portfolio_id = id })));
        // Id 0 is rejected before any lookup, with VALIDATION_ERROR instead of NOT_FOUND.
        Assert.Equal("VALIDATION_ERROR", Code(await _f.CallAsync("get_portfolio", new { portfolio_id = 0 })));
    }

    [Fact]
    public async Task PortfolioRunLinks()
    {
        long strategy = await StrategyAsync("Links " + _tag);
        // The older run is finished with a finish time; the newer one is still running and has
        // none, so both finishedAt shapes appear in the listing.
        long older = await RunAsync(strategy, "finished", "2024-01-02 09:00:00", "2024-01-02 09:30:00");
        long newer = await RunAsync(strategy, "running", "2024-01-03 09:00:00");
        long pid = (await _f.CallAsync("create_portfolio", new { name = "Links " + _tag })).GetProperty("id").GetInt64();

        var first = await _f.CallAsync("add_run_to_portfolio", new { portfolio_id = pid, run_id = older });
        Assert.True(first.GetProperty("items").GetProperty("added").GetBoolean());
        // Adding the same run twice is not an error: ok stays true and items.alreadyExists flags
        // the duplicate.
        var again = await _f.CallAsync("add_run_to_portfolio", new { portfolio_id = pid, run_id = older });
        Assert.True(again.GetProperty("ok").GetBoolean());
        Assert.True(again.GetProperty("items").GetProperty("alreadyExists").GetBoolean());
        await _f.CallAsync("add_run_to_portfolio", new { portfolio_id = pid, run_id = newer });

        // An unknown run or an unknown portfolio gives NOT_FOUND; a zero run id gives
        // VALIDATION_ERROR.
        Assert.Equal("NOT_FOUND", Code(await _f.CallAsync("add_run_to_portfolio", new { portfolio_id = pid, run_id = 987654321 })));
        Assert.Equal("NOT_FOUND", Code(await _f.CallAsync("add_run_to_portfolio", new { portfolio_id = 987654321, run_id = older })));
        Assert.Equal("VALIDATION_ERROR", Code(await _f.CallAsync("add_run_to_portfolio", new { portfolio_id = pid, run_id = 0 })));

        var runs = (await _f.CallAsync("list_portfolio_runs", new { portfolio_id = pid })).GetProperty("data").GetProperty("items")
            .EnumerateArray().ToList();
        // Runs in a portfolio are listed newest start first, regardless of the order they were
        // added.
        Assert.Equal(new[] { newer, older }, runs.Select(r => r.GetProperty("runId").GetInt64()));
        Assert.Equal("Links " + _tag, runs[0].GetProperty("strategyName").GetString());
        Assert.Equal(JsonValueKind.Null, runs[0].GetProperty("finishedAt").ValueKind);
        // Timestamps are formatted to the minute without seconds, and an unfinished run has a JSON
        // null finishedAt.
        Assert.Equal("2024-01-02 09:30", runs[1].GetProperty("finishedAt").GetString());

        var removed = await _f.CallAsync("remove_run_from_portfolio", new { portfolio_id = pid, run_id = newer });
        Assert.True(removed.GetProperty("items").GetProperty("removed").GetBoolean());
        // Removing a link that is already gone reports items.notFound instead of failing.
        var missing = await _f.CallAsync("remove_run_from_portfolio", new { portfolio_id = pid, run_id = newer });
        Assert.True(missing.GetProperty("items").GetProperty("notFound").GetBoolean());

        // The newer run is added back so clear_portfolio_runs has two links to remove and report.
        await _f.CallAsync("add_run_to_portfolio", new { portfolio_id = pid, run_id = newer });
        var cleared = await _f.CallAsync("clear_portfolio_runs", new { portfolio_id = pid });
        Assert.Equal(2, cleared.GetProperty("items").GetProperty("removedRuns").GetInt32());
        Assert.Empty((await _f.CallAsync("list_portfolio_runs", new { portfolio_id = pid })).GetProperty("data").GetProperty("items").EnumerateArray());
        // Clearing or listing an unknown portfolio gives NOT_FOUND, not an empty result.
        Assert.Equal("NOT_FOUND", Code(await _f.CallAsync("clear_portfolio_runs", new { portfolio_id = 987654321 })));
        Assert.Equal("NOT_FOUND", Code(await _f.CallAsync("list_portfolio_runs", new { portfolio_id = 987654321 })));
    }

    [Fact]
    public async Task RunsAreListedAndShown()
    {
        long strategy = await StrategyAsync("Runs " + _tag);
        long finished = await RunAsync(strategy, "finished", "2024-02-01 09:00:00", "2024-02-01 10:00:00");
        long running = await RunAsync(strategy, "running", "2024-02-02 09:00:00");

        // Without a filter list_runs returns both runs of the strategy, newest start first.
        var all = (await _f.CallAsync("list_runs", new { strategy_id = strategy })).GetProperty("data").GetProperty("items")
            .EnumerateArray().Select(r => r.GetProperty("id").GetInt64());
        Assert.Equal(new[] { running, finished }, all);
        var byStatus = (await _f.CallAsync("list_runs", new { strategy_id = strategy, status = "finished" })).GetProperty("data")
            .GetProperty("items").EnumerateArray().Select(r => r.GetProperty("id").GetInt64());
        Assert.Equal(new[] { finished }, byStatus);
        // limit=1 keeps only the newest run.
        var limited = (await _f.CallAsync("list_runs", new { strategy_id = strategy, limit = 1 })).GetProperty("data").GetProperty("items");
        Assert.Equal(running, Assert.Single(limited.EnumerateArray()).GetProperty("id").GetInt64());

        var run = (await _f.CallAsync("get_run", new { run_id = finished })).GetProperty("data");
        Assert.Equal("Runs " + _tag, run.GetProperty("strategyName").GetString());
        Assert.Equal("finished", run.GetProperty("status").GetString());
        // startedAt and finishedAt use the same minute format as the portfolio run listing.
        Assert.Equal("2024-02-01 09:00", run.GetProperty("startedAt").GetString());
        Assert.Equal("2024-02-01 10:00", run.GetProperty("finishedAt").GetString());
        // progress_percent comes back as the number 42.5 inserted by RunAsync; params and summary
        // JSON come back as strings.
        Assert.Equal(42.5m, run.GetProperty("progressPercent").GetDecimal());
        Assert.Equal("group", run.GetProperty("exitMode").GetString());
        Assert.Equal("{\"p\":1}", run.GetProperty("paramsJson").GetString());
        Assert.Equal("{\"pnl\":7}", run.GetProperty("summaryJson").GetString());

        Assert.Equal("NOT_FOUND", Code(await _f.CallAsync("get_run", new { run_id = 987654321 })));
        // A negative id is a VALIDATION_ERROR like zero.
        Assert.Equal("VALIDATION_ERROR", Code(await _f.CallAsync("get_run", new { run_id = -1 })));
    }

    /// <summary>
    /// Three sold legs, multiplier 100, each its own group; PnL = (open - |exit| - slippage) * qty * 100 - fees:
    /// Mon 2024-03-04 10:00 (2.0-0.5-0.1)*1*100-3 = 137; Tue 11:00 (1.0-3.0-0.1)*1*100-3 = -213;
    /// Wed 10:00 (1.5-0.2-0.1)*2*100-3 = 237. Total 161; cumulative 137, -76, 161, so the drawdown
    /// is -213 from the peak 10137 (2.13 % of the start, 213/10137 of the peak), recovered after 2 days.
    /// </summary>
    [Fact]
    public async Task RunSummaryMatchesHandFigures()
    {
        long strategy = await StrategyAsync("Summary " + _tag);
        long run = await RunAsync(strategy, "finished", "2024-03-07 09:00:00");
        // Each tuple is group id, open time, open price, exit price, close_mid and quantity; only
        // Tuesday has a close_mid, 4.0, above its exit of 3.0.
        foreach (var (group, ts, open, exit, closeMid, qty) in new (long, string, double, double, double?, double)[]
        {
            (11, "2024-03-04 10:00:00", 2.0, 0.5, null, 1),
            (12, "2024-03-05 11:00:00", 1.0, 3.0, 4.0, 1),
            (13, "2024-03-06 10:00:00", 1.5, 0.2, null, 2),
        })
        {
            // Each trade gets leg_id = group + 100, fees 3 and slippage 0.1, and pnl is stored as
            // 0, so the totals below show that the summary computes PnL itself rather than reading
            // that column.
            await ServerFixture.ExecAsync(_f.UserConnection, @"INSERT INTO strategy_run_trade
(run_id, group_run_id, leg_id, open_ts, open_mid, close_mid, exit_price, fees, slippage, quantity, execution_type, pnl, exit_type)
VALUES (@r, @g, @g + 100, @ts, @open, @cm, @exit, 3, 0.1, @q, 'sell', 0, 'leg')",
                ("@r", run), ("@g", group), ("@ts", ts), ("@open", open), ("@cm", closeMid), ("@exit", exit), ("@q", qty));
        }

        // Fails with the full reply if ok is false, otherwise returns the data.Summary object.
        async Task<JsonElement> Summary(object args)
        {
            var res = await _f.CallAsync("get_run_summary", args);
            Assert.True(res.GetProperty("ok").GetBoolean(), res.ToString());
            return res.GetProperty("data").GetProperty("Summary");
        }
        int Total(JsonElement s) => s.GetProperty("TotalPnL").GetInt32();

        var s = await Summary(new { run_id = run });
        Assert.Equal(161, Total(s));
        // Premium sold is open price times quantity times 100 per trade: 2.0*1*100 + 1.0*1*100 +
        // 1.5*2*100 = 600.
        Assert.Equal(600, s.GetProperty("PremiumSold").GetDouble(), 6);
        Assert.Equal(-213, s.GetProperty("MaxDrawdown").GetInt32());
        // 213 of a start of 10000 is 2.13 %; the peak 10137 is that start plus Monday's 137.
        Assert.Equal(2.13, s.GetProperty("MaxDrawdownPctStart").GetDouble(), 6);
        Assert.Equal(213.0 / 10137 * 100, s.GetProperty("MaxDrawdownPctPeak").GetDouble(), 6);
        // The drawdown is dated on the peak day, Monday, not on Tuesday when the loss occurred.
        Assert.Equal("2024-03-04", s.GetProperty("MaxDrawdownDate").GetString());
        // Recovery counts from Monday's peak of 137 to Wednesday, when the cumulative 161 is
        // higher again.
        Assert.Equal(2, s.GetProperty("DaysToRecover").GetInt32());
        Assert.Equal(3, s.GetProperty("GroupsTradedCount").GetInt32());
        // Monday and Wednesday win and Tuesday loses; with one leg per group the leg counts match
        // the group counts.
        Assert.Equal(2, s.GetProperty("WinGroupsCount").GetInt32());
        Assert.Equal(1, s.GetProperty("LossLegsCount").GetInt32());
        // Win rates are percentages: 2 of 3 gives 66.67.
        Assert.Equal(200.0 / 3, s.GetProperty("GroupWinRate").GetDouble(), 6);
        Assert.Equal(200.0 / 3, s.GetProperty("LegWinRate").GetDouble(), 6);

        // Toggles: without fees +9; without slippage +0.1*(1+1+2)*100 = +40; uncapped Tue closes at 4.0: -100.
        Assert.Equal(170, Total(await Summary(new { run_id = run, use_fees = false })));
        Assert.Equal(201, Total(await Summary(new { run_id = run, use_slippage = false })));
        // Without the cap Tuesday closes at close_mid 4.0: (1.0-4.0-0.1)*1*100-3 = -313 instead of
        // -213, so the total drops from 161 to 61.
        Assert.Equal(61, Total(await Summary(new { run_id = run, cap_non_opening_losses_at_sl = false })));

        // Filters: Mon+Wed; 11:00:00 only; from Tuesday on; a selection without its switch is ignored.
        Assert.Equal(374, Total(await Summary(new { run_id = run, use_weekday_filter = true, selected_weekdays = new[] { 1, 3 } })));
        // Only Tuesday opened at 11:00:00, so its -213 is the whole total.
        Assert.Equal(-213, Total(await Summary(new { run_id = run, use_time_filter = true, selected_times = new[] { "11:00:00" } })));
        // From 2024-03-05 on, Tuesday and Wednesday remain: -213 + 237 = 24.
        Assert.Equal(24, Total(await Summary(new { run_id = run, use_date_filter = true, date_from = "2024-03-05" })));
        // selected_weekdays without use_weekday_filter leaves all three trades in, so the total
        // stays 161.
        Assert.Equal(161, Total(await Summary(new { run_id = run, selected_weekdays = new[] { 1 } })));

        // A run without trades and an unknown run are NOT_FOUND; a bad id VALIDATION_ERROR.
        long empty = await RunAsync(strategy, "running", "2024-03-08 09:00:00");
        // A run that exists but has no trades answers the same NOT_FOUND as an unknown run.
        Assert.Equal("NOT_FOUND", Code(await _f.CallAsync("get_run_summary", new { run_id = empty })));
        Assert.Equal("NOT_FOUND", Code(await _f.CallAsync("get_run_summary", new { run_id = 987654321 })));
        Assert.Equal("VALIDATION_ERROR", Code(await _f.CallAsync("get_run_summary", new { run_id = 0 })));
    }

    [Fact]
    public async Task EnqueueKeepsOneOpenJobPerUserAndStrategy()
    {
        // Two strategies: a is queued repeatedly; b has a running run so the enqueue reply can
        // report runningRunId.
        long a = await StrategyAsync("Queue A " + _tag);
        long b = await StrategyAsync("Queue B " + _tag);
        long runningRun = await RunAsync(b, "running", "2024-04-01 09:00:00");
        // A priority nobody else uses; positions are compared with the first job's, since jobs of
        // other runs may stand ahead in the shared queue.
        int prio = 1_900_000_000 + Random.Shared.Next(1_000_000);

        // User 7 queues strategy a; the returned position is the baseline for the later position
        // checks.
        var first = await _f.CallAsync("enqueue_strategy_run", new { strategy_id = a, user_id = 7, priority = prio }, AllowRun);
        Assert.True(first.GetProperty("ok").GetBoolean(), first.ToString());
        long job = first.GetProperty("jobId").GetInt64();
        int position = first.GetProperty("position").GetInt32();
        // The job row in the shared queue carries the fixture's schema, user 7, strategy a and
        // status 'queued'.
        Assert.Equal(_f.UserSchema, await ServerFixture.ScalarAsync(AuthConnection,
            "SELECT schema_name FROM job_queue WHERE id=@id AND user_id=7 AND strategy_id=@s AND status='queued'", ("@id", job), ("@s", a)));

        // A second open job for the same user and strategy is refused, and the reply names the
        // existing job and gives an error message.
        var dup = await _f.CallAsync("enqueue_strategy_run", new { strategy_id = a, user_id = 7, priority = prio }, AllowRun);
        Assert.False(dup.GetProperty("ok").GetBoolean());
        Assert.Equal(job, dup.GetProperty("jobId").GetInt64());
        Assert.False(string.IsNullOrEmpty(dup.GetProperty("error").GetString()));

        // Another user, and the jobs without user: each its own open job; then the null-user duplicate.
        var otherUser = await _f.CallAsync("enqueue_strategy_run", new { strategy_id = a, user_id = 8, priority = prio }, AllowRun);
        Assert.True(otherUser.GetProperty("ok").GetBoolean());
        // Same priority for another user places the new job directly behind the first one.
        Assert.Equal(position + 1, otherUser.GetProperty("position").GetInt32());
        // A job without a user is allowed once; the next one without a user is refused even though
        // it gives no priority.
        Assert.True((await _f.CallAsync("enqueue_strategy_run", new { strategy_id = a, priority = prio }, AllowRun)).GetProperty("ok").GetBoolean());
        Assert.False((await _f.CallAsync("enqueue_strategy_run", new { strategy_id = a }, AllowRun)).GetProperty("ok").GetBoolean());

        // Higher priority goes first; the strategy's running run is reported.
        var urgent = await _f.CallAsync("enqueue_strategy_run", new { strategy_id = b, user_id = 7, priority = prio + 1 }, AllowRun);
        Assert.True(urgent.GetProperty("ok").GetBoolean());
        // Priority prio + 1 puts this job ahead, so it takes the first job's position.
        Assert.Equal(position, urgent.GetProperty("position").GetInt32());
        Assert.Equal(runningRun, urgent.GetProperty("runningRunId").GetInt64());

        // A job the worker has finished no longer blocks; a running one does, without a position.
        await ServerFixture.ExecAsync(AuthConnection, "UPDATE job_queue SET status='done' WHERE id=@id", ("@id", job));
        var next = await _f.CallAsync("enqueue_strategy_run", new { strategy_id = a, user_id = 7, priority = prio }, AllowRun);
        Assert.True(next.GetProperty("ok").GetBoolean());
        // With that job set to running a further enqueue is refused, and position is a JSON null
        // because the job is no longer waiting.
        await ServerFixture.ExecAsync(AuthConnection, "UPDATE job_queue SET status='running' WHERE id=@id",
            ("@id", next.GetProperty("jobId").GetInt64()));
        var busy = await _f.CallAsync("enqueue_strategy_run", new { strategy_id = a, user_id = 7 }, AllowRun);
        Assert.False(busy.GetProperty("ok").GetBoolean());
        Assert.Equal(JsonValueKind.Null, busy.GetProperty("position").ValueKind);

        // An unknown strategy is refused, and no job row is written for it in this schema.
        var unknown = await _f.CallAsync("enqueue_strategy_run", new { strategy_id = 987654321 }, AllowRun);
        Assert.False(unknown.GetProperty("ok").GetBoolean());
        Assert.Equal(0L, Convert.ToInt64(await ServerFixture.ScalarAsync(AuthConnection,
            "SELECT COUNT(*) FROM job_queue WHERE schema_name=@s AND strategy_id=987654321", ("@s", _f.UserSchema))));
    }

    [Fact]
    public async Task EnqueueByNameResolvesZeroOneOrSeveral()
    {
        // All three names contain the tag; the wide name also contains the whole exact name.
        long exact = await StrategyAsync("Kondor " + _tag);
        long wide = await StrategyAsync("Kondor " + _tag + " weit");
        await StrategyAsync("Falter " + _tag);

        // Exact (case-insensitive) wins over the longer name that also contains it.
        var one = await _f.CallAsync("enqueue_strategy_run_by_name", new { strategy_name = " KONDOR " + _tag }, AllowRun);
        // Leading space and upper case still resolve to the exact name, and the job is queued for
        // that strategy's id.
        Assert.True(one.GetProperty("ok").GetBoolean(), one.ToString());
        Assert.Equal(exact, one.GetProperty("resolvedStrategy").GetProperty("id").GetInt64());
        Assert.Equal(exact, Convert.ToInt64(await ServerFixture.ScalarAsync(AuthConnection,
            "SELECT strategy_id FROM job_queue WHERE id=@id", ("@id", one.GetProperty("jobId").GetInt64()))));

        // Contains, one hit.
        var part = await _f.CallAsync("enqueue_strategy_run_by_name", new { strategy_name = _tag + " WEIT" }, AllowRun);
        // Only the wide strategy contains the tag followed by "weit", so the partial match
        // resolves to it.
        Assert.Equal(wide, part.GetProperty("resolvedStrategy").GetProperty("id").GetInt64());

        // The bare tag matches all three strategies, so nothing is queued and the three candidates
        // are returned.
        var several = await _f.CallAsync("enqueue_strategy_run_by_name", new { strategy_name = _tag }, AllowRun);
        Assert.False(several.GetProperty("ok").GetBoolean());
        Assert.Equal(3, several.GetProperty("candidates").GetArrayLength());

        var none = await _f.CallAsync("enqueue_strategy_run_by_name", new { strategy_name = "Nix " + _tag }, AllowRun);
        Assert.False(none.GetProperty("ok").GetBoolean());
        // No name matches, so the candidates list is empty.
        Assert.Equal(0, none.GetProperty("candidates").GetArrayLength());
        // LIKE wildcards in the name are plain characters.
        var wildcard = await _f.CallAsync("enqueue_strategy_run_by_name", new { strategy_name = "Kondor_" + _tag }, AllowRun);
        // If "_" acted as a LIKE wildcard, "Kondor_" plus the tag would match "Kondor " plus the
        // tag; no candidate is found.
        Assert.Equal(0, wildcard.GetProperty("candidates").GetArrayLength());
    }

    [Fact]
    public async Task CallsLeaveAuditRows()
    {
        // A call without user headers; its requestId is used to find its audit row.
        var (status, body) = await _f.PostToolAsync("list_portfolios", new { limit = 1 });
        Assert.Equal(HttpStatusCode.OK, status);
        // The same call with user id and API key headers, which is logged with the user and the
        // schema.
        var (scopedStatus, scoped) = await _f.PostToolAsync("list_portfolios", new { limit = 1 }, ("X-BBT-UserId", _f.UserId.ToString()), ("X-BBT-ApiKey", ServerFixture.ApiKey));
        Assert.Equal(HttpStatusCode.OK, scopedStatus);
        string requestId = body.GetProperty("requestId").GetString()!, scopedRequestId = scoped.GetProperty("requestId").GetString()!;
        try
        {
            // The unscoped call leaves an ok=1 audit row naming the tool.
            Assert.Equal("list_portfolios", await ServerFixture.ScalarAsync(AuthConnection,
                "SELECT tool_name FROM mcp_audit_log WHERE request_id=@r AND ok=1", ("@r", requestId)));
            // The scoped row records the fixture's user id and schema name.
            Assert.Equal(_f.UserSchema, await ServerFixture.ScalarAsync(AuthConnection,
                "SELECT schema_name FROM mcp_audit_log WHERE request_id=@r AND user_id=@u AND ok=1", ("@r", scopedRequestId), ("@u", _f.UserId)));
        }
        finally
        {
            // Runs in finally so both audit rows are removed even when an assertion above fails.
            await ServerFixture.ExecAsync(AuthConnection, "DELETE FROM mcp_audit_log WHERE request_id IN (@r, @s)", ("@r", requestId), ("@s", scopedRequestId));
        }
    }
}
