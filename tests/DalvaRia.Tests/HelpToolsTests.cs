/*
 * Calls every help tool as text and checks that each contains a marker phrase from its own topic
 * and stays under 2500 characters. The texts must all differ, and plain help must return the same
 * text as help_overview.
 */
using Xunit;

namespace DalvaRia.Tests;

[Collection("server")]
public class HelpToolsTests
{
    private readonly ServerFixture _f;

    public HelpToolsTests(ServerFixture f) => _f = f;

    [Fact]
    public async Task EachHelpToolAnswersWithItsOwnText()
    {
        var expected = new Dictionary<string, string>
        {
            ["help_overview"] = "Grundübersicht",
            ["help_examples"] = "quick_protective_put(group_id, short_put_leg_id:42",
            ["help_dsl"] = "data_source:'SPX_EOD', field:'open'",
            ["help_triggers"] = "GreaterEqualThan",
            ["help_leg_criteria"] = "'Leg to Leg Strike MaxOffset maxPrice'",
            ["help_legs"] = "So=1, Mo=2, Di=4, Mi=8, Do=16, Fr=32, Sa=64",
        };
        var texts = new Dictionary<string, string>();
        foreach (var (name, marker) in expected)
        {
            texts[name] = await _f.CallTextAsync(name);
            Assert.Contains(marker, texts[name]);
            // The tool name is the failure message, so an over-long reply shows which tool
            // produced it.
            Assert.True(texts[name].Length < 2500, name);
        }
        // If the count of distinct texts equals the count of tools, no two help tools return the
        // same text.
        Assert.Equal(texts.Count, texts.Values.Distinct().Count());
        Assert.Equal(texts["help_overview"], await _f.CallTextAsync("help"));
    }
}
