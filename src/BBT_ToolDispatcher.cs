/*
 * Forwards tool execution and tool listing to the static non-public methods ExecuteTool and
 * GetAvailableTools on Program, which are found by reflection once, when the class is first used.
 * If a method is missing, execution returns an error string and listing returns an empty list
 * instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;

namespace DalvaRia
{
    public static class BBT_ToolDispatcher
    {
        /// <summary>
        /// This is null when Program has no static non-public method of that name, and both public
        /// methods check for that.
        /// </summary>
        private static readonly System.Reflection.MethodInfo? _executeToolMethod =
            typeof(Program).GetMethod("ExecuteTool", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic);

        private static readonly System.Reflection.MethodInfo? _getAvailableToolsMethod =
            typeof(Program).GetMethod("GetAvailableTools", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic);

        // Delegiert an das konkrete MCP-Tool-Ausführungssystem
        public static async Task<string> ExecuteToolAsync(IServiceProvider sp, string toolName, Dictionary<string, JsonElement> args)
        {
            if (_executeToolMethod == null)
            {
                return $"Fehler: Tool-Dispatcher nicht initialisiert (ExecuteTool Method not found). tool='{toolName}'";
            }
            // The array order must match ExecuteTool's parameters: provider, name, then args.
            var task = (Task<string>?)_executeToolMethod.Invoke(null, new object?[] { sp, toolName, args });
            if (task == null)
            {
                return $"Fehler: Tool-Dispatcher Invoke lieferte kein Ergebnis. tool='{toolName}'";
            }
            // Awaiting rethrows any exception the tool stored in the task.
            return await task;
        }

        public static List<object> GetAvailableTools()
        {
            if (_getAvailableToolsMethod == null)
            {
                return new List<object>();
            }
            // A null result also gives an empty list.
            return (List<object>?)_getAvailableToolsMethod.Invoke(null, null) ?? new List<object>();
        }
    }
}
