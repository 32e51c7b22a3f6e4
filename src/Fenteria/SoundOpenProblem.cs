namespace Fenteria;

/// <summary>Why an audio open attempt failed.</summary>
public enum SoundOpenProblem { None, NotFound, PrivacyDenied, Denied, Busy, Format, Service, NoResponse, Other }

/// <summary>
/// Lost, then Switched or Returned, describe what happened to an already open device.
/// </summary>
public enum SoundDeviceChange { Lost, Switched, Returned }
