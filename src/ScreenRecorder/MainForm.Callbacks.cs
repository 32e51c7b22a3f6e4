/*
 * Event handlers and small helper classes for the main recorder window. A message filter sends
 * mouse-wheel input to the scrollable panel under the pointer, and timer ticks drive the blink
 * pulse, the recording indicator and the audio level meters. Callbacks that report frames, encoder
 * errors, elapsed time, camera state or the encoder vendor move their UI work onto the form's
 * thread with BeginInvoke, and skip it once the form is disposed. Licence activation and
 * deactivation await a ServerResponse with the matching button disabled, then refresh the licence
 * UI. The nested closure classes carry captured values into delegates built elsewhere in the form.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace ScreenRecorder {
	public sealed partial class MainForm : Form {
		/// <summary>
		/// Consumes wheel messages that land on a ScrollablePanel so the panel under the cursor
		/// scrolls, not whichever control has focus.
		/// </summary>
		private sealed class MouseWheelFilter : System.Windows.Forms.IMessageFilter {
			private readonly MainForm owner;
			public MouseWheelFilter(MainForm aq) {
				owner = aq;
			}

			/// <summary>
			/// Returning true removes the message from the queue. Returning false lets normal
			/// dispatch carry on, so wheel input with no ScrollablePanel under the pointer, or
			/// arriving while the form is hidden or disposed, behaves as usual.
			/// </summary>
			public bool PreFilterMessage(ref Message aq) {
				if (aq.Msg != NativeMethods.WmMouseWheel || owner.IsDisposed || !owner.Visible)
					return false;
				Control az;
				// Starts at the control under the screen cursor and walks up through its parents,
				// so a wheel over any child inside a ScrollablePanel still reaches that panel.
				for (az = Control.FromChildHandle(MainForm.WindowFromPoint(Cursor.Position)); az != null; az = az.Parent)
					if (az is global::App.Themes.ScrollablePanel ba) {
						// The wheel delta is the signed high word of the low 32 bits of WParam.
						// For example, 0xFF880000 shifted right by 16 gives 0xFF88, which as a
						// short is -120.
						ba.HandleWheel((short)((nint)aq.WParam >> 16));
						return true;
					}
				return false;
			}
		}

		[DllImport("dwmapi.dll", EntryPoint = "DwmSetWindowAttribute")]
		private static extern int SetWindowAttribute(nint p0, int p1, ref int p2, int p3);

		[DllImport("user32.dll", EntryPoint = "DestroyIcon")]
		[return: MarshalAs(UnmanagedType.Bool)]
		private static extern bool DestroyIcon(nint p0);

		[DllImport("user32.dll", EntryPoint = "WindowFromPoint")]
		private static extern nint WindowFromPoint(Point p0);

		private void OnLaunchClicked(object s, EventArgs aq) {
			FrameSource();
		}

		private void OnSaveClicked(object s, EventArgs aq) {
			HotkeyListener();
		}

		private void OnStopClicked(object s, EventArgs aq) {
			SaveRenewLaterState();
		}

		private void OnSupportLinkClicked(object s, EventArgs e) {
			EmailSupport();
		}

		private void OnNoticesClicked(object s, EventArgs e) {
			OpenThirdPartyNotices();
		}

		private void OnQuietLinkClicked(object s, EventArgs e) {
			ShowTab(global::App.Widgets.MicrophoneHelpers.OpenSoundSettings(microphoneBox.GetSelectedValue() as string));
		}

		/// <summary>
		/// True when ShouldStartZoom accepts the point, given the current zoom and camera modifier
		/// key states.
		/// </summary>
		private bool HitTestPoint(Point aq) {
			return ShouldStartZoom(aq, IsZoomModifierUp(), IsCameraModifierHeld());
		}

		/// <summary>
		/// Dragging needs zoom to be allowed at the point. It is then refused only when the camera
		/// modifier is held and ContainsPoint accepts the point.
		/// </summary>
		private bool IsDraggableAt(Point aq) {
			if (IsZoomAllowed(aq, IsZoomModifierUp()))
				return !IsCameraModifierHeld() || !ContainsPoint(aq);
			return false;
		}

		/// <summary>
		/// Wheel input is dropped unless ShouldStartZoom accepts the point. With the camera
		/// modifier held over a point that ContainsPoint accepts, the delta goes to
		/// pendingWheelDelta. Otherwise it goes to accumulatedWheelDelta, and lastPoint records
		/// where it happened.
		/// </summary>
		private void AccumulateWheelDelta(Point aq, int az) {
			bool ba = IsCameraModifierHeld();
			if (!ShouldStartZoom(aq, IsZoomModifierUp(), ba))
				return;
			// The delta and lastPoint are updated under syncRoot so that both change together.
			lock (syncRoot)
				if (ba && ContainsPoint(aq)) {
					pendingWheelDelta += az;
					return;
				}
				else {
					accumulatedWheelDelta += az;
					lastPoint = aq;
					return;
				}
		}

		private void OnPointerTick(object s, EventArgs aq) {
			// Reads the seconds since the previous tick and restarts the clock, so each tick
			// passes only its own interval to HandleMouseMove.
			double az = frameClock.Elapsed.TotalSeconds;
			frameClock.Restart();
			HandleMouseMove(CursorPosition(), az);
		}

		private void OnCenterClicked(object s, EventArgs e) {
			CenterOnScreen();
		}

		private void OnFormShown(object s, EventArgs e) {
			RefreshRecordingState();
		}

		private bool MatchesQualityShortSide(QualityOption aq) {
			return aq.GetShortSide() == recorderSettings.QualityShortSide;
		}

		/// <summary>
		/// The encoder probe can fail. The failure is logged and the result becomes an empty name,
		/// which shows as "-".
		/// </summary>
		private void DetectEncoderVendor() {
			EncoderVendorClosure aq = new EncoderVendorClosure();
			aq.owner = this;
			string az;
			try {
				az = global::App.Widgets.VideoEncoder.SelectEncoder(1920, 1080, 30, 23);
			}
			catch (Exception ba) {
				Logger.Error("No video encoder", ba);
				az = "";
			}
			// The substrings are checked in order: nvenc, then qsv, then amf. For example,
			// "h264_qsv" gives "Intel", an empty name gives "-", and any other non-empty name
			// gives an empty label.
			aq.encoderVendor = (az.Contains("h264_nvenc") ? "NVIDIA"
				: az.Contains("h264_qsv") ? "Intel"
				: az.Contains("h264_amf") ? "AMD"
				: az.Length <= 0 ? "-" : "");
			// The label is applied through BeginInvoke so the fields change on the form's thread.
			// Nothing is queued after disposal.
			if (!base.IsDisposed)
				BeginInvoke(aq.ApplyEncoderVendor);
		}

		private void OnBlinkTick(object s, EventArgs aq) {
			// (1 - cos(2πt)) / 2 gives a smooth 0..1 pulse with a one-second period. It is 0 at t
			// = 0, 0.5 at t = 0.25 and 1 at t = 0.5.
			float az = (float)(1.0 - Math.Cos(Math.PI * 2.0 * blinkClock.Elapsed.TotalSeconds)) / 2f;
			headerSection.Glow = az;
			recordButton.BlendAmount = az;
			headerSection.Invalidate();
			recordButton.Invalidate();
		}

		private void OnRecordTick(object s, EventArgs aq) {
			// While finalizing, the tick does nothing, so the button and status text stay as they
			// are.
			if (finalizing)
				return;
			if (IsRecordingMode && !isIdle)
				headerSection.Glow = ((headerSection.Glow <= 0.5f) ? 1 : 0);
			UpdateRecordButton();
			UpdateStatusText();
		}

		private void OnMeterTick(object s, EventArgs aq) {
			float bb;
			// A switched-off source, or a missing meter, shows a peak of 0. The meter still
			// receives the volume percentage.
			if (!systemSoundSwitch.Checked) {
				bb = 0f;
			}
			else {
				LevelSource? ba = levelMeterLeft;
				bb = ((ba != null) ? ba.GetPeak() : 0f);
			}
			SetLevelMeter(systemLevelMeter, bb, systemVolume.PercentControl.Value);
			float be;
			if (!microphoneSwitch.Checked) {
				be = 0f;
			}
			else {
				LevelSource? bd = levelMeterRight;
				be = ((bd != null) ? bd.GetPeak() : 0f);
			}
			SetLevelMeter(microphoneLevelMeter, be, microphoneVolume.PercentControl.Value);
		}

		private void OnFormResized(object s, EventArgs e) {
			UpdatePreviewState();
		}

		private void OnSaveProgressTick(object s, EventArgs e) {
			UpdateSaveProgress();
		}

		private void HideSavedPanel(object s, EventArgs e) {
			savedPanelTimer.Stop();
			savedPanel.Visible = false;
		}

		private void RefreshAllState(object s, EventArgs aq) {
			FrameRateMeter();
			CheckDiskSpace();
			FlushNotice();
		}

		private void OnPlayOutputClicked(object s, EventArgs aq) {
			OpenSavedVideo(lastSavedPath, false);
		}

		private void OnRevealOutputClicked(object s, EventArgs aq) {
			OpenSavedVideo(lastSavedPath, true);
		}

		/// <summary>
		/// May be called off the UI thread. The error is always logged, but the UI update is
		/// dropped if the form is disposed or its handle does not exist yet.
		/// </summary>
		private void ReportFfmpegError(string aq) {
			Logger.Error("ffmpeg: " + aq, null);
			if (InvokeRequired) {
				if (!base.IsDisposed && IsHandleCreated)
					BeginInvoke(ShowErrorAsync);
			}
			else {
				ShowErrorAsync();
			}
		}

		/// <summary>
		/// Always shows the error status. It stops the recording only in recording mode, when not
		/// already finalizing, and when the active recorder exists but its encoder is no longer
		/// running.
		/// </summary>
		private async void ShowErrorAsync() {
			statusKey = "ui.stError";
			UpdateStatusText();
			if (!IsRecordingMode || finalizing)
				return;
			ScreenRecorder2? ba = activeRecorder;
			if (ba == null || ba.IsEncoderRunning())
				return;
			await StopRecordingAsync();
		}

		/// <summary>
		/// Frames go to the preview and then to the recorder only while its encoder runs. The fifth
		/// argument goes to WriteFrame but not to RenderFrame.
		/// </summary>
		private void OnFrameArrived(nint aq, int az, int ba, int bb, int bc, long bd) {
			if (activeRecorder != null && activeRecorder.IsEncoderRunning()) {
				RenderFrame(aq, az, ba, bb, bd);
				activeRecorder.WriteFrame(aq, az, ba, bb, bc, bd);
				return;
			}
			// warnedNotRunning is set and never cleared here, so the log gets at most one entry
			// however many frames arrive without a running encoder.
			if (!isIdle && !warnedNotRunning) {
				warnedNotRunning = true;
				Logger.Error($"Frame arrived but recorder is not running. IsRunning={activeRecorder?.IsEncoderRunning()}", null);
			}
		}

		private void StopRecorder() {
			activeRecorder?.FinishRecording();
		}

		/// <summary>
		/// Passes the value to the UI thread. The closure's update is queued only while the form is
		/// alive and has a handle.
		/// </summary>
		private void UpdateElapsedTime(double aq) {
			ElapsedUpdateClosure az = new ElapsedUpdateClosure();
			az.owner = this;
			az.elapsedSeconds = aq;
			if (base.IsDisposed || !IsHandleCreated)
				return;
			BeginInvoke(az.UpdateElapsed);
		}

		/// <summary>
		/// Negative input is clamped to 0. Under an hour the format is m:ss, so 75 s gives "1:15".
		/// From one hour up it is h:mm:ss, so 3725 s gives "1:02:05". Fractional seconds are
		/// truncated, not rounded.
		/// </summary>
		internal static string FormatDuration2(double aq) {
			TimeSpan az = TimeSpan.FromSeconds(Math.Max(0.0, aq));
			if (!(az.TotalHours >= 1.0))
				return az.ToString("m\\:ss");
			return az.ToString("h\\:mm\\:ss");
		}

		[DebuggerHidden]
		private void HandleFormClosing(FormClosingEventArgs aq) {
			base.OnFormClosing(aq);
		}

		private void OnMinimizeClicked(object s, EventArgs aq) {
			base.WindowState = FormWindowState.Minimized;
		}

		private void OnExitClicked(object s, EventArgs aq) {
			Close();
		}

		private void OnTabClicked(object aq, int az) {
			ShowTab(az);
		}

		/// <summary>
		/// Rejects the key before any request when NormalizeKey returns null. The activate button
		/// is re-enabled in the finally block, even if the await throws.
		/// </summary>
		private async void InitializeAsync() {
			string? ba = global::ScreenRecorder.LicenseService.NormalizeKey(licenseButton.KeyInput.InputBox.Text);
			if (ba == null) {
				Logger.Info("Licence key rejected: not an FG2 key");
				ShowBanner(global::App.Widgets.Translations.Translate("lic.NotAKey"), true);
				return;
			}
			ShowBanner(global::App.Widgets.Translations.Translate("lic.checking"), false);
			licenseButton.ActivateButton.Enabled = false;
			ServerResponse bb;
			try {
				bb = await AppInfo.a(ba);
			}
			finally {
				licenseButton.ActivateButton.Enabled = true;
			}
			if (!bb.GetOk()) {
				Logger.Info("Activation refused: " + bb.GetError());
				// licenseExpired is set only when the error text is exactly "expired". Any other
				// refusal clears it.
				licenseExpired = bb.GetError() == "expired";
				ShowBanner(LicenseErrorText(bb.GetError()), true);
				RefreshLicenseUi();
				return;
			}
			licenseService = AppInfo.D();
			licenseExpired = false;
			// On success the key box is cleared and the countdown panel is hidden after the UI
			// refresh.
			licenseButton.KeyInput.InputBox.Text = "";
			Logger.Info("Pro activated on this computer");
			RefreshLicenseUi();
			ShowBanner(global::App.Widgets.Translations.Translate("lic.activated"), false);
			countdownPanel.Hide();
		}

		/// <summary>
		/// Goes ahead only on a Yes to the deactivation prompt. renewButton stays disabled for the
		/// whole await and is re-enabled in the finally block.
		/// </summary>
		private async void FrameSource() {
			if (ConfirmDialog(global::App.Widgets.Translations.Translate("lic.deactivateBody"), global::App.Widgets.Translations.Translate("lic.deactivateTitle")) != DialogResult.Yes)
				return;
			renewButton.Enabled = false;
			ServerResponse ba;
			try {
				ba = await AppInfo.e();
			}
			finally {
				renewButton.Enabled = true;
			}
			if (!ba.GetOk()) {
				ShowBanner(LicenseErrorText(ba.GetError()), true);
				return;
			}
			licenseService = AppInfo.D();
			licenseExpired = false;
			Logger.Info("Pro deactivated on this computer");
			// An empty text with false clears any earlier banner.
			ShowBanner("", false);
			RefreshLicenseUi();
		}

		[Serializable]
		private sealed class LambdaCache {
			public static Func<ValueTuple<CaptureJob, CaptureJob>, bool>? PairDifferPredicate;

			public static Func<CaptureJob, ValueTuple<string, object>>? ModeOptionSelector;

			public static Func<CameraSize, bool>? ResolutionFitsPredicate;

			public static Func<CameraSize, ValueTuple<string, object>>? ResolutionOptionSelector;

			public static Func<ValueTuple<int, string>, string>? ItemTextSelector;

			public static Func<int, string>? ZoomKeyLabelSelector;

			public static Func<QualityOption, ValueTuple<string, object>>? QualityOptionSelector;

			public static Func<int, ValueTuple<string, object>>? FpsOptionSelector;

			public static Func<int, ValueTuple<string, object>>? CrfOptionSelector;

			public static Func<AliasPair, ValueTuple<string, object>>? DeviceOptionSelector;

			public static Func<int, bool>? ReservedKeyPredicate;

			public static Func<int, string>? PresetNameSelector;

			public static EventHandler? OpenOutputFolderHandler;

			public static EventHandler? OpenLogsFolderHandler;

			public static EventHandler? DiagnosticsHandler;

			public static Func<char, bool>? FileNameCharPredicate;

			public static Func<Color>? AccentColorProvider;

			public static Func<SoundStartProblem, string>? SummaryTextSelector;

			public static Func<FileInfo, DateTime>? LastWriteSelector;

			public static Func<SoundDeviceEvent, bool>? PositiveValuePredicate;

			public static Func<ValueTuple<double, string>, double>? ItemValueSelector;

			public static Func<ValueTuple<double, string>, string>? BulletLabelSelector;

			public static Func<AudioLoss, double>? SourceLevelSelector;

			public static Func<AudioLoss, string>? AudioGapTextSelector;

			public static Func<Screen, bool>? SecondaryScreenPredicate;

			public static Func<int, string>? SmartMessageSelector;

			public static readonly LambdaCache Instance = new LambdaCache();

			public LambdaCache() {
			}

			internal bool PairDiffers(ValueTuple<CaptureJob, CaptureJob> p) {
				return p.Item1 != p.Item2;
			}

			internal ValueTuple<string, object> ToModeOption(CaptureJob aq) {
				return new ValueTuple<string, object>(aq.Name, aq.Id);
			}

			/// <summary>
			/// Inclusive: 1920×1080 passes, 2560×1440 does not.
			/// </summary>
			internal bool IsAtMost1080p(CameraSize aq) {
				return aq.Height <= 1080;
			}

			/// <summary>
			/// Label such as "1280×720". The value is the CameraSize itself, so a selection gives
			/// back the full size object.
			/// </summary>
			internal ValueTuple<string, object> ToResolutionOption(CameraSize aq) {
				return new ValueTuple<string, object>($"{aq.Width}×{aq.Height}", aq);
			}

			internal string? GetItemText(ValueTuple<int, string> aq) {
				return aq.Item2;
			}

			/// <summary>
			/// 0 stands for no key and shows the translated "none" label. Any other code is named
			/// through KeyName.
			/// </summary>
			internal string? GetZoomKeyLabel(int aq) {
				if (aq != 0)
					return MainForm.KeyName(aq);
				return global::App.Widgets.Translations.Translate("zoomkey.none");
			}

			internal ValueTuple<string, object> ToQualityOption(QualityOption aq) {
				return new ValueTuple<string, object>(MainForm.ComboLabelText(aq), aq);
			}

			internal ValueTuple<string, object> ToFpsOption(int aq) {
				return new ValueTuple<string, object>(string.Format(global::App.Widgets.Translations.Translate("ui.fps"), aq), aq);
			}

			/// <summary>
			/// The translation key is built from the value, so 23 looks up "crf.q23".
			/// </summary>
			internal ValueTuple<string, object> ToCrfOption(int aq) {
				return new ValueTuple<string, object>(global::App.Widgets.Translations.Translate($"crf.q{aq}"), aq);
			}

			/// <summary>
			/// The default WASAPI device gets a translated label, but the value is always AltName,
			/// which MatchesDeviceName compares without regard to case.
			/// </summary>
			internal ValueTuple<string, object> ToDeviceOption(AliasPair aq) {
				return new ValueTuple<string, object>((aq.AltName == "wasapi:default") ? global::App.Widgets.Translations.Translate("mic.default") : aq.Name, aq.AltName);
			}

			internal bool IsNotReservedKey(int aq) {
				// A key in AspectButtonPresets cannot be offered as a binding.
				return !((ReadOnlySpan<int>)MainForm.AspectButtonPresets).Contains(aq);
			}

			internal string? GetPresetName(int aq) {
				// Indexes Ratios directly, so an out-of-range index throws.
				return AspectPresets.Ratios[aq].Describe();
			}

			internal void OpenOutputFolder(object? s, EventArgs aq) {
				// Opens the address returned by HomeUrl through OpenUrlOrLog.
				MainForm.OpenUrlOrLog(MainForm.HomeUrl());
			}

			internal void OpenLogsFolder(object? s, EventArgs aq) {
				try {
					// Creates the folder first so the shell has a directory to open. Any failure
					// is logged and not rethrown.
					Directory.CreateDirectory(Logger.LogDirectory);
					Process.Start(new ProcessStartInfo {
						FileName = Logger.LogDirectory,
						UseShellExecute = true
					});
				}
				catch (Exception az) {
					Logger.Error("Could not open the logs folder", az);
				}
			}

			internal void OnDiagnosticsClicked(object? s, EventArgs aq) {
				AppInfo.f();
			}

			internal bool IsValidFileNameChar(char aq) {
				// False for any character that Path.GetInvalidFileNameChars lists, for example
				// '/'.
				return !((ReadOnlySpan<char>)Path.GetInvalidFileNameChars()).Contains(aq);
			}

			internal Color GetAccentColor() {
				return global::App.Widgets.ThemeManager.AppliedTheme().GetAccent();
			}

			internal string? FormatSummary(SoundStartProblem aq) {
				return global::App.Widgets.AudioDeviceErrors.GetBadge(aq.Microphone, aq.Problem, aq.Code);
			}

			internal DateTime GetLastWriteUtc(FileInfo aq) {
				return aq.LastWriteTimeUtc;
			}

			internal bool HasPositiveValue(SoundDeviceEvent span) {
				return span.SilenceSeconds > 0.0;
			}

			internal double GetDoubleItem(ValueTuple<double, string> i) {
				return i.Item1;
			}

			internal string? FormatBulletLabel(ValueTuple<double, string> i) {
				return "• " + i.Item2;
			}

			internal double GetStartSeconds(AudioLoss gap) {
				return gap.StartSeconds;
			}

			internal string? FormatAudioGapMessage(AudioLoss gap) {
				// A failed source wraps the source label in the "failed" text. The start is
				// rounded down and the end up to whole seconds, while the length keeps its exact
				// value.
				string az = global::App.Widgets.Translations.Translate(gap.Microphone ? "msg.audioSourceMic" : "msg.audioSourceSystem");
				if (gap.SourceFailed)
					az = string.Format(global::App.Widgets.Translations.Translate("msg.audioSourceFailed"), az);
				string bc = global::App.Widgets.Translations.Translate("msg.audioGapLine");
				return string.Format(bc,
					MainForm.FormatDuration2(Math.Floor(gap.StartSeconds)),
					MainForm.FormatDuration2(Math.Ceiling(gap.StartSeconds + gap.DurationSeconds)),
					az,
					MainForm.FormatDuration(gap.DurationSeconds));
			}

			internal bool IsSecondaryScreen(Screen aq) {
				return !aq.Primary;
			}

			internal string GetSmartMessageText(int aq) {
				return global::App.Widgets.Translations.Translate($"sm.{aq}");
			}

			internal void ShowErrorBox(string aq) {
				WindowDialogs.ShowMessageBox(aq, "Fenteria", MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1);
			}

			internal bool IsKeyDown(int aq) {
				// The high bit (0x8000) of GetAsyncKeyState is set while the key is physically
				// down.
				return (NativeMethods.GetAsyncKeyState(aq) & 32768) != 0;
			}

			internal void ResetHotkeyState() {
				NativeMethods.SendWakeKey();
			}

			internal Point GetCursorPosition() {
				return Cursor.Position;
			}

			/// <summary>
			/// The buy button is added only when AppInfo.A() is true. The open button maps to
			/// OpenVideo and the buy button to BuyPro. Any other result, including the close button
			/// or a cancel, maps to Close.
			/// </summary>
			internal MainForm.FreeLimitChoice ShowFreeLimitDialog(IWin32Window aq, string az, string ba) {
				TaskDialogButton bb = new TaskDialogButton(global::App.Widgets.Translations.Translate("free.open"));
				TaskDialogButton bc = new TaskDialogButton(global::App.Widgets.Translations.Translate("free.buy"));
				TaskDialogButton bd = new TaskDialogButton(global::App.Widgets.Translations.Translate("free.close"));
				TaskDialogPage be = new TaskDialogPage {
					Caption = "Fenteria",
					Heading = az,
					Text = ba,
					Icon = TaskDialogIcon.Information,
					DefaultButton = bb,
					AllowCancel = true
				};
				be.Buttons.Add(bb);
				if (AppInfo.A())
					be.Buttons.Add(bc);
				be.Buttons.Add(bd);
				TaskDialogButton bf = WindowDialogs.ShowTaskDialog(be);
				if (bf != bb) {
					if (bf != bc)
						return MainForm.FreeLimitChoice.Close;
					return MainForm.FreeLimitChoice.BuyPro;
				}
				return MainForm.FreeLimitChoice.OpenVideo;
			}

			internal DialogResult AskYesNo(string aq, string az) {
				return WindowDialogs.ShowMessageBox(aq, az, MessageBoxButtons.YesNo, (MessageBoxIcon)QuestionIcon, MessageBoxDefaultButton.Button1);
			}

			internal DialogResult AskContinueWarning(string aq, string az) {
				return WindowDialogs.ShowMessageBox(aq, az, MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1);
			}

			/// <summary>
			/// Takes the caption first and the message text second, the reverse of AskYesNo.
			/// </summary>
			internal void ShowInfoMessage(string aq, string az) {
				WindowDialogs.ShowMessageBox(az, aq, MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1);
			}

			/// <summary>
			/// True only when the caller's custom button is chosen. OK is the default, and a cancel
			/// gives false. ba selects the Error icon over Warning.
			/// </summary>
			internal bool ConfirmWithButton(string aq, string az, bool ba, string bb) {
				TaskDialogButton bc = new TaskDialogButton(bb);
				TaskDialogPage bd = new TaskDialogPage {
					Caption = "Fenteria",
					Heading = aq,
					Text = az
				};
				bd.Icon = ((!ba) ? TaskDialogIcon.Warning : TaskDialogIcon.Error);
				bd.Buttons.Add(bc);
				bd.Buttons.Add(TaskDialogButton.OK);
				bd.DefaultButton = TaskDialogButton.OK;
				bd.AllowCancel = true;
				return WindowDialogs.ShowTaskDialog(bd) == bc;
			}

			internal void OpenUrl(string aq) {
				Process.Start(new ProcessStartInfo(aq) {
					UseShellExecute = true
				});
			}

			/// <summary>
			/// Caption first, text second. ba selects the Hand icon over Warning.
			/// </summary>
			internal void ShowMessage(string aq, string az, bool ba) {
				WindowDialogs.ShowMessageBox(az, aq, MessageBoxButtons.OK, ba ? MessageBoxIcon.Hand : MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1);
			}
		}

		[Serializable]
		private sealed class ListItemClosure {
			public MainForm owner;

			public List<int>? itemIndexes;

			public ListItemClosure() {
			}

			/// <summary>
			/// Maps a list position to the aspect index stored at that position in itemIndexes.
			/// </summary>
			internal void ApplyItem(int aq) {
				owner.SetAspectIndex(itemIndexes[aq]);
			}
		}

		[Serializable]
		private sealed class EncoderVendorClosure {
			public string? encoderVendor;

			public MainForm owner;

			public EncoderVendorClosure() {
			}

			internal void ApplyEncoderVendor() {
				owner.encoderName = encoderVendor;
				owner.RefreshEncoderLabels();
			}
		}

		[Serializable]
		private sealed class DeviceLookupClosure {
			public string? deviceName;

			public string? outputFile;

			public int widthPixels;

			public int heightPixels;

			public int frameRate;

			public int crf;

			public int inputWidth;

			public int inputHeight;

			public MainForm owner;

			public DeviceLookupClosure() {
			}

			internal bool MatchesDeviceName(AliasPair aq) {
				return string.Equals(aq.AltName, deviceName, StringComparison.OrdinalIgnoreCase);
			}
		}

		[Serializable]
		private sealed class StartRecordingClosure {
			public bool systemAudio;

			public DeviceLookupClosure? settings;

			public StartRecordingClosure() {
			}

			/// <summary>
			/// Every setting except the system-audio flag comes from the shared
			/// DeviceLookupClosure.
			/// </summary>
			internal void StartRecording() {
				settings.owner.activeRecorder.Start(settings.outputFile, settings.widthPixels, settings.heightPixels, settings.frameRate, settings.crf, settings.deviceName, 44100, 1, systemAudio, settings.inputWidth, settings.inputHeight);
			}
		}

		[Serializable]
		private sealed class DisposeClosure {
			public global::App.Widgets.ScreenCapture? ownedResource;

			public DisposeClosure() {
			}

			internal void DisposeResource() {
				ownedResource?.Dispose();
			}
		}

		[Serializable]
		private sealed class ApplyPathClosure {
			public MainForm? owner;

			public string? text;

			public ApplyPathClosure() {
			}

			internal void ApplyPath() {
				owner.ShowFreeLimitPrompt(text);
			}
		}

		[Serializable]
		private sealed class ElapsedUpdateClosure {
			public MainForm owner;

			public double elapsedSeconds;

			public ElapsedUpdateClosure() {
			}

			internal void UpdateElapsed() {
				// Only acts while saving. The first update records saveTimeOffset from saveClock.
				// Later updates keep the larger value, so progress never moves backwards: 12.5
				// followed by 12.0 stays 12.5.
				if (owner.saving) {
					if (!owner.saveProgress.HasValue)
						owner.saveTimeOffset = owner.saveClock.Elapsed;
					owner.saveProgress = Math.Max(owner.saveProgress.GetValueOrDefault(), elapsedSeconds);
				}
			}
		}

		[Serializable]
		private sealed class CameraSizeContext {
			public CaptureJob source;

			public CameraSizeContext() {
			}

			internal List<CameraSize>? GetModes() {
				return CameraSource.ListFormats(source);
			}
		}

		[Serializable]
		private sealed class CameraOpenState {
			public MainForm owner;

			public CameraSource camera;

			public int openStarted;

			public Stopwatch? openClock;

			public long openMs;

			public CameraOpenState() {
			}

			internal void ReportStatus(string aq) {
				CameraStatusClosure az = new CameraStatusClosure();
				az.opener = this;
				az.statusText = aq;
				if (!owner.IsDisposed)
					owner.BeginInvoke(az.ApplyStatus);
			}

			internal void OpenCameraOnce() {
				// Interlocked.Exchange lets only the first Drawn event through, even if events
				// arrive on several threads. That call unsubscribes the handler and queues
				// OnCameraReady once.
				if (Interlocked.Exchange(ref openStarted, 1) == 0) {
					camera.Drawn -= OpenCameraOnce;
					if (!owner.IsDisposed)
						owner.BeginInvoke(OnCameraReady);
				}
			}

			internal void OnCameraReady() {
				// Skipped if another camera has replaced this one, so a stale open does not zoom
				// or relayout the overlay.
				if (owner.activeCamera == camera) {
					Logger.Info($"Camera ready: first picture {openClock.ElapsedMilliseconds} ms after it was asked to open (opened in {openMs} ms)");
					owner.cameraFocus.SetZoomed(true, true);
					owner.RefreshOverlayLayout();
				}
			}
		}

		[Serializable]
		private sealed class ResolutionMatchClosure {
			public FrameSizeMismatchException target;

			public ResolutionMatchClosure() {
			}

			/// <summary>
			/// Needs both width and height to equal the expected format.
			/// </summary>
			internal bool MatchesTargetResolution(CameraSize aq) {
				if (aq.Width == target.GetExpectedFormat().Width)
					return aq.Height == target.GetExpectedFormat().Height;
				return false;
			}
		}

		[Serializable]
		private sealed class CameraStatusClosure {
			public string? statusText;

			public CameraOpenState opener;

			public CameraStatusClosure() {
			}

			internal void ApplyStatus() {
				opener.owner.OnCameraLost(opener.camera, statusText);
			}
		}

		[Serializable]
		private sealed class FlagMaskClosure {
			public int flagMask;

			public FlagMaskClosure() {
			}

			/// <summary>
			/// True when any bit of the item's flag is in the mask. With mask 5, flag 4 gives true
			/// and flag 2 gives false.
			/// </summary>
			internal bool HasFlag(ValueTuple<int, string> aq) {
				return (flagMask & aq.Item1) != 0;
			}
		}

		[Serializable]
		private sealed class ValueNotExcludedClosure {
			public int excludedValue;

			public ValueNotExcludedClosure() {
			}

			internal bool IsNotExcluded(int aq) {
				return aq != excludedValue;
			}
		}

		[Serializable]
		private sealed class CameraModifierClosure {
			public int cameraModifier;

			public MainForm owner;

			public CameraModifierClosure() {
			}

			internal bool IsNotCameraModifier(int aq) {
				return aq != cameraModifier;
			}
		}

		[Serializable]
		private sealed class ZoomModifierClosure {
			public int zoomKeyCode;

			public CameraModifierClosure? modifierState;

			public ZoomModifierClosure() {
			}

			/// <summary>
			/// Converts the stored flag with ModifierFlagToVk and writes both settings before
			/// ResetModifierBindings, so the bindings are rebuilt from the new values.
			/// </summary>
			internal void ApplyZoomModifier() {
				modifierState.owner.recorderSettings.ZoomModifierVk = MainForm.ModifierFlagToVk(zoomKeyCode);
				modifierState.owner.recorderSettings.CameraModifier = modifierState.cameraModifier;
				modifierState.owner.ResetModifierBindings();
			}
		}

		[Serializable]
		private sealed class ZoomKeyExclusionClosure {
			public int excludedKey;

			public MainForm owner;

			public int zoomModifierVk;

			public ZoomKeyExclusionClosure() {
			}

			internal bool IsNotExcludedKey(int aq) {
				return aq != excludedKey;
			}
		}

		[Serializable]
		private sealed class CameraModifierApplyClosure {
			public int cameraModifierVk;

			public ZoomKeyExclusionClosure? exclusionState;

			public CameraModifierApplyClosure() {
			}

			/// <summary>
			/// Writes the zoom VK and the camera modifier as given, with no flag conversion, then
			/// rebuilds the bindings.
			/// </summary>
			internal void ApplyCameraModifier() {
				exclusionState.owner.recorderSettings.ZoomModifierVk = exclusionState.zoomModifierVk;
				exclusionState.owner.recorderSettings.CameraModifier = cameraModifierVk;
				exclusionState.owner.ResetModifierBindings();
			}
		}
	}
}
