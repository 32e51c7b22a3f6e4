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
    bool AtStart = false);
