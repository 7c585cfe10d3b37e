/*
 * Severity levels for log messages, from information to errors.
 */
namespace MultiServerSync.Services;

public enum LogLevel
{
    Info,
    Success,
    Warning,
    Error,
}
