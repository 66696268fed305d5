// Working replacement for the backtester's own library (namespace BestBackTester), written
// from the MCP server's calls; not the original library.

namespace BestBackTester;

/// <summary>Appends log lines to a file (BBT_LOG_FILE, default logs/bbt.log below the working directory).</summary>
public static class BBT_FileLogger
{
    public enum LOGTYPE
    {
        INFO,
        SQL
    }

    private static readonly object _lock = new();

    public static void Log(string message, LOGTYPE type = LOGTYPE.INFO)
    {
        try
        {
            var path = Environment.GetEnvironmentVariable("BBT_LOG_FILE");
            if (string.IsNullOrWhiteSpace(path))
                path = Path.Combine(Directory.GetCurrentDirectory(), "logs", "bbt.log");
            var dir = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(dir))
                Directory.CreateDirectory(dir);
            lock (_lock)
            {
                File.AppendAllText(path, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{type}] {message}{Environment.NewLine}");
            }
        }
        catch
        {
            // logging must never break the caller
        }
    }
}
