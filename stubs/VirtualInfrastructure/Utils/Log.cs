// Stand-in for the outside utility library's log (see README, "Stand-ins").
using System;
using System.IO;

namespace VirtualInfrastructure.Utils
{
    /// <summary>
    /// One log file for the process. Nothing is written before Init; after it, a line is written
    /// when its trace type is in the trace set that Init was given.
    /// </summary>
    public static class Log
    {
        [Flags]
        public enum TraceType
        {
            Error = 1,
            Warning = 2,
            Critical = 4,
            Quick = 8,
            QuickServer = 16,
            QuickDetailed = 32,
            QuickBasic = 64,
            Profiling = 128,
            XmlDump = 256,
            Verbose = 512
        }

        public const TraceType ErrorEnabled = TraceType.Error;
        public const TraceType WarningEnabled = TraceType.Warning;
        public const TraceType CriticalEnabled = TraceType.Critical;
        public const TraceType QuickEnabled = TraceType.Quick;
        public const TraceType QuickServerEnabled = TraceType.QuickServer;
        public const TraceType QuickDetailedEnabled = TraceType.QuickDetailed;
        public const TraceType QuickBasicEnabled = TraceType.QuickBasic;
        public const TraceType Profiling = TraceType.Profiling;
        public const TraceType XmlDumpEnabled = TraceType.XmlDump;
        public const TraceType VerboseEnabled = TraceType.Verbose;

        /// <summary>The default set, "ewcq": errors, warnings, critical and quick info.</summary>
        public const TraceType Enabled = ErrorEnabled | WarningEnabled | CriticalEnabled | QuickEnabled;

        private static readonly object _lock = new object();
        private static StreamWriter _writer;
        private static TraceType _traceSet;
        private static bool _toConsole;

        public static string FileName { get; private set; }

        /// <summary>
        /// Opens fileName for the log, starting it anew when overwrite is set and appending to it
        /// otherwise; toConsole also echoes each line to standard output.
        /// </summary>
        public static void Init(string fileName, TraceType traceSet, bool overwrite, bool toConsole)
        {
            lock (_lock)
            {
                if (_writer != null)
                {
                    _writer.Dispose();
                }
                _writer = new StreamWriter(fileName, !overwrite);
                _writer.AutoFlush = true;
                FileName = fileName;
                _traceSet = traceSet;
                _toConsole = toConsole;
            }
        }

        public static void Trace(Exception e, string text)
        {
            Write(ErrorEnabled, text + ": " + e);
        }

        public static void Trace(string text, Exception e)
        {
            Write(ErrorEnabled, text + ": " + e);
        }

        /// <summary>Writes text when type is in the trace set; a null type is always written.</summary>
        internal static void Write(TraceType? type, string text)
        {
            lock (_lock)
            {
                if (_writer == null || (type.HasValue && (_traceSet & type.Value) == 0))
                {
                    return;
                }
                string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + text;
                _writer.WriteLine(line);
                if (_toConsole)
                {
                    Console.WriteLine(line);
                }
            }
        }
    }

    /// <summary>Names the part of the program that a log line comes from.</summary>
    public class Logger
    {
        public static readonly Logger Unknown = new Logger("unknown");

        private readonly string _name;

        public Logger(string name)
        {
            _name = name;
        }

        internal void Trace(Log.TraceType type, string text)
        {
            Log.Write(type, "[" + _name + "] " + text);
        }
    }

    /// <summary>The lines that open a session's log: what runs, which build, who and where.</summary>
    public class LogHeader
    {
        public string BuildNumber { get; set; }
        public string CompilationOption { get; set; }
        public string VersionNumber { get; set; }
        public string ProductName { get; set; }
        public string UserName { get; set; }
        public string Url { get; set; }

        public void Trace()
        {
            Log.Write(null, ProductName + " " + VersionNumber + ", build " + BuildNumber + " (" + CompilationOption + ")");
            Log.Write(null, "User: " + UserName + ", server: " + Url);
        }
    }
}
