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

		private async void ShowOverlayAsync() {
			var context=new CameraSizeContext();
			if(IsBusy() || Controller!=null) return;
			context.source=PreferredCamera;
			if(context.source==null || hotkeyHandlers.ContainsKey(context.source.Id)) return;
			hotkeyHandlers[context.source.Id]=new List<CameraSize>();
			Stopwatch stopwatch=Stopwatch.StartNew();
			// The mode list is read on a worker thread; the empty placeholder written above stops
			// a second concurrent read for the same camera while this one runs.
			List<CameraSize> sizes=await Task.Run(() => context.GetModes());
			Logger.Info($"Camera sizes read without starting it: {context.source.Name}, {sizes.Count} sizes in {stopwatch.ElapsedMilliseconds} ms");
			// The form may have closed during the await; touching state after disposal would fail.
			if(IsDisposed) return;
			hotkeyHandlers[context.source.Id]=sizes;
			// Candidates are refreshed only if the user has not switched cameras during the read,
			// so a stale list never replaces the current one.
			if(PreferredCamera==context.source) RefreshCameraCandidates();
		}

		private async void SaveClipAsync(CameraSource session,string reason) {
			if(Controller!=session) return;
			// Captured before stopping, because after the stop the elapsed time may no longer
			// reflect the lost recording.
			double lostSeconds=IsBusy()?ElapsedRecordingTime().TotalSeconds:0d;
			Logger.Info("Camera lost "+(IsBusy()?"during the recording":"")+": "+reason);
			Recorder.SetZoomed(false,true);
			// Short pause so the stop settles before the overlay and camera list are touched.
			await Task.Delay(TimeSpan.FromSeconds(0.35));
			// Re-checked because another session may have taken over during the delay.
			if(Controller==session) HideOverlay();
			cameraSwitch.SetChecked(false);
			RefreshCameraList();
			if(IsBusy()) {
				// While busy, the notice is deferred and carries the recorded seconds; otherwise
				// it is shown at once.
				pendingSaveProgress=(lostSeconds,App.Widgets.Translations.Translate(reason));
			} else {
				LogAction(string.Format(App.Widgets.Translations.Translate("cam.lostBody"),App.Widgets.Translations.Translate(reason)));
			}
		}

		protected override async void OnFormClosing(FormClosingEventArgs e) {
			// Closing is refused while recording or while a start, pause or stop is in progress,
			// until stopRequested is set.
			if(!stopRequested && (IsRecordingMode || finalizing)) {
				e.Cancel=true;
				base.OnFormClosing(e);
				if(saving) {
					// A second close request after the user already chose to wait is ignored
					// silently.
					if(savePending) return;
					if(InfoDialog(App.Widgets.Translations.Translate("save.closeBody"),App.Widgets.Translations.Translate("save.closeTitle"))==DialogResult.Yes) {
						savePending=true;
						Logger.Info("Close requested while saving: the window closes after the save");
						// Mono drops a Close made while this dialog was up (a disabled form), so a save
						// that ended meanwhile closes the window now.
						if(!saving) BeginInvoke(new Action(Close));
						return;
					}
					Logger.Error("Closed while the video was still being saved; it may be incomplete",null);
					stopRequested=true;
					// Close is posted rather than called directly so it runs after this handler
					// returns and the cancelled close is unwound.
					BeginInvoke(new Action(Close));
					return;
				}
				// A transition already in progress will finish on its own; stopping here would
				// overlap it.
				if(finalizing) return;
				// Stops the recording first, then closes again with stopRequested set so the
				// cleanup branch runs.
				await AudioCapability();
				stopRequested=true;
				Close();
				return;
			}
			HotkeyRegistrar?.Unregister();
			SaveSettings2();
			mouseHook?.Dispose();
			uiRefreshTimer.Dispose();
			cursorTimer.Dispose();
			dimTimer.Dispose();
			saveProgressTimer.Dispose();
			licenseTimer.Dispose();
			levelMeterLeft?.Dispose();
			levelMeterRight?.Dispose();
			Overlay?.Dispose();
			// Called after Overlay is disposed and before overlayTimer is, so the timer cannot
			// re-show it in between.
			HideOverlay();
			overlayTimer.Dispose();
			overlay?.Dispose();
			clickTimer.Dispose();
			countdownPanel.Dispose();
			noticePanel.Dispose();
			ThemeManager.ThemeChanged -= ApplyTheme;
			base.OnFormClosing(e);
		}

		private async void OnSecondaryButtonClicked(object sender,EventArgs e) {
			if(!IsRecordingMode || finalizing || frameRateMeter==null || OverlayEffect==null) return;
			// Guards against re-entry: a second click during the awaits below returns early.
			finalizing=true;
			ApplyRecordingLayout();
			try {
				try {
					if(isIdle) {
						await Task.Run(OverlayEffect.RestartSegmentIfIdle);
						// Pause time is excluded from the elapsed recording time; only the span
						// since pauseStartedUtc is added.
						pausedTotal+=DateTime.UtcNow-pauseStartedUtc;
						isIdle=false;
						frameRateMeter.SetPaused(false);
						SetRecordingActive(false);
						Logger.Info($"Recording resumed (segment #{OverlayEffect.GetSegmentCount()})");
					} else {
						pauseStartedUtc=DateTime.UtcNow;
						isIdle=true;
						SetRecordingActive(true);
						// Frames are stopped before the segment is finalized so no frame arrives
						// after its end.
						OverlayEffect.MarkFirstFrameTime();
						frameRateMeter.SetPaused(true);
						await Task.Run(OverlayEffect.StopSegment);
						Logger.Info("Recording paused — segment finalized (audio stopped too)");
					}
				} catch(Exception ex) {
					Logger.Error("Recording pause/resume failed",ex);
					// A failed pause or resume stops the whole recording rather than leaving it
					// half-paused.
					await AudioCapability();
				}
			} finally {
				finalizing=false;
				ApplyRecordingLayout();
			}
		}

		private async void OnPrimaryButtonClicked(object sender,EventArgs e) {
			var lookup=new DeviceLookupClosure();
			lookup.owner=this;
			if(finalizing) return;
			if(IsRecordingMode) {
				// The record button doubles as stop while recording.
				await AudioCapability();
				return;
			}
			lookup.outputFile=BuildOutputPath();
			if(string.IsNullOrEmpty(lookup.outputFile)) {
				WindowDialogs.ShowMessageBox(App.Widgets.Translations.Translate("msg.filePath"),App.Widgets.Translations.Translate("msg.errorTitle"),MessageBoxButtons.OK,MessageBoxIcon.Error,MessageBoxDefaultButton.Button1);
				return;
			}
			licenseTimer.Stop();
			savedPanel.Visible=false;
			// Any previous recorder is released before a fresh one is built with the current
			// slider volumes.
			OverlayEffect?.Dispose();
			var recorder=new ScreenRecorder2();
			recorder.SetSystemVolume(systemVolume.PercentControl.Value/100f);
			recorder.SetMicrophoneVolume(microphoneVolume.PercentControl.Value/100f);
			OverlayEffect=recorder;
			lookup.frameRate=ReadFpsSetting();
			lookup.bitRate=ReadCrfSetting();
			lookup.deviceName=ReadMicrophoneName();
			CropSettings aspect=CurrentAspect;
			if(aspect!=null && !aspect.IsFree()) ZoomSettingsStore.SetAspectRatio(aspect.GetWidth(),aspect.GetHeight());
			lock(zoomLock) {
				zoomActive=false;
			}
			if(!IsFollowOff()) ZoomSettingsStore.MoveCenterTo(CursorPosition());
			OnFrameAvailable();
			Rectangle region=ZoomSettingsStore.GetBounds();
			// Only warns when devices were enumerated; an empty list cannot tell whether the mic
			// is really missing.
			if(lookup.deviceName!=null && microphoneDevices.Count>0 && !microphoneDevices.Any(lookup.MatchesDeviceName)) {
				if(WindowDialogs.ShowMessageBox(string.Format(App.Widgets.Translations.Translate("msg.micBody"),lookup.deviceName),App.Widgets.Translations.Translate("msg.micTitle"),MessageBoxButtons.YesNo,MessageBoxIcon.Warning,MessageBoxDefaultButton.Button1)!=DialogResult.Yes) {
					statusKey="status.stopped";
					UpdateStatusText();
					return;
				}
				Logger.Info("Mic '"+lookup.deviceName+"' unavailable; recording without microphone");
				// A null device name means the recording runs without a microphone from here on.
				lookup.deviceName=null;
				microphoneSwitch.Checked=false;
			}
			// Falls back to the third quality preset and the first aspect when none is selected.
			QualityOption quality=CurrentQuality ?? AspectPresets.Qualities[2];
			(int width,int height)=AspectPresets.ComputeOutputSize(aspect ?? AspectPresets.Ratios[0],quality,region.Size);
			lookup.widthPixels=width;
			lookup.heightPixels=height;
			(int left,int top)=PairFactory.MakePair(lookup.widthPixels,lookup.heightPixels);
			lookup.cropLeft=left;
			lookup.cropTop=top;
			diskRequirement=DiskSpaceHelper.Estimate(lookup.widthPixels,lookup.heightPixels,lookup.frameRate,lookup.deviceName!=null,systemSoundSwitch.Checked);
			recordingDrive=Path.GetDirectoryName(Path.GetFullPath(lookup.outputFile));
			DiskInfo diskInfo=DiskSpaceHelper.CheckDrives(AppPaths.TempDirectory,recordingDrive ?? lookup.outputFile,diskRequirement,(0L,0L),true).FirstOrDefault();
			if(diskInfo!=null && diskInfo.GetLevel()==LogLevel.Error) {
				// 209715200 bytes is a 200 MB reserve; for example, at 1 MB/s one minute needs
				// (200+60) = 260 MB.
				Logger.Info($"Recording not started: drive {diskInfo.GetDrive()} has {diskInfo.GetFreeBytes()/1048576L:N0} MB free, "+$"a minute of recording needs about {(209715200L+diskInfo.GetBytesPerSecond()*60L)/1048576L:N0} MB with the reserve");
				NotifyAction(App.Widgets.Translations.Translate("disk.startTitle"),StartDiskMessage(diskInfo,AppPaths.TempDirectory,recordingDrive ?? lookup.outputFile));
				return;
			}
			try {
				try {
					var start=new StartRecordingClosure();
					start.settings=lookup;
					// Set before the first await so clicks and closing are held off until the
					// finally block.
					finalizing=true;
					BeginCameraPick();
					ApplyRecordingLayout();
					Logger.Info($"Starting recording: path={start.settings.outputFile}, region={region}, fps={start.settings.frameRate}, crf={start.settings.bitRate}, mic={start.settings.deviceName ?? "none"}");
					string directory=Path.GetDirectoryName(start.settings.outputFile);
					if(directory!=null && !Directory.Exists(directory)) {
						try {
							Directory.CreateDirectory(directory);
						} catch(Exception ex) {
							Logger.Error("Could not create output directory '"+directory+"'",ex);
							WindowDialogs.ShowMessageBox(string.Format(App.Widgets.Translations.Translate("msg.createDir"),ex.Message),App.Widgets.Translations.Translate("msg.errorTitle"),MessageBoxButtons.OK,MessageBoxIcon.Error,MessageBoxDefaultButton.Button1);
							// Returns inside the try, so the finally still clears finalizing.
							return;
						}
					}
					OverlayEffect.AddErrorListener(ReportFfmpegError);
					start.captureCursor=systemSoundSwitch.Checked;
					Logger.Info($"Capture pipeline: input={start.settings.cropLeft}x{start.settings.cropTop}, output={start.settings.widthPixels}x{start.settings.heightPixels}, systemAudio={start.captureCursor}");
					levelMeterRight?.SetEnabled(false);
					await Task.Run(start.StartRecording);
					Logger.Info("ffmpeg process started");
					recordingStartedUtc=DateTime.UtcNow;
					pausedTotal=TimeSpan.Zero;
					isIdle=false;
					warnedNotRunning=false;
					frameRateMeter?.Dispose();
					var capture=new ScreenCapture(region,start.settings.frameRate,start.settings.cropLeft,start.settings.cropTop);
					capture.SetCaptureCursor(cursorSwitch.Checked);
					frameRateMeter=capture;
					frameRateMeter.AddFrameCaptured(OnFrameArrived);
					frameRateMeter.Start();
					// Reset again so elapsed time starts when capture starts, not when the encoder
					// was launched.
					recordingStartedUtc=DateTime.UtcNow;
					// Gives the encoder half a second to fail fast; a process that has already
					// exited is reported as a start failure.
					await Task.Delay(500);
					if(OverlayEffect!=null && !OverlayEffect.IsEncoderRunning()) {
						string error=OverlayEffect.GetErrorMessage() ?? "Unknown error (ffmpeg exited immediately)";
						Logger.Error("ffmpeg exited during startup: "+error,null);
						throw new InvalidOperationException("FFmpeg process exited immediately:\n"+error);
					}
					Logger.Info($"Recorder ready: running={OverlayEffect?.IsEncoderRunning()}, frames={OverlayEffect?.GetFramesWritten()}");
					Overlay.SetExcludeFromCapture(excludeSwitch.Checked);
					Overlay.SetThickness(frameThicknessBox.Value);
					Overlay.ShowOverlay();
					Overlay.UpdateRegion(region);
					RefreshOverlayLayout();
					ZoomSettingsStore.ResetState();
					lock(syncRoot) {
						accumulatedWheelDelta=0;
					}
					frameClock.Restart();
					uiRefreshTimer.Start();
					mouseHook?.Start();
					limitTimer.Start();
					freeLimitStopped=false;
					freeLimitReached=AppInfo.IsUnlimited();
					clickTimer.Start();
					IsRecordingMode=true;
					statusKey="ui.stRecording";
					BuildAudioGapNotes(OverlayEffect.AudioFailures);
					fullDrive=null;
					lowDiskWarned=false;
					clickStopwatch.Restart();
					// Errors stopped the start earlier; warnings still let it run but are reported
					// once recording is live.
					if(diskInfo!=null && diskInfo.GetLevel()==LogLevel.Warning) HandleLowDisk(diskInfo);
				} catch(Exception ex) {
					Logger.Error("Recording start failed",ex);
					await AudioCapability();
					WindowDialogs.ShowMessageBox(string.Format(App.Widgets.Translations.Translate("msg.startFailed"),ex.Message),App.Widgets.Translations.Translate("msg.errorTitle"),MessageBoxButtons.OK,MessageBoxIcon.Error,MessageBoxDefaultButton.Button1);
				}
			} finally {
				finalizing=false;
				ApplyRecordingLayout();
			}
		}

		private async void OnTertiaryButtonClicked(object sender,EventArgs e) {
			if(!finalizing) await AudioCapability();
		}

		private async void HotkeyListener() {
			string deviceId=AppInfo.GetDeviceId();
			string licenseKey=SettingsReader.GetLicenseKey();
			if(deviceId==null || licenseKey==null) {
				ShowBanner(LicenseErrorText("unreachable"),true);
				return;
			}
			activateButton.Enabled=false;
			ServerResponse response;
			try {
				response=await ActivationApi.RenewLinkAsync(deviceId,licenseKey,App.Widgets.Translations.CurrentLanguage==Language.English?"en":"ru");
			} finally {
				activateButton.Enabled=true;
			}
			if(!response.GetOk()) {
				ShowBanner(LicenseErrorText(response.GetError()),true);
				return;
			}
			MessageDialog(response.GetUrl());
		}
	}

}
