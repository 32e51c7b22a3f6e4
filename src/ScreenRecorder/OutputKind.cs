/*
 * Four kinds, Console, Debug, File and Trace, valued 0 through 3.
 */
namespace ScreenRecorder;

internal enum OutputKind
{
    Console,
    Debug,
    File,
    Trace,
}
