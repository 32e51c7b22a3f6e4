/*
 * Tests that drive a real MainForm through the reflection helpers imported from MainFormTests
 * (Open, Close, Click, Get, Call, Until and the Members binding flags). Field writes and control
 * reads go through Invoke, so they run on the form's thread. Answer watches for modal dialogs on a
 * background task and is started before the action that opens the dialog, because that action
 * blocks until the dialog is answered. The static dialog hooks ShowFreeLimitDialog and
 * ConfirmDialog are replaced for a test and restored in finally, and settings changed through the
 * UI are set back before the window closes.
 */
using System.Windows.Forms;
using App.Themes;
using App.Widgets;
using Fenteria;
using ScreenRecorder;
using static Fenteria.Tests.MainFormTests;

namespace Fenteria.Tests;

/// <summary>The main window's other jobs: the Free limit, disk watch, results, output settings, About tab, theme, logging, closing.</summary>
public class WindowJobTests
{
    /// <summary>
    /// Writes a non-public MainForm field by reflection on the form's thread.
    /// </summary>
    private static void Set(MainForm form, string field, object value) =>
        form.Invoke(new Action(() => typeof(MainForm).GetField(field, Members).SetValue(form, value)));

    /// <summary>
    /// Reads a control's Text on that control's thread.
    /// </summary>
    private static string Text(Control control) => (string)control.Invoke(new Func<string>(() => control.Text));

    /// <summary>
    /// Runs the answer on the first modal dialog over the window once it shows (and, if given, once ready is true);
    /// the task ends with the dialog's texts.
    /// </summary>
    private static Task<string> Answer(MainForm form, Action<Form> answer, Func<bool> ready = null) => Task.Run(() =>
    {
        Form dialog = null;
        // ToArray copies the open forms first, so the search does not enumerate the live
        // collection while forms open or close; the first modal form other than the main window is
        // the dialog.
        Until(() => (dialog = Application.OpenForms.Cast<Form>().ToArray().FirstOrDefault(f => f != form && f.Modal)) != null);
        Until(ready ?? (() => true));
        // The dialog's string fields are gathered before it is answered, while it is still open.
        string texts = (string)dialog.Invoke(new Func<string>(() => string.Join("\n", dialog.GetType().GetFields(Members).Select(f => f.GetValue(dialog)).OfType<string>())));
        dialog.Invoke(new Action(() => answer(dialog)));
        return texts;
    });

    private static void StartRecording(MainForm form)
    {
        // Recording counts as started only once the form is in recording mode and no longer
        // finalizing.
        Click(form, "recordButton");
        Until(() => Get<bool>(form, "IsRecordingMode") && !Get<bool>(form, "finalizing"));
    }

    /// <summary>
    /// Saving has finished only when recording mode, finalizing and saving are all off.
    /// </summary>
    private static void WaitSaved(MainForm form) => Until(() => !Get<bool>(form, "IsRecordingMode") && !Get<bool>(form, "finalizing") && !Get<bool>(form, "saving"));

    [Fact]
    public void TheFreeLimitCountsDownStopsAndOffersTheVideo()
    {
        var original = MainForm.ShowFreeLimitDialog;
        string heading = null;
        // The hook records the heading and answers Close, so no real dialog has to be dismissed.
        MainForm.ShowFreeLimitDialog = (_, title, _) => { heading = title; return MainForm.FreeLimitChoice.Close; };
        MainForm form = Open();
        try
        {
            StartRecording(form);
            // The clock the limit reads is moved on instead of waiting a minute.
            Set(form, "recordingStartedUtc", DateTime.UtcNow - TimeSpan.FromSeconds(55));
            var countdown = Get<InfoPanel>(form, "countdownPanel");
            Until(() => (bool)form.Invoke(new Func<bool>(() => countdown.Visible)), 5);
            // With 55 s of a 60 s limit used, about five seconds remain; the test accepts 0:06
            // down to 0:03 to allow for rounding and the time the wait took.
            Assert.Contains(Text(countdown.Controls[0]), new[] { 6, 5, 4, 3 }.Select(left => string.Format(Translations.Translate("free.countdown"), $"0:0{left}")));
            // Moving the start past 60 s makes the limit stop the recording and raise the dialog.
            Set(form, "recordingStartedUtc", DateTime.UtcNow - TimeSpan.FromSeconds(61));
            Until(() => heading != null);
            Assert.Equal(string.Format(Translations.Translate("free.heading"), 60), heading);
            // The stopped recording must already be saved when the dialog is offered.
            Assert.True(File.Exists(Get<string>(form, "lastSavedPath")));
        }
        finally
        {
            MainForm.ShowFreeLimitDialog = original;
            Close(form);
        }
    }

    [Fact]
    public void TheDiskWatchGivesOneLowSpaceNoticeWhileRecording()
    {
        MainForm form = Open();
        try
        {
            StartRecording(form);
            Assert.False(Get<bool>(form, "lowDiskWarned"));
            // A write rate at which the free space lasts under a minute: the 2 s check warns.
            long free = DiskSpaceHelper.GetFreeSpace(AppPaths.TempDirectory).Value;
            Set(form, "diskRates", (free / 60, 0L));
            var notice = Get<InfoPanel>(form, "noticePanel");
            Until(() => Get<bool>(form, "lowDiskWarned"), 5);
            // Only the first 10 characters of the translated text are compared, so whatever the
            // notice fills in after them does not matter.
            Assert.StartsWith(Translations.Translate("disk.low").Substring(0, 10), Text(notice.Controls[0]));
            // The warning does not stop the recording.
            Assert.True(Get<bool>(form, "IsRecordingMode"));
            // The recording is finished and saved before closing, so the window is not closed in
            // the middle of recording.
            Click(form, "finishButton");
            WaitSaved(form);
        }
        finally
        {
            Close(form);
        }
    }

    [Fact]
    public void RecordingsCreatesTheFolderAndLastFindsTheNewestVideo()
    {
        RecorderSettings settings = RecorderSettings.Load();
        // The old output folder is kept for restoring; the new folder is unique and does not exist
        // yet.
        string saved = settings.OutputFolder, folder = Path.Combine(Path.GetTempPath(), "fenteria-results-" + Guid.NewGuid().ToString("N"));
        settings.OutputFolder = folder;
        settings.Save();
        MainForm form = Open();
        try
        {
            // No recordings exist yet, so "open last" starts disabled.
            Assert.False(Get<ActionButton>(form, "openLastButton").Enabled);
            // Opening the results folder must create it when it is missing.
            Click(form, "openFolderButton");
            Assert.True(Directory.Exists(folder));
            File.WriteAllText(Path.Combine(folder, "a.mp4"), "");
            File.WriteAllText(Path.Combine(folder, "b.mp4"), "");
            // a.mp4 is written first but dated an hour ahead, so the newest video is chosen by
            // write time, not by creation order.
            File.SetLastWriteTimeUtc(Path.Combine(folder, "a.mp4"), DateTime.UtcNow.AddHours(1));
            Assert.Equal(Path.Combine(folder, "a.mp4"), Call(form, "FindLastRecordingPath"));
        }
        finally
        {
            Close(form);
            // The saved settings are reloaded so that only the output folder is put back.
            settings = RecorderSettings.Load();
            settings.OutputFolder = saved;
            settings.Save();
        }
    }

    [Fact]
    public void TheChosenFolderAndFileNameAreSaved()
    {
        MainForm form = Open();
        string folder = Get<string>(form, "outputFolder");
        try
        {
            string parent = Path.GetDirectoryName(folder);
            // The dialog answer is started before OnBrowseFolder, whose folder dialog blocks until
            // it is answered.
            Answer(form, dialog =>
            {
                // Mono's folder dialog keeps its FolderBrowserDialog in the form's owner field.
                ((FolderBrowserDialog)dialog.GetType().GetField("owner", Members).GetValue(dialog)).SelectedPath = parent;
                ((Button)dialog.AcceptButton).PerformClick();
            });
            Call(form, "OnBrowseFolder", null, EventArgs.Empty);
            Assert.Equal(parent, RecorderSettings.Load().OutputFolder);
            var name = Get<ValueRow>(form, "fileTemplateBox");
            // Typing a name saves it at once as a template: the name, an underscore, a timestamp
            // format and ".mp4".
            form.Invoke(new Action(() => name.ValueInput.InputBox.Text = "clip"));
            Assert.Equal("clip_{0:yyyyMMdd_HHmmss}.mp4", RecorderSettings.Load().FileTemplate);
            // The name goes back to "record".
            form.Invoke(new Action(() => name.ValueInput.InputBox.Text = "record"));
        }
        finally
        {
            Set(form, "outputFolder", folder);
            Close(form);
        }
    }

    [Fact]
    public void QualityFpsAndCrfPickersSetTheOutputAndAreSaved()
    {
        MainForm form = Open();
        try
        {
            var quality = Get<DropdownSelector>(form, "qualityBox");
            var fps = Get<DropdownSelector>(form, "fpsSource");
            var crf = Get<DropdownSelector>(form, "crfSelector");
            // Aspect choice 0 is selected first, so the status bar expects portrait "720×1280" for
            // the 720 quality.
            Call(form, "OnAspectIndexChanged", Get<SegmentedBar>(form, "aspectChoiceBox"), 0);
            form.Invoke(new Action(() =>
            {
                quality.SelectValue(AspectPresets.Qualities.First(q => q.GetShortSide() == 720));
                fps.SelectValue(60);
                crf.SelectValue(18);
            }));
            Assert.Equal("720×1280", Get<TabStatusBar>(form, "statusBar").Tabs[0]);
            RecorderSettings saved = RecorderSettings.Load();
            Assert.Equal((720, 60, 18), (saved.QualityShortSide, saved.Fps, saved.Crf));
            // The pickers go back to 1080, 30 fps and CRF 23.
            form.Invoke(new Action(() =>
            {
                quality.SelectValue(AspectPresets.Qualities.First(q => q.GetShortSide() == 1080));
                fps.SelectValue(30);
                crf.SelectValue(23);
            }));
        }
        finally
        {
            Close(form);
        }
    }

    [Fact]
    public void TheSettingsTabShowsTheDetectedEncoder()
    {
        MainForm form = Open();
        try
        {
            var encoder = Get<LabeledRow>(form, "encoderLabel");
            Call(form, "ShowTab", 1);
            // The expected text is "automatic" with the CPU encoder, matching the software encoder
            // the stubbed ffmpeg leaves.
            string expected = string.Format(Translations.Translate("enc.auto"), Translations.Translate("enc.cpu"));
            // The label is polled, since it may not show the result yet when the tab opens.
            Until(() => (string)form.Invoke(new Func<string>(() => encoder.TrailingText)) == expected);
        }
        finally
        {
            Close(form);
        }
    }

    [Fact]
    public void RenewLaterIsKeptForTodayAndDeactivateWithoutAKeyIsRefused()
    {
        var original = MainForm.ConfirmDialog;
        // Every confirmation is answered Yes.
        MainForm.ConfirmDialog = (_, _) => DialogResult.Yes;
        MainForm form = Open();
        try
        {
            string file = Path.Combine(AppPaths.UserConfigDirectory, "renew-later.txt");
            // The file is deleted first, so the check below only passes if the click wrote it.
            File.Delete(file);
            Click(form, "buyButton");
            // The file holds today's local date in yyyy-MM-dd form.
            Assert.Equal(DateTime.Now.ToString("yyyy-MM-dd"), File.ReadAllText(file));
            var banner = Get<TextLabel>(form, "bannerLabel");
            Click(form, "renewButton");
            Until(() => Text(banner) == Translations.Translate("lic.not_activated"));
            Click(form, "activateButton");
            // Activating with no key ends with the "unreachable" banner and leaves the app
            // limited.
            Until(() => Text(banner) == Translations.Translate("lic.unreachable"));
            Assert.False(AppInfo.IsUnlimited());
        }
        finally
        {
            MainForm.ConfirmDialog = original;
            Close(form);
        }
    }

    [Fact]
    public void TheNoticesLinkReportsAMissingNoticesFile()
    {
        MainForm form = Open();
        try
        {
            // The dialog's texts are captured and the dialog is closed; Result then blocks until
            // that has happened.
            Task<string> shown = Answer(form, dialog => dialog.Close());
            Click(form, "noticesLink");
            // The message names THIRD-PARTY-NOTICES.txt in the application's base directory.
            Assert.Contains(string.Format(Translations.Translate("about.noticesMissing"), Path.Combine(AppContext.BaseDirectory, "THIRD-PARTY-NOTICES.txt")), shown.Result);
        }
        finally
        {
            Close(form);
        }
    }

    /// <summary>Raises a mouse click in the middle of a segment of a segmented bar.</summary>
    private static void ClickSegment(MainForm form, string bar, int index) => form.Invoke(new Action(() =>
    {
        var control = typeof(MainForm).GetField(bar, Members).GetValue(form) as SegmentedBar;
        // Aims at the middle of the segment; for example, Width 300 with 3 items and index 1 gives
        // x = 300 * 3 / 6 = 150, and y is half the height.
        var point = new System.Drawing.Point(control.Width * (2 * index + 1) / (2 * control.Items.Length), control.Height / 2);
        // OnMouseClick is protected, so it is called by reflection.
        typeof(Control).GetMethod("OnMouseClick", Members).Invoke(control, new object[] { new MouseEventArgs(MouseButtons.Left, 1, point.X, point.Y, 0) });
    }));

    [Fact]
    public void TheThemeSwitchAppliesAndSavesTheTheme()
    {
        MainForm form = Open();
        try
        {
            Call(form, "ShowTab", 1);
            // Segment 1 is light, 2 is system and 0 is dark, so the test ends on dark.
            ClickSegment(form, "themeBar", 1);
            Assert.Equal((false, "light"), (ThemeManager.IsDark(), RecorderSettings.Load().Theme));
            ClickSegment(form, "themeBar", 2);
            Assert.Equal("system", RecorderSettings.Load().Theme);
            ClickSegment(form, "themeBar", 0);
            Assert.Equal((true, "dark"), (ThemeManager.IsDark(), RecorderSettings.Load().Theme));
        }
        finally
        {
            Close(form);
        }
    }

    [Fact]
    public void TheLoggingSwitchStopsTheLogAndIsSaved()
    {
        MainForm form = Open();
        try
        {
            var logging = Get<ToggleSwitch>(form, "loggingSwitchBox");
            // The next start's Logger, in a domain of its own, starts from the saved switch.
            static bool EnabledAtStart()
            {
                // The new domain shares this domain's setup and gets its own fresh static Logger,
                // so Logger.Enabled there shows what a new start would read from the saved
                // setting.
                AppDomain start = AppDomain.CreateDomain("start", null, AppDomain.CurrentDomain.SetupInformation);
                try
                {
                    // The callback runs in the new domain; the value comes back through the
                    // domain's data slots.
                    start.DoCallBack(() => AppDomain.CurrentDomain.SetData("enabled", Logger.Enabled));
                    return (bool)start.GetData("enabled");
                }
                finally
                {
                    AppDomain.Unload(start);
                }
            }
            // Switching off must change the live logger, the saved setting and the value a new
            // start reads.
            form.Invoke(new Action(() => logging.Checked = false));
            Assert.Equal((false, false, false), (Logger.Enabled, RecorderSettings.Load().LoggingEnabled, EnabledAtStart()));
            form.Invoke(new Action(() => logging.Checked = true));
            Assert.Equal((true, true, true), (Logger.Enabled, RecorderSettings.Load().LoggingEnabled, EnabledAtStart()));
        }
        finally
        {
            Close(form);
        }
    }

    [Fact]
    public void ClosingWhileRecordingSavesThenClosesAndWhileSavingAsks()
    {
        // Both ways of starting the save are tried, each in a new window.
        foreach (bool stopButton in new[] { false, true })
        {
            MainForm form = Open();
            try
            {
                StartRecording(form);
                Thread.Sleep(1000);
                // The answer to the "still saving" question comes only after the save ended.
                Task<string> asked = Answer(form, dialog => dialog.DialogResult = DialogResult.Yes, () => !(bool)typeof(MainForm).GetField("saving", Members).GetValue(form));
                // The save starts with a close while recording, or with "Stop and save"; a close during it asks.
                if (stopButton)
                    Click(form, "finishButton");
                else
                    form.BeginInvoke(new Action(form.Close));
                // A second close arrives while the save is running, which must ask the "still
                // saving" question.
                form.BeginInvoke(new Action(form.Close));
                Assert.Contains(Translations.Translate("save.closeBody"), asked.Result);
                // After the answer the window closes and is disposed.
                Until(() => form.IsDisposed, 10);
                // The field is read by reflection, so it can still be read after the form is
                // disposed.
                Assert.True(File.Exists(typeof(MainForm).GetField("lastSavedPath", Members).GetValue(form) as string));
            }
            finally
            {
                // The window is closed here only if the test did not get as far as closing it.
                if (!form.IsDisposed)
                    Close(form);
            }
        }
    }
}
