/*
 * Writes log entries to the console as time, severity, source and message, with any exception
 * appended on the next line.
 */
using Discord;
using System;
using System.Threading.Tasks;

namespace CleanChat_AutoClearChannel
{
    class Logger
    {
        public static void Log(string message, LogSeverity severity, string source)
        {
            // The returned Task is already completed, so dropping it loses nothing.
            Log(new LogMessage(severity, source, message));
        }

        public static Task Log(LogMessage msg)
        {
            Console.WriteLine(DateTime.Now.ToString("HH:mm:ss") + " [" + msg.Severity + "] " + msg.Source + ": " + msg.Message + (msg.Exception != null ? "\n" + msg.Exception : ""));
            return Task.CompletedTask;
        }
    }
}
