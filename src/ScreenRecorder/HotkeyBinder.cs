using Fenteria;

namespace ScreenRecorder;

/// <summary>
/// Registers the program's global hotkeys for a window, with the ids of <see cref="HotkeyId"/>. A key bound to two jobs
/// goes to the first in the order start, pause, stop (by default F9 pauses; F5 starts and stops).
/// </summary>
internal sealed class HotkeyBinder
{
    private readonly nint hwnd;
    private readonly Dictionary<int, int> registered = new();

    public HotkeyBinder(nint hwnd)
    {
        this.hwnd = hwnd;
    }

    public void Register(RecorderSettings settings, int freezeVk)
    {
        Bind(HotkeyId.Start, settings.HotkeyStart);
        Bind(HotkeyId.Pause, settings.HotkeyPause);
        Bind(HotkeyId.Stop, settings.HotkeyStop);
        Bind(HotkeyId.Freeze, freezeVk);
        Bind(HotkeyId.CameraFull, settings.HotkeyCameraFull);
        Bind(HotkeyId.CameraShow, settings.HotkeyCameraShow);
    }

    private void Bind(int id, int vk)
    {
        // Key 0 means none; a key already taken by an earlier job is not bound twice.
        if (vk == 0 || registered.ContainsValue(vk))
            return;
        if (NativeMethods.RegisterHotKey(hwnd, id, 0, (uint)vk))
            registered[id] = vk;
        else
            Logger.Info($"Hotkey 0x{vk:X2} for id {id} is taken by another program");
    }

    public void Unregister()
    {
        foreach (int id in registered.Keys)
            NativeMethods.UnregisterHotKey(hwnd, id);
        registered.Clear();
    }
}
