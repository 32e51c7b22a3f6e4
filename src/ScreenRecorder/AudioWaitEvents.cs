using Fenteria;

namespace ScreenRecorder;

public sealed record AudioLoss(bool Microphone, double StartSeconds, double DurationSeconds, bool SourceFailed);

public sealed record SoundDeviceEvent(
    bool Microphone,
    SoundDeviceChange Kind,
    string Device,
    double AtSeconds,
    double SilenceSeconds,
    bool UntilEnd,
    SoundOpenProblem Problem = SoundOpenProblem.None,
    int Code = 0,
    bool AtStart = false)
{
    // Settable so that a clone can be lengthened or closed.
    public double SilenceSeconds { get; private set; } = SilenceSeconds;

    public bool UntilEnd { get; private set; } = UntilEnd;

    public void SetDuration(double seconds) => SilenceSeconds = seconds;

    public void SetExtending(bool extending) => UntilEnd = extending;
}

internal static class SoundDeviceEventCopy
{
    // A record may not declare a member named Clone, so Clone() is this extension.
    public static SoundDeviceEvent Clone(this SoundDeviceEvent item) => item with { };
}
