/*
 * Tests the DSL tools of the MCP server end to end: each test calls tools through the shared
 * ServerFixture, which also gives direct connections to the user and data databases for seeding
 * rows and checking what the tools stored. The indicator test seeds minute rows into index_data,
 * creates a strategy and an indicator, then checks the computed values, the debug series and the
 * skip and force paths of a repeated generation. The other tests cover event type lookup and the
 * error every data-backed tool returns when no data database is configured.
 */
using System.Text.Json;
using Xunit;

namespace DalvaRia.Tests;

/// <summary>
/// The DSL tools on three sessions of three minutes each (2024-03-04 Mon .. 2024-03-06 Wed), value = close:
///   Mon 09:30 open  99 close 100 | 09:31 open 100 close 102 | 09:32 open 102 close 100
///   Tue 09:30 open 101 close 104 | 09:31 open 104 close 103 | 09:32 open 103 close 106
///   Wed 09:30 open 103 close 105 | 09:31 open 105 close 107 | 09:32 open 106 close 108
/// plus rows the backtest range or the session leaves out.
/// </summary>
[Collection("server")]
public class DslEngineTests
{
    /// <summary>
    /// Injected by xUnit; the "server" collection shares one fixture instance across all test
    /// classes in that collection.
    /// </summary>
    private readonly ServerFixture _f;

    public DslEngineTests(ServerFixture f) => _f = f;

    [Fact]
    public async Task GenerateIndicatorValuesStoresTheDslValues()
    {
        await SeedAsync();
        var strategyId = await ServerFixture.ScalarAsync(_f.UserConnection,
            "INSERT INTO strategy (name, option_symbol, config_json) VALUES ('dsl', 'SPX', @cfg); SELECT LAST_INSERT_ID();",
            ("@cfg", "{\"backtestStartDate\":\"2024-03-04\",\"backtestEndDate\":\"2024-03-06\"}"));
        // The main expression is close minus open per minute; the debug output reads the source
        // without a field, so it yields the row's value column.
        var dsl = "{\"dslSpec\":{\"outputType\":\"Decimal\",\"expression\":{\"kind\":\"binary\",\"op\":\"sub\"," +
                  "\"left\":{\"kind\":\"source\",\"data_source\":\"SPX_MINUTE\",\"field\":\"close\"}," +
                  "\"right\":{\"kind\":\"source\",\"data_source\":\"SPX_MINUTE\",\"field\":\"open\"}}," +
                  "\"debugOutputs\":[{\"name\":\"spx\",\"outputType\":\"Decimal\",\"expression\":{\"kind\":\"source\",\"data_source\":\"SPX_MINUTE\"}}]}}";
        var created = await _f.CallAsync("create_dsl_indicator", new { strategy_id = Convert.ToInt64(strategyId), name = "gap", dsl_json = dsl });
        var id = created.GetProperty("id").GetInt64();

        var r = await _f.CallAsync("generate_indicator_values", new { indicator_id = id });
        Assert.True(r.GetProperty("success").GetBoolean(), r.ToString());
        // Nine rows: three sessions of three minutes; 2024-03-06 16:30 lies after the default
        // 16:00 close, and the 2024-03-07 and 2023 rows fall outside the strategy's backtest
        // dates.
        Assert.Equal(9, r.GetProperty("computed_rows").GetInt32());
        Assert.Equal(9, r.GetProperty("upserted").GetInt32());
        Assert.Equal(9, r.GetProperty("debug_upserted").GetInt32());
        // Mon 09:30: close 100 minus open 99 gives 1.
        Assert.Equal(1m, Convert.ToDecimal(await ServerFixture.ScalarAsync(_f.UserConnection,
            "SELECT value FROM indicator_value WHERE indicator_id=@id AND ts=@ts", ("@id", id), ("@ts", T(4, 30)))));
        // Tue 09:31: close 103 minus open 104 gives -1.
        Assert.Equal(-1m, Convert.ToDecimal(await ServerFixture.ScalarAsync(_f.UserConnection,
            "SELECT value FROM indicator_value WHERE indicator_id=@id AND ts=@ts", ("@id", id), ("@ts", T(5, 31)))));
        // Tue 09:31 has value 103 in the seed.
        Assert.Equal(103m, Convert.ToDecimal(await ServerFixture.ScalarAsync(_f.UserConnection,
            "SELECT value FROM indicator_value_debug WHERE indicator_id=@id AND debug_name='spx' AND ts=@ts", ("@id", id), ("@ts", T(5, 31)))));

        // A second run finds the nine stored rows and skips; passing force_recompute makes it
        // compute all nine again.
        var again = await _f.CallAsync("generate_indicator_values", new { indicator_id = id });
        Assert.True(again.GetProperty("skipped").GetBoolean());
        Assert.Equal(9, again.GetProperty("existing_count").GetInt32());
        var forced = await _f.CallAsync("generate_indicator_values", new { indicator_id = id, force_recompute = true });
        Assert.Equal(9, forced.GetProperty("computed_rows").GetInt32());
    }

    [Fact]
    public async Task EventTypesAreListedAndResolved()
    {
        // INSERT IGNORE lets reruns against the same database pass without duplicate key errors on
        // the fixed ids.
        await ServerFixture.ExecAsync(_f.DataConnection,
            "INSERT IGNORE INTO event_typ (id, name, importance, expectation) VALUES " +
            "(9601, 'ZzT6 FED Zinsentscheid', 3, 1), (9602, 'ZzT6 FED Protokoll', 2, 0), (9603, 'ZzT6 CPI', 3, 2)");

        var list = await _f.CallAsync("list_event_types");
        Assert.True(list.GetProperty("ok").GetBoolean());
        var cpi = list.GetProperty("items").EnumerateArray().Single(i => i.GetProperty("id").GetInt32() == 9603);
        Assert.Equal("ZzT6 CPI", cpi.GetProperty("name").GetString());
        Assert.Equal(2, cpi.GetProperty("expectation").GetInt32());

        // The query has surrounding spaces and different case, yet an exact lookup still finds
        // 'ZzT6 CPI'.
        var exact = await _f.CallAsync("resolve_event_type_id", new { query = " zzt6 cpi ", exact = true });
        Assert.Equal(1, exact.GetProperty("count").GetInt32());
        Assert.Equal(9603, exact.GetProperty("bestMatch").GetProperty("id").GetInt32());
        // An exact lookup does not match on a prefix: no name equals "ZzT6 FED".
        Assert.Equal(0, (await _f.CallAsync("resolve_event_type_id", new { query = "ZzT6 FED", exact = true })).GetProperty("count").GetInt32());

        // Without exact, matching is by substring; two names contain "zzt6 fed", so there is no
        // single best match and bestMatch is null.
        var contains = await _f.CallAsync("resolve_event_type_id", new { query = "zzt6 fed" });
        Assert.Equal(2, contains.GetProperty("count").GetInt32());
        Assert.Equal(JsonValueKind.Null, contains.GetProperty("bestMatch").ValueKind);
        // "Protokoll" matches only id 9602, so that one becomes bestMatch.
        Assert.Equal(9602, (await _f.CallAsync("resolve_event_type_id", new { query = "Protokoll" }))
            .GetProperty("bestMatch").GetProperty("id").GetInt32());
    }

    [Fact]
    public async Task WithoutDataDatabaseTheToolsSaySo()
    {
        // Starts a separate server whose data schema setting is empty, leaving the data database
        // unconfigured.
        var server = await _f.StartServerAsync(("BBT_DATA_DB_SCHEMA", ""));
        foreach (var (tool, args, okProperty) in new (string, object, string)[]
                 {
                     ("list_event_types", new { }, "ok"),
                     ("resolve_event_type_id", new { query = "FED" }, "ok"),
                     ("generate_indicator_values", new { indicator_id = 1 }, "success"),
                 })
        {
            // The tool's JSON result arrives as a string in resultText and must be parsed a second
            // time.
            var (_, body) = await ServerFixture.PostRawAsync(server, JsonSerializer.Serialize(new { name = tool, arguments = args }));
            var result = JsonDocument.Parse(body.GetProperty("resultText").GetString()!).RootElement;
            // generate_indicator_values reports failure under "success", the lookup tools under
            // "ok", hence the per-tool property name.
            Assert.False(result.GetProperty(okProperty).GetBoolean());
            Assert.StartsWith("Daten-DB ist nicht konfiguriert", result.GetProperty("error").GetString());
        }
    }

    /// <summary>
    /// Builds 09:mm on the given day of March 2024, matching the seeded minute timestamps.
    /// </summary>
    private static DateTime T(int day, int minute) => new(2024, 3, day, 9, minute, 0);

    /// <summary>
    /// In each seeded row value equals close, so a source without a field and a close field give
    /// the same numbers.
    /// </summary>
    private Task SeedAsync() => ServerFixture.ExecAsync(_f.DataConnection, @"
INSERT IGNORE INTO index_data (ts, value, open, close) VALUES
('2024-03-04 09:30', 100, 99, 100), ('2024-03-04 09:31', 102, 100, 102), ('2024-03-04 09:32', 100, 102, 100),
('2024-03-05 09:30', 104, 101, 104), ('2024-03-05 09:31', 103, 104, 103), ('2024-03-05 09:32', 106, 103, 106),
('2024-03-06 09:30', 105, 103, 105), ('2024-03-06 09:31', 107, 105, 107), ('2024-03-06 09:32', 108, 106, 108),
('2024-03-06 16:30', 999, 999, 999), ('2024-03-07 09:30', 500, 500, 500),
('2023-03-01 09:30', 100, 100, 100), ('2023-03-01 09:31', 110, 100, 110)");
}
