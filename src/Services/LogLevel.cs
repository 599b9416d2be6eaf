/*
 * Log severities in ascending order, with Debug at 0 and Error at 3.
 */
namespace ConsoleMenu.Services;

public enum LogLevel
{
    Debug,
    Info,
    Warning,
    Error
}
