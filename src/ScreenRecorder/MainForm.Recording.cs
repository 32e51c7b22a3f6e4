/*
 * Runs the main window's recording lifecycle: starting a capture, pausing and resuming it,
 * stopping it, reacting to a lost camera, closing the window, and reading camera sizes in the
 * background. Starting checks the output path, microphone and free disk space, starts the encoder
 * on a worker thread, then starts a ScreenCapture feeding frames, then checks after 500 ms that
 * the encoder is still running. The shared finalizing flag makes starts, pause/resume and stop
 * clicks ignore each other while one is running; the start and pause handlers clear it in finally
 * blocks and then refresh the layout. A close request during recording or finalizing is cancelled
 * and retried once recording stops or the save ends.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using App.Widgets;

namespace ScreenRecorder {

	public sealed partial class MainForm: Form {

		/// <summary>
		/// Returns early while busy or while a camera is open, and for a camera whose id is already
		/// in cameraSizes. Otherwise the modes are read on a worker thread.
		/// </summary>
		private async void ReadCameraSizesAsync() {
			var context=new CameraSizeContext();
			if(IsBusy() || activeCamera!=null) return;
			context.source=PreferredCamera;
			if(context.source==null || cameraSizes.ContainsKey(context.source.Id)) return;
			// An empty list is stored before the await, so a second call for the same camera stops
			// at the ContainsKey check instead of starting another read.
			cameraSizes[context.source.Id]=new List<CameraSize>();
			Stopwatch stopwatch=Stopwatch.StartNew();
			List<CameraSize> sizes=await Task.Run(() => context.GetModes());
			Logger.Info($"Camera sizes read without starting it: {context.source.Name}, {sizes.Count} sizes in {stopwatch.ElapsedMilliseconds} ms");
			// The form may have closed during the read; if so, the empty placeholder stays in
			// place.
			if(IsDisposed) return;
			cameraSizes[context.source.Id]=sizes;
			// The candidates are refreshed only if the preferred camera did not change while the
			// modes were read.
			if(PreferredCamera==context.source) RefreshCameraCandidates();
		}

		/// <summary>
		/// Events from a session that is no longer activeCamera are ignored. The elapsed time is
		/// taken before the delay, so it records when the loss happened.
		/// </summary>
		private async void OnCameraLost(CameraSource session,string reason) {
			if(activeCamera!=session) return;
			double lostSeconds=IsBusy()?ElapsedRecordingTime().TotalSeconds:0d;
			Logger.Info("Camera lost "+(IsBusy()?"during the recording":"")+": "+reason);
			cameraFocus.SetZoomed(false,true);
			// After the 0.35 s wait, the overlay is hidden only if the same session is still
			// active.
			await Task.Delay(TimeSpan.FromSeconds(0.35));
			if(activeCamera==session) HideOverlay();
			cameraSwitch.SetChecked(false);
			RefreshCameraList();
			// During a recording, the loss and its time are kept in pendingCameraLoss; when idle,
			// the loss goes straight to the action log.
			if(IsBusy()) {
				pendingCameraLoss=(lostSeconds,App.Widgets.Translations.Translate(reason));
			} else {
				LogAction(string.Format(App.Widgets.Translations.Translate("cam.lostBody"),App.Widgets.Translations.Translate(reason)));
			}
		}

		protected override async void OnFormClosing(FormClosingEventArgs e) {
			// Unless closeAllowed is set, closing is cancelled while recording or finalizing, and
			// the branches below decide when to retry.
			if(!closeAllowed && (IsRecordingMode || finalizing)) {
				e.Cancel=true;
				base.OnFormClosing(e);
				if(saving) {
					// Further close requests after the user has agreed to wait for the save do
					// nothing.
					if(closeAfterSave) return;
					if(InfoDialog(App.Widgets.Translations.Translate("save.closeBody"),App.Widgets.Translations.Translate("save.closeTitle"))==DialogResult.Yes) {
						closeAfterSave=true;
						Logger.Info("Close requested while saving: the window closes after the save");
						// Mono drops a Close made while this dialog was up (a disabled form), so a save
						// that ended meanwhile closes the window now.
						if(!saving) BeginInvoke(new Action(Close));
						return;
					}
					Logger.Error("Closed while the video was still being saved; it may be incomplete",null);
					// When the user declines to wait, closeAllowed lets the posted Close reach the
					// cleanup branch even though saving continues.
					closeAllowed=true;
					BeginInvoke(new Action(Close));
					return;
				}
				// While finalizing without a save, the close is cancelled with no retry.
				if(finalizing) return;
				// Recording is stopped first; closeAllowed is then set so the next Close goes
				// through cleanup.
				await StopRecordingAsync();
				closeAllowed=true;
				Close();
				return;
			}
			// Cleanup branch: settings are saved, and timers, hooks and overlays are disposed.
			HotkeyRegistrar?.Unregister();
			SaveSettings2();
			mouseHook?.Dispose();
			uiRefreshTimer.Dispose();
			blinkTimer.Dispose();
			meterTimer.Dispose();
			saveProgressTimer.Dispose();
			savedPanelTimer.Dispose();
			levelMeterLeft?.Dispose();
			levelMeterRight?.Dispose();
			Overlay?.Dispose();
			HideOverlay();
			overlayTimer.Dispose();
			overlay?.Dispose();
			watchTimer.Dispose();
			countdownPanel.Dispose();
			noticePanel.Dispose();
			// Unsubscribing keeps theme changes from calling ApplyTheme on the closed form.
			ThemeManager.ThemeChanged -= ApplyTheme;
			base.OnFormClosing(e);
		}

		private async void OnSecondaryButtonClicked(object sender,EventArgs e) {
			// Acts only while recording, with both capture and recorder present, and not during
			// another transition.
			if(!IsRecordingMode || finalizing || screenCapture==null || activeRecorder==null) return;
			finalizing=true;
			ApplyRecordingLayout();
			try {
				try {
					// isIdle true means paused, so the click resumes; otherwise it pauses.
					if(isIdle) {
						await Task.Run(activeRecorder.RestartSegmentIfIdle);
						// The pause length is added to pausedTotal; pausing at 10:00:00 and
						// resuming at 10:00:30 adds 30 s.
						pausedTotal+=DateTime.UtcNow-pauseStartedUtc;
						isIdle=false;
						screenCapture.SetPaused(false);
						SetRecordingActive(false);
						Logger.Info($"Recording resumed (segment #{activeRecorder.GetSegmentCount()})");
					} else {
						pauseStartedUtc=DateTime.UtcNow;
						isIdle=true;
						SetRecordingActive(true);
						activeRecorder.MarkFirstFrameTime();
						// Capture is paused before StopSegment runs on a worker thread to finalize
						// the current segment.
						screenCapture.SetPaused(true);
						await Task.Run(activeRecorder.StopSegment);
						Logger.Info("Recording paused — segment finalized (audio stopped too)");
					}
				} catch(Exception ex) {
					Logger.Error("Recording pause/resume failed",ex);
					await StopRecordingAsync();
				}
			} finally {
				finalizing=false;
				ApplyRecordingLayout();
			}
		}

		private async void OnPrimaryButtonClicked(object sender,EventArgs e) {
			var lookup=new DeviceLookupClosure();
			lookup.owner=this;
			// While recording, the button stops; otherwise it starts a new recording.
			if(finalizing) return;
			if(IsRecordingMode) {
				await StopRecordingAsync();
				return;
			}
			lookup.outputFile=BuildOutputPath();
			if(string.IsNullOrEmpty(lookup.outputFile)) {
				WindowDialogs.ShowMessageBox(App.Widgets.Translations.Translate("msg.filePath"),App.Widgets.Translations.Translate("msg.errorTitle"),MessageBoxButtons.OK,MessageBoxIcon.Error,MessageBoxDefaultButton.Button1);
				return;
			}
			savedPanelTimer.Stop();
			savedPanel.Visible=false;
			// A previous recorder is disposed before the new one replaces it.
			activeRecorder?.Dispose();
			var recorder=new ScreenRecorder2();
			// Slider percentages become fractions, so 75 becomes 0.75f.
			recorder.SetSystemVolume(systemVolume.PercentControl.Value/100f);
			recorder.SetMicrophoneVolume(microphoneVolume.PercentControl.Value/100f);
			activeRecorder=recorder;
			lookup.frameRate=ReadFpsSetting();
			lookup.crf=ReadCrfSetting();
			lookup.deviceName=ReadMicrophoneName();
			CropSettings aspect=CurrentAspect;
			// A fixed aspect ratio is applied to the viewport before its bounds are read as the
			// capture region.
			if(aspect!=null && !aspect.IsFree()) viewport.SetAspectRatio(aspect.GetWidth(),aspect.GetHeight());
			lock(zoomLock) {
				zoomActive=false;
			}
			if(!IsFollowOff()) viewport.MoveCenterTo(CursorPosition());
			OnFrameAvailable();
			Rectangle region=viewport.GetBounds();
			// Checked only when a microphone is selected and devices are listed. Answering No
			// cancels the start; Yes records without the microphone.
			if(lookup.deviceName!=null && microphoneDevices.Count>0 && !microphoneDevices.Any(lookup.MatchesDeviceName)) {
				if(WindowDialogs.ShowMessageBox(string.Format(App.Widgets.Translations.Translate("msg.micBody"),lookup.deviceName),App.Widgets.Translations.Translate("msg.micTitle"),MessageBoxButtons.YesNo,MessageBoxIcon.Warning,MessageBoxDefaultButton.Button1)!=DialogResult.Yes) {
					statusKey="status.stopped";
					UpdateStatusText();
					return;
				}
				Logger.Info("Mic '"+lookup.deviceName+"' unavailable; recording without microphone");
				lookup.deviceName=null;
				microphoneSwitch.Checked=false;
			}
			// Missing quality or ratio choices fall back to Qualities[2] and Ratios[0].
			QualityOption quality=CurrentQuality ?? AspectPresets.Qualities[2];
			(int width,int height)=AspectPresets.ComputeOutputSize(aspect ?? AspectPresets.Ratios[0],quality,region.Size);
			lookup.widthPixels=width;
			lookup.heightPixels=height;
			(int inputWidth,int inputHeight)=PairFactory.MakePair(lookup.widthPixels,lookup.heightPixels);
			lookup.inputWidth=inputWidth;
			lookup.inputHeight=inputHeight;
			diskRates=DiskSpaceHelper.Estimate(lookup.widthPixels,lookup.heightPixels,lookup.frameRate,lookup.deviceName!=null,systemSoundSwitch.Checked);
			recordingDrive=Path.GetDirectoryName(Path.GetFullPath(lookup.outputFile));
			// Checks the temp directory and the output directory, falling back to the output path
			// itself when it has no directory. An Error level blocks the start.
			DiskInfo diskInfo=DiskSpaceHelper.CheckDrives(AppPaths.TempDirectory,recordingDrive ?? lookup.outputFile,diskRates,(0L,0L),true).FirstOrDefault();
			if(diskInfo!=null && diskInfo.GetLevel()==LogLevel.Error) {
				// The logged need is a 200 MB reserve (209715200 bytes) plus 60 s of output; at 5
				// MB/s that is 200 + 300 = 500 MB.
				Logger.Info($"Recording not started: drive {diskInfo.GetDrive()} has {diskInfo.GetFreeBytes()/1048576L:N0} MB free, "+$"a minute of recording needs about {(209715200L+diskInfo.GetBytesPerSecond()*60L)/1048576L:N0} MB with the reserve");
				NotifyAction(App.Widgets.Translations.Translate("disk.startTitle"),StartDiskMessage(diskInfo,AppPaths.TempDirectory,recordingDrive ?? lookup.outputFile));
				return;
			}
			try {
				try {
					var start=new StartRecordingClosure();
					start.settings=lookup;
					// Set inside the try, so the finally clears it even after the return on a
					// directory failure.
					finalizing=true;
					BeginCameraPick();
					ApplyRecordingLayout();
					Logger.Info($"Starting recording: path={start.settings.outputFile}, region={region}, fps={start.settings.frameRate}, crf={start.settings.crf}, mic={start.settings.deviceName ?? "none"}");
					string directory=Path.GetDirectoryName(start.settings.outputFile);
					if(directory!=null && !Directory.Exists(directory)) {
						try {
							Directory.CreateDirectory(directory);
						} catch(Exception ex) {
							Logger.Error("Could not create output directory '"+directory+"'",ex);
							WindowDialogs.ShowMessageBox(string.Format(App.Widgets.Translations.Translate("msg.createDir"),ex.Message),App.Widgets.Translations.Translate("msg.errorTitle"),MessageBoxButtons.OK,MessageBoxIcon.Error,MessageBoxDefaultButton.Button1);
							return;
						}
					}
					activeRecorder.AddErrorListener(ReportFfmpegError);
					start.systemAudio=systemSoundSwitch.Checked;
					Logger.Info($"Capture pipeline: input={start.settings.inputWidth}x{start.settings.inputHeight}, output={start.settings.widthPixels}x{start.settings.heightPixels}, systemAudio={start.systemAudio}");
					levelMeterRight?.SetEnabled(false);
					// The encoder starts on a worker thread before the screen capture that feeds
					// it frames.
					await Task.Run(start.StartRecording);
					Logger.Info("ffmpeg process started");
					recordingStartedUtc=DateTime.UtcNow;
					pausedTotal=TimeSpan.Zero;
					isIdle=false;
					warnedNotRunning=false;
					screenCapture?.Dispose();
					var capture=new ScreenCapture(region,start.settings.frameRate,start.settings.inputWidth,start.settings.inputHeight);
					capture.SetCaptureCursor(cursorSwitch.Checked);
					screenCapture=capture;
					screenCapture.AddFrameCaptured(OnFrameArrived);
					screenCapture.Start();
					recordingStartedUtc=DateTime.UtcNow;
					// If ffmpeg has exited within 500 ms, its error is thrown to the catch below,
					// which stops the recording and shows the message.
					await Task.Delay(500);
					if(activeRecorder!=null && !activeRecorder.IsEncoderRunning()) {
						string error=activeRecorder.GetErrorMessage() ?? "Unknown error (ffmpeg exited immediately)";
						Logger.Error("ffmpeg exited during startup: "+error,null);
						throw new InvalidOperationException("FFmpeg process exited immediately:\n"+error);
					}
					Logger.Info($"Recorder ready: running={activeRecorder?.IsEncoderRunning()}, frames={activeRecorder?.GetFramesWritten()}");
					Overlay.SetExcludeFromCapture(excludeSwitch.Checked);
					Overlay.SetThickness(frameThicknessBox.Value);
					Overlay.ShowOverlay();
					Overlay.UpdateRegion(region);
					RefreshOverlayLayout();
					viewport.ResetState();
					lock(syncRoot) {
						accumulatedWheelDelta=0;
					}
					frameClock.Restart();
					uiRefreshTimer.Start();
					mouseHook?.Start();
					limitTimer.Start();
					freeLimitStopped=false;
					freeLimitReached=AppInfo.IsUnlimited();
					watchTimer.Start();
					IsRecordingMode=true;
					statusKey="ui.stRecording";
					BuildAudioGapNotes(activeRecorder.AudioFailures);
					fullDrive=null;
					lowDiskWarned=false;
					clickStopwatch.Restart();
					// A Warning level lets the recording start and then reports the low disk.
					if(diskInfo!=null && diskInfo.GetLevel()==LogLevel.Warning) HandleLowDisk(diskInfo);
				} catch(Exception ex) {
					Logger.Error("Recording start failed",ex);
					await StopRecordingAsync();
					WindowDialogs.ShowMessageBox(string.Format(App.Widgets.Translations.Translate("msg.startFailed"),ex.Message),App.Widgets.Translations.Translate("msg.errorTitle"),MessageBoxButtons.OK,MessageBoxIcon.Error,MessageBoxDefaultButton.Button1);
				}
			} finally {
				finalizing=false;
				ApplyRecordingLayout();
			}
		}

		private async void OnTertiaryButtonClicked(object sender,EventArgs e) {
			// Ignored while a start, pause or resume is running.
			if(!finalizing) await StopRecordingAsync();
		}

		/// <summary>
		/// Requests a license renewal link and opens it. A missing device id or license key shows
		/// the unreachable banner without a request.
		/// </summary>
		private async void HotkeyListener() {
			string deviceId=AppInfo.GetDeviceId();
			string licenseKey=SettingsReader.GetLicenseKey();
			if(deviceId==null || licenseKey==null) {
				ShowBanner(LicenseErrorText("unreachable"),true);
				return;
			}
			activateButton.Enabled=false;
			ServerResponse response;
			// The button is disabled during the request and re-enabled in the finally, even if the
			// call throws.
			try {
				// Sends "en" for English and "ru" for any other language.
				response=await ActivationApi.RenewLinkAsync(deviceId,licenseKey,App.Widgets.Translations.CurrentLanguage==ScaleMode.English?"en":"ru");
			} finally {
				activateButton.Enabled=true;
			}
			// A failed response shows its error as a banner and opens nothing.
			if(!response.GetOk()) {
				ShowBanner(LicenseErrorText(response.GetError()),true);
				return;
			}
			OpenUrlOrLog(response.GetUrl());
		}
	}

}
