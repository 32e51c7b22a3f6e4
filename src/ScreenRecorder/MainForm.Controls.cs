/*
 * Builds and wires the main recorder window's controls and carries pointer-driven zoom and pan of
 * the capture frame. The field initializers create the widgets and timers. The constructor applies
 * language and theme from saved settings, then runs BuildMicrophoneList, BindEvents2 and BuildUi.
 * BuildMicrophoneList also subscribes most handlers, calls LoadSettings2 to copy persisted
 * settings into the controls, and creates the mouse hook. The hook's button and wheel listeners
 * store a drag anchor and wheel deltas under zoomLock and syncRoot. HandleMouseMove reads that
 * state under the same locks to move or zoom the viewport, and saves once the frame stops moving.
 * RefreshRecordingState turns the overlay, the pointer timer and the hook on or off depending on
 * whether follow mode is off.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

using App.Themes;
using App.Widgets;
using Fenteria;

namespace ScreenRecorder
{
    public sealed partial class MainForm : Form
    {
        private List<CaptureJob> cameraDevices = new();
        private readonly FocusController cameraFocus = new();
        /// <summary>
        /// Ticks about every 33 ms, roughly 30 times a second.
        /// </summary>
        private readonly System.Windows.Forms.Timer overlayTimer = new() { Interval = 33 };
        private readonly System.Diagnostics.Stopwatch blinkClock = new();
        private readonly System.Windows.Forms.Timer meterTimer = new() { Interval = 40 };
        /// <summary>
        /// Ticks about every 16 ms, roughly 60 times a second. RefreshRecordingState starts it only
        /// while follow mode is off, and it drives OnPointerTick.
        /// </summary>
        private readonly System.Windows.Forms.Timer uiRefreshTimer = new() { Interval = 16 };
        private readonly object syncRoot = new();
        private readonly Dictionary<string, List<CameraSize>> cameraSizes = new();
        private readonly System.Windows.Forms.Timer followTimer = new() { Interval = 30 };
        private readonly ToolTip statusTips = new();
        private RegionOverlay Overlay = new();
        private readonly ViewportController viewport = new();
        private readonly object zoomLock = new();
        private string statusKey = "ui.stReady";
        private readonly System.Windows.Forms.Timer limitTimer = new() { Interval = 500 };
        private readonly System.Diagnostics.Stopwatch frameClock = new();
        private readonly System.Windows.Forms.Timer blinkTimer = new() { Interval = 50 };
        /// <summary>
        /// Rectangles are held boxed in volatile object fields because volatile cannot be applied
        /// to a struct field. A reader casts back to get a whole snapshot, never a half-written
        /// rectangle.
        /// </summary>
        private volatile object lastCaptureRect = RectangleF.Empty;
        /// <summary>
        /// Holds the screen rectangle that IsInsideLockedRegion tests, so ShouldStartZoom and
        /// IsZoomAllowed only accept points inside it.
        /// </summary>
        private volatile object captureBounds = Rectangle.Empty;
        private RecorderSettings recorderSettings = RecorderSettings.Load();
        private FollowSettings followSettings = FollowSettings.Load(null);
        /// <summary>
        /// Index into AspectPresets.Ratios. LoadSettings2 resets it to 1 before looking for a saved
        /// match.
        /// </summary>
        private int aspectIndex = 1;
        private readonly System.Diagnostics.Stopwatch saveClock = new();
        private readonly System.Windows.Forms.Timer saveProgressTimer = new() { Interval = 40 };
        private readonly System.Windows.Forms.Timer savedPanelTimer = new() { Interval = 8000 };
        private readonly TitleBar TitleBar = new();
        private readonly OptionPicker TabBar = new();
        private readonly TabStatusBar statusBar = new();
        private readonly ScrollablePanel leftPanel = new();
        private readonly ScrollablePanel centerHintRow = new();
        private readonly ScrollablePanel bottomRow = new();
        private readonly PlanCard headerSection = new() { Visible = false };
        private readonly SettingRow footerSection = new() { Visible = false };
        private readonly SettingRow savedPanel = new() { Visible = false };
        private readonly ColorModeControl mainSection = new();
        private readonly TextLabel formatLabel = new(string.Empty) { Style = ExposureMode.Section };
        /// <summary>
        /// The fifth segment holds "⋯" and is drawn narrower. RefreshAspectChoices widens it to 0.8
        /// when it shows a ratio that has no button of its own.
        /// </summary>
        private readonly SegmentedBar aspectChoiceBox = new() { Weights = new[] { 1f, 1f, 1f, 1f, 0.55f } };
        private readonly DropdownSelector qualityBox = new();
        private readonly DropdownSelector fpsSource = new();
        private LicenseManager licenseService = AppInfo.CreateLicenseManager();
        private readonly TextLabel detailsLabel = new(string.Empty) { Style = ExposureMode.Muted, Visible = false };
        private readonly ColorModeControl advancedPanel = new();
        private readonly TextLabel advancedLabel = new(string.Empty) { Style = ExposureMode.Section };
        private readonly ToggleSwitch systemSoundSwitch = new();
        private readonly ToggleSwitch microphoneSwitch = new();
        private readonly ToggleSwitch cameraSwitch = new();
        private readonly TextLabel noCameraLabel = new(string.Empty) { Style = ExposureMode.Hint, Visible = false };
        private readonly DropdownSelector cameraBox = new() { ItemHeight = 32f };
        private readonly DropdownSelector cameraSizeBox = new() { ItemHeight = 32f, AllowOpen = false };
        private readonly SegmentedBar cameraShapeBar = new() { BarHeight = 34f };
        private readonly ToggleSwitch cameraMirrorSwitch = new();
        private readonly ToggleSwitch cameraBorderSwitch = new();
        private readonly ChoiceButton fullHotkeyPicker = new(string.Empty);
        private readonly ChoiceButton showHotkeyPicker = new(string.Empty);
        private readonly ActionButton resetCameraButton = new(string.Empty) { ButtonHeight = 34, FontSize = 13 };
        private readonly TextLabel modifierTipLabel = new(string.Empty) { Style = ExposureMode.Hint, Wrap = true };
        private readonly InfoPanel countdownPanel = new();
        private readonly InfoPanel noticePanel = new();
        private readonly System.Windows.Forms.Timer watchTimer = new() { Interval = 50 };
        private readonly System.Diagnostics.Stopwatch clickStopwatch = new();
        private readonly List<AliasPair> microphoneDevices = new();
        private string outputFolder = "";
        private readonly ProgressTrack systemLevelMeter = new();
        private readonly ProgressTrack microphoneLevelMeter = new();
        private readonly PercentageRow systemVolume = new();
        private readonly PercentageRow microphoneVolume = new();
        private readonly DropdownSelector microphoneBox = new() { ItemHeight = 32f };
        private readonly TextLabel quietLink = new(string.Empty) { Style = ExposureMode.Link };
        private readonly TextLabel lockedNotice = new(string.Empty) { Style = ExposureMode.Muted, Wrap = true, Visible = false };
        private readonly List<ColorModeControl> settingsControls = new();
        private readonly ColorModeControl overlayPanel = new() { Gap = 2, TopPadding = 10, BottomPadding = 10 };
        private readonly ToggleSwitch biggerSideSwitch = new();
        private readonly ToggleSwitch cursorSwitch = new();
        private readonly ToggleSwitch followSwitch = new();
        private readonly ActionButton centerButton = new(string.Empty) { ButtonHeight = 30, FontSize = 13 };
        private readonly ActionRow saveToRow = new();
        private readonly ActionButton recordButton = new(string.Empty) { Style = QualityLevel.Record, ButtonHeight = 50, FontSize = 16, IsBold = true, Icon = FrameFormat.Record, Subtitle = "F5" };
        private readonly ColumnPanel browseRow = new();
        private readonly ActionButton pauseButton = new(string.Empty) { Icon = FrameFormat.Pause, Subtitle = "F9", Enabled = false };
        private readonly ActionButton openLastButton = new(string.Empty) { Icon = FrameFormat.Play, Enabled = false };
        private readonly ActionButton openFolderButton = new(string.Empty) { Icon = FrameFormat.Video };
        private readonly ActionButton finishButton = new(string.Empty) { Icon = FrameFormat.Stop, Subtitle = "F5", Visible = false };
        private readonly ActionButton freezeButton = new(string.Empty) { Icon = FrameFormat.Lock, Visible = false };
        /// <summary>
        /// Each caption label is paired with its untranslated key, so its text can be rebuilt when
        /// the language changes.
        /// </summary>
        private readonly System.Collections.Generic.List<(TextLabel captionLabel, string baseKey)> panelTitles = new();
        private readonly ToggleSwitch followSettingSwitch = new();
        private readonly ToggleSwitch invertWheelFlag = new();
        /// <summary>
        /// Edge-zone percent. ApplyZoomSettings divides it by 100, so the margin reaches at most
        /// 0.40.
        /// </summary>
        private readonly Slider zoneSlider = new() { Maximum = 40 };
        private readonly TextLabel zoneHint = new(string.Empty) { Style = ExposureMode.Hint, Wrap = true };
        private readonly TextLabel smoothingLabel = new(string.Empty);
        private readonly SegmentedBar smoothingControl = new() { BarHeight = 34f };
        private readonly ChoiceButton freezeHotkeyLabel = new(string.Empty);
        private readonly ChoiceButton zoomKeyBox = new(string.Empty);
        private readonly ChoiceButton startHotkeyLabel = new(string.Empty);
        private readonly ChoiceButton pauseHotkeyLabel = new(string.Empty);
        private readonly ChoiceButton cameraKeyBox = new(string.Empty);
        private readonly TextLabel zoomKeyBusyHint = new(string.Empty) { Style = ExposureMode.Hint, Wrap = true, Visible = false };
        private readonly TextLabel zoomKeySwapLink = new(string.Empty) { Style = ExposureMode.Link, Visible = false };
        private readonly TextLabel cameraKeyBusyHint = new(string.Empty) { Style = ExposureMode.Hint, Wrap = true, Visible = false };
        private readonly TextLabel cameraKeySwapLink = new(string.Empty) { Style = ExposureMode.Link, Visible = false };
        /// <summary>
        /// Wheel zoom step in percent. LoadSettings2 clamps the saved value into the same 1–50
        /// range.
        /// </summary>
        private readonly NumericSpinner zoomSpeedBox = new() { Minimum = 1, Maximum = 50, Suffix = "%" };
        /// <summary>
        /// Maximum zoom in percent, in steps of 5. LoadSettings2 rounds the saved value to a
        /// multiple of 5 to match.
        /// </summary>
        private readonly NumericSpinner maxZoomBox = new() { Minimum = 10, Maximum = 100, Step = 5, Suffix = "%" };
        private readonly TextLabel maxZoomHint = new(string.Empty) { Style = ExposureMode.Hint, Wrap = true };
        private readonly NumericSpinner frameThicknessBox = new() { Minimum = 1, Maximum = 10, Suffix = " px" };
        private readonly ToggleSwitch dimOutsideToggle = new();
        private readonly ToggleSwitch excludeSwitch = new();
        private readonly ToggleSwitch loggingSwitchBox = new();
        private readonly Slider dimOpacityControl = new() { Maximum = 100, Step = 5 };
        private readonly DropdownSelector crfSelector = new() { AllowOpen = false };
        private readonly ValueRow fileTemplateBox = new();
        private readonly SegmentedBar themeBar = new() { BarHeight = 34f };
        private readonly TextLabel themeLabel = new(string.Empty);
        private readonly DropdownSelector languageBox = new() { AllowOpen = false };
        private readonly TextLabel resetSettingsLink = new(string.Empty) { Style = ExposureMode.Link };
        private readonly LicenseRow aboutPanel = new();
        private readonly BrandHeader proFeatures = new();
        private readonly ActionButton upgradeButton = new(string.Empty) { Style = QualityLevel.Accent, ButtonHeight = 44, FontSize = 15, IsBold = true };
        private readonly TextLabel aboutNote = new(string.Empty) { Style = ExposureMode.Muted };
        private readonly LicenseKeyPanel licenseButton = new();
        private readonly TextLabel bannerLabel = new(string.Empty) { Style = ExposureMode.Hint, Wrap = true, Visible = false };
        private readonly ActionButton renewButton = new(string.Empty) { ButtonHeight = 36, FontSize = 13, Visible = false };
        private readonly TextLabel renewLabel = new(string.Empty) { Style = ExposureMode.Hint, Wrap = true, Visible = false };
        private readonly ActionButton activateButton = new(string.Empty) { Style = QualityLevel.Accent, ButtonHeight = 40, FontSize = 14, IsBold = true, Visible = false };
        private readonly ActionButton buyButton = new(string.Empty) { ButtonHeight = 30, FontSize = 12, Visible = false };
        /// <summary>
        /// The display text drops the scheme and any trailing slash, so the link shows
        /// "product.example" while the click opens AppPaths.WebsiteUrl.
        /// </summary>
        private readonly KeyValueLabel websiteLink = new(string.Empty, "https://product.example".Replace("https://", "").Replace("http://", "").TrimEnd('/'));
        private readonly KeyValueLabel supportLink = new(string.Empty, "support@product.example");
        private readonly KeyValueLabel emailLink = new(string.Empty, string.Empty);
        private readonly KeyValueLabel logsLink = new(string.Empty, string.Empty) { ShowDivider = false };
        private readonly TextLabel licenseHint = new(string.Empty) { Style = ExposureMode.Muted };
        private readonly TextLabel noticesLink = new(string.Empty) { Style = ExposureMode.Link };

        public MainForm()
        {
            Logger.Info("MainForm constructing");
            // Only the stored value "en" selects English; any other value, including an empty or
            // missing one, falls back to Russian.
            Translations.CurrentLanguage = recorderSettings.Language == "en" ? ScaleMode.English : ScaleMode.Russian;
            ThemeManager.ApplyPreference(ThemeManager.ParsePreference(recorderSettings.Theme));
            ConfigureWindow();
            // Must run before BuildUi. Besides filling the microphone list, it subscribes the
            // control handlers, loads settings and creates the mouse hook.
            BuildMicrophoneList();
            BindEvents2();
            BuildUi();
            ApplyRecordingLayout();
            // Hotkey registration is attached to HandleCreated, so it waits until the window
            // handle exists.
            HandleCreated += OnRegisterHotkeys;
        }

        /// <summary>
        /// Rebuilds every language-dependent piece of the UI. It runs once from the constructor and
        /// again from SetLanguage. ToolTip.SetToolTip replaces a control's earlier tip, so repeated
        /// calls do not stack tips.
        /// </summary>
        private void BuildUi()
        {
            // Runs before PopulateCombos, because the combo fill also pulls translated text, such
            // as the "none" zoom-key entry.
            ApplyLocalizedText();
            PopulateCombos();
            RefreshAspectChoices();
            UpdateSaveToText();
            UpdateFreezeButton();
            UpdateZoneLabel();
            RefreshEncoderLabels();
            UpdateRecordButton();
            UpdateStatusText();
            statusTips.SetToolTip(systemSoundRow, Translations.Translate("tip.systemAudio"));
            statusTips.SetToolTip(systemVolume.PercentControl, Translations.Translate("ui.volumeTip"));
            statusTips.SetToolTip(microphoneVolume.PercentControl, Translations.Translate("ui.volumeTip"));
            statusTips.SetToolTip(saveToRow.IconButton, Translations.Translate("btn.browse"));
            statusTips.SetToolTip(openFolderButton, Translations.Translate("btn.openFolder"));
            statusTips.SetToolTip(openLastButton, Translations.Translate("ui.playLastTip"));
            statusTips.SetToolTip(invertWheelTip, Translations.Translate("set.invertWheelTip"));
            statusTips.SetToolTip(maxZoomTip, Translations.Translate("set.maxZoomTip"));
            // The tip includes the currently chosen zoom modifier name, so it stays correct only
            // if BuildUi runs again after that choice changes.
            statusTips.SetToolTip(centerButton, string.Format(Translations.Translate("ui.centerTip"), zoomKeyBox.Text));
            statusTips.SetToolTip(TitleBar.LanguageToggle, $"{Translations.Translate("lang.en")} / {Translations.Translate("lang.ru")}");
        }

        /// <summary>
        /// Fills the fixed option lists. It saves and restores IsLoading instead of clearing it, so
        /// a call nested inside LoadSettings2 does not end the loading phase early.
        /// </summary>
        private void PopulateCombos()
        {
            bool wasLoading = IsLoading;
            IsLoading = true;
            try
            {
                qualityBox.SetItems(AspectPresets.Qualities.Select(LambdaCache.Instance.ToQualityOption), null);
                fpsSource.SetItems(new[] { 24, 30, 60 }.Select(LambdaCache.Instance.ToFpsOption), null);
                // The CRF options are listed in this order. LoadSettings2 accepts only these four
                // values and falls back to 23.
                crfSelector.SetItems(new[] { 23, 18, 2, 1 }.Select(LambdaCache.Instance.ToCrfOption), null);
                microphoneBox.SetItems(microphoneDevices.Select(LambdaCache.Instance.ToDeviceOption), null);
                // Each language name is written in its own language, so the list reads the same
                // whichever UI language is active.
                languageBox.SetItems(new (string, object)[] { ("Русский", "ru"), ("English", "en") }, null);
                languageBox.SelectValue(Translations.CurrentLanguage == ScaleMode.English ? "en" : "ru");
                // Positions 0–3 of this array must stay aligned with ZoomKeys, because
                // LoadSettings2 turns the saved virtual key into an index through
                // Array.IndexOf(ZoomKeys, ...).
                string[] array = new string[4];
                array[0] = "Alt";
                array[1] = "Ctrl";
                array[2] = "Shift";
                array[3] = Translations.Translate("zoomkey.none");
                zoomKeyBox.Items = array;
                // The visible text comes from the current SelectedIndex, so after a language
                // switch the same modifier stays selected and only the "none" label is
                // retranslated.
                zoomKeyBox.Text = zoomKeyBox.Items[zoomKeyBox.SelectedIndex];
            }
            finally
            {
                IsLoading = wasLoading;
            }
        }

        /// <summary>
        /// Compacts a quality label only when the option has a positive short side. For example, a
        /// label of the form "A (B)" becomes "A · B". Every ")" is removed, not just the last one.
        /// </summary>
        private static string ComboLabelText(QualityOption option)
        {
            if (option.GetShortSide() > 0)
            {
                return option.GetLabel().Replace(" (", " · ").Replace(")", "");
            }
            return option.GetLabel();
        }

        private void BuildMicrophoneList()
        {
            // The default-device entry is always added first, so the list is never empty and
            // "wasapi:default" stays selectable even if enumeration fails.
            microphoneDevices.Add(new AliasPair(Translations.Translate("mic.default"), "wasapi:default"));
            try
            {
                microphoneDevices.AddRange(WasapiDevices.EnumerateMicrophones());
            }
            catch (Exception exception)
            {
                // An enumeration failure is logged and swallowed, which leaves only the default
                // entry.
                Logger.Error("Failed to enumerate WASAPI microphones", exception);
            }
            // The button labels here are replaced on each RefreshAspectChoices call. The fifth
            // item is the overflow slot for ratios that have no button.
            aspectChoiceBox.Items = new[] {
                "9:16",
                "4:5",
                "1:1",
                "16:9",
                "⋯"
            };
            aspectChoiceBox.AddSelectionChanged(OnAspectIndexChanged);
            qualityBox.AddSelectionChanged(OnQualityPicked);
            fpsSource.AddSelectionChanged(OnFpsPicked);
            crfSelector.AddSelectionChanged(OnCrfChanged);
            systemSoundSwitch.AddCheckedChanged(OnSystemSoundToggled);
            microphoneSwitch.AddCheckedChanged(OnMicrophoneToggled);
            microphoneBox.AddSelectionChanged(OnMicrophonePicked);
            systemVolume.PercentControl.AddValueChanged(OnSystemVolumeChanged);
            microphoneVolume.PercentControl.AddValueChanged(OnMicrophoneVolumeChanged);
            biggerSideSwitch.AddCheckedChanged(OnBiggerSideToggled);
            cursorSwitch.AddCheckedChanged(OnCursorToggled);
            followSwitch.AddCheckedChanged(OnFollowToggled);
            followSettingSwitch.AddCheckedChanged(OnFollowSettingToggled);
            zoneSlider.AddValueChanged(OnZonePercentChanged);
            smoothingControl.AddSelectionChanged(OnSmoothingIndexChanged);
            zoomKeyBox.AddSelectionChanged(OnZoomKeyPicked);
            zoomSpeedBox.AddValueChanged(OnZoomStepChanged);
            maxZoomBox.AddValueChanged(OnMaxZoomChanged);
            invertWheelFlag.AddCheckedChanged(OnInvertWheelChanged);
            frameThicknessBox.AddValueChanged(OnThicknessChanged);
            dimOutsideToggle.AddCheckedChanged(OnDimToggled);
            dimOpacityControl.AddValueChanged(OnDimStrengthChanged);
            excludeSwitch.AddCheckedChanged(OnExcludeChanged);
            fileTemplateBox.ValueInput.InputBox.TextChanged += OnFileNameChanged;
            themeBar.AddSelectionChanged(OnThemeChangedByIndex);
            languageBox.AddSelectionChanged(OnLanguageChanged);
            TitleBar.LanguageToggle.AddSelectionChanged(OnLanguageChangedByIndex);
            loggingSwitchBox.AddCheckedChanged(OnLoggingToggled);
            resetSettingsLink.Click += OnResetSettingsClicked;
            recordButton.Click += OnRecordButtonClicked;
            finishButton.Click += OnTertiaryButtonClicked;
            freezeButton.Click += OnFreezeClicked;
            openFolderButton.Click += OnRecordingsClicked;
            openLastButton.Click += OnPlayLastClicked;
            saveToRow.IconButton.Click += OnBrowseFolder;
            upgradeButton.Click += OnOpenFolder;
            licenseButton.ActivateButton.Click += OnSupportClicked;
            licenseButton.KeyInput.InputBox.KeyDown += OnKeyDown;
            renewButton.Click += OnLaunchClicked;
            activateButton.Click += OnSaveClicked;
            buyButton.Click += OnStopClicked;
            // With UseShellExecute the shell opens the URL in the default browser.
            websiteLink.Click += (_, _) => Process.Start(new ProcessStartInfo(AppPaths.WebsiteUrl) { UseShellExecute = true });
            supportLink.Click += OnSupportLinkClicked;
            // The logs directory is opened the same way, so it shows in the system file browser.
            logsLink.Click += (_, _) => Process.Start(new ProcessStartInfo(AppPaths.LogsDirectory) { UseShellExecute = true });
            noticesLink.Click += OnNoticesClicked;
            quietLink.Click += OnQuietLinkClicked;
            BindEvents();
            // Settings load after every handler above is subscribed, so handlers that do not check
            // IsLoading can react to the values being set.
            LoadSettings2();
            // The hook is created after LoadSettings2. RefreshRecordingState and related code use
            // mouseHook?.Start/Stop so they tolerate the hook not existing yet.
            mouseHook = new MouseHook();
            mouseHook.SetWheelFilter(HitTestPoint);
            mouseHook.SetClickFilter(IsDraggableAt);
            // Button events go to BeginZoom and wheel events go to AccumulateWheelDelta. Both only
            // record state, and HandleMouseMove consumes that state later.
            mouseHook.AddButtonListener(BeginZoom);
            mouseHook.AddWheelListener(AccumulateWheelDelta);
            uiRefreshTimer.Tick += OnPointerTick;
            centerButton.Click += OnCenterClicked;
            Shown += OnFormShown;
            AppInfo.AddLicenseChanged(IndicatorOverlay);
        }

        private bool IsFollowOff() { return !followSettings.Enabled; }

        /// <summary>
        /// Unboxes the volatile captureBounds snapshot and tests whether the point falls inside it.
        /// </summary>
        private bool IsInsideLockedRegion(Point point)
        {
            return ((Rectangle)captureBounds).Contains(point);
        }

        /// <summary>
        /// Needs all four conditions. ZoomModifierVk of 0 means no modifier is configured, so
        /// zooming is then never allowed here.
        /// </summary>
        internal bool IsZoomAllowed(Point point, bool modifierDown)
        {
            return IsFollowOff() && recorderSettings.ZoomModifierVk != 0 && modifierDown && IsInsideLockedRegion(point);
        }

        /// <summary>
        /// With checkContains set, a hit from ContainsPoint starts a zoom even without the
        /// modifier. Otherwise the modifier is required. While IsBusy is true, a held modifier
        /// alone is enough. When not busy, follow mode must also be off and the point must lie
        /// inside captureBounds.
        /// </summary>
        internal bool ShouldStartZoom(Point point, bool modifierDown, bool checkContains)
        {
            if (checkContains)
            {
                if (ContainsPoint(point))
                {
                    return true;
                }
            }
            if (!modifierDown)
            {
                return false;
            }
            if (!IsBusy())
            {
                return IsFollowOff() && IsInsideLockedRegion(point);
            }
            return true;
        }

        /// <summary>
        /// Records whether a drag is active and where it began. Clearing zoomRegionCache makes the
        /// next HandleMouseMove take the viewport's current bounds as the drag origin.
        /// </summary>
        internal void BeginZoom(Point point, bool active)
        {
            bool lockTaken = false;
            try
            {
                // Uses the Monitor.Enter/lockTaken pattern, which is what a lock statement does,
                // so the lock is released only if it was actually acquired.
                Monitor.Enter(zoomLock, ref lockTaken);
                zoomActive = active;
                zoomAnchor = point;
                zoomRegionCache = null;
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(zoomLock);
                }
            }
        }

        /// <summary>
        /// Applies queued pointer input to the viewport. It copies the shared drag state and wheel
        /// remainders under their locks, then works on the copies outside the locks.
        /// </summary>
        internal void HandleMouseMove(Point point, double deltaSeconds)
        {
            viewport.UpdatePointer(point);
            bool lockTaken = false;
            bool active;
            Point anchor;
            Rectangle startRegion;
            try
            {
                Monitor.Enter(zoomLock, ref lockTaken);
                active = zoomActive;
                anchor = zoomAnchor;
                // Whenever the cache is empty it is filled with the current bounds. The start
                // region therefore stays fixed until BeginZoom clears it again, even across calls
                // where no drag is active.
                startRegion = zoomRegionCache ?? viewport.GetBounds();
                zoomRegionCache = startRegion;
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(zoomLock);
                }
            }
            if (active)
            {
                // The frame moves by the pointer's offset from the anchor, measured from the start
                // region. For example, start X=100, anchor X=500 and pointer X=530 give a new X of
                // 130.
                viewport.MoveTo(new Point(startRegion.X + point.X - anchor.X, startRegion.Y + point.Y - anchor.Y));
                OnFrameAvailable();
            }
            int wheelSteps;
            Point wheelPoint;
            int zoomSteps;
            lockTaken = false;
            try
            {
                Monitor.Enter(syncRoot, ref lockTaken);
                // One wheel notch is 120 units. Whole notches are taken out and the remainder is
                // kept for later. For example, 200 gives 1 step and leaves 80. C# integer division
                // truncates toward zero, so -200 gives -1 and leaves -80, which keeps the sign.
                wheelSteps = accumulatedWheelDelta / 120;
                accumulatedWheelDelta %= 120;
                wheelPoint = lastPoint;
                // A second, independent accumulator feeds ZoomBy instead of a point-anchored zoom.
                zoomSteps = pendingWheelDelta / 120;
                pendingWheelDelta %= 120;
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(syncRoot);
                }
            }
            if (active || wheelSteps != 0 || zoomSteps != 0)
            {
                UpdateAltState();
            }
            if (zoomSteps != 0)
            {
                ZoomBy(zoomSteps);
            }
            if (wheelSteps != 0)
            {
                // Wheel notches zoom around the last recorded pointer position. The sign flips
                // when the invert-wheel setting is on.
                viewport.ZoomAt(wheelPoint, ApplyWheelSign(wheelSteps, recorderSettings.InvertZoomWheel), zoomSpeedBox.Value);
            }
            // Redraws only when the viewport's animation step reports that something moved.
            if (viewport.StepAnimation(deltaSeconds))
            {
                OnFrameAvailable();
            }
            Rectangle region = viewport.GetBounds();
            // While the region keeps changing, the method only records the time of the last change
            // and returns, so nothing is saved in mid-motion.
            if (region != currentRegion)
            {
                currentRegion = region;
                lastRegionChangeUtc = DateTime.UtcNow;
                return;
            }
            // Saves once the drag has ended, the region differs from savedBounds, and more than
            // one second has passed since the last change.
            if (!active && region != savedBounds && DateTime.UtcNow - lastRegionChangeUtc > TimeSpan.FromSeconds(1))
            {
                SaveSettings2();
            }
        }

        /// <summary>
        /// Syncs the capture overlay, pointer timer and mouse hook with follow mode. It does
        /// nothing while IsBusy is true or after the form is disposed.
        /// </summary>
        private void RefreshRecordingState()
        {
            if (IsBusy() || base.IsDisposed)
            {
                return;
            }
            if (IsFollowOff())
            {
                // The overlay's exclusion, thickness and region are set before it is shown, so it
                // never appears with stale values.
                Overlay.SetExcludeFromCapture(excludeSwitch.Checked);
                Overlay.SetThickness(frameThicknessBox.Value);
                Overlay.UpdateRegion(viewport.GetBounds());
                if (!Overlay.GetShown())
                {
                    Overlay.ShowOverlay();
                }
                // The timer and frameClock are restarted only when the timer is stopped, so
                // repeated calls do not reset the running clock.
                if (!uiRefreshTimer.Enabled)
                {
                    frameClock.Restart();
                    uiRefreshTimer.Start();
                }
                mouseHook?.Start();
            }
            else
            {
                // With follow mode on, the overlay is hidden, the pointer timer stops, frameClock
                // is cleared and the hook stops listening.
                Overlay.HideOverlay();
                uiRefreshTimer.Stop();
                frameClock.Reset();
                mouseHook?.Stop();
            }
            RefreshOverlayLayout();
            centerButton.Visible = IsFollowOff();
            followRow.PerformLayout();
        }

        /// <summary>
        /// Centers the frame on the screen that holds the form. For example, bounds X=1920 and
        /// Width=2560 give a center X of 1920+1280=3200. The new position is then saved.
        /// </summary>
        internal void CenterOnScreen()
        {
            Rectangle bounds = Screen.FromControl(this).Bounds;
            viewport.MoveCenterTo(new Point(bounds.X + bounds.Width / 2, bounds.Y + bounds.Height / 2));
            OnFrameAvailable();
            SaveSettings2();
        }

        internal static int ApplyWheelSign(int steps, bool invert)
        {
            if (!invert)
            {
                return steps;
            }
            return -steps;
        }

        /// <summary>
        /// Copies persisted settings into the controls while IsLoading is true, then applies
        /// geometry and layout after the flag is cleared.
        /// </summary>
        private void LoadSettings2()
        {
            IsLoading = true;
            try
            {
                PopulateCombos();
                aspectIndex = 1;
                // The preset is matched by exact width and height equality. If several presets
                // match, the last one wins. If the stored width is not positive or nothing
                // matches, the index stays 1.
                for (int i = 0; i < AspectPresets.Ratios.Length; i++)
                {
                    if (recorderSettings.AspectWidth > 0.0 && AspectPresets.Ratios[i].GetWidth() == recorderSettings.AspectWidth && AspectPresets.Ratios[i].GetHeight() == recorderSettings.AspectHeight)
                    {
                        aspectIndex = i;
                    }
                }
                int qualityIndex = Array.FindIndex(AspectPresets.Qualities, MatchesQualityShortSide);
                // An unmatched quality falls back to index 2. Likewise, an unsupported fps falls
                // back to 30 and an unsupported CRF falls back to 23.
                qualityBox.SelectedIndex = qualityIndex >= 0 ? qualityIndex : 2;
                fpsSource.SelectValue(new[] { 24, 30, 60 }.Contains(recorderSettings.Fps) ? recorderSettings.Fps : 30);
                crfSelector.SelectValue(new[] { 1, 2, 18, 23 }.Contains(recorderSettings.Crf) ? recorderSettings.Crf : 23);
                systemSoundSwitch.SetChecked(recorderSettings.CaptureSystemAudio);
                // Volumes are clamped to 0–200 percent.
                systemVolume.PercentControl.Value = Math.Clamp(recorderSettings.SystemVolumePercent, 0, 200);
                microphoneVolume.PercentControl.Value = Math.Clamp(recorderSettings.MicrophoneVolumePercent, 0, 200);
                // The microphone switch is on only when the saved device still exists. A device
                // that has vanished is logged and recording continues without a microphone.
                string micSelection = string.IsNullOrEmpty(recorderSettings.MicrophoneDevice) ? null : FindMicrophoneDevice(recorderSettings.MicrophoneDevice);
                if (!string.IsNullOrEmpty(recorderSettings.MicrophoneDevice) && micSelection == null)
                {
                    Logger.Error("Saved microphone '" + recorderSettings.MicrophoneDevice + "' not found; recording without microphone", null);
                }
                microphoneSwitch.SetChecked(micSelection != null);
                // The selector still shows a sensible entry. It tries the saved device, then the
                // last used device, then the system default.
                microphoneBox.SelectValue(micSelection ?? FindMicrophoneDevice(recorderSettings.LastMicrophoneDevice) ?? "wasapi:default");
                UpdateSourceLabels();
                biggerSideSwitch.SetChecked(recorderSettings.ZoomToBiggerSide);
                viewport.SetFitInside(recorderSettings.ZoomToBiggerSide);
                cursorSwitch.SetChecked(recorderSettings.CaptureCursor);
                followSettingSwitch.SetChecked(followSettings.Enabled);
                followSwitch.SetChecked(followSettings.Enabled);
                zoneSlider.Value = followSettings.ZonePercent;
                // The smoothing enum value is used directly as the segment index.
                smoothingControl.SelectedIndex = (int)followSettings.Smoothing;
                ApplyZoomSettings();
                int modifierIndex = Array.IndexOf(ZoomKeys, recorderSettings.ZoomModifierVk);
                // An unknown modifier key falls back to index 1.
                zoomKeyBox.SelectedIndex = modifierIndex >= 0 ? modifierIndex : 1;
                zoomKeyBox.Text = zoomKeyBox.Items[zoomKeyBox.SelectedIndex];
                // The saved speed is rounded and then clamped to 1–50 to fit the spinner.
                zoomSpeedBox.Value = (int)Math.Clamp(Math.Round(recorderSettings.ZoomSpeedPercent), 1.0, 50.0);
                invertWheelFlag.SetChecked(recorderSettings.InvertZoomWheel);
                LoadSettings();
                // Rounds to the nearest multiple of 5 and then clamps to 10–100. For example, 37
                // gives 7.4, which rounds to 7, giving 35. Math.Round rounds halves to even, so
                // 12.5 gives 2.5, which rounds to 2, giving 10.
                maxZoomBox.Value = Math.Clamp((int)Math.Round(recorderSettings.MaxZoomInPercent / 5.0) * 5, 10, 100);
                viewport.SetZoomPercent(maxZoomBox.Value);
                frameThicknessBox.Value = Math.Clamp(recorderSettings.FrameThickness, 1, 10);
                Overlay.SetThickness(frameThicknessBox.Value);
                dimOutsideToggle.SetChecked(recorderSettings.DimOutside);
                dimOpacityControl.Value = Math.Clamp(recorderSettings.DimOpacityPercent, 0, 100);
                dimStrengthRow.SetTrailingText($"{dimOpacityControl.Value}%");
                // The opacity slider and its row are enabled only while dimming is on.
                dimOpacityControl.Enabled = dimStrengthRow.Enabled = recorderSettings.DimOutside;
                Overlay.SetActive(recorderSettings.DimOutside);
                Overlay.SetOpacity(recorderSettings.DimOpacityPercent);
                excludeSwitch.SetChecked(recorderSettings.ExcludeFromCapture);
                loggingSwitchBox.SetChecked(recorderSettings.LoggingEnabled);
                Logger.Enabled = recorderSettings.LoggingEnabled;
                themeBar.SelectedIndex = (int)ThemeManager.Preference();
                // A blank saved folder falls back to the system Videos directory.
                outputFolder = string.IsNullOrWhiteSpace(recorderSettings.OutputFolder) ? AppPaths.VideosDirectory : recorderSettings.OutputFolder;
                // The text box shows the template without the output suffix. OutputFileName adds
                // the suffix back.
                fileTemplateBox.ValueInput.InputBox.Text = StripSuffix(recorderSettings.FileTemplate);
                startHotkeyLabel.Text = KeyName(recorderSettings.HotkeyStart);
                pauseHotkeyLabel.Text = KeyName(recorderSettings.HotkeyPause);
                freezeHotkeyLabel.Text = KeyName(followSettings.FreezeHotkeyVk);
                freezeButton.Subtitle = freezeHotkeyLabel.Text;
            }
            finally
            {
                IsLoading = false;
            }
            // The aspect is applied first, so that a valid saved frame rectangle can then override
            // the default size it produces.
            ApplyAspect();
            if (recorderSettings.FrameWidth > 0 && recorderSettings.FrameHeight > 0)
            {
                viewport.SetBoundsClamped(new Rectangle(recorderSettings.FrameX, recorderSettings.FrameY, recorderSettings.FrameWidth, recorderSettings.FrameHeight));
            }
            ApplyCameraRect();
            // Both trackers start equal to the loaded bounds, so HandleMouseMove does not treat
            // the first tick as a change that needs saving.
            savedBounds = currentRegion = viewport.GetBounds();
            OnFrameAvailable();
            centerButton.Visible = IsFollowOff();
            RefreshAspectChoices();
            UpdateSaveToText();
            UpdatePreviewState();
            foreach (ScrollablePanel item in GetPanels())
            {
                item.PerformLayout();
            }
        }

        /// <summary>
        /// Zero means no key is assigned and shows an em dash. Any other value is named through the
        /// Keys enum; for example, 0x74 shows as "F5".
        /// </summary>
        private static string KeyName(int virtualKey)
        {
            if (virtualKey != 0)
            {
                return ((Keys)virtualKey).ToString();
            }
            return "—";
        }

        /// <summary>
        /// A null template, or one that lacks the suffix, falls back to "record". Otherwise the
        /// range operator cuts off exactly the suffix's length.
        /// </summary>
        private static string StripSuffix(string template)
        {
            if (template == null || !template.EndsWith(OutputFileSuffix, StringComparison.Ordinal))
            {
                return "record";
            }
            return template[..^OutputFileSuffix.Length];
        }

        /// <summary>
        /// Keeps only letters and digits, including non-Latin ones. For example, " my clip-1 "
        /// becomes "myclip1". If nothing is left, "record" is used before the suffix is appended.
        /// </summary>
        private string OutputFileName()
        {
            string text = new string(fileTemplateBox.ValueInput.InputBox.Text.Trim().Where(char.IsLetterOrDigit).ToArray());
            return (text.Length == 0 ? "record" : text) + OutputFileSuffix;
        }

        private void SetLanguage(ScaleMode language)
        {
            // Choosing the current language again is a no-op, which avoids a full BuildUi and a
            // save.
            if (Translations.CurrentLanguage == language)
            {
                return;
            }
            Translations.CurrentLanguage = language;
            BuildUi();
            SaveSettings2();
        }

        private void SetFollowEnabled(bool enabled)
        {
            // Ignored while loading, and when the settings value and both switches already equal
            // the requested state.
            if (IsLoading || (followSettings.Enabled == enabled && followSettingSwitch.Checked == enabled && followSwitch.Checked == enabled))
            {
                return;
            }
            followSettings.Enabled = enabled;
            // Both switches are updated so the title-area toggle and the settings toggle always
            // show the same state.
            followSettingSwitch.Checked = enabled;
            followSwitch.Checked = enabled;
            ApplyZoomSettings();
            followSettings.Save(null);
            // Shows or hides the overlay, pointer timer and hook to match the new mode.
            RefreshRecordingState();
        }

        private void ApplyZoomSettings()
        {
            viewport.SetFollowEnabled(followSettings.Enabled);
            // Converts the zone percent to a fraction. For example, 25 becomes 0.25.
            viewport.SetEdgeMargin(followSettings.ZonePercent / 100.0);
            viewport.SetSpringStiffness(followSettings.SmoothingFrequency);
            // The zone and smoothing controls are enabled only while follow mode is on.
            zoneSlider.Enabled = smoothingLabel.Enabled = smoothingControl.Enabled = (zoneLabel.Enabled = zoneHint.Enabled = followSettings.Enabled);
        }

        private void UpdateZoneLabel()
        {
            zoneLabel.SetTrailingText(string.Format(Translations.Translate("set.zoneValue"), zoneSlider.Value));
        }

        private void ToggleFreezeHotkey()
        {
            // Flips the frozen state and then refreshes the button and status text so they match
            // it.
            viewport.SetFrozen(!viewport.IsFrozen());
            UpdateFreezeButton();
            UpdateStatusText();
            Logger.Info(viewport.IsFrozen() ? "Frame frozen by hotkey" : "Frame released by hotkey");
        }

        private void UpdateFreezeButton()
        {
            bool frozen = viewport.IsFrozen();
            freezeButton.Text = Translations.Translate(frozen ? "ui.unfreeze" : "ui.freeze");
            // A frozen frame shows the stop icon with highlighting, and an unfrozen frame shows no
            // icon.
            freezeButton.Icon = frozen ? FrameFormat.Stop : FrameFormat.None;
            freezeButton.IsHighlighted = frozen;
            freezeButton.Invalidate();
        }

        private void SetAspectIndex(int index)
        {
            // Ignored while IsBusy is true or when the index lies outside AspectPresets.Ratios.
            if (IsBusy() || index < 0 || index >= AspectPresets.Ratios.Length)
            {
                return;
            }
            aspectIndex = index;
            RefreshAspectChoices();
            ApplyAspect();
            SaveSettings2();
        }

        /// <summary>
        /// Finds which button, if any, shows the current preset. A preset with no button is shown
        /// in the fifth slot: "Free" or "Своб." for a free ratio, otherwise as "W:H". That slot is
        /// then widened to 0.8 and selected.
        /// </summary>
        private void RefreshAspectChoices()
        {
            int num = Array.IndexOf(AspectButtonPresets, aspectIndex);
            string[] items = new[] {
                "9:16",
                "4:5",
                "1:1",
                "16:9",
                "⋯"
            };
            if (num < 0)
            {
                CropSettings preset = AspectPresets.Ratios[aspectIndex];
                items[4] = (preset.IsFree() ? (Translations.CurrentLanguage == ScaleMode.English ? "Free" : "Своб.") : $"{preset.GetWidth()}:{preset.GetHeight()}");
            }
            aspectChoiceBox.Items = items;
            aspectChoiceBox.Weights = new[] { 1f, 1f, 1f, 1f, num < 0 ? 0.8f : 0.55f };
            aspectChoiceBox.SelectedIndex = num >= 0 ? num : 4;
            // The tooltip describes the current aspect, or is empty when there is none.
            statusTips.SetToolTip(aspectChoiceBox, CurrentAspect?.Describe() ?? "");
        }

        private void UpdateSaveToText()
        {
            saveToRow.SetText(Translations.Translate("ui.saveTo"), outputFolder);
        }

        /// <summary>
        /// Returns null for a blank ID or an unknown device. Otherwise it returns the entry's
        /// AltName, which is the value the microphone selector selects by.
        /// </summary>
        private string FindMicrophoneDevice(string deviceId)
        {
            if (string.IsNullOrWhiteSpace(deviceId))
            {
                return null;
            }
            int num = FindMicrophoneIndex(deviceId);
            if (num < 0)
            {
                return null;
            }
            return microphoneDevices[num].AltName;
        }

        private void OpenThirdPartyNotices()
        {
            // The notices file is looked for beside the application's base directory.
            string text = Path.Combine(AppContext.BaseDirectory, "THIRD-PARTY-NOTICES.txt");
            if (!File.Exists(text))
            {
                // A missing file produces a warning that includes the full path that was checked.
                WindowDialogs.ShowMessageBox(string.Format(Translations.Translate("about.noticesMissing"), text), "Fenteria", MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1);
                return;
            }
            try
            {
                Process.Start(new ProcessStartInfo(text) { UseShellExecute = true });
            }
            catch (Exception exception)
            {
                // A failure to launch the file is logged and not shown to the user.
                Logger.Error("Could not open the third-party notices", exception);
            }
        }

        private bool IsProLicensed()
        {
            return licenseService.IsPro();
        }

        /// <summary>
        /// Rebuilds the license section. Pro licenses show the permit details. Free licenses show
        /// the key panel and, when purchasing is available, the upgrade button.
        /// </summary>
        private void RefreshLicenseUi()
        {
            aboutPanel.Badge.Text = (IsProLicensed() ? "PRO" : "FREE");
            aboutPanel.Title = Translations.Translate(IsProLicensed() ? "about.pro" : "about.free");
            aboutPanel.Detail = (IsProLicensed() ? ProLicenseText(licenseService.GetPermit()) : Translations.Translate("about.freeSub"));
            aboutNote.Visible = (licenseButton.Visible = !IsProLicensed());
            upgradeButton.Visible = !IsProLicensed() && AppInfo.CanPurchase();
            renewButton.Visible = licenseService.GetRenewal() != null;
            // The grace state applies only to a Pro license whose status is OutputKind.File. It
            // excludes the renewal banner, because renewalDue requires not being in grace.
            bool inGrace = IsProLicensed() && licenseService.GetStatus() == OutputKind.File;
            // A renewal reminder that was postponed for today stays hidden until the next day.
            bool renewalDue = !inGrace && IsRenewalDue() && !IsRenewLaterToday();
            if (inGrace)
            {
                renewLabel.Text = Translations.Translate("lic.grace");
            }
            if (renewalDue)
            {
                renewLabel.Text = string.Format(Translations.Translate("lic.renewBanner"), LicenseService());
            }
            renewLabel.Visible = inGrace | renewalDue;
            buyButton.Visible = renewalDue;
            // The activate button also appears after expiry, even when no renewal is due.
            activateButton.Visible = renewalDue || licenseExpired;
            aboutPanel.PerformLayout();
            aboutPanel.Invalidate();
            bottomRow.PerformLayout();
        }

        /// <summary>
        /// Empty text hides the banner. A highlighted banner takes the system highlight color, and
        /// otherwise its color provider is cleared.
        /// </summary>
        private void ShowBanner(string text, bool highlighted)
        {
            bannerLabel.Text = text;
            bannerLabel.ColorProvider = (highlighted ? new Func<Color>(() => SystemColors.Highlight) : null);
            bannerLabel.Visible = text.Length > 0;
            bottomRow.PerformLayout();
        }
    }
}
