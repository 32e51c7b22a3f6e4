namespace App.Widgets;

/// <summary>
/// The theme the user picked; System follows the Windows light/dark setting.
/// </summary>
public enum Orientation { Dark, Light, System }
