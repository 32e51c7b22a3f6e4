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
    /// Db is the high-passed frame level, LowDb the level after the 1 kHz low-pass, and Pitch is 0
    /// when no pitch was found.
    /// </summary>
    internal readonly record struct Frame(float Db, float LowDb, float Pitch);

    /// <summary>
    /// The speech threshold sits this far above the 10th-percentile frame level (the noise floor),
    /// but never below MinThresholdDb.
    /// </summary>
    private const double SpeechMarginDb = 10.0;

    private const double MinThresholdDb = -70.0;

    private const int MinVoicedRun = 5;

    /// <summary>
    /// A voiced frame may lose at most 8 dB through the low-pass. Frames dominated by high
    /// frequencies are rejected.
    /// </summary>
    private const double MaxLowDropDb = -8.0;

    private const double MinPitchCorrelation = 0.55;

    /// <summary>
    /// Consecutive pitches within 0.6 % of each other count as steady. Runs of at least
    /// MinSteadyRun frames (120 ms) look like tones, not speech.
    /// </summary>
    private const double SteadyPitchTolerance = 0.006;

    private const int MinSteadyRun = 6;

    private const int BlockFrames = 100;

    /// <summary>
    /// In any block of 100 frames (2 s) where steady frames exceed 35 % of the voiced ones, the
    /// whole block is dropped as speech.
    /// </summary>
    private const double MaxSteadyShare = 0.35;

    private readonly object sync = new object();

    private readonly List<Frame> frames = new List<Frame>();

    private int channels = 1;

    private int frameSamples = 960;

    private int decimation = 6;

    private int sampleRate = 48000;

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
        // Offset 0 holds the format tag, offset 2 the channel count, offset 4 the sample rate and
        // offset 14 the bits per sample.
        int num = BitConverter.ToUInt16(format, 0);
        int b2 = BitConverter.ToUInt16(format, 14);
        if (num == 65534 && format.Length >= 26)
        {
            // WAVE_FORMAT_EXTENSIBLE wraps the real sample format in SubFormat
            num = BitConverter.ToUInt16(format, 24);
        }
        // The sample rate is floored at 8000, so frameSamples and decimation stay at least 160 and
        // 1.
        int num2 = Math.Max(8000, BitConverter.ToInt32(format, 4));
        lock (sync)
        {
            sampleRate = num2;
            channels = Math.Max(1, (int)BitConverter.ToUInt16(format, 2));
            isFloat = num == 3 && b2 == 32;
            isPcm16 = num == 1 && b2 == 16;
            frameSamples = (int)(num2 * FrameSeconds);
            // Decimating to about 8 kHz: 48000 gives 6 and 44100 gives 6. The pitch buffer then
            // holds two frames of decimated samples.
            decimation = Math.Max(1, (int)Math.Round((double)num2 / 8000.0));
            pitchBuffer = new float[2 * (frameSamples / decimation + 1)];
            pitchCount = 0;
            decimateCount = 0;
            // These are one-pole coefficients exp(-2*pi*f/fs), with f = 100 Hz and f = 1000 Hz.
            highPassCoefficient = Math.Exp(-628.31853071795865 / (double)num2);
            lowPassCoefficient = Math.Exp(-6283.1853071795862 / (double)num2);
            sumSquares = (lowSumSquares = 0.0);
            frameCount = 0;
        }
    }

    // Analyses a block of interleaved samples in the configured format.
    public void ProcessSamples(byte[] data, int length)
    {
        lock (sync)
        {
            // Formats other than 32-bit float and 16-bit PCM are ignored, and no frames are
            // produced.
            if (!isFloat && !isPcm16)
            {
                return;
            }
            int num = (isFloat ? 4 : 2) * channels;
            for (int i = 0; i + num <= length; i += num)
            {
                double num2 = 0.0;
                for (int j = 0; j < channels; j++)
                {
                    // Channels are averaged to mono. 16-bit samples are scaled to about -1..1.
                    num2 += isFloat ? (double)BitConverter.ToSingle(data, i + j * 4) : (BitConverter.ToInt16(data, i + j * 2) / 32768.0);
                }
                num2 /= (double)channels;
                // 100 Hz high-pass, then two 1 kHz one-pole low-passes
                highPassed = highPassCoefficient * (highPassed + num2 - lastInput);
                lastInput = num2;
                lowPass1 += (1.0 - lowPassCoefficient) * (highPassed - lowPass1);
                lowPass2 += (1.0 - lowPassCoefficient) * (lowPass1 - lowPass2);
                sumSquares += highPassed * highPassed;
                lowSumSquares += lowPass2 * lowPass2;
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
                    // Keeps the newest half of the pitch buffer, so each estimate overlaps the
                    // previous frame by one frame.
                    int num3 = Math.Min(pitchBuffer.Length / 2, pitchCount);
                    Array.Copy(pitchBuffer, pitchCount - num3, pitchBuffer, 0, num3);
                    pitchCount = num3;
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
        // With an empty or partly filled buffer, the pitch is 0.
        if (pitchCount < pitchBuffer.Length - 2)
        {
            return 0f;
        }
        double num = (double)sampleRate / (double)decimation;
        // At an 8 kHz decimated rate, the lags run from 20 (400 Hz) to 114 (70 Hz), capped at half
        // the buffered samples.
        int num2 = (int)(num / 400.0);
        int num3 = Math.Min((int)(num / 70.0), pitchCount / 2);
        int num4 = pitchCount - num3;
        double num5 = 0.0;
        int num6 = 0;
        for (int i = num2; i <= num3; i++)
        {
            double num7 = 0.0;
            double num8 = 0.0;
            double num9 = 0.0;
            for (int j = 0; j < num4; j++)
            {
                float num10 = pitchBuffer[j];
                float num11 = pitchBuffer[j + i];
                num7 += (double)(num10 * num11);
                num8 += (double)(num10 * num10);
                num9 += (double)(num11 * num11);
            }
            double num12 = ((num8 > 0.0 && num9 > 0.0) ? (num7 / Math.Sqrt(num8 * num9)) : 0.0);
            if (num12 > num5)
            {
                num5 = num12;
                num6 = i;
            }
        }
        // A best lag at the lower bound is rejected as well as a weak correlation, since the true
        // peak may lie above 400 Hz.
        if (!(num5 >= MinPitchCorrelation) || num6 <= num2)
        {
            return 0f;
        }
        return (float)(num / (double)num6);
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
            array = frames.ToArray();
        }
        return BuildVoiceLevel(array);
    }

    internal static VoiceLevel BuildVoiceLevel(Frame[] b)
    {
        double wW = (double)b.Length * FrameSeconds;
        // Less than 1 s (50 frames) is reported as no speech, with levels at -100 dB.
        if (b.Length < 50)
        {
            return new VoiceLevel(0.0, -100.0, -100.0, 0.0, wW);
        }
        double[] array = b.Select((Frame c) => (double)c.Db).OrderBy((double c) => c).ToArray();
        double num = array[(int)(0.1 * (double)(array.Length - 1))];
        double threshold = Math.Max(num + SpeechMarginDb, MinThresholdDb);
        bool[] loud = b.Select((Frame c) => c.Db >= threshold).ToArray();
        bool[] array2 = b.Select((Frame c, int i) => loud[i] && c.Pitch > 0f && c.LowDb >= c.Db + MaxLowDropDb).ToArray();
        RemoveShortRuns(array2, MinVoicedRun);
        bool[] array3 = new bool[b.Length];
        int start = 1;
        while (start < b.Length)
        {
            int num2 = start;
            // Compares neighbours only when both frames are voiced. Pitch is nonzero on voiced
            // frames, so the division is defined.
            while (num2 < b.Length && array2[num2] && array2[num2 - 1] && Math.Abs(b[num2].Pitch / b[num2 - 1].Pitch - 1f) < SteadyPitchTolerance)
            {
                num2++;
            }
            if (num2 - start + 1 >= MinSteadyRun)
            {
                for (int j = start - 1; j < num2; j++)
                {
                    array3[j] = true;
                }
            }
            start = num2 + 1;
        }
        bool[] array4 = new bool[b.Length];
        for (int k = 0; k < b.Length; k += BlockFrames)
        {
            int num3 = Math.Min(b.Length, k + BlockFrames);
            int num4 = 0;
            int num5 = 0;
            for (int l = k; l < num3; l++)
            {
                if (array2[l])
                {
                    num4++;
                }
                if (array3[l])
                {
                    num5++;
                }
            }
            bool flag = num4 > 0 && (double)num5 > MaxSteadyShare * (double)num4;
            for (int m = k; m < num3; m++)
            {
                array4[m] = array2[m] && !flag && !array3[m];
            }
        }
        double num6 = 0.0;
        int num7 = 0;
        int num8 = 0;
        for (int n = 0; n < b.Length; n++)
        {
            if (array4[n])
            {
                // Averages in the power domain, not in dB, so loud frames dominate the speech
                // level.
                num6 += Math.Pow(10.0, (double)(b[n].Db / 10f));
                num7++;
            }
            else if (loud[n])
            {
                num8++;
            }
        }
        double num9 = ((num7 > 0) ? (10.0 * Math.Log10(num6 / (double)num7)) : (-100.0));
        return new VoiceLevel((double)num7 * FrameSeconds, num9, num, (double)num8 * FrameSeconds, wW);
    }

    /// <summary>
    /// Clears every run of true values shorter than c, in place.
    /// </summary>
    private static void RemoveShortRuns(bool[] b, int c)
    {
        int i = 0;
        while (i < b.Length)
        {
            if (!b[i])
            {
                i++;
                continue;
            }
            int j;
            for (j = i; j < b.Length && b[j]; j++)
            {
            }
            if (j - i < c)
            {
                for (int k = i; k < j; k++)
                {
                    b[k] = false;
                }
            }
            i = j;
        }
    }
}
