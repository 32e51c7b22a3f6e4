using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using ScreenRecorder;

namespace Fenteria
{
    /// <summary>How the frame follows the pointer; kept in its own file beside appsettings.json.</summary>
    public sealed class FollowSettings
    {
        public bool Enabled { get; set; } = true;

        // Distance from the frame's edge, in percent of its size, that the pointer may come before the frame moves.
        public int ZonePercent { get; set; } = 5;

        public FollowSmoothing Smoothing { get; set; } = FollowSmoothing.Normal;

        public int FreezeHotkeyVk { get; set; } = 0x77; // F8

        /// <summary>Spring stiffness (rad/s) for ViewportController: a critically damped glide settles in about
        /// 4.7 / stiffness seconds, so 40 takes 0.12 s and 6 takes 0.8 s; 0 jumps straight to the pointer.</summary>
        [JsonIgnore]
        public double SmoothingFrequency => Smoothing switch
        {
            FollowSmoothing.None => 0,
            FollowSmoothing.Fast => 40,
            FollowSmoothing.Smooth => 12,
            FollowSmoothing.VerySmooth => 6,
            _ => 22,
        };

        private static string DefaultPath => Path.Combine(AppPaths.UserConfigDirectory, AppPaths.FollowSettingsFileName);

        public static FollowSettings Load(string path)
        {
            path ??= DefaultPath;
            try
            {
                // A missing, unreadable or invalid file gives the defaults.
                if (File.Exists(path))
                {
                    var fromFile = JsonSerializer.Deserialize<FollowSettings>(File.ReadAllText(path));
                    if (fromFile != null) { return fromFile; }
                }
            }
            catch
            {
            }

            return new FollowSettings();
        }

        public void Save(string path = null)
        {
            path ??= DefaultPath;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
            }
            catch
            {
            }
        }
    }
}
