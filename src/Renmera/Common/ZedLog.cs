using System;
using System.IO;
using System.IO.Compression;

namespace Renmera.Common
{
    /// <summary>
    /// The kind of a log line; the log level decides which kinds are written.
    /// </summary>
    public enum LogCategory
    {
        Error,
        ERROR,
        Exceptions,
        Info,
        INFO,
        Information,
        Activity,
        Entry,
        Detail,
        Debug,
        DEBUG,
        Diagnostic,
        Trace,
        DebugDeep
    }

    /// <summary>
    /// The service log: one text file, lines "date time [Category] text", written from any thread.
    /// </summary>
    public static class ZedLog
    {
        private static readonly object sync = new object();
        private static string logFile;
        private static int logLevel = 1;

        /// <summary>
        /// Opens the log file (its folder is created when missing). The level "1".."9" picks the
        /// categories written. With zipOldLog a log left from an earlier day is gzipped beside it
        /// and a new file started.
        /// </summary>
        public static void StartLogging(string file, string level, bool zipOldLog)
        {
            lock (sync)
            {
                int cut = Math.Max(file.LastIndexOf('\\'), file.LastIndexOf('/'));
                if (cut > 0)
                    Directory.CreateDirectory(file.Substring(0, cut));

                if (zipOldLog && File.Exists(file) && File.GetLastWriteTime(file).Date < DateTime.Today)
                {
                    using (FileStream input = File.OpenRead(file))
                    using (FileStream output = File.Create(file + "." + File.GetLastWriteTime(file).ToString("yyyyMMdd") + ".gz"))
                    using (GZipStream zip = new GZipStream(output, CompressionMode.Compress))
                    {
                        input.CopyTo(zip);
                    }
                    File.Delete(file);
                }

                if (!int.TryParse(level, out logLevel) || logLevel < 1)
                    logLevel = 1;
                logFile = file;
            }
        }

        public static void StopLogging()
        {
            lock (sync)
            {
                logFile = null;
            }
        }

        public static bool IsLogging()
        {
            return logFile != null;
        }

        /// <summary>
        /// Writes the text whatever the level.
        /// </summary>
        public static void ForceLog(string text)
        {
            Write(LogCategory.Information, text);
        }

        public static void Log(string text)
        {
            Log(LogCategory.Info, text);
        }

        public static void Log(LogCategory category, string text)
        {
            if (logLevel >= MinimumLevel(category))
                Write(category, text);
        }

        /// <summary>
        /// Writes the exception with its stack, always.
        /// </summary>
        public static void LogError(Exception ex, string where)
        {
            Write(LogCategory.Error, where + ": " + ex);
        }

        /// <summary>
        /// The lowest level at which a category is written: errors always, then information,
        /// detail, debug, trace and the deepest debug.
        /// </summary>
        private static int MinimumLevel(LogCategory category)
        {
            switch (category)
            {
                case LogCategory.Error:
                case LogCategory.ERROR:
                case LogCategory.Exceptions:
                    return 1;
                case LogCategory.Info:
                case LogCategory.INFO:
                case LogCategory.Information:
                case LogCategory.Activity:
                    return 2;
                case LogCategory.Entry:
                case LogCategory.Detail:
                    return 3;
                case LogCategory.Debug:
                case LogCategory.DEBUG:
                case LogCategory.Diagnostic:
                    return 5;
                case LogCategory.Trace:
                    return 7;
                default:
                    return 9;
            }
        }

        private static void Write(LogCategory category, string text)
        {
            lock (sync)
            {
                if (logFile == null)
                    return;
                File.AppendAllText(logFile, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " [" + category + "] " + text + Environment.NewLine);
            }
        }
    }
}
