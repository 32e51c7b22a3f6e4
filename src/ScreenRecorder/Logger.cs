using System.Globalization;

namespace ScreenRecorder;

/// <summary>Writes timestamped lines to a daily file in the logs folder while logging is enabled.</summary>
internal static class Logger
{
    private static readonly object Sync = new();

    /// <summary>
    /// Read from the saved settings once, when the class is first used.
    /// </summary>
    public static bool Enabled { get; set; } = Fenteria.RecorderSettings.Load().LoggingEnabled;

    public static string LogDirectory => AppPaths.LogsDirectory;

    public static void Info(string message) => Write("INFO", message, null);

    public static void Error(string message, Exception? exception) => Write("ERROR", message, exception);

    public static void Fatal(string message, Exception exception) => Write("FATAL", message, exception);

    private static void Write(string level, string message, Exception? exception)
    {
        if (!Enabled) return;
        // The file name and the line share one instant, so a line written at midnight goes to the
        // file of its own date.
        DateTime now = DateTime.Now;
        string line = $"{now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture)} [{level}] {message}";
        if (exception != null) line += Environment.NewLine + exception;
        // Only I/O and access errors are dropped, so a failed write does not reach the caller.
        try
        {
            // Serialises appends between threads of this process.
            lock (Sync)
            {
                Directory.CreateDirectory(LogDirectory);
                File.AppendAllText(Path.Combine(LogDirectory, $"fenteria-{now:yyyy-MM-dd}.log"), line + Environment.NewLine);
            }
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }
}
