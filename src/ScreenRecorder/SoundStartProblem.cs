/*
 * Immutable record holding a microphone flag, a problem kind, a numeric code and an optional
 * device name.
 */
using Fenteria;

namespace ScreenRecorder;

/// <summary>
/// Device may be null, and record equality compares all four values.
/// </summary>
public sealed record SoundStartProblem(bool Microphone, SoundOpenProblem Problem, int Code, string? Device);
