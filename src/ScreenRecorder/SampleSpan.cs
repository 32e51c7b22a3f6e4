namespace ScreenRecorder;

/// <summary>A stretch of capture time with no sound from the device, in 100 ns units of the QPC clock.</summary>
public sealed class SampleSpan
{
    private readonly long start;
    private readonly long end;

    public SampleSpan(long start, long end)
    {
        this.start = start;
        this.end = end;
    }

    public long GetStart() { return start; }

    public long GetEnd() { return end; }
}
