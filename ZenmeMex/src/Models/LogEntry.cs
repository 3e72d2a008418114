/*
 * Records one log message, stamped with local time at construction. It builds its display line
 * from the time, a French severity badge and the message.
 */
using System;

namespace ZenmeMex.Models
{
    public class LogEntry
    {
        public DateTime Timestamp { get; set; }
        public LogLevel Level { get; set; }
        public string Message { get; set; }
        public string FullPath { get; set; }

        public LogEntry(LogLevel level, string message, string fullPath = null)
        {
            Timestamp = DateTime.Now;
            Level = level;
            Message = message;
            // A null path becomes empty, so FullPath is never null after construction.
            FullPath = fullPath ?? string.Empty;
        }

        public string TimeString
        {
            get { return Timestamp.ToString("HH:mm:ss"); }
        }

        public string Badge
        {
            get
            {
                switch (Level)
                {
                    case LogLevel.Success: return "[SUCCES]";
                    // Warning entries are labelled as ignored, not as warnings.
                    case LogLevel.Warning: return "[IGNORE]";
                    case LogLevel.Error: return "[ERREUR]";
                    default: return "[INFO]";
                }
            }
        }

        public string FormattedLine
        {
            // For example, an Error logged at 14:05:09 with message "Accès refusé" reads "14:05:09
            // [ERREUR] Accès refusé".
            get { return string.Format("{0} {1} {2}", TimeString, Badge, Message); }
        }
    }
}
