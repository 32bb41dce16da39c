// Stand-in for the SaciLog logging library, which no package registry serves: only the members the
// library calls. Logger.Write puts each entry on standard error as one line.
using System;
using System.Diagnostics;

namespace SaciLog
{
    public class LogEntry
    {
        private string _message;
        private string _category;
        private int _priority;
        private int _eventId;
        private TraceEventType _severity;
        private string _title;

        public LogEntry(string message, string category, int priority, int eventId, TraceEventType severity, string title)
        {
            _message = message;
            _category = category;
            _priority = priority;
            _eventId = eventId;
            _severity = severity;
            _title = title;
        }

        public override string ToString()
        {
            return String.Format("{0:s} {1} {2} [{3}] priority {4} event {5}: {6}", DateTime.Now, _severity, _title, _category,
                _priority, _eventId, (_message ?? String.Empty).Replace(Environment.NewLine, " ").Replace('\n', ' '));
        }
    }

    public static class Logger
    {
        public static void Write(LogEntry entry)
        {
            Console.Error.WriteLine(entry.ToString());
        }
    }
}
