using System.Text.Json;
using DalvaRia.Services;
using DalvaRia.Specs;
using DalvaRia.Tools;
using MySql.Data.MySqlClient;
using ModelContextProtocol.Server;
using ModelContextProtocol.Protocol;
using BestBackTester;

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

    internal static class ProgramSchemaRouting
    {
        /// <summary>
        /// Accepts only names starting with "User_" (any case) whose characters are all letters,
        /// digits or underscores; null or blank is rejected. char.IsLetterOrDigit also passes
        /// non-ASCII letters.
        /// </summary>
        internal static bool IsSafeSchemaName(string? schema)
        {
            if (string.IsNullOrWhiteSpace(schema)) return false;
            if (!schema.StartsWith("User_", StringComparison.OrdinalIgnoreCase)) return false;
            foreach (var ch in schema)
            {
                if (!(char.IsLetterOrDigit(ch) || ch == '_'))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Only Database is replaced. Every other setting from the base connection string is
        /// carried over unchanged.
        /// </summary>
        internal static string BuildConnectionStringForSchema(string baseConnectionString, string schema)
        {
            var b = new MySql.Data.MySqlClient.MySqlConnectionStringBuilder(baseConnectionString);
            b.Database = schema;
            return b.ConnectionString;
        }
    }

}
