/*
 * Entry point: lets only one instance run, checks for FFmpeg, prepares logging and settings,
 * installs last-chance exception handlers and runs MainForm's message loop. A second launch only
 * signals the running instance and exits. A missing FFmpeg ends the run with exit code 2 before
 * any form is created.
 */
using System.Threading.Tasks;
using App.Widgets;

namespace ScreenRecorder;

internal static class Startup
{
    [STAThread]
    private static void Main()
    {
        // The named mutex is created owned, in the session-local namespace. createdNew is false
        // when another process in the same session already holds that name.
        Mutex mutex = new Mutex(initiallyOwned: true, "Local\\Fenteria.SingleInstance", out var createdNew);
        try
        {
            if (!createdNew)
            {
                // Posts MainForm's activation message to handle 65535 and returns; the finally
                // block still disposes this process's mutex handle.
                NativeMethods.PostMessage((nint)65535, MainForm.ActivationMutexId, IntPtr.Zero, IntPtr.Zero);
                return;
            }

            Bootstrap.Initialize();
            Logger.Info($"Application started. OS={Environment.OSVersion}, base={AppContext.BaseDirectory}, settings={AppPaths.UserConfigDirectory}");
            string expectedFfmpeg;
            string text;
            // FindFfmpeg returns null when no executable is found; the user then sees an error box
            // and the UI never starts.
            if ((text = AppPaths.FindFfmpeg()) == null)
            {
                FfmpegNotFoundException ex = new FfmpegNotFoundException();
                Logger.Error("FFmpeg is missing", ex);
                WindowDialogs.ShowMessageBox(ex.Message, "Fenteria", MessageBoxButtons.OK, MessageBoxIcon.Hand, MessageBoxDefaultButton.Button1);
                Environment.ExitCode = 2;
            }
            else
            {
                // The suffix is added only when the path found differs from AppPaths.FfmpegPath.
                Logger.Info("FFmpeg: " + text + ((!(text == (expectedFfmpeg = AppPaths.FfmpegPath))) ? " (from PATH, developer mode FENTERIA_FFMPEG_FROM_PATH=1)" : ""));
                Logger.Info("Edition at startup: " + (Edition.IsPro() ? "Pro" : "Free"));
                // Runs on the thread pool and is never awaited, so startup does not wait for the
                // cleanup.
                Task.Run(() => TempFileCleaner.RemoveStaleTemporaryFiles(null, null));
                IReadOnlyList<string> copiedSettings = AppPaths.CopyLegacySettings(null, null);
                if (copiedSettings.Count > 0)
                {
                    // CopyLegacySettings returns the names of the copied files, so nothing is
                    // logged when the list is empty.
                    Logger.Info($"Settings copied from {AppPaths.BundledConfigDirectory} to {AppPaths.UserConfigDirectory}: {string.Join(", ", copiedSettings)}; the originals are kept");
                }

                // Exceptions raised on the UI thread inside the message loop come here; they are
                // logged and shown, and the loop keeps running.
                Application.ThreadException += delegate (object sender, ThreadExceptionEventArgs args)
                {
                    Logger.Fatal("Unhandled UI exception", args.Exception);
                    WindowDialogs.ShowMessageBox(args.Exception.ToString(), "Fenteria — ошибка / error", MessageBoxButtons.OK, MessageBoxIcon.Hand, MessageBoxDefaultButton.Button1);
                };
                // Only Exception instances are logged and shown, and the process still terminates
                // after this event.
                AppDomain.CurrentDomain.UnhandledException += delegate (object sender, UnhandledExceptionEventArgs args)
                {
                    if (args.ExceptionObject is Exception exception)
                    {
                        Logger.Fatal("Unhandled application exception", exception);
                        WindowDialogs.ShowMessageBox(exception.ToString(), "Fenteria — критическая ошибка / fatal error", MessageBoxButtons.OK, MessageBoxIcon.Hand, MessageBoxDefaultButton.Button1);
                    }
                };
                TaskScheduler.UnobservedTaskException += delegate (object? sender, UnobservedTaskExceptionEventArgs args)
                {
                    Logger.Fatal("Unobserved task exception", args.Exception);
                    // Marks the exception observed once it has been logged.
                    args.SetObserved();
                };
                try
                {
                    // Blocks until MainForm closes; anything that escapes the form's constructor
                    // or the loop lands in the catch below.
                    Application.Run(new MainForm());
                }
                catch (Exception ex2)
                {
                    Logger.Fatal("Fatal error: application main loop terminated", ex2);
                    WindowDialogs.ShowMessageBox(ex2.ToString(), "Fenteria — критическая ошибка / fatal error", MessageBoxButtons.OK, MessageBoxIcon.Hand, MessageBoxDefaultButton.Button1);
                }
            }
        }
        finally
        {
            // Runs on every path, including the early return of a second instance.
            mutex?.Dispose();
        }
    }
}
