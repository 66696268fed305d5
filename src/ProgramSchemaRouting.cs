/*
 * Checks that a schema name starts with "User_" (any case) and holds only letters, digits and
 * underscores. Separately, it rewrites a MySQL connection string so that its Database points at a
 * given schema.
 */
namespace DalvaRia
{
    internal static class ProgramSchemaRouting
    {
        internal static bool IsSafeSchemaName(string? schema)
        {
            if (string.IsNullOrWhiteSpace(schema)) return false;
            // The prefix test ignores case, so "user_a1" passes. char.IsLetterOrDigit also accepts
            // non-ASCII letters, so "User_é" passes too.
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

        internal static string BuildConnectionStringForSchema(string baseConnectionString, string schema)
        {
            var b = new MySql.Data.MySqlClient.MySqlConnectionStringBuilder(baseConnectionString);
            // Only Database changes. All other settings are carried over from the parsed base
            // string.
            b.Database = schema;
            return b.ConnectionString;
        }
    }
}
