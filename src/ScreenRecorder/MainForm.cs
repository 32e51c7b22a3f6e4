/*
 * Manages the camera overlay of the form, the keys that drive it, and the camera part of the
 * settings. The device list fills cameraBox and cameraSizeBox. The camera switch and
 * cameraRequested decide in RefreshOverlayLayout whether the overlay shows a live feed, a key-hint
 * placeholder or nothing, and RenderFrame draws the latest camera frame into each capture buffer.
 * A second group stops the camera modifier and the zoom key from sharing a modifier by parking a
 * pending swap in swapAction, and it swaps the two camera hotkeys when one is set to the other's
 * key. IsLoading marks bulk UI updates, during which the shape, zoom and modifier handlers skip
 * SaveSettings2.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using App.Themes;
using App.Widgets;
using Fenteria;

namespace ScreenRecorder;

public sealed partial class MainForm : Form
{
    // ---- camera overlay state ----
    private CameraSource activeCamera;
    private CameraPreviewForm overlay;
    private bool cameraOpening;
    private (double, string)? pendingCameraLoss;
    private int pendingWheelDelta;
    /// <summary>
    /// When set, RefreshCameraList uses its result instead of CameraSource.ListDevices.
    /// </summary>
    internal static Func<List<CaptureJob>> DeviceListOverride;
    internal static Func<CaptureJob, CameraSource> DeviceOpenerOverride;
    /// <summary>
    /// Shifts the rectangle passed to overlay.UpdateLayout relative to the viewport bounds; the
    /// default (0,0) leaves the bounds unchanged.
    /// </summary>
    internal static Point OverlayOffset;
    /// <summary>
    /// Set by BeginCameraPick and cleared by CancelCameraPick; while it is set,
    /// RefreshOverlayLayout shows no placeholder for a switched-on camera whose device is not open
    /// yet.
    /// </summary>
    private bool cameraRequested;
    private string cameraStartWarning;
    /// <summary>
    /// Bit flags, so one modifier value can combine keys: 3 is Ctrl+Alt and 5 is Ctrl+Shift.
    /// DescribeModifiers and IsModifierHeld test the same bits by their literal values.
    /// </summary>
    internal const int ModifierCtrlFlag = 1;
    internal const int ModifierAltFlag = 2;
    internal const int ModifierShiftFlag = 4;
    /// <summary>
    /// True once ResetAction has run for the current Alt press; cleared when Alt is seen released,
    /// so each press triggers it once.
    /// </summary>
    private bool altLatched;
    /// <summary>
    /// Pending swap of the camera and zoom modifiers, built when a pick collides with the other key
    /// and cleared by ResetModifierBindings.
    /// </summary>
    private Action swapAction;

    // ---- recording state ----
    private ScreenCapture screenCapture;
    private ScreenRecorder2 activeRecorder;
    private MouseHook mouseHook;
    private HotkeyBinder HotkeyRegistrar;
    private bool isIdle;
    private bool IsRecordingMode;
    private bool finalizing;
    private bool closeAllowed;
    private DateTime recordingStartedUtc;
    private TimeSpan pausedTotal;
    private DateTime pauseStartedUtc;
    private string lastSavedPath;
    private bool warnedNotRunning;
    private bool zoomActive;
    private Point zoomAnchor;
    private Rectangle? zoomRegionCache;
    private Rectangle savedBounds;
    private Rectangle currentRegion;
    private DateTime lastRegionChangeUtc;
    private Color originalIndicatorColor;
    private LevelSource levelMeterLeft;
    private LevelSource levelMeterRight;
    private string previewDeviceId;
    private int accumulatedWheelDelta;
    private Point lastPoint;
    /// <summary>
    /// While true, the shape, zoom and modifier handlers here skip SaveSettings2; the methods here
    /// that set it restore the previous value in finally, so nested use does not clear it early.
    /// </summary>
    private bool IsLoading;
    private string encoderName;
    private bool saving;
    private bool closeAfterSave;
    private TimeSpan savedElapsed;
    private double? saveProgress;
    private TimeSpan saveTimeOffset;
    private bool licenseExpired;
    private string pendingNotice;
    private DateTime noticeDeadlineUtc;
    private bool freeLimitStopped;
    private (long, long) diskRates;
    private string recordingDrive;
    private bool lowDiskWarned;
    private DiskInfo fullDrive;
    private bool freeLimitReached;
    private bool encoderDetectionStarted;

    /// <summary>
    /// Composite format string whose placeholder takes a date-time rendered as year, month, day,
    /// underscore, hour, minute and second, followed by the .mp4 extension.
    /// </summary>
    private const string OutputFileSuffix = "_{0:yyyyMMdd_HHmmss}.mp4";
    private const int ColumnWidth = 440;
    private const int FormHeight = 778;
    private const int HeaderHeight = 44;
    private const int RowPadding = 40;
    private const int QuestionIcon = 32;

    // ---- layout controls ----
    private SplitPanel qualityFpsRow;
    private LabeledRow systemSoundRow;
    private LabeledRow microphoneRow;
    private LabeledRow cameraRow;
    private TextLabel cameraDeviceLabel;
    private TextLabel cameraShapeLabel;
    private LabeledRow cameraModeLabel;
    private LabeledRow cameraMirrorLabel;
    private LabeledRow cameraBorderLabel;
    private LabeledRow cameraKeyFullLabel;
    private LabeledRow cameraKeyShowLabel;
    private ColorModeControl soundTab;
    private LabeledRow systemSourceLabel;
    private LabeledRow micSourceLabel;
    private LabeledRow biggerSideRow;
    private LabeledRow cursorRow;
    private LabeledRow followRow;
    private LabeledRow followSettingRow;
    private LabeledRow zoneLabel;
    private LabeledRow freezeKeyRow;
    private LabeledRow zoomKeyRow;
    private LabeledRow cameraKeyRow;
    private LabeledRow invertWheelTip;
    private LabeledRow maxZoomTip;
    private LabeledRow zoomStepRow;
    private LabeledRow thicknessRow;
    private LabeledRow dimRow;
    private LabeledRow dimStrengthRow;
    private LabeledRow excludeRow;
    private LabeledRow crfRow;
    private LabeledRow encoderLabel;
    private LabeledRow outputLabel;
    private LabeledRow fileNameRow;
    private LabeledRow startKeyRow;
    private LabeledRow pauseKeyRow;
    private LabeledRow languageRow;
    private LabeledRow loggingRow;

    /// <summary>Width-to-height ratio of the captured area; 9:16 as a fallback while it has no height.</summary>
    private float CaptureAspect()
    {
        var bounds = viewport.GetBounds();
        if (bounds.Height <= 0)
            return 0.5625f;
        // Example: bounds of 1920 × 1080 give about 1.778.
        return (float)bounds.Width / bounds.Height;
    }

    /// <summary>
    /// Creates the overlay with cameraFocus as its state and wires timers and pickers to their
    /// handlers; the methods that check overlay for null do nothing until this has run.
    /// </summary>
    private void BindEvents()
    {
        overlay = new CameraPreviewForm(cameraFocus) { FrameSource = GetPresenter, Localizer = Translations.Translate };
        overlay.AddReleased(OnCameraReleased);
        overlay.AddCornerPicked(MoveCameraToCorner);
        overlay.AddMenuItemPicked(new Action<Verbosity>(ApplyCameraShape));
        overlay.AddHideRequested(OnCameraHideRequested);
        overlay.AddMenuItemPicked(new Action(UpdateAltState));
        overlayTimer.Tick += OnOverlayTick;
        followTimer.Tick += OnExclusionTick;
        cameraKeyBox.AddSelectionChanged(OnCameraKeyPicked);
        zoomKeySwapLink.Click += OnZoomKeySwapClicked;
        cameraKeySwapLink.Click += OnCameraKeySwapClicked;
        cameraSwitch.AddCheckedChanged(OnCameraToggled);
        cameraBox.AddSelectionChanged(OnCameraPicked);
        cameraSizeBox.AddSelectionChanged(OnCameraSizePicked);
        cameraShapeBar.AddSelectionChanged(OnCameraShapePicked);
        cameraMirrorSwitch.AddCheckedChanged(OnMirrorToggled);
        cameraBorderSwitch.AddCheckedChanged(OnBorderToggled);
        fullHotkeyPicker.AddSelectionChanged(OnFullKeyPicked);
        showHotkeyPicker.AddSelectionChanged(OnShowKeyPicked);
        resetCameraButton.Click += OnResetRequested;
        Activated += OnFormActivated;
    }

    private void RefreshCameraList()
    {
        // The list counts as changed when the lengths differ or any position holds a different Id,
        // so a reordered list is also a change.
        List<CaptureJob> devices = DeviceListOverride?.Invoke() ?? CameraSource.ListDevices();
        bool changed = devices.Count != cameraDevices.Count
            || devices.Zip(cameraDevices).Any(pair => pair.First.Id != pair.Second.Id);
        cameraDevices = devices;
        // The combo box is only repopulated on a change; the stored list is replaced either way.
        if (changed)
        {
            bool wasLoading = IsLoading;
            IsLoading = true;
            try
            {
                // The current choice wins over the saved device; if neither matches an entry, the
                // first camera is taken.
                object selected = cameraBox.GetSelectedValue() ?? recorderSettings.CameraDevice;
                cameraBox.SetItems(cameraDevices.Select(d => (d.Name, (object)d.Id)), selected);
                if (cameraBox.SelectedIndex < 0 && cameraDevices.Count > 0)
                    cameraBox.SelectedIndex = 0;
                // Sizes depend on the chosen camera, so they are rebuilt after the selection
                // settles.
                RefreshCameraCandidates();
            }
            finally
            {
                IsLoading = wasLoading;
            }
        }
        UpdateCameraControls();
    }

    /// <summary>
    /// The camera that MatchesSelectedCamera accepts, else the first one; null only when no camera
    /// is listed.
    /// </summary>
    private CaptureJob PreferredCamera => cameraDevices.FirstOrDefault(MatchesSelectedCamera) ?? cameraDevices.FirstOrDefault();

    private void RefreshCameraCandidates()
    {
        bool wasLoading = IsLoading;
        IsLoading = true;
        try
        {
            CaptureJob camera = PreferredCamera;
            // Sizes come from the cameraSizes cache for the camera's Id. If none are cached but a
            // width was saved, a single entry is rebuilt from the saved width and height, so the
            // saved choice can still be listed and selected.
            List<CameraSize> sizes = camera != null && cameraSizes.TryGetValue(camera.Id, out var known) ? known : new List<CameraSize>();
            if (sizes.Count == 0 && recorderSettings.CameraWidth > 0)
                sizes = new List<CameraSize> { new CameraSize(recorderSettings.CameraWidth, recorderSettings.CameraHeight, 30d) };

            // The first item is the automatic choice with a null value. Sizes taller than 1080 are
            // left out, so 1280 × 720 is listed and 3840 × 2160 is not.
            var items = new List<(string, object)> { (Translations.Translate("cam.auto"), (object)null) };
            items.AddRange(sizes.Where(s => s.Height <= 1080).Select(s => ($"{s.Width} × {s.Height}", (object)s)));

            // CameraSize is a value type, so FirstOrDefault returns a zero-width value when
            // nothing matches. The Width > 0 test turns that into no selection, and index 0, the
            // automatic entry, is then chosen.
            CameraSize? saved = recorderSettings.CameraWidth > 0 ? sizes.FirstOrDefault(MatchesCameraSize) : null;
            cameraSizeBox.SetItems(items, saved is { Width: > 0 } size ? size : null);
            if (cameraSizeBox.SelectedIndex < 0)
                cameraSizeBox.SelectedIndex = 0;
        }
        finally
        {
            IsLoading = wasLoading;
        }
    }

    private void UpdateCameraControls()
    {
        // With no camera the switch and the camera row are disabled, and a checked switch is
        // turned off and the overlay torn down.
        bool hasCamera = cameraDevices.Count > 0;
        cameraSwitch.Enabled = hasCamera;
        cameraRow.Enabled = hasCamera;
        noCameraLabel.Visible = !hasCamera;
        if (!hasCamera && cameraSwitch.Checked)
        {
            cameraSwitch.SetChecked(false);
            HideOverlay();
        }
        statusTips.SetToolTip(cameraRow, hasCamera ? null : Translations.Translate("cam.none"));
        leftPanel.PerformLayout();
    }

    private void BeginCameraPick()
    {
        // The last start warning is reset. The device is only opened when the switch is on;
        // otherwise the request is just recorded.
        cameraRequested = true;
        cameraStartWarning = null;
        if (cameraSwitch.Checked)
            PickCameraAsync();
    }

    private void CancelCameraPick()
    {
        cameraRequested = false;
        HideOverlay();
    }

    private void HideOverlay()
    {
        overlayTimer.Stop();
        // The field is cleared before Dispose, so frame rendering that reads activeCamera sees null
        // rather than a device being torn down.
        CameraSource controller = activeCamera;
        activeCamera = null;
        controller?.Dispose();
        overlay?.Hide();
        // An empty rectangle makes ContainsPoint return false for every point.
        lastCaptureRect = RectangleF.Empty;
        RefreshOverlayLayout();
    }

    private void ApplyOverlayShape(Verbosity shape)
    {
        // Center and size are read before the shape changes and fed back with the current aspect,
        // so the overlay keeps its place and size while only its shape changes.
        var (centerX, centerY, size) = cameraFocus.CenterAndSize;
        cameraFocus.Shape = shape;
        cameraFocus.SetTarget(centerX, centerY, size, CaptureAspect());
        // The enum value doubles as the cameraShapeBar index; LoadSettings clamps it to 0 or 1.
        cameraShapeBar.SelectedIndex = (int)shape;
        if (!IsLoading)
            SaveSettings2();
        RefreshOverlayLayout();
    }

    private void ToggleFill()
    {
        if (!cameraSwitch.Checked)
            return;
        // If the camera is hidden when fill is toggled, it is shown as well.
        cameraFocus.SetFull(!cameraFocus.IsFullShown, true);
        if (!cameraFocus.IsZoomed)
            cameraFocus.SetZoomed(true, true);
        Logger.Info("Camera " + (cameraFocus.IsFullShown ? "fills the frame" : "back in its window"));
        RefreshOverlayLayout();
    }

    private void ToggleVisibility()
    {
        if (!cameraSwitch.Checked)
            return;
        cameraFocus.SetZoomed(!cameraFocus.IsZoomed, true);
        Logger.Info("Camera " + (cameraFocus.IsZoomed ? "shown" : "hidden"));
        RefreshOverlayLayout();
    }

    /// <summary>
    /// Hit test against the rectangle cached by RefreshOverlayLayout. That rectangle is empty while
    /// the overlay is hidden or fills the frame, and an empty rectangle contains no point.
    /// </summary>
    internal bool ContainsPoint(Point point) => ((RectangleF)lastCaptureRect).Contains(point);

    /// <summary>Maps a modifier virtual key (Ctrl, Alt, Shift) to its flag.</summary>
    internal static int ModifierToVk(int vk) => vk switch
    {
        17 => ModifierCtrlFlag,
        18 => ModifierAltFlag,
        16 => ModifierShiftFlag,
        _ => 0,
    };

    /// <summary>
    /// Lists the set modifiers in Ctrl, Alt, Shift order: 5 gives "Ctrl+Shift" and 0 gives an empty
    /// string.
    /// </summary>
    internal static string DescribeModifiers(int flags) =>
        string.Join("+", new (int Flag, string Name)[] { (1, "Ctrl"), (2, "Alt"), (4, "Shift") }
            .Where(m => (flags & m.Flag) != 0)
            .Select(m => m.Name));

    /// <summary>
    /// Zero means no modifier and never counts as held; otherwise the key of every set flag must be
    /// down, so 3 needs both Ctrl and Alt.
    /// </summary>
    internal static bool IsModifierHeld(int flags)
    {
        if (flags == 0)
            return false;
        return ((flags & 1) == 0 || IsKeyHeld(17))
            && ((flags & 2) == 0 || IsKeyHeld(18))
            && ((flags & 4) == 0 || IsKeyHeld(16));
    }

    private bool IsCameraModifierHeld() => IsModifierHeld(recorderSettings.CameraModifier);

    /// <summary>
    /// Keeps a stored modifier only if it appears in ChoiceOrder and differs from the zoom key's
    /// flag; otherwise returns the first ChoiceOrder entry that differs. Example: zoom key 18 gives
    /// an excluded flag of 2, so a stored 2 is replaced. A zoom key that is not a modifier gives 0,
    /// which excludes only an entry of 0.
    /// </summary>
    internal static int ResolveHotkey(int modifier, int zoomVk)
    {
        int excluded = ModifierToVk(zoomVk);
        if (Array.IndexOf(ChoiceOrder, modifier) >= 0 && modifier != excluded)
            return modifier;
        return ChoiceOrder.First(m => m != excluded);
    }

    /// <summary>
    /// Edge detector for Alt: ResetAction runs on the first call that sees Alt held, and not again
    /// until some call sees Alt released.
    /// </summary>
    private void UpdateAltState()
    {
        if (!IsKeyHeld(18))
        {
            altLatched = false;
            return;
        }
        if (altLatched)
            return;
        altLatched = true;
        ResetAction();
    }

    private void RefreshOverlayVisibility()
    {
        if (overlay == null)
            return;
        // Clearing the latch here as well means an Alt release noticed by this refresh re-arms
        // UpdateAltState.
        if (!IsKeyHeld(18))
            altLatched = false;
        // The overlay is kept out of the capture only while it is visible, not filling the frame
        // and the camera modifier is held; the layout is refreshed only when ApplyCaptureExclusion
        // reports true.
        bool exclude = overlay.Visible && !cameraFocus.IsFullShown && IsCameraModifierHeld();
        if (overlay.ApplyCaptureExclusion(exclude))
            RefreshOverlayLayout();
    }

    private void UpdateModifierTip()
    {
        string keys = DescribeModifiers(recorderSettings.CameraModifier);
        modifierTipLabel.Text = string.Format(Translations.Translate("cam.tip"), keys);
        // Picker items follow ChoiceOrder, and a stored modifier not in that list shows the first
        // item. Text is taken from the same names array so the label matches the index.
        string[] names = ChoiceOrder.Select(DescribeModifiers).ToArray();
        cameraKeyBox.Items = names;
        cameraKeyBox.SelectedIndex = Math.Max(0, Array.IndexOf(ChoiceOrder, recorderSettings.CameraModifier));
        cameraKeyBox.Text = names[cameraKeyBox.SelectedIndex];
        if (overlay != null)
            RefreshOverlayLayout();
    }

    private void ShowHintPair(TextLabel hint, TextLabel swapLink, string text, string swap)
    {
        // All four hint and swap labels are hidden first, so at most one pair is visible. Empty
        // text hides the hint and a null swap hides the link, which is how ResetModifierBindings
        // clears both pairs.
        foreach (Control label in new Control[] { zoomKeyBusyHint, zoomKeySwapLink, cameraKeyBusyHint, cameraKeySwapLink })
            label.Visible = false;
        hint.Text = text;
        hint.Visible = text.Length > 0;
        swapLink.Text = swap ?? "";
        swapLink.Visible = swap != null;
        hint.Parent?.PerformLayout();
    }

    internal void OnCameraModifierChanged(int index)
    {
        // The index is clamped, so an out-of-range pick maps to the first or last choice. A
        // collision means the pick equals the zoom key's flag, which is 0 for a zoom key that is
        // not a modifier.
        int cameraModifier = ChoiceOrder[Math.Clamp(index, 0, ChoiceOrder.Length - 1)];
        int zoomFlag = ModifierToVk(recorderSettings.ZoomModifierVk);
        if (cameraModifier == zoomFlag)
        {
            // the zoom key already uses this modifier: offer to swap the two
            int current = recorderSettings.CameraModifier;
            // The zoom key would take the camera's current modifier if that is a single flag, else
            // the first of Ctrl, Alt, Shift other than the pick. Example: with camera on Ctrl (1)
            // and zoom on Alt (18), picking Alt gives 1, and the swap sets zoom to 17 and camera
            // to 2.
            int newZoomFlag = current is 1 or 2 or 4 ? current : new[] { 1, 2, 4 }.First(m => m != cameraModifier);
            // Nothing is stored yet: the settings change only when swapAction runs, and
            // UpdateModifierTip returns the picker to the stored modifier.
            swapAction = () =>
            {
                recorderSettings.ZoomModifierVk = ModifierFlagToVk(newZoomFlag);
                recorderSettings.CameraModifier = cameraModifier;
                ResetModifierBindings();
            };
            UpdateModifierTip();
            ShowHintPair(cameraKeyBusyHint, cameraKeySwapLink,
                string.Format(Translations.Translate("key.busyZoom"), DescribeModifiers(cameraModifier)),
                string.Format(Translations.Translate("key.swapZoom"), DescribeModifiers(newZoomFlag)));
            return;
        }
        recorderSettings.CameraModifier = cameraModifier;
        ResetModifierBindings();
    }

    internal void OnZoomModifierChanged(int index)
    {
        // zoomFlag is 0 for a zoom key that is not Ctrl, Alt or Shift, so such a key never
        // collides with the camera modifier.
        int zoomVk = ZoomKeys[Math.Clamp(index, 0, ZoomKeys.Length - 1)];
        int zoomFlag = ModifierToVk(zoomVk);
        if (zoomFlag != 0 && zoomFlag == recorderSettings.CameraModifier)
        {
            // the camera key already uses this modifier: offer to swap the two
            int current = ModifierToVk(recorderSettings.ZoomModifierVk);
            // The camera would take the zoom key's current modifier if it had one, else the first
            // ChoiceOrder entry other than the new zoom flag.
            int newCameraModifier = current != 0 ? current : ChoiceOrder.First(m => m != zoomFlag);
            swapAction = () =>
            {
                recorderSettings.CameraModifier = newCameraModifier;
                recorderSettings.ZoomModifierVk = zoomVk;
                ResetModifierBindings();
            };
            // The picker goes back to the stored zoom key until the swap is taken.
            SyncZoomPicker();
            ShowHintPair(zoomKeyBusyHint, zoomKeySwapLink,
                string.Format(Translations.Translate("key.busyCamera"), DescribeModifiers(zoomFlag)),
                string.Format(Translations.Translate("key.swapCamera"), DescribeModifiers(newCameraModifier)));
            return;
        }
        recorderSettings.ZoomModifierVk = zoomVk;
        ResetModifierBindings();
    }

    /// <summary>Maps a modifier flag back to its virtual key (Ctrl, Alt, Shift).</summary>
    private static int ModifierFlagToVk(int flag) => flag switch
    {
        1 => 17,
        2 => 18,
        4 => 16,
        _ => 0,
    };

    /// <summary>
    /// Common end of every modifier change. It drops any pending swap, hides all hint labels,
    /// re-syncs both pickers to the stored values, refreshes the center-button tooltip with the
    /// zoom key's text, and saves unless loading.
    /// </summary>
    private void ResetModifierBindings()
    {
        swapAction = null;
        ShowHintPair(zoomKeyBusyHint, zoomKeySwapLink, "", null);
        SyncZoomPicker();
        UpdateModifierTip();
        statusTips.SetToolTip(centerButton, string.Format(Translations.Translate("ui.centerTip"), zoomKeyBox.Text));
        if (!IsLoading)
            SaveSettings2();
    }

    private void SyncZoomPicker()
    {
        int index = Array.IndexOf(ZoomKeys, recorderSettings.ZoomModifierVk);
        // A zoom key not found in ZoomKeys falls back to index 1, not 0.
        zoomKeyBox.SelectedIndex = index >= 0 ? index : 1;
        zoomKeyBox.Text = zoomKeyBox.Items[zoomKeyBox.SelectedIndex];
        zoomKeyBox.Parent?.PerformLayout();
    }

    private void ZoomBy(int steps)
    {
        var (centerX, centerY, size) = cameraFocus.CenterAndSize;
        // Each step scales the size by 1.1 around the same center: +2 multiplies it by 1.21, and
        // −1 divides it by 1.1 (about 0.909).
        cameraFocus.SetTarget(centerX, centerY, size * (float)Math.Pow(1.1, steps), CaptureAspect());
        RefreshOverlayLayout();
        if (!IsLoading)
            SaveSettings2();
    }

    private void RefreshOverlayLayout()
    {
        if (overlay == null)
            return;
        bool shown = Overlay.GetShown();
        // A placeholder is a switched-on camera with no device open and no pick in progress; it is
        // shown frameless, labelled with the camera modifier hint.
        bool placeholder = activeCamera == null && cameraSwitch.Checked && !cameraRequested;
        // Reads as (no camera and no placeholder) or not shown. In either case the overlay, both
        // timers and capture exclusion are turned off and the hit-test rectangle is cleared.
        if (activeCamera == null && !placeholder || !shown)
        {
            if (overlay.Visible)
                overlay.Hide();
            lastCaptureRect = RectangleF.Empty;
            overlayTimer.Stop();
            followTimer.Stop();
            overlay.ApplyCaptureExclusion(false);
            return;
        }
        overlay.ShowWithoutFrame = placeholder;
        overlay.Label = placeholder
            ? string.Format(Translations.Translate("cam.keyHint"), DescribeModifiers(recorderSettings.CameraModifier))
            : "";
        followTimer.Start();
        Rectangle bounds = viewport.GetBounds();
        // A zero OverlayOffset passes the viewport bounds unchanged; otherwise the rectangle is
        // moved by the offset and keeps its size.
        overlay.UpdateLayout(OverlayOffset.IsEmpty
            ? bounds
            : new Rectangle(bounds.X + OverlayOffset.X, bounds.Y + OverlayOffset.Y, bounds.Width, bounds.Height));
        RectangleF captureRect = cameraFocus.IsFullShown ? RectangleF.Empty : overlay.GetOverlayBounds();
        lastCaptureRect = captureRect;
        // Ticks every 15 ms while animating and every 33 ms otherwise. The timer runs only with a
        // live camera or a running animation, so a static placeholder stops it.
        overlayTimer.Interval = cameraFocus.IsAnimating ? 15 : 33;
        if (activeCamera != null || cameraFocus.IsAnimating)
        {
            overlayTimer.Start();
            return;
        }
        overlayTimer.Stop();
    }

    private unsafe void RenderFrame(nint buffer, int width, int height, int stride, long timestamp)
    {
        // Reads activeCamera once, so the null check and the later use refer to the same
        // controller even if HideOverlay clears the field in between.
        CameraSource controller = activeCamera;
        if (controller == null)
            return;
        Camera camera = controller.LatestFrame;
        var state = cameraFocus.GetStateAt(timestamp);
        // Nothing is drawn when there is no frame or when visibility at this timestamp is at most
        // 0.001, and then no timing sample is recorded either.
        if (camera == null || state.Visible <= 0.001f)
            return;
        // Draws in place over the whole buffer, using stride as the row length. The recorder then
        // gets the capture timestamp paired with the camera frame's own timestamp.
        OverlayRenderer.RenderOverlay((byte*)buffer, width, height, stride, 0f, 0f, width, height, camera, state);
        activeRecorder?.AddTimingSample(timestamp, camera.Timestamp);
    }

    private int ComputeCaptureHeight()
    {
        Rectangle bounds = viewport.GetBounds();
        // The short side comes from the quality picker when it holds an int, else from the saved
        // setting. For portrait bounds the height is scaled by the aspect: 1080 × 1920 with 720
        // gives 720·1920/1080 = 1280. Landscape returns the short side itself, and Math.Max guards
        // against a zero width.
        int shortSide = qualityBox.GetSelectedValue() is int selected ? selected : recorderSettings.QualityShortSide;
        if (bounds.Height > bounds.Width)
            return (int)((double)shortSide * bounds.Height / Math.Max(1, bounds.Width));
        return shortSide;
    }

    private void RefreshHotkeyPickers()
    {
        // Both pickers share one label list in ShortcutKeys order, and a stored key not in that
        // list selects index 0.
        string[] labels = ShortcutKeys.Select(KeyName).ToArray();
        fullHotkeyPicker.Items = labels;
        showHotkeyPicker.Items = labels;
        fullHotkeyPicker.SelectedIndex = Math.Max(0, Array.IndexOf(ShortcutKeys, recorderSettings.HotkeyCameraFull));
        showHotkeyPicker.SelectedIndex = Math.Max(0, Array.IndexOf(ShortcutKeys, recorderSettings.HotkeyCameraShow));
        fullHotkeyPicker.Text = labels[fullHotkeyPicker.SelectedIndex];
        showHotkeyPicker.Text = labels[showHotkeyPicker.SelectedIndex];
    }

    private void SetHotkeySlot(bool full, int index)
    {
        // Picking the key the other slot holds moves this slot's old key there; key 0 is never
        // treated as a clash. Example: with full on F9 and show on F10, setting full to F10 moves
        // show to F9.
        int key = ShortcutKeys[index];
        if (full)
        {
            if (key != 0 && key == recorderSettings.HotkeyCameraShow)
                recorderSettings.HotkeyCameraShow = recorderSettings.HotkeyCameraFull;
            recorderSettings.HotkeyCameraFull = key;
        }
        else
        {
            if (key != 0 && key == recorderSettings.HotkeyCameraFull)
                recorderSettings.HotkeyCameraFull = recorderSettings.HotkeyCameraShow;
            recorderSettings.HotkeyCameraShow = key;
        }
        // Unlike the SaveSettings2 paths, this saves at once regardless of IsLoading, then
        // re-registers the hotkeys with the freeze key from followSettings.
        RefreshHotkeyPickers();
        recorderSettings.Save();
        HotkeyRegistrar?.Unregister();
        HotkeyRegistrar?.Register(recorderSettings, followSettings.FreezeHotkeyVk);
    }

    private void ApplyCameraRect()
    {
        cameraFocus.SetTarget((float)recorderSettings.CameraX, (float)recorderSettings.CameraY, (float)recorderSettings.CameraSize, CaptureAspect());
    }

    private void LoadSettings()
    {
        // Order matters: the device list fills cameraBox before the saved device is selected, and
        // sizes are built for that selection afterwards.
        RefreshCameraList();
        if (recorderSettings.CameraDevice.Length > 0)
            cameraBox.SelectValue(recorderSettings.CameraDevice);
        RefreshCameraCandidates();
        // Any stored shape outside 0 to 1 is clamped to the nearer end.
        cameraFocus.Shape = (Verbosity)Math.Clamp(recorderSettings.CameraShape, 0, 1);
        cameraShapeBar.SelectedIndex = (int)cameraFocus.Shape;
        cameraFocus.Mirror = recorderSettings.CameraMirror;
        cameraFocus.Border = recorderSettings.CameraBorder;
        cameraMirrorSwitch.SetChecked(recorderSettings.CameraMirror);
        cameraBorderSwitch.SetChecked(recorderSettings.CameraBorder);
        RefreshHotkeyPickers();
        // The stored camera modifier is corrected against the zoom key before the tip and picker
        // are built from it.
        recorderSettings.CameraModifier = ResolveHotkey(recorderSettings.CameraModifier, recorderSettings.ZoomModifierVk);
        UpdateModifierTip();
        // The camera stays off when no device is listed, whatever was saved.
        cameraSwitch.SetChecked(recorderSettings.CameraEnabled && cameraDevices.Count > 0);
    }

    private void SaveSettings()
    {
        recorderSettings.CameraEnabled = cameraSwitch.Checked;
        // The device is overwritten only when a string Id is selected, so an empty selection keeps
        // the stored one.
        if (cameraBox.GetSelectedValue() is string device)
            recorderSettings.CameraDevice = device;
        // The automatic entry has a null value and is stored as 0 × 0, which
        // RefreshCameraCandidates reads as no saved size.
        CameraSize? selectedSize = cameraSizeBox.GetSelectedValue() as CameraSize?;
        recorderSettings.CameraWidth = selectedSize.HasValue ? selectedSize.Value.Width : 0;
        recorderSettings.CameraHeight = selectedSize.HasValue ? selectedSize.Value.Height : 0;
        recorderSettings.CameraShape = (int)cameraFocus.Shape;
        recorderSettings.CameraMirror = cameraFocus.Mirror;
        recorderSettings.CameraBorder = cameraFocus.Border;
        // Center and size are rounded to four decimals; this method only fills recorderSettings
        // and does not call Save.
        var (centerX, centerY, scale) = cameraFocus.CenterAndSize;
        recorderSettings.CameraX = Math.Round((double)centerX, 4);
        recorderSettings.CameraY = Math.Round((double)centerY, 4);
        recorderSettings.CameraSize = Math.Round((double)scale, 4);
    }
}
