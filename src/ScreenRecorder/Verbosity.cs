/*
 * Two distinct values: Quiet and Circle share 0, Verbose is 1.
 */
namespace ScreenRecorder;

public enum Verbosity
{
    Quiet,
    Circle = Quiet,
    Verbose,
}
