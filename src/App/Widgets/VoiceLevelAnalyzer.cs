/*
 * Turns a stream of interleaved audio into 20 ms frame measurements, then into a VoiceLevel
 * summary. Until Configure sets a 16-bit PCM or 32-bit float format, ProcessSamples ignores its
 * input; after that it mixes to mono, filters, and appends one Frame per 20 ms. Analyze copies the
 * frames under the shared lock and classifies them. Loud, pitched frames whose low-band level is
 * within 8 dB of their full level are voiced, and long runs of near-constant pitch, or blocks
 * dominated by them, are held out as tones.
 */
namespace App.Widgets;

public sealed class VoiceLevelAnalyzer
{
    // Speech counts once there are at least 3 s of it, making up at least 40 % of the loud frames.
    public const double MinSpeechSeconds = 3.0;

    public const double MinSpeechRatio = 0.4;

    // Speech below this level (dB) is treated as quiet.
    public const double QuietThresholdDb = -38.0;

    // Analysis window: 20 ms per fixed-size block, at any sample rate and channel count.
    public const double FrameSeconds = 0.02;

    /// <summary>
    /// Levels in dB of the high-passed and the low-passed signal, and pitch in Hz, 0 when none was
    /// found.
    /// </summary>
    internal readonly record struct Frame(float Db, float LowDb, float Pitch);

    private const double SpeechMarginDb = 10.0;

    /// <summary>
    /// Floor on the loudness threshold: a -90 dB noise floor gives -70, not -80.
    /// </summary>
    private const double MinThresholdDb = -70.0;

    /// <summary>
    /// Voiced runs under 5 frames (100 ms) are cleared.
    /// </summary>
    private const int MinVoicedRun = 5;

    private const double MaxLowDropDb = -8.0;

    private const double MinPitchCorrelation = 0.55;

    /// <summary>
    /// Neighbouring pitches within 0.6 % are steady, e.g. 200 and 201 Hz (0.5 %).
    /// </summary>
    private const double SteadyPitchTolerance = 0.006;

    /// <summary>
    /// Runs of at least 6 such frames (120 ms) are marked steady.
    /// </summary>
    private const int MinSteadyRun = 6;

    /// <summary>
    /// Tone checks are made per block of 100 frames (2 s).
    /// </summary>
    private const int BlockFrames = 100;

    private const double MaxSteadyShare = 0.35;

    private readonly object sync = new object();

    private readonly List<Frame> frames = new List<Frame>();

    private int channels = 1;

    private int frameSamples = 960;

    private int decimation = 6;

    private int sampleRate = 48000;

    /// <summary>
    /// Decimated, low-passed samples for pitch: two frames' worth, of which the newest half
    /// survives each frame boundary.
    /// </summary>
    private float[] pitchBuffer = new float[320];

    private bool isFloat;

    private bool isPcm16;

    // 100 Hz high-pass and two 1 kHz low-pass stages
    private double lastInput;

    private double highPassed;

    private double lowPass1;

    private double lowPass2;

    private double highPassCoefficient;

    private double lowPassCoefficient;

    private double sumSquares;

    private double lowSumSquares;

    // streaming state of the frame being formed
    private int frameCount;

    private int decimateCount;

    private int pitchCount;

    // Reads the sample format from a WAVEFORMATEX header.
    public void Configure(byte[] format)
    {
        // WAVEFORMATEX offsets: tag 0, channels 2, sample rate 4, bits per sample 14.
        int formatTag = BitConverter.ToUInt16(format, 0);
        int bitsPerSample = BitConverter.ToUInt16(format, 14);
        if (formatTag == 65534 && format.Length >= 26)
        {
            // WAVE_FORMAT_EXTENSIBLE wraps the real sample format in SubFormat
            formatTag = BitConverter.ToUInt16(format, 24);
        }
        // Raising low rates to 8 kHz keeps a frame at least 160 samples long.
        int rate = Math.Max(8000, BitConverter.ToInt32(format, 4));
        lock (sync)
        {
            sampleRate = rate;
            channels = Math.Max(1, (int)BitConverter.ToUInt16(format, 2));
            isFloat = formatTag == 3 && bitsPerSample == 32;
            isPcm16 = formatTag == 1 && bitsPerSample == 16;
            frameSamples = (int)(rate * FrameSeconds);
            // e.g. 48000 → 6, 44100 → round(5.51) = 6, 16000 → 2, so the pitch signal runs near 8
            // kHz.
            decimation = Math.Max(1, (int)Math.Round((double)rate / 8000.0));
            // At 48 kHz: 2 × (960 / 6 + 1) = 322 slots.
            pitchBuffer = new float[2 * (frameSamples / decimation + 1)];
            pitchCount = 0;
            decimateCount = 0;
            // One-pole coefficients exp(-2πf / rate) for f = 100 Hz and 1 kHz.
            highPassCoefficient = Math.Exp(-628.31853071795865 / (double)rate);
            lowPassCoefficient = Math.Exp(-6283.1853071795862 / (double)rate);
            sumSquares = (lowSumSquares = 0.0);
            frameCount = 0;
        }
    }

    // Analyses a block of interleaved samples in the configured format.
    public void ProcessSamples(byte[] data, int length)
    {
        lock (sync)
        {
            if (!isFloat && !isPcm16)
            {
                return;
            }
            int blockAlign = (isFloat ? 4 : 2) * channels;
            // One interleaved sample group per step; a trailing partial group in data is ignored.
            for (int i = 0; i + blockAlign <= length; i += blockAlign)
            {
                double mono = 0.0;
                for (int j = 0; j < channels; j++)
                {
                    // Channels are averaged to mono; 16-bit values are scaled by 1/32768 into [-1,
                    // 1).
                    mono += isFloat ? (double)BitConverter.ToSingle(data, i + j * 4) : (BitConverter.ToInt16(data, i + j * 2) / 32768.0);
                }
                mono /= (double)channels;
                // 100 Hz high-pass, then two 1 kHz one-pole low-passes
                highPassed = highPassCoefficient * (highPassed + mono - lastInput);
                lastInput = mono;
                lowPass1 += (1.0 - lowPassCoefficient) * (highPassed - lowPass1);
                lowPass2 += (1.0 - lowPassCoefficient) * (lowPass1 - lowPass2);
                sumSquares += highPassed * highPassed;
                lowSumSquares += lowPass2 * lowPass2;
                // Every decimation-th sample goes to the pitch buffer, which stops accepting once
                // full.
                if (++decimateCount >= decimation)
                {
                    decimateCount = 0;
                    if (pitchCount < pitchBuffer.Length)
                    {
                        pitchBuffer[pitchCount++] = (float)lowPass2;
                    }
                }
                if (++frameCount >= frameSamples)
                {
                    frames.Add(new Frame((float)ToDb(sumSquares / (double)frameCount), (float)ToDb(lowSumSquares / (double)frameCount), EstimatePitch()));
                    // Slide the pitch window so consecutive estimates overlap. At 48 kHz the first
                    // frame holds only 160 of the 320 samples needed, so its pitch is 0.
                    int keep = Math.Min(pitchBuffer.Length / 2, pitchCount);
                    Array.Copy(pitchBuffer, pitchCount - keep, pitchBuffer, 0, keep);
                    pitchCount = keep;
                    sumSquares = (lowSumSquares = 0.0);
                    frameCount = 0;
                }
            }
        }
    }

    // Pitch in Hz of the buffered, decimated, low-passed signal by autocorrelation between 70 and 400 Hz:
    // 0 before the buffer is full or when no lag correlates well enough.
    private float EstimatePitch()
    {
        if (pitchCount < pitchBuffer.Length - 2)
        {
            return 0f;
        }
        // At 48 kHz with 320 buffered samples: rate 8000, lags 20 to 114, window 320 − 114 = 206
        // samples.
        double rate = (double)sampleRate / (double)decimation;
        int minLag = (int)(rate / 400.0);
        int maxLag = Math.Min((int)(rate / 70.0), pitchCount / 2);
        int window = pitchCount - maxLag;
        double bestCorrelation = 0.0;
        int bestLag = 0;
        for (int i = minLag; i <= maxLag; i++)
        {
            double product = 0.0;
            double energyX = 0.0;
            double energyY = 0.0;
            for (int j = 0; j < window; j++)
            {
                float x = pitchBuffer[j];
                float y = pitchBuffer[j + i];
                product += (double)(x * y);
                energyX += (double)(x * x);
                energyY += (double)(y * y);
            }
            double correlation = ((energyX > 0.0 && energyY > 0.0) ? (product / Math.Sqrt(energyX * energyY)) : 0.0);
            if (correlation > bestCorrelation)
            {
                bestCorrelation = correlation;
                bestLag = i;
            }
        }
        // A best lag at minLag, the 400 Hz edge, is rejected; the negated test also rejects a NaN
        // correlation.
        if (!(bestCorrelation >= MinPitchCorrelation) || bestLag <= minLag)
        {
            return 0f;
        }
        // e.g. lag 40 at 8 kHz gives 200 Hz.
        return (float)(rate / (double)bestLag);
    }

    private static double ToDb(double power)
    {
        if (!(power <= 1E-10))
        {
            return Math.Max(-100.0, 10.0 * Math.Log10(power));
        }
        return -100.0;
    }

    public VoiceLevel Analyze()
    {
        Frame[] array;
        lock (sync)
        {
            // Copying under the lock lets classification run without holding up ProcessSamples.
            array = frames.ToArray();
        }
        return BuildVoiceLevel(array);
    }

    internal static VoiceLevel BuildVoiceLevel(Frame[] frames)
    {
        double totalSeconds = (double)frames.Length * FrameSeconds;
        // Under 50 frames (1 s) nothing is classified; only TotalSeconds is set.
        if (frames.Length < 50)
        {
            return new VoiceLevel(0.0, -100.0, -100.0, 0.0, totalSeconds);
        }
        double[] levels = frames.Select((Frame c) => (double)c.Db).OrderBy((double c) => c).ToArray();
        // Noise floor is the 10th-percentile frame level, e.g. index (int)(0.1 × 499) = 49 of 500
        // sorted levels.
        double noiseFloor = levels[(int)(0.1 * (double)(levels.Length - 1))];
        // Loud means 10 dB over the floor: a -50 dB floor gives -40.
        double threshold = Math.Max(noiseFloor + SpeechMarginDb, MinThresholdDb);
        bool[] loud = frames.Select((Frame c) => c.Db >= threshold).ToArray();
        // Requiring Pitch > 0 here means the steady scan's pitch ratio never divides by zero.
        bool[] voiced = frames.Select((Frame c, int i) => loud[i] && c.Pitch > 0f && c.LowDb >= c.Db + MaxLowDropDb).ToArray();
        RemoveShortRuns(voiced, MinVoicedRun);
        bool[] steady = new bool[frames.Length];
        // Each step tests pairs (end − 1, end) of voiced frames with nearly equal pitch; a run
        // spans frames start − 1 to end − 1, hence length end − start + 1.
        int start = 1;
        while (start < frames.Length)
        {
            int end = start;
            while (end < frames.Length && voiced[end] && voiced[end - 1] && Math.Abs(frames[end].Pitch / frames[end - 1].Pitch - 1f) < SteadyPitchTolerance)
            {
                end++;
            }
            if (end - start + 1 >= MinSteadyRun)
            {
                for (int j = start - 1; j < end; j++)
                {
                    steady[j] = true;
                }
            }
            // No pair is skipped: the next scan begins with pair (end, end + 1).
            start = end + 1;
        }
        bool[] speech = new bool[frames.Length];
        for (int k = 0; k < frames.Length; k += BlockFrames)
        {
            int blockEnd = Math.Min(frames.Length, k + BlockFrames);
            int voicedCount = 0;
            int steadyCount = 0;
            for (int l = k; l < blockEnd; l++)
            {
                if (voiced[l])
                {
                    voicedCount++;
                }
                if (steady[l])
                {
                    steadyCount++;
                }
            }
            // A block whose steady frames exceed 35 % of its voiced ones gives no speech: 40
            // voiced with 15 steady is a tone block, as 15 > 14.
            bool toneBlock = voicedCount > 0 && (double)steadyCount > MaxSteadyShare * (double)voicedCount;
            for (int m = k; m < blockEnd; m++)
            {
                // Steady frames are always voiced, so they drop out of speech even in non-tone
                // blocks.
                speech[m] = voiced[m] && !toneBlock && !steady[m];
            }
        }
        double powerSum = 0.0;
        int speechFrames = 0;
        int otherLoudFrames = 0;
        for (int n = 0; n < frames.Length; n++)
        {
            if (speech[n])
            {
                // Averages linear power, not dB: frames at -20 and -40 dB give 10·log10(0.00505) ≈
                // -23 dB.
                powerSum += Math.Pow(10.0, (double)(frames[n].Db / 10f));
                speechFrames++;
            }
            else if (loud[n])
            {
                // Loud frames that aren't speech, steady or not; passed as SteadySeconds, they
                // weigh against speech in HasSpeech.
                otherLoudFrames++;
            }
        }
        double speechLevel = ((speechFrames > 0) ? (10.0 * Math.Log10(powerSum / (double)speechFrames)) : (-100.0));
        return new VoiceLevel((double)speechFrames * FrameSeconds, speechLevel, noiseFloor, (double)otherLoudFrames * FrameSeconds, totalSeconds);
    }

    /// <summary>
    /// Clears every run of true values shorter than minRun, in place.
    /// </summary>
    private static void RemoveShortRuns(bool[] flags, int minRun)
    {
        int i = 0;
        while (i < flags.Length)
        {
            if (!flags[i])
            {
                i++;
                continue;
            }
            int j;
            for (j = i; j < flags.Length && flags[j]; j++)
            {
            }
            // With minRun 5, a run of 4 is cleared and a run of 5 kept.
            if (j - i < minRun)
            {
                for (int k = i; k < j; k++)
                {
                    flags[k] = false;
                }
            }
            i = j;
        }
    }
}
