/*
 * Three levels, Info, Warning and Error, with values 0, 1 and 2.
 */
namespace ScreenRecorder;

public enum LogLevel
{
    Info,
    Warning,
    Error,
}
