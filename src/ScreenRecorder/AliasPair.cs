namespace ScreenRecorder;

/// <summary>A device as the lists show it: its name, and its id as the settings keep it (AltName).</summary>
public sealed record AliasPair(string Name, string AltName);
