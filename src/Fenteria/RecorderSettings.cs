/*
 * Holds the recorder's user settings as public properties with defaults, and round-trips them as
 * JSON in appsettings.json under the user config directory. Load reads that file and returns
 * either its contents or a fresh default instance. Save writes the whole object back, creating the
 * directory first. Neither method throws, because read, parse and write errors are swallowed. A
 * fresh instance takes its interface language from FirstRunLanguage, and NewFilePath builds each
 * recording's output path from FileTemplate and OutputFolder.
 */
using System;
using System.IO;
using System.Text.Json;
using ScreenRecorder;

namespace Fenteria
{
    public sealed class RecorderSettings
    {
        public int Fps { get; set; } = 30;
        public int Crf { get; set; } = 23;

        public string OutputFolder { get; set; } = AppPaths.VideosDirectory;

        public string FileTemplate { get; set; } = "record_{0:yyyyMMdd_HHmmss}.mp4";
        
        public double AspectWidth { get; set; }

        public double AspectHeight { get; set; }
        
        public double CustomWidth { get; set; } = 1080;

        public double CustomHeight { get; set; } = 1920;

        public int QualityShortSide { get; set; } = 1080;
        
        public int FrameX { get; set; }

        public int FrameY { get; set; }

        public int FrameWidth { get; set; }

        public int FrameHeight { get; set; }

        public bool CaptureCursor { get; set; } = true;
        
        public bool CaptureSystemAudio { get; set; } = true;

        public int SystemVolumePercent { get; set; } = 100;

        public int MicrophoneVolumePercent { get; set; } = 100;

        public string MicrophoneDevice { get; set; } = "";

        public string LastMicrophoneDevice { get; set; } = "wasapi:default";

        public bool ShowOverlay { get; set; } = true;

        public bool ExcludeFromCapture { get; set; } = true;

        public bool DimOutside { get; set; } = true;
        
        public int DimOpacityPercent { get; set; } = 50;

        public int FrameThickness { get; set; } = 2;
        
        // ARGB color of the recording region frame: 00 B4 FF with full alpha.
        public int FrameColorArgb { get; set; } = unchecked((int)0xFF00B4FF);

        public double ZoomSpeedPercent { get; set; } = 10;

        public bool InvertZoomWheel { get; set; } = true;

        public int MaxZoomInPercent { get; set; } = 50;

        public int ZoomModifierVk { get; set; } = 0x11; // Ctrl

        public bool ZoomToBiggerSide { get; set; }
        
        public string CameraDevice { get; set; } = "";

        public bool CameraMirror { get; set; } = true;

        public bool CameraBorder { get; set; } = true;
        
        public double CameraX { get; set; } = 0.78;

        public double CameraY { get; set; } = 0.84;

        public double CameraSize { get; set; } = 0.28;

        public int CameraModifier { get; set; }

        public bool CameraEnabled { get; set; }

        public int CameraWidth { get; set; }

        public int CameraHeight { get; set; }

        public int CameraShape { get; set; }
        
        public int HotkeyCameraFull { get; set; } = 0x75; // F6

        public int HotkeyCameraShow { get; set; } = 0x76; // F7
        
        public int HotkeyStart { get; set; } = 0x74;  // F5

        public int HotkeyStop { get; set; } = 0x78;   // F9

        public int HotkeyPause { get; set; } = 0x78;  // F9

        public string Language { get; set; } = "ru";

        public string Theme { get; set; } = "dark";
        
        public bool LoggingEnabled { get; set; } = true;

        private static string ConfigDir => AppPaths.UserConfigDirectory;

        private static string ConfigFile => Path.Combine(ConfigDir, "appsettings.json");

        public static RecorderSettings Load()
        {
            try
            {
                if (File.Exists(ConfigFile))
                {
                    // Deserialization goes through the parameterless constructor, so keys missing
                    // from an older file keep the initializer defaults declared above. A file
                    // whose content is the literal null yields null and falls through to a fresh
                    // instance.
                    var fromFile = JsonSerializer.Deserialize<RecorderSettings>(File.ReadAllText(ConfigFile));

                    if (fromFile != null)
                    {
                        // A pause on F10 or F11 from older files moves to F9.
                        if (fromFile.HotkeyPause is 0x79 or 0x7A) { fromFile.HotkeyPause = 0x78; }

                        return fromFile;
                    }
                }
            }
            catch
            {
            }

            // Reached when the file is absent, holds null, or cannot be read or parsed. In the
            // last two cases the file exists, so FirstRunLanguage returns ru without looking at
            // the marker.
            return new RecorderSettings { Language = FirstRunLanguage() };
        }

        /// <summary>
        /// Before the very first run the interface's language is taken from the marker file placed next to the program
        /// by the installer. An existing settings file takes precedence: the marker is ignored then.
        /// </summary>
        private static string FirstRunLanguage()
        {
            if (File.Exists(ConfigFile)) { return "ru"; }

            try
            {
                var markerPath = Path.Combine(AppContext.BaseDirectory, "first-language.txt");

                if (File.Exists(markerPath))
                {
                    var language = File.ReadAllText(markerPath).Trim();
                    // The comparison is exact and case-sensitive after trimming. A marker holding
                    // en followed by a newline gives en, while EN or en-US gives ru.
                    return language == "en" || language == "ru" ? language : "ru";
                }
            }
            catch
            {
            }

            return "ru";
        }

        public void Save()
        {
            try
            {
                // Creating the directory first lets the very first save succeed, and the call does
                // nothing when the directory already exists.
                Directory.CreateDirectory(ConfigDir);
                // Every public property is written, including ones still at their defaults, so the
                // next Load reads back the same values rather than newer initializer defaults.
                var json = JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true });
                File.WriteAllText(ConfigFile, json);
            }
            catch
            {
            }
        }

        public string NewFilePath()
        {
            // FileTemplate is a composite format string with the local time as argument 0. The
            // default gives record_, the date as yyyyMMdd, an underscore, the time as HHmmss and
            // then .mp4. A malformed template throws FormatException here, and this method does
            // not catch it.
            var name = string.Format(FileTemplate, DateTime.Now);
            return Path.Combine(OutputFolder, name);
        }

        public void RegisterColors()
        {
            var _ = System.Drawing.Color.FromArgb(0);
        }
    }
}
