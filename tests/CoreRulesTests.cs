using System.Diagnostics;
using System.Drawing;
using App.Widgets;
using ScreenRecorder;

namespace Fenteria.Tests;

public class CoreRulesTests
{
    private static readonly Rectangle Area = new Rectangle(0, 0, 1920, 1080);

    private static void Settle(ViewportController view)
    {
        for (int i = 0; i < 200; i++)
        {
            view.StepAnimation(0.05);
        }
    }

    [Fact]
    public void ZoomCentresOnThePointerStopsAtTheZoomFloorAndAtTheArea()
    {
        var view = new ViewportController(Area);
        var anchor = new Point(1000, 500);
        view.ZoomAt(anchor, 5, 20);
        Settle(view);
        Assert.Equal(new Rectangle(400, 100, 1200, 800), view.GetBounds());
        // 0.1 x 1200 x 800 would be 120 x 80; the floor is 50 % of the display height, 540, with the ratio kept.
        view.ZoomAt(anchor, -9, 10);
        Settle(view);
        Assert.Equal(new Rectangle(595, 230, 810, 540), view.GetBounds());
        // Three times 810 x 540 overflows the area and is scaled down until the height fits.
        view.ZoomAt(anchor, 10, 20);
        Settle(view);
        Assert.Equal(new Rectangle(190, 0, 1620, 1080), view.GetBounds());
    }

    [Fact]
    public void MovesAndResizesAreHeldInTheArea()
    {
        var view = new ViewportController(Area);
        view.MoveTo(new Point(-100, 5000));
        Assert.Equal(new Rectangle(0, 680, 600, 400), view.GetBounds());
        view.MoveCenterTo(new Point(5000, 540));
        Assert.Equal(new Rectangle(1320, 340, 600, 400), view.GetBounds());
        view.SetBoundsClamped(new Rectangle(10, 10, 63, 200));
        Assert.Equal(new Rectangle(1320, 340, 600, 400), view.GetBounds());
        // Too wide: both sides shrink by the same scale.
        view.SetSize(3840, 1000);
        Assert.Equal(new Rectangle(0, 40, 1920, 500), view.GetBounds());
        // Fit-inside keeps a size that overflows on one side only, centred on that side.
        view.SetFitInside(true);
        view.SetSize(2400, 500);
        Assert.Equal(new Rectangle(-240, 40, 2400, 500), view.GetBounds());
    }

    [Fact]
    public void FollowKeepsThePointerInsideTheMarginsUnlessFrozen()
    {
        var view = new ViewportController(Area);
        view.UpdatePointer(new Point(1500, 540));
        view.StepAnimation(0.016);
        // Mid-glide the region is already held 24 px short of the pointer.
        Assert.Equal(924, view.GetCurrentX());
        Settle(view);
        // Settled with the pointer 5 % of the width inside the right edge; the height did not need to move.
        Assert.Equal(new Rectangle(930, 340, 600, 400), view.GetBounds());
        view.SetFrozen(true);
        view.UpdatePointer(new Point(100, 540));
        Settle(view);
        Assert.Equal(new Rectangle(930, 340, 600, 400), view.GetBounds());
    }

    [Fact]
    public void TranslateFallsBackToTheKeyAndFollowsTheLanguage()
    {
        var saved = Translations.CurrentLanguage;
        try
        {
            Translations.CurrentLanguage = ScaleMode.English;
            Assert.Equal("Record", Translations.Translate("tab.record"));
            Assert.Equal("no.such", Translations.Translate("no.such"));
            Assert.Equal("TAB.RECORD", Translations.Translate("TAB.RECORD"));
            Translations.CurrentLanguage = ScaleMode.Russian;
            Assert.Equal("Запись", Translations.Translate("tab.record"));
        }
        finally
        {
            Translations.CurrentLanguage = saved;
        }
    }

    private static byte[] WaveFormat(int tag, int channels, int rate, int bits)
    {
        var stream = new MemoryStream();
        var writer = new BinaryWriter(stream);
        writer.Write((ushort)tag);
        writer.Write((ushort)channels);
        writer.Write(rate);
        writer.Write(rate * channels * bits / 8);
        writer.Write((ushort)(channels * bits / 8));
        writer.Write((ushort)bits);
        writer.Write((ushort)0);
        return stream.ToArray();
    }

    // One second of silence, then four seconds of a tone whose pitch follows pitchAt (Hz at time t).
    private static VoiceLevel AnalyzeTone(bool pcm16, double amplitude, Func<double, double> pitchAt)
    {
        const int rate = 48000;
        var analyzer = new VoiceLevelAnalyzer();
        analyzer.Configure(WaveFormat(pcm16 ? 1 : 3, 1, rate, pcm16 ? 16 : 32));
        var stream = new MemoryStream();
        var writer = new BinaryWriter(stream);
        double phase = 0;
        for (int i = 0; i < 5 * rate; i++)
        {
            double t = (double)i / rate;
            double sample = t < 1 ? 0 : amplitude * Math.Sin(phase);
            phase += 2 * Math.PI * pitchAt(t) / rate;
            if (pcm16) writer.Write((short)Math.Round(sample * 32767)); else writer.Write((float)sample);
        }
        byte[] data = stream.ToArray();
        analyzer.ProcessSamples(data, data.Length);
        return analyzer.Analyze();
    }

    [Fact]
    public void VoiceLevelCountsAGlidingToneAsSpeechButNotASteadyOne()
    {
        VoiceLevel steady = AnalyzeTone(true, 0.1, t => 200);
        Assert.Equal(-100, steady.NoiseFloorDb);
        Assert.Equal(0, steady.SpeechSeconds);
        Assert.InRange(steady.SteadySeconds, 3.9, 4.0);
        Assert.False(steady.HasSpeech());

        // A quiet voice-like tone: the pitch sweeps 120-240 Hz and back every second, at about -49 dB.
        VoiceLevel glide = AnalyzeTone(false, 0.005, t => 120 + 240 * Math.Abs(t % 1 - 0.5));
        Assert.Equal(5.0, glide.TotalSeconds, 3);
        Assert.InRange(glide.SpeechSeconds, 3.5, 4.0);
        Assert.InRange(glide.SpeechLevelDb, -53, -48);
        Assert.True(glide.HasSpeech());
        Assert.True(glide.IsQuiet());
    }

    [Fact]
    public void Rf64FileReadsBackWithBlocksAtTheirCaptureTimes()
    {
        const int rate = 48000;
        string path = Path.Combine(Path.GetTempPath(), "rf64-" + Guid.NewGuid().ToString("N") + ".wav");
        long Tick(long frame) => frame * TimeSpan.TicksPerSecond / rate;
        byte[] Block(short value) => Enumerable.Range(0, 480).SelectMany(_ => BitConverter.GetBytes(value)).ToArray();
        try
        {
            using (var writer = new Rf64Writer(path, WaveFormat(1, 1, rate, 16), 0))
            {
                // Ten frames before the start are dropped.
                Assert.Equal(470, writer.WriteSamples(Block(1), 960, Tick(-10)));
                // 20 frames late is jitter: written straight after, with its first frame repeated to catch up one.
                Assert.Equal(480, writer.WriteSamples(Block(2), 960, Tick(490)));
                // Past the tolerance the block goes to its own time, leaving silence before it.
                Assert.Equal(480, writer.WriteSamples(Block(3), 960, Tick(4800)));
                writer.FinishToDuration(0.2);
            }
            var ffmpeg = Process.Start(new ProcessStartInfo("ffmpeg", "-v error -i \"" + path + "\" -f s16le -")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
            });
            var output = new MemoryStream();
            ffmpeg.StandardOutput.BaseStream.CopyTo(output);
            ffmpeg.WaitForExit();
            Assert.Equal(0, ffmpeg.ExitCode);
            byte[] pcm = output.ToArray();
            short At(int frame) => BitConverter.ToInt16(pcm, frame * 2);
            Assert.Equal(9600 * 2, pcm.Length);
            Assert.Equal(new short[] { 1, 1, 2, 2, 0, 0, 3, 3, 0 }, new[] { 0, 469, 470, 950, 951, 4799, 4800, 5279, 5280 }.Select(At).ToArray());
        }
        finally
        {
            File.Delete(path);
        }
    }
}
