namespace App.Widgets;

/// <summary>
/// Starting sits between Idle and Running while a source opens.
/// </summary>
internal enum CaptureState { Idle, Starting, Running }
internal enum Glyph { None, Logo, Folder, Pause, Stop, Play, Record, Lock, Unlock, ChevronDown, Minimize, Close, Video, Check }
internal enum LabelStyle { Normal, Muted, Section, Title, Hint, Link }
internal enum ButtonStyle { Record, Pause, Normal, Accent, Flat }
