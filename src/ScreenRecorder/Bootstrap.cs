/*
 * Applies process-wide WinForms defaults (visual styles, GDI+ text rendering, per-monitor V2 DPI
 * awareness), and must run before any window is created.
 */
using System.Runtime.CompilerServices;

namespace ScreenRecorder
{
	internal static class Bootstrap
	{
		public static void Initialize()
		{
            System.Windows.Forms.Application.EnableVisualStyles();
            System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
            System.Windows.Forms.Application.SetHighDpiMode(System.Windows.Forms.HighDpiMode.PerMonitorV2);
		}
	}
}
