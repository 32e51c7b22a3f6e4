namespace App.Widgets;

/// <summary>
/// Only three turns are listed; there is no 270-degree value.
/// </summary>
public enum Orientation { Normal, Rotated90, Rotated180 }
