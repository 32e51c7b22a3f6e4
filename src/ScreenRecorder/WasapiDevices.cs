using NAudio.CoreAudioApi;

namespace ScreenRecorder;

/// <summary>The active WASAPI capture endpoints, with ids of the form "wasapi:&lt;endpoint id&gt;".</summary>
public static class WasapiDevices
{
    public static IEnumerable<AliasPair> EnumerateMicrophones()
    {
        var microphones = new List<AliasPair>();
        using (var enumerator = new MMDeviceEnumerator())
        {
            foreach (var device in enumerator.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active))
            {
                microphones.Add(new AliasPair(device.FriendlyName, "wasapi:" + device.ID));
                // Each endpoint is disposed once its name and id are read; the list holds only
                // strings.
                device.Dispose();
            }
        }

        return microphones;
    }
}
