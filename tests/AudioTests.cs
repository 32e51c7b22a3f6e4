/*
 * Drives AudioCapture end to end against temporary WAV files, and checks AudioDeviceErrors' error
 * mapping, the microphone list and LevelSource's peak meter. Record is the shared path: it starts
 * a capture, polls it for two seconds, stops it at a Stopwatch timestamp, then reads the file back
 * to compare the seconds asked for with the seconds written and to find the sample peak. The
 * access-denied test writes the static cachedMicAccessDenied field and resets it to null in
 * finally, so later mapping calls see it unset.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using App.Widgets;
using ScreenRecorder;

namespace Fenteria.Tests;

public class AudioTests
{
    /// <summary>Records two seconds; returns the seconds asked for, the seconds in the file and its peak.</summary>
    private static (double Asked, double Written, float Peak) Record(string? device)
    {
        // A fresh GUID name per call keeps repeated runs from sharing a file; the file is deleted
        // as soon as its bytes are read.
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".wav");
        var capture = new AudioCapture(path, device);
        capture.Start();
        // Checked right after Start and before any polling, so a failed open stops the test here
        // instead of leaving an empty file for the later checks to misread.
        Assert.Equal(SoundOpenProblem.None, capture.GetProblem());
        var clock = Stopwatch.StartNew();
        // Poll is called on this thread about every 20 ms, roughly a hundred times in the two
        // seconds.
        while (clock.ElapsedMilliseconds < 2000)
        {
            capture.Poll();
            Thread.Sleep(20);
        }

        // One timestamp serves both StopAt and the asked duration, so the two refer to exactly the
        // same moment.
        var stop = Stopwatch.GetTimestamp();
        capture.StopAt(stop);
        // Stopwatch ticks become seconds from the capture's own start: if the loop overran by 50
        // ms, asked is about 2.05.
        var asked = (stop - capture.GetStartTicks()) / (double)Stopwatch.Frequency;
        capture.Dispose();
        var file = File.ReadAllBytes(path);
        File.Delete(path);
        // 32-bit float stereo after the "data" chunk header.
        var data = Encoding.ASCII.GetString(file).IndexOf("data", 12, StringComparison.Ordinal) + 8;
        var peak = 0f;
        // Every 4 bytes from the start of the samples is read as one float, both channels alike;
        // the i + 4 bound skips a trailing partial sample.
        for (var i = data; i + 4 <= file.Length; i += 4)
        {
            peak = Math.Max(peak, Math.Abs(BitConverter.ToSingle(file, i)));
        }

        // Seconds written = sample bytes / 8 (two 4-byte channels per frame) / 48000 frames per
        // second; 768,000 sample bytes give 2.0 s.
        return (asked, (file.Length - data) / 8 / 48000.0, peak);
    }

    [Fact]
    public void MicrophoneRecordsTheToneForTheTimeAskedFor()
    {
        var (asked, written, peak) = Record("wasapi:default");
        // Within ±1 ms: the file must hold exactly the time from start to StopAt, neither padded
        // nor cut.
        Assert.InRange(written, asked - 0.001, asked + 0.001);
        // At least the two-second loop and at most 300 ms beyond it, which bounds how late the
        // stop came.
        Assert.InRange(asked, 2.0, 2.3);
        Assert.InRange(peak, 0.24f, 0.26f);
    }

    [Fact]
    public void SystemSoundRecordsWhatTheOutputPlays()
    {
        var (asked, written, peak) = Record(null);
        Assert.InRange(written, asked - 0.001, asked + 0.001);
        // A null device is expected to peak near 0.5, twice the named microphone's 0.25.
        Assert.InRange(peak, 0.49f, 0.51f);
    }

    [Fact]
    public void UnknownMicrophoneIsNotFoundAndRecordsNothing()
    {
        // An endpoint id that matches no device; Start still returns, and the failure is read back
        // through GetProblem and GetHResult.
        using var capture = new AudioCapture(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".wav"), "wasapi:{0.0.1.00000000}.{missing}");
        capture.Start();
        Assert.Equal(SoundOpenProblem.NotFound, capture.GetProblem());
        Assert.Equal(AudioDeviceErrors.NotFoundHResult, capture.GetHResult());
        // Exactly one event is recorded, and it lies at the start.
        Assert.True(capture.Events.Single().IsAtStart());
        capture.StopAt(Stopwatch.GetTimestamp());
        Assert.False(capture.HasAudio());
    }

    /// <summary>
    /// Each row feeds an HRESULT and a microphone flag through a COMException with an empty
    /// message, so only the code and the flag decide the problem.
    /// </summary>
    [Theory]
    [InlineData(unchecked((int)0x8889000A), false, SoundOpenProblem.Busy)]
    [InlineData(unchecked((int)0x88890008), true, SoundOpenProblem.Format)]
    [InlineData(unchecked((int)0x88890004), true, SoundOpenProblem.NotFound)]
    [InlineData(unchecked((int)0x80070490), false, SoundOpenProblem.NotFound)]
    [InlineData(unchecked((int)0x80040154), true, SoundOpenProblem.Service)]
    [InlineData(unchecked((int)0x88890010), true, SoundOpenProblem.Service)]
    [InlineData(unchecked((int)0x80004005), true, SoundOpenProblem.Other)]
    public void OpenErrorsMapToProblems(int hResult, bool microphone, SoundOpenProblem expected)
    {
        Assert.Equal(expected, AudioDeviceErrors.ToSoundOpenProblem(new COMException("", hResult), microphone));
    }

    [Fact]
    public void AccessDeniedIsDeniedOnlyForAMicrophoneThePrivacySettingsBlock()
    {
        // Access denied becomes Denied only when both the flag is true and the cached privacy
        // answer is true; any other combination gives Busy.
        var denied = new COMException("", AudioDeviceErrors.AccessDeniedHResult);
        try
        {
            AudioDeviceErrors.cachedMicAccessDenied = true;
            Assert.Equal(SoundOpenProblem.Denied, AudioDeviceErrors.ToSoundOpenProblem(denied, true));
            Assert.Equal(SoundOpenProblem.Busy, AudioDeviceErrors.ToSoundOpenProblem(denied, false));
            AudioDeviceErrors.cachedMicAccessDenied = false;
            Assert.Equal(SoundOpenProblem.Busy, AudioDeviceErrors.ToSoundOpenProblem(denied, true));
            // A TimeoutException is mapped as well, to NoResponse.
            Assert.Equal(SoundOpenProblem.NoResponse, AudioDeviceErrors.ToSoundOpenProblem(new TimeoutException(), true));
        }
        finally
        {
            // Reset to null rather than false, so the cache is left unset for other tests.
            AudioDeviceErrors.cachedMicAccessDenied = null;
        }
    }

    [Fact]
    public void MicrophoneListHoldsTheStandInMicrophoneWithItsEndpointId()
    {
        // Single fails the test if zero or several microphones are enumerated.
        var microphone = WasapiDevices.EnumerateMicrophones().Single();
        Assert.Equal("Microphone (Stand-in Audio)", microphone.Name);
        // AltName carries the wasapi: endpoint id, the same form the microphone dropdown's values
        // take.
        Assert.StartsWith("wasapi:{0.0.1.", microphone.AltName);
    }

    [Fact]
    public void MicrophoneLevelIsAboveZeroWhileEnabled()
    {
        using var level = LevelSource.Create(true, "wasapi:default");
        level.SetEnabled(true);
        // The peak is read straight after enabling, with no wait, and must already be above zero;
        // after SetEnabled(false) it is exactly zero.
        Assert.True(level.GetPeak() > 0f);
        level.SetEnabled(false);
        Assert.Equal(0f, level.GetPeak());
    }
}
