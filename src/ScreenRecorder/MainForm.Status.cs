/*
 * Drives the main window's status and licensing display: it turns license error codes and permit
 * data into localized text, decides whether a yearly renewal reminder is due, and enforces the
 * free recording limit with a ten-second countdown. While a recording runs, periodic checks such
 * as disk space and the free limit push short notices into one pending string, which FlushNotice
 * shows over the capture region until its deadline. Layout methods read the shared flags
 * IsRecordingMode, isIdle, finalizing and saving to enable, hide and relabel controls. BeginSaving
 * and FinishSaving bracket the save phase, and UpdateSaveProgress estimates the time left in
 * between. After a recording ends, ShowRecordingOutcome gathers notes about sound, camera and
 * disk, then picks a single message to show.
 */
using App.Themes;
using App.Widgets;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using Localization = App.Widgets.Translations;

namespace ScreenRecorder
{
    public sealed partial class MainForm : Form
    {
        /// <summary>
        /// Maps a license error code to localized text. Any code not listed, including null, falls
        /// to the generic bad-answer message, because a switch on a null string matches no case.
        /// </summary>
        private static string LicenseErrorText(string error)
        {
            string text;
            switch (error)
            {
                case "unknown_key":
                    text = Localization.Translate("lic.unknown_key");
                    break;
                case "expired":
                    text = Localization.Translate("lic.expired");
                    break;
                case "revoked":
                    text = Localization.Translate("lic.revoked");
                    break;
                case "limit_reached":
                    text = Localization.Translate("lic.limit_reached");
                    break;
                case "not_activated":
                    text = Localization.Translate("lic.not_activated");
                    break;
                case "no_device":
                    text = Localization.Translate("lic.no_device");
                    break;
                case "unreachable":
                    text = Localization.Translate("lic.unreachable");
                    break;
                default:
                    text = Localization.Translate("lic.bad_answer");
                    break;
            }
            return text;
        }

        /// <summary>
        /// A null SubUntil is treated as a lifetime license. Otherwise the subscription end date is
        /// formatted into the "about.proSub" template.
        /// </summary>
        private static string ProLicenseText(Permit permit)
        {
            string until = permit.SubUntil;
            if (until == null)
                return Localization.Translate("about.proLifetime");
            return string.Format(Localization.Translate("about.proSub"), FormatDisplayDate(until));
        }

        /// <summary>
        /// Parses with the shared Culture and renders the date as two-digit day, two-digit month
        /// and four-digit year, separated by dots. It throws when the string does not parse under
        /// that culture.
        /// </summary>
        private static string FormatDisplayDate(string date)
        {
            return DateOnly.Parse(date, Culture).ToString("dd.MM.yyyy", Culture);
        }

        /// <summary>
        /// Whole-day difference from DayNumber, with today taken from UTC. A date three days ahead
        /// gives 3, today gives 0, and yesterday gives -1.
        /// </summary>
        private static int DaysUntilDate(string date)
        {
            return DateOnly.Parse(date, Culture).DayNumber - DateOnly.FromDateTime(DateTime.UtcNow).DayNumber;
        }

        /// <summary>
        /// Returns true only for a Pro license on the "year" plan whose end date is 0 to 7 days
        /// away, inclusive. For example, 7 days gives true, 8 gives false, and -1 (already ended)
        /// gives false.
        /// </summary>
        private bool IsRenewalDue()
        {
            if (IsProLicensed())
            {
                Permit permit = licenseService.GetPermit();
                if (permit != null && permit.GetPlan() == "year")
                {
                    string until = permit.SubUntil;
                    if (until != null)
                    {
                        int days = DaysUntilDate(until);
                        return days >= 0 && !(days > 7);
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Formats the current permit's end date for display. It needs a permit with a non-null
        /// SubUntil, because FormatDisplayDate parses the value.
        /// </summary>
        private string LicenseService()
        {
            return FormatDisplayDate(licenseService.GetPermit().SubUntil);
        }

        /// <summary>
        /// The renew-later choice is stored as a small file in the user config directory, holding
        /// the local date on which it was made.
        /// </summary>
        private static string RenewLaterFilePath()
        {
            return Path.Combine(AppPaths.UserConfigDirectory, "renew-later.txt");
        }

        /// <summary>
        /// True only when the file exists and its trimmed content equals today's local date as
        /// yyyy-MM-dd, so a choice made on an earlier day no longer counts. Any read error is
        /// logged and treated as not today.
        /// </summary>
        private static bool IsRenewLaterToday()
        {
            try
            {
                bool today;
                if (File.Exists(RenewLaterFilePath()))
                {
                    string stored = File.ReadAllText(RenewLaterFilePath()).Trim();
                    today = stored == DateTime.Now.ToString("yyyy-MM-dd", Culture);
                }
                else
                {
                    today = false;
                }
                return today;
            }
            catch (Exception ex)
            {
                Logger.Error("Could not read the renewal banner state", ex);
                return false;
            }
        }

        /// <summary>
        /// Creates the config directory first so the write works on first use. A failed write is
        /// only logged, and RefreshLicenseUi runs either way, so the banner is re-evaluated at
        /// once.
        /// </summary>
        private void SaveRenewLaterState()
        {
            try
            {
                Directory.CreateDirectory(AppPaths.UserConfigDirectory);
                File.WriteAllText(RenewLaterFilePath(), DateTime.Now.ToString("yyyy-MM-dd", Culture));
            }
            catch (Exception ex)
            {
                Logger.Error("Could not save the renewal banner state", ex);
            }
            RefreshLicenseUi();
        }

        /// <summary>
        /// Queues ReloadLicenseState onto the UI thread with BeginInvoke, so callers on other
        /// threads can use this method. It returns early when the form is disposed or has no
        /// handle, since BeginInvoke cannot post then.
        /// </summary>
        private void IndicatorOverlay()
        {
            if (IsDisposed || !IsHandleCreated)
                return;
            BeginInvoke(new Action(ReloadLicenseState));
        }

        /// <summary>
        /// Reloads the license, derives the expired flag from the last error, and refreshes the UI
        /// before any message appears. The error is cleared before the modal box is shown, so a
        /// later reload does not report it again.
        /// </summary>
        private void ReloadLicenseState()
        {
            licenseService = AppInfo.GetLicense();
            licenseExpired = AppInfo.LastError == "expired";
            RefreshLicenseUi();
            string error = AppInfo.LastError;
            if (error != null)
            {
                AppInfo.ClearError();
                WindowDialogs.ShowMessageBox(LicenseErrorText(error), "Fenteria", MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1);
            }
        }

        /// <summary>
        /// Every language other than English gets the non-English price text; HomeUrl and
        /// PricingUrl follow the same rule.
        /// </summary>
        private static string ProPriceText()
        {
            if (Localization.CurrentLanguage != ScaleMode.English)
                return "от 2 000 ₽ в год";
            return "from $25 a year";
        }

        private static string HomeUrl()
        {
            if (Localization.CurrentLanguage != ScaleMode.English)
                return "https://fenteria.example";
            return "https://fenteria.example/en/";
        }

        private static string PricingUrl()
        {
            if (Localization.CurrentLanguage != ScaleMode.English)
                return "https://fenteria.example/#pricing";
            return "https://fenteria.example/en/#pricing";
        }

        /// <summary>
        /// UseShellExecute passes the URL to the system's default handler. A failure is only
        /// logged; the user sees nothing.
        /// </summary>
        private void OpenProPage()
        {
            try
            {
                Process.Start(new ProcessStartInfo(PricingUrl()) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                Logger.Error("Could not open the Pro page", ex);
            }
        }

        /// <summary>
        /// Watches the free limit. The countdown is hidden when the limit was already handled, when
        /// not recording, or while finalizing or saving. The remaining time is the limit minus the
        /// elapsed time, with pauses excluded. In the last ten seconds, a countdown shows above the
        /// capture region; every other case hides it.
        /// </summary>
        private void FrameRateMeter()
        {
            if (freeLimitReached || !IsRecordingMode || finalizing || saving)
            {
                countdownPanel.Hide();
                return;
            }
            TimeSpan remaining = AppInfo.FreeRecordingLimit() - ElapsedRecordingTime();
            // The limit is acted on only while not paused. While paused past the limit, the
            // countdown branch below shows 0:00 until recording resumes.
            if (remaining <= TimeSpan.Zero && !isIdle)
            {
                // An unlimited license only sets freeLimitReached, so later ticks return at the
                // first check. Otherwise freeLimitStopped is set before the stop, so the stop can
                // be told apart from a normal one.
                if (AppInfo.IsUnlimited())
                {
                    freeLimitReached = true;
                    countdownPanel.Hide();
                    return;
                }
                countdownPanel.Hide();
                freeLimitStopped = true;
                Logger.Info($"Free limit of {AppInfo.FreeRecordingLimit().TotalSeconds:0} s reached: stopping the recording");
                StopRecordingAsync();
                return;
            }
            if (remaining <= TimeSpan.FromSeconds(10))
            {
                // Ceiling makes any fraction round up, so 4.2 s left shows "0:05" and 0.1 s shows
                // "0:01". Math.Max turns a negative remainder from a pause past the limit into 0.
                int seconds = Math.Max(0, (int)Math.Ceiling(remaining.TotalSeconds));
                countdownPanel.ShowAt(Overlay.GetRegion(), string.Format(Localization.Translate("free.countdown"), $"0:{seconds:00}"));
                return;
            }
            countdownPanel.Hide();
        }

        /// <summary>
        /// Logs each audio source that failed to start, with the device name when it is not empty
        /// and the code as eight hex digits. It then adds one notice whose per-problem summaries
        /// are joined by bullets. An empty list does nothing.
        /// </summary>
        private void BuildAudioGapNotes(IReadOnlyList<SoundStartProblem> problems)
        {
            if (problems.Count == 0)
                return;
            foreach (SoundStartProblem problem in problems)
                Logger.Info($"Recording started without the {(problem.Microphone ? "microphone" : "system sound")}{(problem.Device.Length > 0 ? " «" + problem.Device + "»" : "")}: {problem.Problem} (0x{problem.Code:X8})");
            AppendNotice(string.Join("   •   ", problems.Select(LambdaCache.Instance.FormatSummary)));
        }

        private void AppendNotice(string text)
        {
            // Notices add up: a new text is joined to any text still pending. Each call also moves
            // the deadline to StatusDuration from now, so all pending text stays until that time
            // after the latest notice.
            pendingNotice = pendingNotice == null ? text : pendingNotice + "   •   " + text;
            noticeDeadlineUtc = DateTime.UtcNow + StatusDuration;
            FlushNotice();
        }

        /// <summary>
        /// Runs at most once per ToastDuration, measured by clickStopwatch, which restarts on each
        /// check. Only the first DiskInfo from CheckDrives is looked at. If no drive is set for the
        /// recording, the temp directory stands in as the recording location.
        /// </summary>
        private void CheckDiskSpace()
        {
            if (!IsRecordingMode || finalizing || saving)
                return;
            ScreenRecorder2 recorder = activeRecorder;
            if (recorder == null || clickStopwatch.Elapsed < ToastDuration)
                return;
            clickStopwatch.Restart();
            DiskInfo disk = DiskSpaceHelper.CheckDrives(AppPaths.TempDirectory, recordingDrive ?? AppPaths.TempDirectory, diskRates, recorder.GetDiskUsage(), false).FirstOrDefault();
            if (disk == null)
                return;
            if (disk.GetLevel() == LogLevel.Error)
            {
                // fullDrive is set before the stop so that ShowRecordingOutcome can explain why
                // the recording ended. ShowRecordingOutcome reads it and clears it.
                fullDrive = disk;
                Logger.Info($"Drive {disk.GetDrive()} is almost full: {disk.GetFreeBytes() / 1048576L:N0} MB free, saving the recording needs about {disk.GetRequiredBytes() / 1048576L:N0} MB plus the 200 MB reserve: stopping the recording");
                StopRecordingAsync();
                return;
            }
            // A warning level notifies only while lowDiskWarned is unset, so repeated checks
            // during one low-space period do not stack notices.
            if (disk.GetLevel() == LogLevel.Warning && !lowDiskWarned)
                HandleLowDisk(disk);
        }

        private void HandleLowDisk(DiskInfo disk)
        {
            lowDiskWarned = true;
            Logger.Info($"Low disk space on {disk.GetDrive()}: {disk.GetFreeBytes() / 1048576L:N0} MB free, about {disk.GetMinutesLeft():0.0} min of recording left");
            AppendNotice(LowDiskMessage(disk));
        }

        /// <summary>
        /// Minutes left are floored and then raised to at least 1. For example, 0.4 shows as 1 and
        /// 3.9 shows as 3.
        /// </summary>
        internal static string LowDiskMessage(DiskInfo disk)
        {
            return string.Format(Localization.Translate("disk.low"), disk.GetDrive(), FormatByteSize(disk.GetFreeBytes()), string.Format(Localization.Translate("size.min"), Math.Max(1, (int)Math.Floor(disk.GetMinutesLeft()))));
        }

        internal static string StartDiskMessage(DiskInfo disk, string folder, string defaultFolder)
        {
            // The needed space is the 200 MB reserve (209715200 bytes) plus one minute at the
            // drive's byte rate. For example, 1 MB/s gives 200 MB + 60 MB = 260 MB.
            string message = string.Format(Localization.Translate("disk.startBody"), disk.GetDrive(), FormatByteSize(disk.GetFreeBytes()), FormatByteSize(209715200L + disk.GetBytesPerSecond() * 60L));
            // The extra hint is added when the chosen folder is not the default folder but the
            // warned drive is the default folder's drive.
            if (!DiskSpaceHelper.IsSamePath(folder, defaultFolder) && disk.GetDrive() == DiskSpaceHelper.GetDriveName(defaultFolder))
                message = message + " " + Localization.Translate("disk.otherFolder");
            return message;
        }

        internal static string DiskFullMessage(DiskSpaceReport shortage)
        {
            return string.Format(Localization.Translate("disk.full"), shortage.GetDrive(), FormatByteSize(shortage.GetFreeBytes()), FormatByteSize(shortage.GetRequiredBytes()));
        }

        /// <summary>
        /// Russian uses ru-RU number formatting; every other language uses the invariant culture.
        /// Negative input is clamped to 0. Any positive size under 1 MB shows as 1 MB, so a nonzero
        /// size never reads as zero.
        /// </summary>
        internal static string FormatByteSize(long bytes)
        {
            CultureInfo culture = Localization.CurrentLanguage == ScaleMode.Russian ? CultureInfo.GetCultureInfo("ru-RU") : CultureInfo.InvariantCulture;
            double megabytes = Math.Max(0L, bytes) / 1048576.0;
            if (megabytes > 0d && megabytes < 1d)
                megabytes = 1d;
            // From 10240 MB up, the size is shown in GB: 15360 MB shows as 15 GB. Below that,
            // megabytes are rounded, so 3.4 MB shows as 3.
            if (!(megabytes < 10240d))
                return string.Format(culture, Localization.Translate("size.gb"), megabytes / 1024d);
            return string.Format(culture, Localization.Translate("size.mb"), Math.Round(megabytes));
        }

        private void FlushNotice()
        {
            if (pendingNotice == null)
                return;
            // A pending notice is dropped, not deferred, when not recording, saving, paused, under
            // the visible countdown, or past its deadline. So a notice raised during a pause is
            // discarded.
            if (!IsRecordingMode || saving || isIdle || countdownPanel.Visible || DateTime.UtcNow > noticeDeadlineUtc)
            {
                ClearNotice();
                return;
            }
            noticePanel.ShowAt(Overlay.GetRegion(), pendingNotice);
        }

        private void ClearNotice()
        {
            pendingNotice = null;
            if (noticePanel.Visible)
                noticePanel.Hide();
        }

        /// <summary>
        /// Skipped for unlimited licenses. The heading carries the limit in whole seconds.
        /// OpenVideo plays the saved file and BuyPro opens the pricing page; any other choice ends
        /// the prompt.
        /// </summary>
        private void ShowFreeLimitPrompt(string savedPath)
        {
            if (AppInfo.IsUnlimited())
                return;
            FreeLimitChoice choice = ShowFreeLimitDialog(this, string.Format(Localization.Translate("free.heading"), (int)AppInfo.FreeRecordingLimit().TotalSeconds), Localization.Translate("free.body"));
            Logger.Info($"Free limit notice: {choice}");
            if (choice == FreeLimitChoice.OpenVideo)
            {
                OpenSavedVideo(savedPath, false);
                return;
            }
            if (choice == FreeLimitChoice.BuyPro)
                OpenProPage();
        }

        private static void OpenUrlOrLog(string url)
        {
            try
            {
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                Logger.Error("Could not open " + url, ex);
            }
        }

        private void EmailSupport()
        {
            // The subject, which carries the version, is URL-escaped so spaces and symbols survive
            // in the mailto link.
            string subject = Uri.EscapeDataString("Fenteria " + GetInformationalVersion());
            try
            {
                Process.Start(new ProcessStartInfo("mailto:support@fenteria.example?subject=" + subject) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                Logger.Error("Could not open the mail program", ex);
            }
        }

        /// <summary>
        /// Prefers the remembered last saved path if that file still exists. Otherwise it picks the
        /// .mp4 in the output folder with the newest last-write time. It returns null for a missing
        /// folder, a folder with no match, or any exception.
        /// </summary>
        private string FindLastRecordingPath()
        {
            if (!string.IsNullOrEmpty(lastSavedPath) && File.Exists(lastSavedPath))
                return lastSavedPath;
            try
            {
                DirectoryInfo folder = new DirectoryInfo(outputFolder);
                return folder.Exists ? folder.EnumerateFiles("*.mp4").OrderByDescending(LambdaCache.Instance.GetLastWriteUtc).FirstOrDefault()?.FullName : null;
            }
            catch
            {
                return null;
            }
        }

        private void OpenLastRecording()
        {
            // File actions are ignored while a recording or finalization is in progress. Opening
            // does nothing when no recording is found.
            if (IsBusy())
                return;
            string path = FindLastRecordingPath();
            if (path == null)
                return;
            try
            {
                Process.Start(new ProcessStartInfo { FileName = path, UseShellExecute = true });
            }
            catch (Exception ex)
            {
                Logger.Error("Could not open the last recording", ex);
            }
        }

        private void OpenRecordingsFolder()
        {
            if (IsBusy())
                return;
            try
            {
                string path = FindLastRecordingPath();
                // With a recording, Explorer opens with that file selected. Otherwise the folder
                // is created first, so opening it cannot fail just because it does not exist yet.
                if (path != null)
                {
                    Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + path + "\"") { UseShellExecute = true });
                }
                else
                {
                    Directory.CreateDirectory(outputFolder);
                    Process.Start(new ProcessStartInfo { FileName = outputFolder, UseShellExecute = true });
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Could not open the recordings folder", ex);
            }
        }

        private void ResetSettingsToDefaults()
        {
            if (IsBusy())
                return;
            // Nothing changes unless the user answers Yes.
            if (WindowDialogs.ShowMessageBox(Localization.Translate("set.resetBody"), Localization.Translate("set.resetTitle"), MessageBoxButtons.YesNo, (MessageBoxIcon)QuestionIcon, MessageBoxDefaultButton.Button1) != DialogResult.Yes)
                return;
            // Only the language survives the reset, so the interface keeps its current language.
            string language = recorderSettings.Language;
            recorderSettings = new Fenteria.RecorderSettings { Language = language };
            followSettings = new Fenteria.FollowSettings();
            viewport.SetFrozen(false);
            // The theme is applied from the new defaults before LoadSettings2 and
            // UpdateFreezeButton refresh the controls; both settings objects are then saved.
            ThemeManager.ApplyPreference(ThemeManager.ParsePreference(recorderSettings.Theme));
            LoadSettings2();
            UpdateFreezeButton();
            recorderSettings.Save();
            followSettings.Save(null);
            // The old hotkeys are unregistered before the defaults are registered, so the previous
            // bindings do not stay active. Both calls are skipped when HotkeyRegistrar is null.
            HotkeyRegistrar?.Unregister();
            HotkeyRegistrar?.Register(recorderSettings, followSettings.FreezeHotkeyVk);
            Logger.Info("Settings reset to defaults by user");
        }

        private void StartEncoderDetection()
        {
            // Detection runs at most once. The flag is set before the background task starts, so a
            // second call cannot start another run; a known encoderName also skips it.
            if (encoderDetectionStarted || encoderName != null)
                return;
            encoderDetectionStarted = true;
            Task.Run(DetectEncoderVendor);
        }

        private void RefreshEncoderLabels()
        {
            // encoderName states: null means detection is still running; "-" means no encoder; an
            // empty string means CPU encoding; any other value is shown as the detected name.
            encoderLabel.SetTrailingText(encoderName == null ? Localization.Translate("enc.detecting") : encoderName == "-" ? Localization.Translate("enc.none") : string.Format(Localization.Translate("enc.auto"), encoderName.Length > 0 ? encoderName : Localization.Translate("enc.cpu")));
            string output = levelMeterLeft?.GetDeviceName() ?? "";
            outputLabel.SetTrailingText(output.Length > 0 ? output : Localization.Translate("set.outputDefault"));
        }

        private void UpdateSourceLabels()
        {
            systemSourceLabel.SetTrailingText(systemSoundSwitch.Checked ? null : Localization.Translate("set.sourceOff"));
            micSourceLabel.SetTrailingText(microphoneSwitch.Checked ? null : Localization.Translate("set.sourceOff"));
            microphoneBox.Enabled = microphoneSwitch.Checked && !IsBusy();
        }

        private void UpdatePreviewState()
        {
            // Level meters run only while tab index 1 is selected, the window is not minimized,
            // and the form is not disposed.
            bool visible = TabBar.SelectedIndex == 1 && WindowState != FormWindowState.Minimized && !IsDisposed;
            if (visible && levelMeterLeft == null)
            {
                // The output meter is created once on first display and kept afterwards. Its
                // creation also refreshes the labels so the output device name appears.
                levelMeterLeft = LevelSource.Create(false, null);
                RefreshEncoderLabels();
            }
            string deviceId = microphoneSwitch.Checked ? microphoneBox.GetSelectedValue() as string : null;
            // The microphone meter is disposed whenever the selected device changes, the
            // microphone switch is off, or the tab is hidden. The block below rebuilds it for the
            // new device.
            if (deviceId != previewDeviceId || !visible)
            {
                levelMeterRight?.Dispose();
                levelMeterRight = null;
                previewDeviceId = null;
            }
            if (visible && deviceId != null && levelMeterRight == null)
            {
                levelMeterRight = LevelSource.Create(true, deviceId);
                previewDeviceId = deviceId;
            }
            // Microphone preview pauses during recording and finalizing. Hiding the tab stops the
            // timer and zeroes both bars so no stale level remains.
            levelMeterRight?.SetEnabled(visible && !IsRecordingMode && !finalizing);
            if (visible)
            {
                meterTimer.Start();
                return;
            }
            meterTimer.Stop();
            systemLevelMeter.Progress = 0f;
            microphoneLevelMeter.Progress = 0f;
        }

        private void BindEvents2()
        {
            // The overlay's starting color is captured before any recording, so
            // SetRecordingActive(false) can restore it. Each call adds every handler again, so
            // this should run only once.
            originalIndicatorColor = Overlay.GetColor();
            blinkTimer.Tick += OnBlinkTick;
            limitTimer.Tick += OnRecordTick;
            meterTimer.Tick += OnMeterTick;
            Resize += OnFormResized;
            saveProgressTimer.Tick += OnSaveProgressTick;
            savedPanelTimer.Tick += HideSavedPanel;
            watchTimer.Tick += RefreshAllState;
            savedPanel.CancelButton.Click += OnPlayOutputClicked;
            savedPanel.ConfirmButton.Click += OnRevealOutputClicked;
        }

        internal static void SetLevelMeter(ProgressTrack meter, float level, int gainPercent)
        {
            // Gain is a percentage: a level of 0.5 at 150% becomes 0.75. Above 100%, the soft
            // limiter's absolute value feeds the bar.
            float scaled = level * gainPercent / 100f;
            meter.Progress = ToMeterLevel(gainPercent > 100 ? Math.Abs(SoftLimiter.Apply(scaled)) : scaled);
            // The clip highlight uses the scaled level before limiting, so it can light even when
            // the limited bar sits lower.
            meter.IsActive = scaled >= 0.9f;
        }

        private static float ToMeterLevel(float level)
        {
            // Converts amplitude to dB (20·log10) on a 50 dB scale: 1.0 maps to 1, 0.1 (−20 dB)
            // maps to 0.6, and 0.00316 (about −50 dB) or less maps to 0.
            if (!(level <= 0.00316f))
                return (float)Math.Clamp(1d + Math.Log10(level) * 20d / 50d, 0d, 1d);
            return 0f;
        }

        /// <summary>
        /// Turning recording off stops the blink and resets glow and blend to 0, so neither freezes
        /// mid-animation. The button and status text are then refreshed for the new state.
        /// </summary>
        private void SetRecordingActive(bool active)
        {
            if (active)
            {
                blinkClock.Restart();
                blinkTimer.Start();
                Overlay.SetColor(AccentColor);
            }
            else
            {
                blinkTimer.Stop();
                headerSection.Glow = 0f;
                recordButton.BlendAmount = 0f;
                Overlay.SetColor(originalIndicatorColor);
            }
            UpdateRecordButton();
            UpdateStatusText();
        }

        private TimeSpan ElapsedRecordingTime()
        {
            // Subtracts every pause, including the one still running. For example, started 10 min
            // ago, with 2 min of earlier pauses and paused for the last 1 min, the result is 7
            // min.
            TimeSpan paused = pausedTotal;
            if (isIdle)
                paused += DateTime.UtcNow - pauseStartedUtc;
            return DateTime.UtcNow - recordingStartedUtc - paused;
        }

        private string FormatElapsed()
        {
            if (!IsRecordingMode)
                return "00:00:00";
            // While saving, the frozen savedElapsed is shown so the clock stops during the save.
            // Hours come from TotalHours, so 25 hours shows as 25, not 01.
            TimeSpan elapsed = saving ? savedElapsed : ElapsedRecordingTime();
            return $"{(int)elapsed.TotalHours:D2}:{elapsed.Minutes:D2}:{elapsed.Seconds:D2}";
        }

        private void OnFrameAvailable()
        {
            // The new frame bounds are cached, pushed to the overlay if it is shown, and passed to
            // the capture so it records the updated region.
            captureBounds = viewport.GetBounds();
            if (Overlay.GetShown())
                Overlay.UpdateRegion(viewport.GetBounds());
            RefreshOverlayLayout();
            RefreshStatusBar();
            screenCapture?.SetRegion(viewport.GetBounds());
        }

        private void RefreshStatusBar()
        {
            UpdateStatusText();
        }

        private void UpdateStatusText()
        {
            // Falls back to Ratios[1] and Qualities[2] when nothing is chosen, so an output size
            // can always be computed.
            CropSettings aspect = CurrentAspect;
            if (aspect == null)
                aspect = AspectPresets.Ratios[1];
            QualityOption quality = CurrentQuality ?? AspectPresets.Qualities[2];
            (int width, int height) = AspectPresets.ComputeOutputSize(aspect, quality, viewport.GetBounds().Size);
            List<string> parts = new List<string> { $"{width}×{height}" };
            if (IsRecordingMode)
                parts.Add(string.Format(Localization.Translate("ui.segment"), Math.Max(1, activeRecorder?.GetSegmentCount() ?? 1)));
            else
                parts.Add(string.Format(Localization.Translate("ui.frameSize"), viewport.GetCurrentWidth(), viewport.GetCurrentHeight()));
            // The finalizing text is used only while finalizing and when statusKey still holds the
            // finalizing key. Otherwise recording shows recording or paused, and idle shows the
            // statusKey text.
            string state = finalizing && statusKey == "ui.stFinalizing" ? Localization.Translate("ui.stFinalizing") : IsRecordingMode ? Localization.Translate(isIdle ? "ui.stPaused" : "ui.stRecording") : Localization.Translate(statusKey);
            parts.Add(state);
            // The measured fps appears only while recording is not paused and the capture reports
            // a positive rate.
            if (IsRecordingMode && !isIdle)
            {
                ScreenCapture capture = screenCapture;
                if (capture != null && capture.GetMeasuredFps() > 0)
                    parts.Add($"{capture.GetMeasuredFps()} fps");
            }
            if (viewport.IsFrozen())
                parts.Add(Localization.Translate("ui.frozen"));
            statusBar.SetTabs(parts.ToArray(), 2, FormatElapsed(), IsRecordingMode && isIdle);
            statusTips.SetToolTip(statusBar, activeRecorder != null ? string.Format(Localization.Translate("status.frames"), activeRecorder.GetFramesWritten()) : "");
        }

        private bool IsBusy()
        {
            // Busy covers the whole recording session, including pauses and saving, plus
            // finalization; settings and file actions lock while it is true.
            return IsRecordingMode || finalizing;
        }

        private void UpdateRecordButton()
        {
            // Saving counts as not recording for this button, so it already shows Start. Paused
            // shows Resume and running shows Pause; both of these show the pause hotkey.
            bool recording = IsRecordingMode && !saving;
            headerSection.Visible = recording;
            if (recording)
                headerSection.SetSession(isIdle, Localization.Translate(isIdle ? "ui.sessionPaused" : "ui.sessionRec"), FormatElapsed(), Localization.Translate(isIdle ? "ui.hintPaused" : "ui.hintRec"));
            formatLabel.Text = Localization.Translate(recording ? "ui.formatLocked" : "ui.format");
            QualityOption quality = CurrentQuality;
            detailsLabel.Text = (quality != null ? ComboLabelText(quality) : "") + " · " + string.Format(Localization.Translate("ui.fps"), ReadFpsSetting());
            if (!recording)
            {
                recordButton.Style = QualityLevel.Record;
                recordButton.Icon = FrameFormat.Record;
                recordButton.Text = Localization.Translate("ui.start");
                recordButton.Subtitle = KeyName(recorderSettings.HotkeyStart);
            }
            else if (isIdle)
            {
                recordButton.Style = QualityLevel.Pause;
                recordButton.Icon = FrameFormat.Play;
                recordButton.Text = Localization.Translate("ui.resume");
                recordButton.Subtitle = KeyName(recorderSettings.HotkeyPause);
            }
            else
            {
                recordButton.Style = QualityLevel.Normal;
                recordButton.Icon = FrameFormat.Pause;
                recordButton.Text = Localization.Translate("ui.pause");
                recordButton.Subtitle = KeyName(recorderSettings.HotkeyPause);
            }
            recordButton.Invalidate();
        }

        private void ApplyRecordingLayout()
        {
            // Applies the busy lock across settings, audio switches, overlay, save location and
            // language toggle.
            bool busy = IsBusy();
            foreach (ColorModeControl control in settingsControls)
                control.Enabled = !busy;
            lockedNotice.Visible = busy;
            centerHintRow.PerformLayout();
            // Encoder detection starts only when idle with tab 1 selected.
            if (!busy && TabBar.SelectedIndex == 1)
                StartEncoderDetection();
            aspectChoiceBox.Enabled = !busy;
            qualityFpsRow.Visible = !busy;
            detailsLabel.Visible = busy;
            systemSoundSwitch.ReadOnly = microphoneSwitch.ReadOnly = cameraSwitch.ReadOnly = busy;
            systemSoundRow.Cursor = microphoneRow.Cursor = cameraRow.Cursor = busy ? Cursors.Default : Cursors.Hand;
            UpdateSourceLabels();
            overlayPanel.Visible = !busy;
            saveToRow.Visible = !busy;
            TitleBar.LanguageToggle.Visible = !busy;
            resetSettingsLink.Enabled = !busy;
            recordButton.Enabled = !finalizing;
            bool recording = IsRecordingMode && !saving;
            pauseButton.Visible = openLastButton.Visible = openFolderButton.Visible = !recording;
            // The && skips the folder scan while busy, so no file search runs during recording.
            openLastButton.Enabled = !busy && FindLastRecordingPath() != null;
            finishButton.Visible = freezeButton.Visible = recording;
            finishButton.Enabled = !finalizing;
            openFolderButton.Enabled = !busy;
            browseRow.PerformLayout();
            UpdateRecordButton();
            UpdateStatusText();
            UpdatePreviewState();
            leftPanel.PerformLayout();
            // During a session on the first tab, focus moves to the record button.
            if (busy && TabBar.SelectedIndex == 0 && recordButton.CanSelect)
                ActiveControl = recordButton;
        }

        private void BeginSaving()
        {
            saving = true;
            // Freezes the elapsed time first so the clock shows the final length. A null
            // saveProgress makes the footer say "preparing" until the first value arrives.
            savedElapsed = ElapsedRecordingTime();
            saveProgress = null;
            saveTimeOffset = TimeSpan.Zero;
            saveClock.Restart();
            // Any previous saved panel is hidden and its timer stopped, so an earlier result
            // cannot stay visible during the new save.
            savedPanelTimer.Stop();
            savedPanel.Visible = false;
            if (activeRecorder != null)
                activeRecorder.AddErrorListener(UpdateElapsedTime);
            footerSection.Visible = true;
            UpdateSaveProgress();
            saveProgressTimer.Start();
            leftPanel.PerformLayout();
        }

        private void UpdateSaveProgress()
        {
            if (!saving)
                return;
            string text;
            double? progress = saveProgress;
            if (!progress.HasValue)
            {
                text = Localization.Translate("save.preparing");
            }
            else
            {
                double fraction = progress.GetValueOrDefault();
                // saveTimeOffset is subtracted from the save clock, so the estimate measures time
                // from that offset rather than from the start of saving.
                double seconds = (saveClock.Elapsed - saveTimeOffset).TotalSeconds;
                // Under 3% done or in the first half second, only the percent is shown.
                if (fraction < 0.03 || seconds < 0.5)
                {
                    text = string.Format(Localization.Translate("save.progressShort"), (int)(fraction * 100d));
                }
                else
                {
                    // Time left is extrapolated linearly as elapsed × (1 − f) / f. For example, 20
                    // s at 25% gives 20 × 0.75 / 0.25 = 60 s, which uses the minutes format as 1
                    // min 0 s.
                    int remaining = (int)Math.Ceiling(seconds * (1d - fraction) / fraction);
                    string remainingText = remaining >= 60 ? string.Format(Localization.Translate("save.minutes"), remaining / 60, remaining % 60) : string.Format(Localization.Translate("save.seconds"), Math.Max(1, remaining));
                    text = string.Format(Localization.Translate("save.progress"), (int)(fraction * 100d), remainingText);
                }
            }
            // Repeats from 0 to 1 every 1.4 s. For example, 2.1 s gives 0.7 / 1.4 = 0.5.
            footerSection.Fraction = (float)(saveClock.Elapsed.TotalSeconds % 1.4 / 1.4);
            footerSection.SetSliderState(Localization.Translate("save.title"), text, saveProgress);
        }

        private void FinishSaving(bool succeeded)
        {
            saving = false;
            saveProgressTimer.Stop();
            footerSection.Visible = false;
            // The layout is restored before the saved panel appears. The panel shows only on
            // success with a known path, and savedPanelTimer later hides it through
            // HideSavedPanel.
            ApplyRecordingLayout();
            if (succeeded && lastSavedPath != null)
            {
                savedPanel.CancelButton.Text = Localization.Translate("save.open");
                savedPanel.ConfirmButton.Text = Localization.Translate("save.reveal");
                savedPanel.ShowButtons(Localization.Translate("save.done"), lastSavedPath);
                statusTips.SetToolTip(savedPanel, lastSavedPath);
                savedPanel.Visible = true;
                leftPanel.PerformLayout();
                savedPanelTimer.Start();
            }
        }

        private static void OpenSavedVideo(string path, bool reveal)
        {
            // A missing path or file returns silently. reveal selects the file in Explorer;
            // otherwise the file opens in its default application.
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
                return;
            try
            {
                if (reveal)
                    Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + path + "\"") { UseShellExecute = true });
                else
                    Process.Start(new ProcessStartInfo { FileName = path, UseShellExecute = true });
            }
            catch (Exception ex)
            {
                Logger.Error("Could not open the saved video", ex);
            }
        }

        internal static string SoundSettingsUri(string endpointId)
        {
            // With an endpoint id, the URI opens that device's properties page; otherwise it opens
            // the general Sound page.
            if (!string.IsNullOrEmpty(endpointId))
                return "ms-settings:sound-properties?endpointId=" + endpointId;
            return "ms-settings:sound";
        }

        internal static void OpenSoundSettings(string endpointId)
        {
            string uri = SoundSettingsUri(endpointId);
            Logger.Info("Opening the microphone's Windows settings: " + uri);
            try
            {
                OpenLink(uri);
            }
            catch (Exception ex)
            {
                // If the device page fails, the general Sound page is tried. A second failure is
                // only logged.
                Logger.Error("Could not open " + uri + "; opening the Sound page", ex);
                try
                {
                    OpenLink("ms-settings:sound");
                }
                catch (Exception inner)
                {
                    Logger.Error("Could not open the Sound settings", inner);
                }
            }
        }

        private static void ShowQuietPrompt(ScreenRecorder2 recorder, string title, string body, bool isError)
        {
            // A quiet microphone report adds a button that opens that device's settings, using
            // GetMicrophoneSavedPath as the endpoint id. Declining closes the prompt without a
            // second message.
            VoiceLevel report = recorder.GetVoiceReport();
            if (report != null && report.IsQuiet())
            {
                if (AskWithButton(title, body, isError, Localization.Translate("quiet.open")))
                {
                    OpenSoundSettings(recorder.GetMicrophoneSavedPath());
                    return;
                }
            }
            else
            {
                ShowMessageAction(title, body, isError);
            }
        }

        private void ShowRecordingOutcome(ScreenRecorder2 recorder, Exception error)
        {
            // pendingCameraLoss and fullDrive are cleared before the null check, so they never
            // carry into the next recording.
            var progress = pendingCameraLoss;
            pendingCameraLoss = null;
            DiskInfo stoppedDrive = fullDrive;
            fullDrive = null;
            if (recorder == null)
                return;
            List<string> notes = BuildSoundNotes(recorder, progress);
            string cameraWarning = cameraStartWarning;
            if (cameraWarning != null)
                notes.Insert(0, "• " + string.Format(Localization.Translate("note.cameraStart"), cameraWarning));
            cameraStartWarning = null;
            if (error != null)
            {
                // An error with no frames written shows nothing here. With frames written, the
                // failure message gets any notes under a "what happened" heading.
                if (recorder.GetFramesWritten() > 0)
                    ShowQuietPrompt(recorder, Localization.Translate("msg.errorTitle"), BuildStopFailedMessage(recorder, error) + (notes.Count > 0 ? "\n\n" + Localization.Translate("msg.whatHappened") + "\n" + string.Join("\n", notes) : ""), true);
                return;
            }
            // A recovery attempt takes priority over a disk stop. Its title says there is no sound
            // when only video was kept.
            if (recorder.IsRecoveryAttempted())
            {
                string message = BuildSavedMessage(recorder);
                if (notes.Count > 0)
                    message = message + "\n\n" + Localization.Translate("msg.whatHappened") + "\n" + string.Join("\n", notes);
                ShowQuietPrompt(recorder, Localization.Translate(recorder.IsVideoOnly() ? "msg.noSoundTitle" : "msg.recoveredTitle"), message, false);
                return;
            }
            // A disk-full stop is explained only when an output path exists; otherwise control
            // falls through to the plain notes.
            if (stoppedDrive != null)
            {
                string outputPath = recorder.GetOutputPath();
                if (outputPath != null)
                {
                    string message = string.Format(Localization.Translate("disk.stoppedBody"), stoppedDrive.GetDrive(), FormatByteSize(stoppedDrive.GetFreeBytes()), outputPath) + "\n\n" + string.Format(Localization.Translate("disk.freeUp"), stoppedDrive.GetDrive());
                    if (notes.Count > 0)
                        message = message + "\n\n" + Localization.Translate("msg.whatHappened") + "\n" + string.Join("\n", notes);
                    ShowQuietPrompt(recorder, Localization.Translate("disk.stoppedTitle"), message, false);
                    return;
                }
            }
            if (notes.Count > 0)
            {
                // The sync note is added when silence was inserted or any audio span is positive.
                // With no notes at all, nothing is shown.
                bool keepsSync = recorder.SilenceIntervals.Count > 0 || recorder.AudioSpans.Any(LambdaCache.Instance.HasPositiveValue);
                ShowQuietPrompt(recorder, Localization.Translate("msg.notesTitle"), Localization.Translate("msg.notesIntro") + "\n" + string.Join("\n", notes) + (keepsSync ? "\n\n" + Localization.Translate("msg.silenceKeepsSync") : ""), false);
            }
        }
    }
}
