using NAudio.CoreAudioApi;

namespace ScreenRecorder;

/// <summary>
/// The peak level of a microphone or of the default output, for the meters. Windows meters a
/// microphone only while a stream is open on it, so SetEnabled opens one (its data is not read).
/// </summary>
public sealed class LevelSource : IDisposable
{
    private readonly bool microphone;
    private MMDevice? device;
    private AudioMeterInformation? meter;
    private AudioClient? stream;

    private LevelSource(bool microphone, MMDevice? device)
    {
        this.microphone = microphone;
        this.device = device;
        meter = device?.AudioMeterInformation;
    }

    /// <summary>
    /// The device id is as in AudioCapture; null means the default output. A device that cannot be
    /// opened gives a source whose level stays 0.
    /// </summary>
    public static LevelSource Create(bool microphone, string? deviceId)
    {
        try
        {
            using var enumerator = new MMDeviceEnumerator();
            var device = !microphone
                ? enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Console)
                : deviceId == null || deviceId == "wasapi:default"
                    ? enumerator.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Console)
                    : enumerator.GetDevice(deviceId.Substring(deviceId.IndexOf(':') + 1));
            return new LevelSource(microphone, device);
        }
        catch (Exception ex)
        {
            Logger.Error($"Level meter: {(microphone ? deviceId : "output")} could not be opened", ex);
            return new LevelSource(microphone, null);
        }
    }

    public string GetDeviceName()
    {
        return device?.FriendlyName ?? "";
    }

    /// <summary>The current peak, 0 to 1.</summary>
    public float GetPeak()
    {
        try
        {
            return meter?.MasterPeakValue ?? 0f;
        }
        catch (Exception)
        {
            return 0f;
        }
    }

    public void SetEnabled(bool enabled)
    {
        if (!microphone || device == null || enabled == (stream != null))
        {
            return;
        }

        if (!enabled)
        {
            stream.Stop();
            stream.Dispose();
            stream = null;
            return;
        }

        try
        {
            stream = device.AudioClient;
            AudioCapture.InitializeShared(stream, AudioClientStreamFlags.None, AudioCapture.ToChunk(stream.MixFormat));
            stream.Start();
        }
        catch (Exception ex)
        {
            Logger.Error("Level meter: the microphone stream did not start", ex);
            stream?.Dispose();
            stream = null;
        }
    }

    public void Dispose()
    {
        SetEnabled(false);
        meter = null;
        device?.Dispose();
        device = null;
    }
}
