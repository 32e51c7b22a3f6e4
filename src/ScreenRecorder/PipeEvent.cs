namespace ScreenRecorder;

/// <summary>
/// One step of a frame on its way to ffmpeg: "assign" (slot chosen), "skip-same-slot" (dropped),
/// "pipe-start" and "pipe-end" around the write. Qpc is when the step happened.
/// </summary>
public sealed record PipeEvent(string Stage, long CaptureTicks, long FrameIndex, bool Duplicate, long Qpc);
