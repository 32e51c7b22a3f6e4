/*
 * Declares four internal enums with implicit values, so each member's number is its position
 * counting from zero.
 */
namespace App.Widgets;

internal enum CaptureState { Idle, Starting, Running }
internal enum FrameFormat { None, Logo, Folder, Pause, Stop, Play, Record, Lock, Unlock, ChevronDown, Minimize, Close, Video, Check }
internal enum ExposureMode { Normal, Muted, Section, Title, Hint, Link }
internal enum QualityLevel { Record, Pause, Normal, Accent, Flat }
