using System.Diagnostics;
using ScreenRecorder;

namespace App.Widgets;

/// <summary>Microphone helpers: the device id behind an old DirectShow name, and the system's sound settings.</summary>
internal static class MicrophoneHelpers
{
    /// <summary>
    /// An old saved DirectShow name such as @device_cm_{…}\wave_{GUID} names the endpoint whose id ends in that GUID,
    /// so it becomes "wasapi:{0.0.1.00000000}.{GUID}". Throws when the GUID is malformed.
    /// </summary>
    public static string WasapiIdFromDirectShowName(string dshowName)
    {
        int start = dshowName.IndexOf("wave_{", StringComparison.OrdinalIgnoreCase) + "wave_".Length;
        Guid endpoint = Guid.Parse(dshowName.Substring(start, 38));
        return "wasapi:{0.0.1.00000000}." + endpoint.ToString("B");
    }

    /// <summary>Opens the system's sound input settings; returns the tab to show, the Settings tab that holds the sound section.</summary>
    public static int OpenSoundSettings(string deviceId)
    {
        try
        {
            Process.Start(new ProcessStartInfo("ms-settings:sound") { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            Logger.Error("Could not open the sound settings for " + deviceId, ex);
        }
        return 1;
    }
}
