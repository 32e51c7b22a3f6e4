namespace ScreenRecorder;

/// <summary>Ids of the global hotkeys; WM_HOTKEY carries one in wParam.</summary>
internal static class W
{
    /// <summary>Start (and stop) recording.</summary>
    public const int De = 1;

    /// <summary>Stop and save.</summary>
    public const int DF = 2;

    /// <summary>Pause / resume.</summary>
    public const int Df = 3;

    /// <summary>Freeze the frame.</summary>
    public const int DG = 4;

    /// <summary>Camera fills the frame or goes back to its window.</summary>
    public const int Dg = 5;

    /// <summary>Show / hide the camera.</summary>
    public const int DH = 6;
}
