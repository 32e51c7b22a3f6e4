namespace ScreenRecorder;

/// <summary>A camera as the system lists it: its name and the id (symbolic link) that opens it.</summary>
public sealed record CaptureJob(string Name, string Id);
