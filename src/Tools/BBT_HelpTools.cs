using System.ComponentModel;
using ModelContextProtocol.Server;

namespace DalvaRia.Tools;

[McpServerToolType]
public class BBT_HelpTools
{
    private const string Issue9 = "Help tools";

    [McpServerTool(Name = "help_overview"), Description("Grundübersicht über Konzepte")]
    public string HelpOverview() => throw new NotImplementedException(Issue9);

    [McpServerTool(Name = "help_examples"), Description("Beispiele typischer Strategien")]
    public string HelpExamples() => throw new NotImplementedException(Issue9);

    [McpServerTool(Name = "help_dsl"), Description("DSL-Regeln und Datenquellen")]
    public string HelpDsl() => throw new NotImplementedException(Issue9);

    [McpServerTool(Name = "help_triggers"), Description("Trigger-Typen")]
    public string HelpTriggers() => throw new NotImplementedException(Issue9);

    [McpServerTool(Name = "help_leg_criteria"), Description("Leg-Kriterien")]
    public string HelpLegCriteria() => throw new NotImplementedException(Issue9);

    [McpServerTool(Name = "help_legs"), Description("Legs: Kurzreferenz")]
    public string HelpLegs() => throw new NotImplementedException(Issue9);
}
