using System;
using System.IO;

namespace IXVEVO.Sda.Common
{
    /// <summary>
    /// Writes one line per entry to the console and appends it to the agent's log file in
    /// DirectoryFinder's data folder, where FindAppDataPath looks for it.
    /// </summary>
    public class Tracer
    {
        private static readonly object SyncRoot = new object();

        private readonly string _name;

        public enum LoggerLevel
        {
            Trace,
            Debug,
            Info,
            Warn,
            Error
        }

        public Tracer(string name)
        {
            _name = name;
        }

        public void Log(LoggerLevel level, string source, string message, Exception ex = null)
        {
            var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {level} {_name} {source} {message}"
                       + (ex == null ? string.Empty : " exception=" + ex.ToString().Replace(Environment.NewLine, " "));
            lock (SyncRoot)
            {
                Console.WriteLine(line);
                try
                {
                    File.AppendAllText(Path.Combine(DirectoryFinder.AppDataDirectory, DirectoryFinder.LogFilename), line + Environment.NewLine);
                }
                catch (Exception)
                {
                    // A log file that cannot be written leaves the console line as the only record.
                }
            }
        }
    }
}
