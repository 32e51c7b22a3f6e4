/*
 * Builds the text a user sees after a recording and handles the form's settings, window messages
 * and layout. The static builders read everything from the ScreenRecorder2 they are given. They
 * turn device spans, silence intervals, disk-space reports and errors into translated notes and
 * messages, using the clock and duration formatters for every time shown. The instance methods
 * read control state into the shared recorderSettings object. They also map a stored microphone
 * name back to a device index, pick an output path that does not overwrite a file, and route
 * activation and hotkey messages to the form's button handlers.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using Fenteria;
using App.Themes;
using App.Widgets;
using Localization = App.Widgets.Translations;

namespace ScreenRecorder;

public sealed partial class MainForm : Form
{
	internal static List<string> BuildSoundNotes(ScreenRecorder2 recorder, (double Time, string Text)? cameraLost)
	{
		// Each note is kept with its timeline position in seconds so that all sources can be
		// merged and sorted once at the end.
		List<(double, string)> notes = new List<(double, string)>();
		if (cameraLost.HasValue)
		{
			(double, string) lost = cameraLost.GetValueOrDefault();
			notes.Add((lost.Item1, string.Format(Localization.Translate("note.camera"), FormatClock(lost.Item1), lost.Item2)));
		}
		foreach (SoundDeviceEvent span in recorder.AudioSpans)
		{
			string source = Localization.Translate(span.Microphone ? "note.mic" : "note.system");
			string device = ((span.Device.Length > 0) ? ("«" + span.Device + "»") : "");
			SoundDeviceChange change = span.Kind;
			// For Lost, AtSeconds is when the silence began. For other changes AtSeconds marks the
			// return or switch, so the silence length is subtracted. For example, a return at 95 s
			// after 20 s of silence places the note at 75 s, shown as 1:15.
			double time = ((change == SoundDeviceChange.Lost) ? span.AtSeconds : (span.AtSeconds - span.SilenceSeconds));
			string reason = AudioDeviceErrors.GetProblemReason(span.Problem, span.Microphone, span.Code);
			string fix = AudioDeviceErrors.GetProblemFix(span.Problem, span.Microphone);
			string note;
			if (change == SoundDeviceChange.Lost)
			{
				if (span.AtStart)
				{
					// A device that failed at recording start gets a template with the reason and
					// fix built in. UntilEnd chooses between wording for silence to the end and
					// silence to a pause.
					note = string.Format(Localization.Translate(span.UntilEnd ? "snd.note.startToEnd" : "snd.note.startToPause"), FormatClock(time), source, device, reason, FormatDuration(span.SilenceSeconds), fix);
				}
				else
				{
					note = string.Format(Localization.Translate(span.UntilEnd ? "note.lostToEnd" : "note.lostToPause"), FormatClock(time), source, device, FormatDuration(span.SilenceSeconds));
				}
			}
			else if (span.AtStart && (change == SoundDeviceChange.Returned || change == SoundDeviceChange.Switched))
			{
				note = string.Format(Localization.Translate("snd.note.startReturned"), FormatClock(time), source, device, reason, FormatClock(span.AtSeconds), FormatDuration(span.SilenceSeconds), fix);
			}
			else if (change == SoundDeviceChange.Switched)
			{
				// A switch with no silence uses a template that takes only the switch time, with
				// no range or duration.
				note = ((span.SilenceSeconds > 0.0) ? string.Format(Localization.Translate("note.switched"), FormatClock(time), source, device, FormatClock(span.AtSeconds), FormatDuration(span.SilenceSeconds)) : string.Format(Localization.Translate("note.switchedNoGap"), FormatClock(span.AtSeconds), source, device));
			}
			else
			{
				note = string.Format(Localization.Translate("note.returned"), FormatClock(time), source, device, FormatClock(span.AtSeconds), FormatDuration(span.SilenceSeconds));
			}
			// The reason and fix are appended only when the AtStart branches above did not already
			// include them, and only for a known problem.
			if (!span.AtStart && span.Problem != SoundOpenProblem.None && span.Problem != SoundOpenProblem.Other)
			{
				note = note + " " + string.Format(Localization.Translate("snd.note.why"), reason, fix);
			}
			// Double spaces left by empty placeholders such as the device name are collapsed.
			notes.Add((time, note.Replace("  ", " ")));
		}
		foreach (AudioLoss gap in recorder.SilenceIntervals)
		{
			// The start is rounded down and the end rounded up, so the shown range covers the
			// whole gap. A gap at 12.4 s lasting 1.3 s is shown as 0:12 to 0:14.
			notes.Add((gap.StartSeconds, string.Format(Localization.Translate("note.dropped"), FormatClock(Math.Floor(gap.StartSeconds)), FormatClock(Math.Ceiling(gap.StartSeconds + gap.DurationSeconds)), Localization.Translate(gap.Microphone ? "note.mic" : "note.system"), FormatDuration(gap.DurationSeconds))));
		}
		VoiceLevel voice = recorder.GetVoiceReport();
		if (voice != null && voice.IsQuiet())
		{
			// double.MaxValue sorts the quiet-microphone note after every timed note. The device
			// name is used when known, otherwise a generic translated word.
			notes.Add((double.MaxValue, string.Format(Localization.Translate("quiet.note"), ((recorder.GetMicrophoneSource() is string { Length: >0 } microphone) ? ("«" + microphone + "»") : Localization.Translate("quiet.mic")))));
		}
		// OrderBy is stable, so notes with equal times keep insertion order: camera, then device
		// spans, then dropped gaps.
		return notes.OrderBy(((double, string) entry) => entry.Item1).Select(((double, string) entry) => entry.Item2).ToList();
	}

	internal static string FormatClock(double seconds)
	{
		// Negative input is clamped to zero and rounded to whole seconds. Under an hour the format
		// is m:ss, otherwise h:mm:ss. For example, 59.6 becomes 1:00 and 3725.4 becomes 1:02:05.
		TimeSpan timeSpan = TimeSpan.FromSeconds(Math.Round(Math.Max(0.0, seconds)));
		if (!(timeSpan.TotalHours >= 1.0))
		{
			return timeSpan.ToString("m\\:ss");
		}
		return timeSpan.ToString("h\\:mm\\:ss");
	}

	internal static string FormatDuration(double seconds)
	{
		// Russian culture is used for the current Russian language, so numbers get its decimal
		// separator; other languages use the invariant culture.
		CultureInfo culture = ((Localization.CurrentLanguage == ScaleMode.Russian) ? CultureInfo.GetCultureInfo("ru-RU") : CultureInfo.InvariantCulture);
		// Values below 0.05, including negative ones, get a fixed phrase instead of a number.
		if (seconds < 0.05)
		{
			return Localization.Translate("dur.underTenth");
		}
		if (seconds < 10.0)
		{
			return string.Format(culture, Localization.Translate("dur.seconds1"), seconds);
		}
		// From 10 s up to 60 s the value is rounded to whole seconds, so 42.6 becomes 43.
		if (seconds < 60.0)
		{
			return string.Format(culture, Localization.Translate("dur.seconds0"), Math.Round(seconds));
		}
		// From 60 s the value is rounded, then split into whole minutes and leftover seconds. For
		// example, 125.6 becomes 126, shown as 2 minutes and 6 seconds.
		TimeSpan timeSpan = TimeSpan.FromSeconds(Math.Round(seconds));
		return string.Format(culture, Localization.Translate("dur.minutes"), (int)timeSpan.TotalMinutes, timeSpan.Seconds);
	}

	/// <summary>
	/// Messages longer than 400 characters are cut to 400, trimmed, and given an ellipsis. Shorter
	/// messages are only trimmed.
	/// </summary>
	private static string TrimToLimit(string message)
	{
		if (message.Length > 400)
		{
			return message.Substring(0, 400).Trim() + "…";
		}
		return message.Trim();
	}

	/// <summary>
	/// A disk-space report takes precedence over the exception text as the stated cause. The
	/// segment directory fills the template's second placeholder.
	/// </summary>
	internal static string BuildStopFailedMessage(ScreenRecorder2 recorder, Exception error)
	{
		string format = Localization.Translate("msg.stopFailed");
		DiskSpaceReport disk = recorder.GetDiskSpaceReport();
		return string.Format(format, ((disk != null) ? (DiskFullMessage(disk) + "\n" + string.Format(Localization.Translate("disk.freeUp"), disk.GetDrive())) : TrimToLimit(error.Message)), recorder.GetSegmentDirectory());
	}

	internal static string BuildSavedMessage(ScreenRecorder2 recorder)
	{
		DiskSpaceReport disk = recorder.GetDiskSpaceReport();
		// A null error message becomes an empty reason.
		string reason = ((disk != null) ? DiskFullMessage(disk) : TrimToLimit(recorder.GetErrorMessage() ?? ""));
		// With zero or one piece, a single-file message is used, chosen by whether the output has
		// sound. With more pieces, the count and every piece path are listed, one per line.
		string message = ((recorder.PieceOutputPaths.Count <= 1) ? (recorder.IsVideoOnly() ? string.Format(Localization.Translate("msg.savedNoSound"), reason, recorder.GetOutputPath()) : string.Format(Localization.Translate("msg.recoveredBody"), reason, recorder.GetOutputPath())) : string.Format(Localization.Translate("msg.savedPieces"), reason, recorder.PieceOutputPaths.Count, string.Join("\n", recorder.PieceOutputPaths)));
		if (recorder.IsVideoOnly())
		{
			string segmentDirectory = recorder.GetSegmentDirectory();
			// The pieces folder is mentioned only if it still exists on disk.
			if (segmentDirectory != null && Directory.Exists(segmentDirectory))
			{
				message = message + "\n\n" + string.Format(Localization.Translate("msg.piecesKept"), segmentDirectory);
			}
		}
		// The report is read again here to add advice on freeing space on the affected drive.
		DiskSpaceReport diskAfter = recorder.GetDiskSpaceReport();
		if (diskAfter != null)
		{
			message = message + "\n\n" + string.Format(Localization.Translate("disk.freeUp"), diskAfter.GetDrive());
		}
		return message;
	}

	internal static string BuildAudioGapNotes(IReadOnlyList<AudioLoss> gaps)
	{
		// Gaps are sorted by start and only the first eight are listed. Each line's template is
		// the translated prefix followed by the duration text, and the start clock fills its
		// placeholder.
		List<string> lines = gaps.OrderBy((AudioLoss gap) => gap.StartSeconds).Take(8).Select((AudioLoss gap) => string.Format((gap.Microphone ? Localization.Translate("snd.lost.mic") : Localization.Translate("snd.lost.system")) + " " + FormatDuration(gap.DurationSeconds), FormatClock(gap.StartSeconds))).ToList();
		// The remainder is counted, so 11 gaps give eight lines plus a line for 3 more.
		if (gaps.Count > 8)
		{
			lines.Add(string.Format(Localization.Translate("msg.audioGapMore"), gaps.Count - 8));
		}
		return string.Join("\n", lines);
	}

	private string BuildOutputPath()
	{
		// OutputFileName returns a composite format that is filled with the current local time.
		string fileName = string.Format(OutputFileName(), DateTime.Now);
		string folder = outputFolder;
		string path = Path.Combine(folder, fileName);
		// On a name clash, _1, _2 and so on are tried before the extension until a free name is
		// found. If rec.mp4 and rec_1.mp4 both exist, the result is rec_2.mp4.
		if (File.Exists(path))
		{
			string fileNameWithoutExtension = Path.GetFileNameWithoutExtension(fileName);
			string extension = Path.GetExtension(fileName);
			int index = 1;
			while (true)
			{
				string candidate = Path.Combine(folder, $"{fileNameWithoutExtension}_{index}{extension}");
				if (!File.Exists(candidate))
				{
					path = candidate;
					break;
				}
				index++;
			}
		}
		return path;
	}

	private int ReadFpsSetting()
	{
		object value = fpsSource.GetSelectedValue();
		// Falls back to 30 when the selected value is not an int.
		return (value is int fps) ? fps : 30;
	}

	private int ReadCrfSetting()
	{
		object value = crfSelector.GetSelectedValue();
		// Falls back to 23 when the selected value is not an int.
		return (value is int crf) ? crf : 23;
	}

	private string? ReadMicrophoneName()
	{
		// Returns null when the microphone switch is off or the selection is not a non-empty
		// string.
		if (microphoneSwitch.Checked)
		{
			if (microphoneBox.GetSelectedValue() is string { Length: >0 } result)
			{
				return result;
			}
			return null;
		}
		return null;
	}

	private int FindMicrophoneIndex(string savedName)
	{
		// A name that is blank after trimming, or that cannot be resolved, returns -1.
		savedName = savedName.Trim();
		if (savedName.Length == 0)
		{
			return -1;
		}
		// Names containing wave_{ are converted to a WASAPI id by the helper. If the conversion
		// fails, no device is matched.
		if (savedName.Contains("wave_{", StringComparison.OrdinalIgnoreCase))
		{
			try
			{
				savedName = MicrophoneHelpers.WasapiIdFromDirectShowName(savedName);
			}
			catch
			{
				return -1;
			}
		}
		string recodedName;
		try
		{
			// The name's code page 1251 bytes are re-read as UTF-8 to give a second candidate. If
			// that encoding is unavailable or fails, the original name is reused.
			Encoding encoding = Encoding.GetEncoding(1251);
			recodedName = Encoding.UTF8.GetString(encoding.GetBytes(savedName));
		}
		catch
		{
			recodedName = savedName;
		}
		// Devices are checked in list order, and the first one passing any test wins. Because of
		// this, an earlier device's prefix match beats a later device's exact match.
		for (int i = 0; i < microphoneDevices.Count; i++)
		{
			AliasPair device = microphoneDevices[i];
			if (device.AltName.Length > 0 && string.Equals(device.AltName, savedName, StringComparison.OrdinalIgnoreCase))
			{
				return i;
			}
			if (string.Equals(device.Name, savedName, StringComparison.OrdinalIgnoreCase) || string.Equals(device.Name, recodedName, StringComparison.OrdinalIgnoreCase))
			{
				Logger.Info("Mic restored by name match: '" + savedName + "' -> '" + device.Name + "'");
				return i;
			}
			// Prefix matching uses the recoded name unless it is empty.
			string prefix = ((recodedName.Length > 0) ? recodedName : savedName);
			// The wasapi:default entry is excluded from prefix matching only; it can still match
			// exactly.
			if (!(device.AltName != "wasapi:default"))
			{
				continue;
			}
			bool deviceStartsWithSaved = device.Name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
			bool savedStartsWithDevice = prefix.StartsWith(device.Name, StringComparison.OrdinalIgnoreCase);
			if (deviceStartsWithSaved || savedStartsWithDevice)
			{
				Logger.Info("Mic restored by prefix match: '" + savedName + "' -> '" + device.Name + "'");
				return i;
			}
		}
		return -1;
	}

	/// <summary>
	/// aspectIndex must be a valid index into AspectPresets.Ratios.
	/// </summary>
	private CropSettings CurrentAspect => AspectPresets.Ratios[aspectIndex];

	private QualityOption? CurrentQuality => qualityBox.GetSelectedValue() as QualityOption;

	private void ApplyAspect()
	{
		CropSettings aspect = this.CurrentAspect;
		// A free aspect keeps the current viewport bounds; a fixed aspect resets the viewport to
		// it. In both cases the camera focus is re-targeted with its current center and size under
		// the new capture aspect, and the frame is refreshed.
		if (!(aspect == null))
		{
			viewport.SetAspectRatio(aspect.GetWidth(), aspect.GetHeight());
			if (!aspect.IsFree())
			{
				viewport.ResetToAspect();
			}
			var (centerX, centerY, size) = cameraFocus.CenterAndSize;
			cameraFocus.SetTarget(centerX, centerY, size, CaptureAspect());
			this.OnFrameAvailable();
		}
	}

	private bool IsZoomModifierUp()
	{
		int zoomModifierVk = this.recorderSettings.ZoomModifierVk;
		// A virtual-key code of 0 means no modifier is required, so it counts as held.
		if (zoomModifierVk == 0)
		{
			return true;
		}
		return IsKeyHeld(zoomModifierVk);
	}

	protected override void WndProc(ref Message m)
	{
		// The activation message restores a minimized window, then shows and activates it. This
		// message is not passed to the base handler.
		if (m.Msg == ActivationMutexId && ActivationMutexId != 0)
		{
			if (base.WindowState == FormWindowState.Minimized)
			{
				base.WindowState = FormWindowState.Normal;
			}
			Show();
			Activate();
		}
		else if (m.Msg == NativeMethods.WmHotkey)
		{
			// WParam carries the hotkey id. Start, Stop and Pause map to the primary, tertiary and
			// secondary button handlers. Any hotkey message, including one with an unknown id, is
			// kept from the base handler.
			int hotkeyId = m.WParam.ToInt32();
			if (hotkeyId == HotkeyId.Start)
			{
				this.OnPrimaryButtonClicked(this, EventArgs.Empty);
			}
			else if (hotkeyId == HotkeyId.Stop)
			{
				this.OnTertiaryButtonClicked(this, EventArgs.Empty);
			}
			else if (hotkeyId == HotkeyId.Pause)
			{
				this.OnSecondaryButtonClicked(this, EventArgs.Empty);
			}
			else if (hotkeyId == HotkeyId.Freeze)
			{
				this.ToggleFreezeHotkey();
			}
			else if (hotkeyId == HotkeyId.CameraFull)
			{
				this.ToggleFill();
			}
			else if (hotkeyId == HotkeyId.CameraShow)
			{
				this.ToggleVisibility();
			}
		}
		else
		{
			base.WndProc(ref m);
		}
	}

	private void SaveSettings2()
	{
		// Saving is skipped while loading, so controls being filled in do not overwrite stored
		// values.
		if (IsLoading)
		{
			return;
		}
		try
		{
			CropSettings aspect = this.CurrentAspect;
			if (aspect != null)
			{
				recorderSettings.AspectWidth = aspect.GetWidth();
				recorderSettings.AspectHeight = aspect.GetHeight();
			}
			QualityOption? quality = this.CurrentQuality;
			if (quality != null)
			{
				recorderSettings.QualityShortSide = quality.GetShortSide();
			}
			recorderSettings.Fps = this.ReadFpsSetting();
			recorderSettings.Crf = this.ReadCrfSetting();
			recorderSettings.OutputFolder = this.outputFolder;
			// LastMicrophoneDevice keeps the selected device even when the microphone switch is
			// off. In that case MicrophoneDevice is stored as empty.
			if (microphoneBox.GetSelectedValue() is string last)
			{
				recorderSettings.LastMicrophoneDevice = last;
			}
			recorderSettings.MicrophoneDevice = this.ReadMicrophoneName() ?? "";
			recorderSettings.ShowOverlay = true;
			// The default ScaleMode value is stored as "en"; any other language is stored as "ru".
			recorderSettings.Language = ((Localization.CurrentLanguage == default(ScaleMode)) ? "en" : "ru");
			recorderSettings.Theme = ThemeManager.FormatPreference(ThemeManager.Preference());
			recorderSettings.DimOutside = dimOutsideToggle.Checked;
			recorderSettings.DimOpacityPercent = dimOpacityControl.Value;
			recorderSettings.ExcludeFromCapture = excludeSwitch.Checked;
			recorderSettings.CaptureCursor = cursorSwitch.Checked;
			recorderSettings.CaptureSystemAudio = systemSoundSwitch.Checked;
			recorderSettings.SystemVolumePercent = systemVolume.PercentControl.Value;
			recorderSettings.MicrophoneVolumePercent = microphoneVolume.PercentControl.Value;
			recorderSettings.LoggingEnabled = loggingSwitchBox.Checked;
			recorderSettings.FrameThickness = frameThicknessBox.Value;
			recorderSettings.ZoomSpeedPercent = zoomSpeedBox.Value;
			recorderSettings.InvertZoomWheel = invertWheelFlag.Checked;
			this.SaveSettings();
			recorderSettings.MaxZoomInPercent = maxZoomBox.Value;
			recorderSettings.ZoomToBiggerSide = biggerSideSwitch.Checked;
			// The index is clamped so that no selection (-1) maps to the first key.
			recorderSettings.ZoomModifierVk = ZoomKeys[Math.Clamp(zoomKeyBox.SelectedIndex, 0, ZoomKeys.Length - 1)];
			recorderSettings.FileTemplate = this.OutputFileName();
			// The viewport bounds are also cached in savedBounds.
			savedBounds = viewport.GetBounds();
			recorderSettings.FrameX = savedBounds.X;
			recorderSettings.FrameY = savedBounds.Y;
			recorderSettings.FrameWidth = savedBounds.Width;
			recorderSettings.FrameHeight = savedBounds.Height;
			recorderSettings.Save();
		}
		catch (Exception ex)
		{
			Logger.Error("Could not save settings", ex);
		}
	}

	private ScrollablePanel[] GetPanels()
	{
		return new ScrollablePanel[3] { leftPanel, centerHintRow, bottomRow };
	}

	private void ConfigureWindow()
	{
		base.FormBorderStyle = FormBorderStyle.None;
		AutoScaleMode = AutoScaleMode.None;
		base.StartPosition = FormStartPosition.CenterScreen;
		// When the test variable is "secondary", the window is placed 80,60 inside the working
		// area of a non-primary screen. The primary screen is used only if the second variable is
		// "1"; otherwise centering is kept.
		if (Environment.GetEnvironmentVariable("FENTERIA_TEST_SCREEN") == "secondary")
		{
			Screen screen = Screen.AllScreens.FirstOrDefault((Screen scr) => !scr.Primary) ?? ((Environment.GetEnvironmentVariable("FENTERIA_TEST_ALLOW_PRIMARY") == "1") ? Screen.PrimaryScreen : null);
			if (screen != null)
			{
				base.StartPosition = FormStartPosition.Manual;
				base.Location = new Point(screen.WorkingArea.X + 80, screen.WorkingArea.Y + 60);
			}
		}
		Text = "Fenteria";
		DoubleBuffered = true;
		KeyPreview = true;
		Dpi.BaseDpi = 96;
		TitleBar.MinimizeClicked += OnMinimizeClicked;
		TitleBar.CloseClicked += OnExitClicked;
		TabBar.ItemClicked += OnTabClicked;
		// Each panel's viewport is filled before the panels are added to Controls.
		BuildLayout(leftPanel.Viewport);
		BuildSettingsPanels(centerHintRow.Viewport);
		BuildAboutPanel(bottomRow.Viewport);
		Controls.AddRange(new Control[6] { TitleBar, TabBar, leftPanel, centerHintRow, bottomRow, statusBar });
		ShowTab(0);
		base.Icon = CreateTrayIcon();
		ThemeManager.ThemeChanged += ApplyTheme;
		// A message filter routes mouse-wheel input through this form.
		Application.AddMessageFilter(new MouseWheelFilter(this));
	}

	private ColorModeControl AddPanel(StackPanel parent, string titleKey, float gap = 10f)
	{
		ColorModeControl panel = parent.AddItem(new ColorModeControl
		{
			Gap = gap
		});
		// The title is created with empty text. The label and its translation key are recorded in
		// panelTitles.
		TextLabel title = panel.AddItem(new TextLabel("")
		{
			Style = ExposureMode.Section
		});
		panelTitles.Add((title, titleKey));
		return panel;
	}

	private void BuildLayout(StackPanel root)
	{
		root.AddItem(headerSection);
		root.AddItem(footerSection);
		leftPanel.Content = savedPanel;
		root.AddItem(mainSection);
		mainSection.AddItem(formatLabel);
		mainSection.AddItem(aspectChoiceBox, 12f);
		qualityFpsRow = mainSection.AddItem(new SplitPanel(qualityBox, fpsSource));
		mainSection.AddItem(detailsLabel);
		root.AddItem(advancedPanel);
		advancedPanel.AddItem(advancedLabel);
		// Rows are created with empty label text.
		systemSoundRow = advancedPanel.AddItem(new LabeledRow("", systemSoundSwitch)
		{
			RowHeight = 30f
		}, 8f);
		microphoneRow = advancedPanel.AddItem(new LabeledRow("", microphoneSwitch)
		{
			RowHeight = 30f
		});
		cameraRow = advancedPanel.AddItem(new LabeledRow("", cameraSwitch)
		{
			RowHeight = 30f
		});
		advancedPanel.AddItem(noCameraLabel, 0f);
		root.AddItem(overlayPanel);
		biggerSideRow = overlayPanel.AddItem(new LabeledRow("", biggerSideSwitch)
		{
			RowHeight = 30f
		});
		cursorRow = overlayPanel.AddItem(new LabeledRow("", cursorSwitch)
		{
			RowHeight = 30f
		});
		followRow = overlayPanel.AddItem(new LabeledRow("", new HorizontalStack(new Control[2] { centerButton, followSwitch }))
		{
			RowHeight = 30f
		});
		root.AddItem(saveToRow, 12f);
		root.AddItem(recordButton, 14f);
		root.AddItem(browseRow, 9f);
		// The five action buttons are added to browseRow in this order.
		ActionButton[] buttons = new ActionButton[5] { pauseButton, openLastButton, openFolderButton, finishButton, freezeButton };
		foreach (ActionButton button in buttons)
		{
			browseRow.Controls.Add(button);
		}
	}
}
