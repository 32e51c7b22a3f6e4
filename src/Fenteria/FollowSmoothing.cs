namespace Fenteria;

// How the crop window tracks the pointer.
public enum FollowSmoothing
{
    // The crop follows the pointer directly.
    None,
    // Shorter travel time, less lag behind the pointer.
    Fast,
    /// <summary>
    /// Default travel time, between Fast and Smooth.
    /// </summary>
    Normal,
    // Longer travel time: smoother motion with more lag behind the pointer.
    Smooth,
    // Longest travel time: smoothest motion.
    VerySmooth,
}
