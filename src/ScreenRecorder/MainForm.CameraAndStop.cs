/*
 * Opens the overlay camera and tears down a recording, both as async methods on the form that push
 * blocking device work to the thread pool. PickCameraAsync starts the preferred device off-thread.
 * On failure it drops a rejected size, unchecks the camera switch and reports the error; on
 * success it installs the device as activeCamera and hooks its frame and loss events.
 * StopRecordingAsync stops timers and the mouse hook, disposes the screen capture, cancels any
 * camera pick and stops the recorder. A finally block then restores idle state, picks a status
 * from the output file and recorder error, and either closes the form or shows the outcome.
 */
using ScreenRecorder;
using App.Widgets;
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ScreenRecorder;

public sealed partial class MainForm : Form
    {
        internal enum FreeLimitChoice { OpenVideo, BuyPro, Close }
        async void PickCameraAsync()
        {
            var open = new CameraOpenState { owner = this };
            // cameraOpening stays true until the start fails or succeeds, so a call made while a
            // start is pending returns at once.
            if (activeCamera != null || cameraOpening) return;
            var w = PreferredCamera; if (w == null) { UpdateCameraControls(); return; }
            cameraOpening = true;
            open.openClock = Stopwatch.StartNew();
            cameraFocus.SetZoomed(false, false);
            var prev = cameraSizeBox.GetSelectedValue() as CameraSize?;
            // The requested height is half the capture height rounded up, capped at 1080: a
            // 1440-pixel capture asks for 720, and a 2600-pixel capture would ask for 1300 and so
            // gets 1080.
            open.camera = DeviceOpenerOverride?.Invoke(w) ?? new CameraSource(w, prev, Math.Min(1080, (int)Math.Ceiling(ComputeCaptureHeight() * 0.5f)));
            try { await Task.Run(open.camera.Start); }
            catch (Exception e)
            {
                var match = new ResolutionMatchClosure();
                cameraOpening = false; open.camera.Dispose();
                match.target = e as FrameSizeMismatchException;
                // A FrameSizeMismatchException failure removes that size from the camera's saved mode list
                // and resets the selection to the first entry, so the same mode is not tried
                // again.
                if (match.target != null) { if (cameraSizes.TryGetValue(w.Id, out var rm)) rm.RemoveAll(match.MatchesTargetResolution); Logger.Info($"Camera size {match.target.GetExpectedFormat()} removed from the list: {e.Message}"); RefreshCameraCandidates(); cameraSizeBox.SelectedIndex = 0; SaveSettings2(); }
                var s = e is FrameSizeMismatchException ja ? string.Format(Translations.Translate("cam.modeUnsupported"), ja.GetExpectedFormat()) : Translations.Translate(MediaFoundationCamera.DescribeCameraError(e));
                Logger.Error($"Camera could not start: {w.Name}: {s}", e);
                cameraFocus.SetZoomed(true, false); cameraSwitch.SetChecked(false); SaveSettings2();
                // While the camera is still requested, the message is kept in cameraStartWarning;
                // otherwise it goes straight to the action log.
                if (cameraRequested) cameraStartWarning = string.Format(Translations.Translate("cam.startFailed"), w.Name, s); else LogAction(string.Format(Translations.Translate("cam.startFailed"), w.Name, s));
                return;
            }
            cameraOpening = false; open.openMs = open.openClock.ElapsedMilliseconds;
            // The switch may have been turned off, the form disposed or the request withdrawn
            // during the await; the started camera is then released instead of installed.
            if (!cameraSwitch.Checked || IsDisposed || !cameraRequested) { open.camera.Dispose(); cameraFocus.SetZoomed(true, false); return; }
            // The device's own format list is stored only when no sizes are saved for it, so a
            // list pruned by earlier failures is kept.
            if (!(cameraSizes.TryGetValue(w.Id, out var ck) && ck.Count > 0)) { cameraSizes[w.Id] = open.camera.GetFormats().ToList(); RefreshCameraCandidates(); }
            // OpenCameraOnce is also called directly when a frame already exists, because a frame
            // that arrived before the subscription raised no Drawn for it.
            open.camera.CameraLost += open.ReportStatus; activeCamera = open.camera; open.openStarted = 0; open.camera.Drawn += open.OpenCameraOnce; if (open.camera.LatestFrame != null) open.OpenCameraOnce();
            RefreshOverlayLayout();
        }
        async Task StopRecordingAsync()
        {
            finalizing = true;
            statusKey = "ui.stFinalizing";
            BeginSaving();
            ApplyRecordingLayout();
            Exception? stopFailure = null;
            try
            {
                activeRecorder?.MarkFirstFrameTime();
                Logger.Info($"Stopping recording. frames={activeRecorder?.GetFramesWritten() ?? 0}");
                limitTimer.Stop();
                watchTimer.Stop();
                countdownPanel.Hide();
                ClearNotice();
                uiRefreshTimer.Stop(); frameClock.Reset(); mouseHook?.Stop();
                Overlay.Redraw();
                // The capture is detached from the field before it is disposed on the thread pool,
                // so the form cannot reach it during teardown.
                var release = new DisposeClosure { ownedResource = screenCapture }; screenCapture = null;
                await Task.Run(release.DisposeResource);
                CancelCameraPick();
                await Task.Run(StopRecorder);
                // Only a stop with no recorder error and no recovery attempt shows a full progress
                // bar for 250 ms.
                if (activeRecorder is { } stopped && stopped.GetErrorMessage() == null && !stopped.IsRecoveryAttempted())
                {
                    saveProgress = 1; UpdateSaveProgress();
                    await Task.Delay(250);
                }
            }
            catch (Exception e) { Logger.Error("Recording stop failed", e); stopFailure = e; }
            finally
            {
                // CancelCameraPick runs again here because the call in the try block is skipped if
                // an earlier step threw.
                if (cameraRequested) CancelCameraPick(); IsRecordingMode = false; finalizing = false; isIdle = false; SetRecordingActive(false); Overlay.Redraw();
                // Status precedence: a recorder error gives ui.stError, then an existing output
                // file gives ui.stSaved, otherwise ui.stReady.
                lastSavedPath = activeRecorder?.GetOutputPath(); bool saved = !string.IsNullOrEmpty(lastSavedPath) && File.Exists(lastSavedPath); statusKey = !string.IsNullOrEmpty(activeRecorder?.GetErrorMessage()) ? "ui.stError" : saved ? "ui.stSaved" : "ui.stReady"; ApplyRecordingLayout(); RefreshRecordingState();
                bool saveSucceeded = saved && stopFailure == null && string.IsNullOrEmpty(activeRecorder?.GetErrorMessage());
                FinishSaving(saveSucceeded);
                Logger.Info("Recording stop completed");
                if (closeAfterSave) { closeAllowed = true; BeginInvoke(Close); }
                else
                {
                    var apply = new ApplyPathClosure { owner = this };
                    ShowRecordingOutcome(activeRecorder, stopFailure);
                    // Success after a stop forced by the free limit queues ApplyPath with the
                    // saved path.
                    if (freeLimitStopped && saveSucceeded)
                    {
                        apply.text = lastSavedPath;
                        if (apply.text != null) BeginInvoke(apply.ApplyPath);
                    }
                }
                freeLimitStopped = false;
            }
        }
    }
