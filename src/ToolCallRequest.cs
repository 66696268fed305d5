/*
 * Carries an MCP tool call's name and optional raw JSON arguments, bound to the lowercase keys
 * name and arguments.
 */
using System.Text.Json;

namespace DalvaRia
{
    /// <summary>
    /// MCP tool call request parameters.
    /// </summary>
    public class ToolCallRequest
    {
        [System.Text.Json.Serialization.JsonPropertyName("name")]
        public string Name { get; set; } = "";

        [System.Text.Json.Serialization.JsonPropertyName("arguments")]
        public Dictionary<string, JsonElement>? Arguments { get; set; }
    }
}
