// Stand-in for the maker's logging library MelviRix.Log, which cannot be had here.
// Only the members this library calls; it appends one line (time, entry type, message)
// to a log file in the program's folder.
using System;
using System.IO;

namespace MelviRix.Log
{
    public enum EventLogEntryType
    {
        Information
    }

    public class LogWriter
    {
        public static readonly LogWriter Instance = new LogWriter();

        public void WriteToLog(EventLogEntryType type, string message)
        {
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Log.txt");
            File.AppendAllText(path, string.Format("{0:yyyy-MM-dd HH:mm:ss}\t{1}\t{2}{3}",
                DateTime.Now, type, message, Environment.NewLine));
        }
    }
}
