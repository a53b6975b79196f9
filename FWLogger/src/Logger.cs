/*
 * Writes timestamped log lines through System.Diagnostics.Trace, filtered by a process-wide level
 * that any caller can change at any time.
 */
using System;
using System.Diagnostics;

namespace FWLogger
{
    /// <summary>
    /// Writes plain text lines to the trace listeners for the levels set in Level; off by default.
    /// </summary>
    public static class Logger
    {
        public static LogLevel Level { get; set; } = LogLevel.Disabled;

        public static bool Enabled
        {
            get { return Level != LogLevel.Disabled; }
        }

        public static void Info(string a_message, string a_function, string a_file, int a_line)
        {
            Write(LogLevel.Info, a_message, a_function, a_file, a_line);
        }

        public static void Error(string a_message, string a_function, string a_file, int a_line)
        {
            Write(LogLevel.Error, a_message, a_function, a_file, a_line);
        }

        public static void Performance(string a_name, string a_function, string a_file, int a_line)
        {
            Write(LogLevel.Performance, a_name, a_function, a_file, a_line);
        }

        private static void Write(LogLevel a_level, string a_message, string a_function, string a_file, int a_line)
        {
            // Level works as a bit mask: a line is written only when Level shares a bit with the
            // call's level, so several levels can be switched on together.
            if ((Level & a_level) == 0)
                return;
            // The "o" format gives a round-trip ISO 8601 time, followed by the level name, the
            // message and the caller's function, file and line.
            Trace.WriteLine(DateTime.Now.ToString("o") + " [" + a_level + "] " + a_message + " (" + a_function + ", " + a_file + ":" + a_line + ")");
        }
    }
}
