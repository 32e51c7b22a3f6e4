namespace ScreenRecorder;

/// <summary>Keeps a level within ±1: unchanged up to the knee, then bent smoothly towards full scale.</summary>
public static class SoftLimiter
{
    private const float Knee = 0.8f;

    public static float Apply(float value)
    {
        var magnitude = Math.Abs(value);
        if (magnitude <= Knee)
        {
            return value;
        }

        var limited = Knee + (1f - Knee) * (float)Math.Tanh((magnitude - Knee) / (1f - Knee));
        return Math.Sign(value) * limited;
    }
}
