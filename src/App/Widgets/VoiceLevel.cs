using System.Runtime.CompilerServices;

namespace App.Widgets;

// Summary of the speech found in a recording's audio: how long it lasted, how loud it was and where
// the background-noise floor lay.
public sealed record VoiceLevel(double SpeechSeconds, double SpeechLevelDb, double NoiseFloorDb, double SteadySeconds, double TotalSeconds)
{
    /// <summary>
    /// Both conditions must hold. For example, 4 s of speech with 5 s of steady tone gives 4 / 9 =
    /// 0.44, which passes the 0.4 ratio.
    /// </summary>
    public bool HasSpeech() => SpeechSeconds >= VoiceLevelAnalyzer.MinSpeechSeconds && SpeechSeconds >= VoiceLevelAnalyzer.MinSpeechRatio * (SpeechSeconds + SteadySeconds);

    public bool IsQuiet() => HasSpeech() && SpeechLevelDb < VoiceLevelAnalyzer.QuietThresholdDb;
}
