/*
 * Looks up one command's help text by reading and parsing Resources/documentation.json, next to
 * the executable, on every construction.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace CleanChat_AutoClearChannel
{
    /// <summary>
    /// One command's documentation text from Resources/documentation.json, or "NO_RESULT".
    /// </summary>
    class Documentation
    {
        public string content;

        public Documentation(string commandName)
        {
            var docs = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Resources", "documentation.json")));
            // The name is lowercased, so only lowercase keys in the file can ever match.
            if (!docs.TryGetValue(commandName.ToLower(), out content))
            {
                content = "NO_RESULT";
            }
        }
    }
}
