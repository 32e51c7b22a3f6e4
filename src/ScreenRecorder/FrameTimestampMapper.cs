namespace ScreenRecorder;

/// <summary>
/// Places capture times on a constant frame-rate grid that starts at the first mapped frame. Slot
/// n is the frame shown from n/fps seconds; a frame goes to the nearest slot, so capture jitter
/// below half a frame keeps frames in order. Not thread-safe; the recorder calls it under its lock.
/// </summary>
internal sealed class FrameTimestampMapper
{
    private readonly int fps;
    private readonly long qpcFrequency;
    private long startQpc;
    private bool started;
    private long framesRecorded;
    private long duplicatedFrames;
    private long droppedFrames;

    public FrameTimestampMapper(int fps, long qpcFrequency)
    {
        this.fps = fps;
        this.qpcFrequency = qpcFrequency;
    }

    public bool IsStarted() => started;

    /// <summary>Capture time of the first mapped frame: the time of slot 0.</summary>
    public long StartQpc() => startQpc;

    /// <summary>Frames recorded so far, which is also the next slot to fill.</summary>
    public long FramesRecorded() => framesRecorded;

    public long DuplicatedFrames() => duplicatedFrames;

    public long DroppedFrames() => droppedFrames;

    /// <summary>
    /// The slot for a frame captured at this time, or -1 when that slot is already filled (the
    /// frame came early and is dropped). The first call starts the grid.
    /// </summary>
    public long MapCaptureTimestamp(long captureTicks)
    {
        if (!started)
        {
            startQpc = captureTicks;
            started = true;
        }

        var slot = SlotAt(captureTicks);
        if (slot < framesRecorded)
        {
            droppedFrames++;
            return -1;
        }

        return slot;
    }

    /// <summary>
    /// The frame count that makes the video reach this time: at 30 fps, 1.0 s after the first
    /// frame gives 30. Never less than the frames already recorded.
    /// </summary>
    public long FramesUntil(long qpc) => Math.Max(framesRecorded, SlotAt(qpc));

    public void RecordFrame(bool duplicate)
    {
        framesRecorded++;
        if (duplicate)
        {
            duplicatedFrames++;
        }
    }

    /// <summary>Nearest slot, halves rounded up; times before the start give slot 0 or less.</summary>
    private long SlotAt(long ticks)
    {
        return (long)Math.Floor((double)(ticks - startQpc) * fps / qpcFrequency + 0.5);
    }
}
