global using AudioSource = ScreenRecorder.AudioLoss;
global using SampleItem = ScreenRecorder.SoundDeviceEvent;

using Fenteria;

namespace ScreenRecorder;

public sealed record AudioLoss(bool Microphone, double StartSeconds, double DurationSeconds, bool SourceFailed)
{
    public bool a() => Microphone;

    public double A() => StartSeconds;

    public double B() => StartSeconds;

    public double b() => DurationSeconds;

    public bool C() => SourceFailed;
}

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

    public bool IsMicrophone() => Microphone;

    public bool a() => Microphone;

    public SoundDeviceChange GetChange() => Kind;

    public SoundDeviceChange B() => Kind;

    public string GetDevice() => Device;

    public string b() => Device;

    public double GetStart() => AtSeconds;

    public double C() => AtSeconds;

    public double GetDuration() => SilenceSeconds;

    public double c() => SilenceSeconds;

    public bool IsExtending() => UntilEnd;

    public bool D() => UntilEnd;

    public SoundOpenProblem GetProblem() => Problem;

    public SoundOpenProblem d() => Problem;

    public int GetHResult() => Code;

    public int E() => Code;

    public bool IsAtStart() => AtStart;

    public bool e() => AtStart;

    public void SetDuration(double seconds) => SilenceSeconds = seconds;

    public void SetExtending(bool extending) => UntilEnd = extending;
}

internal static class SoundDeviceEventCopy
{
    // A record may not declare a member named Clone, so the callers' Clone() is this extension.
    public static SoundDeviceEvent Clone(this SoundDeviceEvent item) => item with { };
}
