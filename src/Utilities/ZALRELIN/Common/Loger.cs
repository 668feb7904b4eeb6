using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace ZALRELIN.Common
{
    /// <summary>
    /// The library's logger. Messages go to a daily file under BaseConfig.MyAppDataPath/Log when their
    /// level is in ZALRELIN_LOG_LEVELS, and to the console's error stream when it is in ZALRELIN_LOG_CONSOLE.
    /// LogLevel.Always is always written to the file.
    /// </summary>
    public static class Loger
    {
        private const LogLevel DefaultFileLevels = LogLevel.Fatal | LogLevel.Error | LogLevel.Warning | LogLevel.Info
            | LogLevel.DEVICE | LogLevel.IOS_TOOLS_DEVICE_CONN;

        private static readonly object syncRoot = new object();
        private static readonly LogLevel fileLevels = ReadLevels("ZALRELIN_LOG_LEVELS", DefaultFileLevels);
        private static readonly LogLevel consoleLevels = ReadLevels("ZALRELIN_LOG_CONSOLE", LogLevel.Always);
        private static readonly bool consoleEnabled = !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("ZALRELIN_LOG_CONSOLE"));
        private static StreamWriter writer;
        private static string writerDate;
        private static bool fileFailed;
        private static bool lineStarted;

        public static void WriteLine(string message)
        {
            Output(message, LogLevel.Info, true);
        }

        public static void WriteLine(string message, LogLevel level)
        {
            Output(message, level, true);
        }

        public static void WriteLine(string message, Exception ex)
        {
            Output(message + ex, LogLevel.Error, true);
        }

        public static void Write(Exception ex)
        {
            Output(Convert.ToString(ex), LogLevel.Error, true);
        }

        public static void Write(string message, Exception ex)
        {
            Output(message + ex, LogLevel.Error, true);
        }

        /// <summary>
        /// Writes without ending the line.
        /// </summary>
        public static void Write(string message, LogLevel level)
        {
            Output(message, level, false);
        }

        public static void WriteError(string message)
        {
            Output(message, LogLevel.Error, true);
        }

        public static void WriteFormat(LogLevel level, string format, params object[] args)
        {
            if (Contain(level))
            {
                Output(string.Format(CultureInfo.InvariantCulture, format, args), level, true);
            }
        }

        public static void Error(string message)
        {
            Output(message, LogLevel.Error, true);
        }

        public static void Error(string message, Exception ex)
        {
            Output(message + ex, LogLevel.Error, true);
        }

        public static void Trace(string message)
        {
            Output(message, LogLevel.Debug, true);
        }

        public static void Trace(string message, string detail)
        {
            Output(message + detail, LogLevel.Debug, true);
        }

        public static void Info(string message)
        {
            Output(message, LogLevel.Info, true);
        }

        /// <summary>
        /// Whether messages of this level are written anywhere.
        /// </summary>
        public static bool Contain(LogLevel level)
        {
            return level == LogLevel.Always
                || (fileLevels & level) != 0
                || (consoleEnabled && (consoleLevels & level) != 0);
        }

        private static bool IsIn(LogLevel set, LogLevel level)
        {
            return level == LogLevel.Always || (set & level) != 0;
        }

        private static void Output(string message, LogLevel level, bool endLine)
        {
            bool toFile = IsIn(fileLevels, level);
            bool toConsole = consoleEnabled && IsIn(consoleLevels, level);
            if (!toFile && !toConsole)
            {
                return;
            }
            lock (syncRoot)
            {
                StringBuilder text = new StringBuilder();
                if (!lineStarted)
                {
                    text.Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture));
                    text.Append(" [").Append(Environment.CurrentManagedThreadId).Append("] ");
                    text.Append(level.ToString().ToUpperInvariant()).Append(": ");
                }
                text.Append(message);
                lineStarted = !endLine;
                if (endLine)
                {
                    text.Append(Environment.NewLine);
                }
                string line = text.ToString();
                if (toConsole)
                {
                    Console.Error.Write(line);
                }
                if (toFile)
                {
                    WriteFile(line);
                }
            }
        }

        private static void WriteFile(string text)
        {
            if (fileFailed)
            {
                return;
            }
            try
            {
                string date = DateTime.Now.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
                if (writer == null || writerDate != date)
                {
                    if (writer != null)
                    {
                        writer.Dispose();
                        writer = null;
                    }
                    string folder = Path.Combine(Configuration.BaseConfig.MyAppDataPath, "Log");
                    Directory.CreateDirectory(folder);
                    FileStream stream = new FileStream(Path.Combine(folder, "ZALRELIN-" + date + ".log"),
                        FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete);
                    writer = new StreamWriter(stream, new UTF8Encoding(false));
                    writer.AutoFlush = true;
                    writerDate = date;
                }
                writer.Write(text);
            }
            catch (Exception ex)
            {
                fileFailed = true;
                Console.Error.WriteLine("Log file disabled: " + ex.Message);
            }
        }

        private static LogLevel ReadLevels(string variable, LogLevel defaultLevels)
        {
            string value = Environment.GetEnvironmentVariable(variable);
            if (string.IsNullOrWhiteSpace(value))
            {
                return defaultLevels;
            }
            LogLevel levels = LogLevel.Always;
            foreach (string name in value.Split(new[] { ',', ';', ' ', '|' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (string.Equals(name, "All", StringComparison.OrdinalIgnoreCase))
                {
                    foreach (LogLevel level in Enum.GetValues<LogLevel>())
                    {
                        levels |= level;
                    }
                }
                else if (Enum.TryParse(name, true, out LogLevel level))
                {
                    levels |= level;
                }
            }
            return levels;
        }
    }
}
