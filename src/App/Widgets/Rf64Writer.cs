using System.Text;

namespace App.Widgets;

/// <summary>
/// Writes one RF64 capture file. Each block is placed at the frame position
/// given by its capture time relative to the start tick. Small timestamp jitter
/// within the tolerance keeps the file contiguous, nudged by one frame (a
/// repeated or a dropped frame) once the offset reaches the catch-up threshold.
/// The header data are then set to the number of frames actually written.
/// </summary>
internal sealed class Rf64Writer : IDisposable
{
    // Timestamp jitter, in seconds, tolerated before the write position follows the capture clock.
    private const double DriftToleranceSeconds = 0.005;
    private const long CatchUpFrames = 8;

    private readonly FileStream _stream;
    private readonly BinaryWriter _writer;
    private readonly long _payloadOffset;
    private readonly double _startTicks;
    private readonly long _toleranceFrames;
    private long _framesWritten;
    private long _previousFrame = -1;

    public int SampleRate { get; }

    public int BlockAlign { get; }

    public Rf64Writer(string path, byte[] formatChunk, long speakerStartTicks)
    {
        // The sample rate sits at byte 4 and the block align at byte 12 of the format chunk body.
        SampleRate = BitConverter.ToInt32(formatChunk, 4);
        BlockAlign = BitConverter.ToUInt16(formatChunk, 12);
        // This is the jitter tolerance in frames: at 48000 Hz, 0.005 s gives 240 frames.
        _toleranceFrames = (long)(DriftToleranceSeconds * SampleRate);
        _startTicks = speakerStartTicks * (TimeSpan.TicksPerSecond / (double)System.Diagnostics.Stopwatch.Frequency);

        _stream = new FileStream(path, FileMode.Create, FileAccess.ReadWrite, FileShare.Read);
        _writer = new BinaryWriter(_stream, Encoding.ASCII, leaveOpen: true);
        WriteHeader(formatChunk);
        _payloadOffset = _stream.Position;
    }

    /// <summary>Add new frames at the position given by their capture time.</summary>
    public int WriteSamples(byte[] data, int byteCount, long captureTick)
    {
        var frames = byteCount / BlockAlign;
        var skip = 0;
        var duplicate = false;
        // This turns the capture tick into a frame index after the start. For example, one second
        // after the start at 48000 Hz gives frame 48000.
        var capturedFrame = (long)Math.Round((captureTick - _startTicks) * SampleRate / TimeSpan.TicksPerSecond);
        var delta = capturedFrame - _previousFrame;
        if (_previousFrame >= 0 && Math.Abs(delta) <= _toleranceFrames)
        {
            // Avoid ordinary timestamp jitter: keep the file evenly spaced.
            capturedFrame = _previousFrame;
            // Once the drift reaches the threshold, one frame is moved: a repeat of the first
            // frame fills a forward gap, and dropping the first frame absorbs a backward overlap.
            if (delta >= CatchUpFrames) duplicate = true;
            else if (delta <= -CatchUpFrames) skip = 1;
        }
        else if (capturedFrame < 0)
        {
            // Frames captured before the start are dropped. A block lying wholly before the start
            // writes nothing and returns 0.
            skip = (int)Math.Min(frames, -capturedFrame);
            capturedFrame = 0;
        }

        var retained = frames - skip;
        if (retained <= 0) return 0;

        _stream.Position = _payloadOffset + capturedFrame * BlockAlign;
        if (duplicate) _stream.Write(data, 0, BlockAlign);
        _stream.Write(data, skip * BlockAlign, retained * BlockAlign);
        // This is the frame where the next contiguous block is expected.
        _previousFrame = capturedFrame + (duplicate ? 1 : 0) + retained;
        // Max keeps the count from shrinking when a block is placed earlier and overwrites frames
        // already written.
        _framesWritten = Math.Max(_framesWritten, _previousFrame);
        return retained;
    }

    /// <summary>Update headers to the actual frame count.</summary>
    public void FinishToDuration(double durationSeconds)
    {
        // The count is never less than the frames written, and the file is extended to cover the
        // requested duration.
        var actualFrames = Math.Max(_framesWritten, (long)Math.Ceiling(durationSeconds * SampleRate));
        var dataBytes = checked(actualFrames * BlockAlign);

        _stream.SetLength(_payloadOffset + dataBytes);
        // Offset 20 is the start of the ds64 body, after "RIFF", its size, "WAVE", "ds64" and its
        // size. The RIFF size, data size and sample count follow as 64-bit values.
        _stream.Position = 20;
        _writer.Write(_stream.Length - 8);
        _writer.Write(dataBytes);
        _writer.Write(actualFrames);
        _writer.Flush();
    }

    private void WriteHeader(byte[] formatChunk)
    {
        _writer.Write(Encoding.ASCII.GetBytes("RF64"));
        // 0xFFFFFFFF means the real size is kept in the ds64 chunk.
        _writer.Write(uint.MaxValue);
        _writer.Write(Encoding.ASCII.GetBytes("WAVEds64"));
        // The ds64 body is three 64-bit sizes plus a 32-bit table count: 28 bytes.
        _writer.Write(28);
        _writer.Write(0L);
        _writer.Write(0L);
        _writer.Write(0L);
        _writer.Write(0);
        _writer.Write(Encoding.ASCII.GetBytes("fmt "));
        _writer.Write(formatChunk.Length);
        _writer.Write(formatChunk);
        // Chunks must have even length, so an odd format chunk gets one pad byte.
        if (formatChunk.Length % 2 != 0) _writer.Write((byte)0);

        _writer.Write(Encoding.ASCII.GetBytes("data"));
        _writer.Write(uint.MaxValue);
    }

    public void Dispose()
    {
        // The writer leaves the stream open, so the stream is disposed separately, even if
        // disposing the writer throws.
        try { _writer.Dispose(); } finally { _stream.Dispose(); }
    }
}
