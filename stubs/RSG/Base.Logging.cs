// Stand-in for the maker's RSG.Base.Logging, which can't be had: one application log written
// to a file and, once asked, echoed to the console. The universal log viewer, a separate
// program, is not rebuilt: its stand-in prints the log file's full path.
using System;
using System.IO;

using RSG.Base.Logging.Universal;

namespace RSG.Base.Logging
{
    public class ApplicationLog
    {
        private readonly object sync = new object();
        internal StreamWriter writer;
        internal bool console;

        public void Message(string format, params object[] args)
        {
            Write("", Format(format, args));
        }

        public void Warning(string format, params object[] args)
        {
            Write("Warning: ", Format(format, args));
        }

        public void Error(string format, params object[] args)
        {
            Write("Error: ", Format(format, args));
        }

        public void ToolException(Exception exception, string format, params object[] args)
        {
            Write("Error: ", Format(format, args) + ": " + exception.Message);
        }

        internal void Close()
        {
            lock (sync)
            {
                if (writer != null)
                {
                    writer.Dispose();
                    writer = null;
                }
            }
        }

        private static string Format(string format, object[] args)
        {
            return args.Length == 0 ? format : string.Format(format, args);
        }

        private void Write(string kind, string text)
        {
            string line = kind + text;
            lock (sync)
            {
                if (writer != null)
                {
                    writer.WriteLine(line);
                }
                if (console)
                {
                    Console.WriteLine(line);
                }
            }
        }
    }

    public static class LogFactory
    {
        public static ApplicationLog ApplicationLog = new ApplicationLog();
        public static string ApplicationLogFilename;

        /// <summary>
        /// Opens the application log, named after the program, in the given folder; a new log
        /// replaces the file, else the file is added to.
        /// </summary>
        public static void Initialize(string folder, bool newLog)
        {
            Directory.CreateDirectory(folder);
            ApplicationLogFilename = Path.Combine(folder, Path.GetFileNameWithoutExtension(AppDomain.CurrentDomain.FriendlyName) + ".log");
            ApplicationLog.writer = new StreamWriter(ApplicationLogFilename, !newLog) { AutoFlush = true };
        }

        public static void CreateApplicationConsoleLogTarget()
        {
            ApplicationLog.console = true;
        }

        public static IUniversalLog CreateUniversalLog(string name)
        {
            return new UniversalLog();
        }

        /// <summary>
        /// Every line is already written through to the file.
        /// </summary>
        public static void FlushApplicationLog()
        {
        }

        public static void ApplicationShutdown()
        {
            ApplicationLog.Close();
        }

        public static void ShowUniversalLogViewer(string filename)
        {
            Console.WriteLine("Log viewer: {0}", Path.GetFullPath(filename));
        }
    }
}

namespace RSG.Base.Logging.Universal
{
    public interface IUniversalLog
    {
    }

    class UniversalLog : IUniversalLog
    {
    }
}
