/*
 * Severity of a log entry; LogEntry maps each value to a badge.
 */
namespace ZenmeMex.Models
{
    public enum LogLevel
    {
        Info = 0,
        Success = 1,
        Warning = 2,
        Error = 3
    }
}
