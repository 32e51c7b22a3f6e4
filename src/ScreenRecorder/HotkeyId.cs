namespace ScreenRecorder;

/// <summary>Ids of the global hotkeys; WM_HOTKEY carries one in wParam.</summary>
internal static class HotkeyId
{
    /// <summary>Start (and stop) recording.</summary>
    public const int Start = 1;

    /// <summary>Stop and save.</summary>
    public const int Stop = 2;

    /// <summary>Pause / resume.</summary>
    public const int Pause = 3;

    /// <summary>Freeze the frame.</summary>
    public const int Freeze = 4;

    /// <summary>Camera fills the frame or goes back to its window.</summary>
    public const int CameraFull = 5;

    /// <summary>Show / hide the camera.</summary>
    public const int CameraShow = 6;
}
