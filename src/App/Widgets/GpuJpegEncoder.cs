namespace App.Widgets;

/// <summary>
/// Starting sits between Idle and Running while a source opens.
/// </summary>
internal enum CaptureState { Idle, Starting, Running }
internal enum Glyph { None, Logo, Folder, Pause, Stop, Play, Record, Lock, Unlock, ChevronDown, Minimize, Close, Video, Check }
internal enum ExposureMode { Auto, Manual, Aperture, Shutter, Fixed, Custom }
internal enum ButtonStyle { Record, Pause, Normal, Accent, Flat }
