using System.Diagnostics;
using System.Reflection;
using System.Windows.Forms;
using App.Themes;
using App.Widgets;
using Fenteria;
using ScreenRecorder;

namespace Fenteria.Tests;

/// <summary>The main window's jobs, with the form created and run as Startup does it.</summary>
public class MainFormTests
{
    internal const BindingFlags Members = BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic;

    /// <summary>
    /// Mono posts every await continuation to the thread of the first control the process made; each test's window
    /// runs on a thread of its own, so its continuations are posted to that thread.
    /// </summary>
    private sealed class ThreadContext : SynchronizationContext
    {
        private readonly Control pump = new();

        public ThreadContext() => pump.CreateControl();

        public override void Post(SendOrPostCallback d, object state) => pump.BeginInvoke(d, new[] { state });

        public override void Send(SendOrPostCallback d, object state) => pump.Invoke(d, new[] { state });
    }

    internal static MainForm Open()
    {
        MainForm form = null;
        var shown = new ManualResetEventSlim();
        var thread = new Thread(() =>
        {
            WindowsFormsSynchronizationContext.AutoInstall = false;
            SynchronizationContext.SetSynchronizationContext(new ThreadContext());
            form = new MainForm();
            form.Shown += (_, _) => shown.Set();
            Application.Run(form);
        });
        thread.SetApartmentState(ApartmentState.STA);
        thread.IsBackground = true;
        thread.Start();
        Assert.True(shown.Wait(30000), "the main window did not show");
        return form;
    }

    internal static void Close(MainForm form) => form.Invoke(new Action(form.Close));

    internal static T Get<T>(MainForm form, string field) => (T)form.Invoke(new Func<object>(() => typeof(MainForm).GetField(field, Members).GetValue(form)));

    internal static object Call(MainForm form, string method, params object[] args) => form.Invoke(new Func<object>(() => typeof(MainForm).GetMethod(method, Members).Invoke(form, args)));

    /// <summary>Raises a control's Click as a mouse click does.</summary>
    internal static void Click(MainForm form, string control) => form.Invoke(new Action(() =>
        typeof(Control).GetMethod("OnClick", Members).Invoke(typeof(MainForm).GetField(control, Members).GetValue(form), new object[] { EventArgs.Empty })));

    internal static void Until(Func<bool> condition, int seconds = 30)
    {
        var clock = Stopwatch.StartNew();
        while (!condition())
        {
            Assert.True(clock.Elapsed.TotalSeconds < seconds, "timed out");
            Thread.Sleep(100);
        }
    }

    internal static void Xdotool(string args) => Process.Start(new ProcessStartInfo("xdotool", args) { UseShellExecute = false }).WaitForExit();

    internal static double Probe(string mp4)
    {
        var probe = Process.Start(new ProcessStartInfo("ffprobe", $"-v error -show_entries format=duration -of csv=p=0 \"{mp4}\"") { UseShellExecute = false, RedirectStandardOutput = true });
        string output = probe.StandardOutput.ReadToEnd();
        probe.WaitForExit();
        return double.Parse(output.Trim(), System.Globalization.CultureInfo.InvariantCulture);
    }

    [Fact]
    public void StartAndStopButtonsRecordAnMp4()
    {
        MainForm form = Open();
        try
        {
            Click(form, "recordButton");
            Until(() => Get<bool>(form, "IsRecordingMode") && !Get<bool>(form, "finalizing"));
            Thread.Sleep(3000);
            Click(form, "finishButton");
            Until(() => !Get<bool>(form, "IsRecordingMode") && !Get<bool>(form, "finalizing"));
            string saved = Get<string>(form, "lastSavedPath");
            Assert.True(File.Exists(saved), saved);
            Assert.InRange(Probe(saved), 2.5, 6);
        }
        finally
        {
            Close(form);
        }
    }

    [Fact]
    public void HotkeysRunTheirJobs()
    {
        MainForm form = Open();
        try
        {
            var viewport = Get<ViewportController>(form, "viewport");
            Xdotool("key F8");
            Until(() => viewport.IsFrozen());
            Xdotool("key F8");
            Until(() => !viewport.IsFrozen());

            Xdotool("key F5");
            Until(() => Get<bool>(form, "IsRecordingMode") && !Get<bool>(form, "finalizing"));
            Thread.Sleep(1000);
            Xdotool("key F9");
            Until(() => Get<bool>(form, "isIdle") && !Get<bool>(form, "finalizing"));
            Xdotool("key F5");
            Until(() => !Get<bool>(form, "IsRecordingMode") && !Get<bool>(form, "finalizing"));
            Assert.True(File.Exists(Get<string>(form, "lastSavedPath")));
        }
        finally
        {
            Close(form);
        }
    }

    [Fact]
    public void AspectButtonsChangeTheOutputSizeAndAreSaved()
    {
        MainForm form = Open();
        try
        {
            var status = Get<TabStatusBar>(form, "statusBar");
            Call(form, "OnAspectIndexChanged", Get<SegmentedBar>(form, "aspectChoiceBox"), 0);
            Assert.Equal("1080×1920", status.Tabs[0]);
            Call(form, "OnAspectIndexChanged", Get<SegmentedBar>(form, "aspectChoiceBox"), 3);
            Assert.Equal("1920×1080", status.Tabs[0]);
            Call(form, "OnAspectIndexChanged", Get<SegmentedBar>(form, "aspectChoiceBox"), 2);
            Assert.Equal("1080×1080", status.Tabs[0]);
            RecorderSettings saved = RecorderSettings.Load();
            Assert.Equal((1.0, 1.0), (saved.AspectWidth, saved.AspectHeight));
        }
        finally
        {
            Close(form);
        }
    }

    [Fact]
    public void TheFileNameKeepsOnlyLettersAndDigits()
    {
        MainForm form = Open();
        try
        {
            var name = Get<ValueRow>(form, "fileTemplateBox");
            form.Invoke(new Action(() => name.ValueInput.InputBox.Text = " my clip! "));
            Assert.StartsWith("myclip_", Path.GetFileName((string)Call(form, "BuildOutputPath")));
            form.Invoke(new Action(() => name.ValueInput.InputBox.Text = "?!"));
            string fallback = Path.GetFileName((string)Call(form, "BuildOutputPath"));
            Assert.Equal(("record_", ".mp4", "record_yyyyMMdd_HHmmss.mp4".Length), (fallback.Substring(0, 7), Path.GetExtension(fallback), fallback.Length));
        }
        finally
        {
            Close(form);
        }
    }

    [Fact]
    public void LanguageSwitchReReadsTheTextsAndResetKeepsTheLanguage()
    {
        MainForm form = Open();
        try
        {
            var stop = Get<ActionButton>(form, "finishButton");
            // The pickers read below show what earlier tests saved; they are set here.
            form.Invoke(new Action(() => { Get<DropdownSelector>(form, "fpsSource").SelectValue(30); Get<DropdownSelector>(form, "crfSelector").SelectValue(23); Get<DropdownSelector>(form, "microphoneBox").SelectValue("wasapi:default"); }));
            Call(form, "OnLanguageChangedByIndex", null, 0);
            Assert.Equal("Stop and save", stop.Text);
            Call(form, "OnLanguageChangedByIndex", null, 1);
            Assert.Equal("Стоп и сохранить", stop.Text);
            string[] Pickers() => new[] { "fpsSource", "crfSelector", "microphoneBox" }.Select(name => Get<DropdownSelector>(form, name).SelectedText).ToArray();
            Assert.Equal(new[] { "30 кадров/с", "Высокое (CRF 23)", "Микрофон по умолчанию" }, Pickers());
            Call(form, "OnLanguageChangedByIndex", null, 0);
            Assert.Equal(new[] { "30 fps", "High (CRF 23)", "Default microphone" }, Pickers());
            Call(form, "OnAspectIndexChanged", Get<SegmentedBar>(form, "aspectChoiceBox"), 3);
            Assert.Equal(("en", 16.0), (RecorderSettings.Load().Language, RecorderSettings.Load().AspectWidth));

            // The confirmation is answered Yes once it shows.
            Task.Run(() =>
            {
                Form dialog = null;
                Until(() => (dialog = Application.OpenForms.Cast<Form>().ToArray().FirstOrDefault(f => f != form && f.Modal)) != null);
                dialog.Invoke(new Action(() => dialog.DialogResult = DialogResult.Yes));
            });
            Call(form, "ResetSettingsToDefaults");
            RecorderSettings reset = RecorderSettings.Load();
            Assert.Equal(("en", 0.0), (reset.Language, reset.AspectWidth));
            Assert.Equal("Stop and save", stop.Text);
        }
        finally
        {
            Close(form);
        }
    }

    [Fact]
    public void AWellFormedKeyReachesTheServerAndItsRefusalShows()
    {
        MainForm form = Open();
        try
        {
            var key = Get<LicenseKeyPanel>(form, "licenseButton");
            var banner = Get<TextLabel>(form, "bannerLabel");
            form.Invoke(new Action(() => key.KeyInput.InputBox.Text = "not a key"));
            Call(form, "InitializeAsync");
            Assert.Equal(Translations.Translate("lic.NotAKey"), banner.Text);

            form.Invoke(new Action(() => key.KeyInput.InputBox.Text = "FG2-ABCDEF-GHIJKL-MNOPQR-STUVWX"));
            Call(form, "InitializeAsync");
            Until(() => (string)form.Invoke(new Func<string>(() => banner.Text)) == Translations.Translate("lic.unknown_key"));
        }
        finally
        {
            Close(form);
        }
    }
}
