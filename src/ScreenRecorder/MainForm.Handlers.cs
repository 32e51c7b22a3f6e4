/*
 * Builds and drives the recorder's main window. BuildSettingsPanels and BuildAboutPanel stack rows
 * whose labels start empty, and ApplyLocalizedText later fills every label from translation keys,
 * so it depends on those rows already existing. Layout places the title bar, tab bar and status
 * bar, and stacks every scrollable panel in the same remaining area; ShowTab then picks which one
 * is visible. Most control handlers apply the change at once, then persist it only when IsLoading
 * is false, so filling controls from stored settings does not write the settings back.
 * recorderSettings, followSettings, cameraFocus, viewport and Overlay are the shared state these
 * handlers update.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using App.Themes;
using App.Widgets;
using Fenteria;

namespace ScreenRecorder
{
    public sealed partial class MainForm : Form
    {
        /// <summary>
        /// The delegate fields below point at LambdaCache instance methods and are static and not
        /// readonly, so other code in the assembly can replace any of them with a different
        /// implementation.
        /// </summary>
        internal static Action<string> LogAction = new Action<string>(LambdaCache.Instance.ShowErrorBox);

        internal static readonly int[] ChoiceOrder = new int[5] { 2, 1, 4, 5, 3 };

        /// <summary>
        /// Takes an int key code and returns whether that key is currently down, according to the
        /// cached implementation.
        /// </summary>
        internal static Func<int, bool> IsKeyHeld = new Func<int, bool>(LambdaCache.Instance.IsKeyDown);

        internal static Action ResetAction = new Action(LambdaCache.Instance.ResetHotkeyState);

        /// <summary>
        /// The trailing zero is one more entry in the table; the array has seven slots.
        /// </summary>
        private static readonly int[] ShortcutKeys = new int[7] { 113, 114, 115, 117, 118, 122, 0 };

        internal static Func<Point> CursorPosition = new Func<Point>(LambdaCache.Instance.GetCursorPosition);

        private static readonly Color AccentColor = Color.FromArgb(255, 190, 0);

        internal static TimeSpan ToastDuration = TimeSpan.FromSeconds(2);

        internal static Func<IWin32Window, string, string, FreeLimitChoice> ShowFreeLimitDialog = new Func<IWin32Window, string, string, FreeLimitChoice>(LambdaCache.Instance.ShowFreeLimitDialog);

        internal static Func<string, string, DialogResult> ConfirmDialog = new Func<string, string, DialogResult>(LambdaCache.Instance.AskYesNo);

        internal static Func<string, string, DialogResult> InfoDialog = new Func<string, string, DialogResult>(LambdaCache.Instance.AskContinueWarning);

        private static readonly int[] AspectButtonPresets = new int[4] { 1, 2, 3, 4 };

        /// <summary>
        /// Holds three modifier virtual-key constants from NativeMethods plus a zero entry, four
        /// values in all.
        /// </summary>
        private static readonly int[] ZoomKeys = new int[4] { NativeMethods.VkMenu, NativeMethods.VkControl, NativeMethods.VkShift, 0 };

        /// <summary>
        /// Invariant culture gives the same number and date formatting whatever the user's regional
        /// settings are.
        /// </summary>
        private static readonly CultureInfo Culture = CultureInfo.InvariantCulture;

        internal static Action<string, string> NotifyAction = new Action<string, string>(LambdaCache.Instance.ShowInfoMessage);

        /// <summary>
        /// Five times the length of ToastDuration: 10 seconds against 2.
        /// </summary>
        internal static TimeSpan StatusDuration = TimeSpan.FromSeconds(10);

        internal static Func<string, string, bool, string, bool> AskWithButton = new Func<string, string, bool, string, bool>(LambdaCache.Instance.ConfirmWithButton);

        internal static Action<string> OpenLink = new Action<string>(LambdaCache.Instance.OpenUrl);

        internal static Action<string, string, bool> ShowMessageAction = new Action<string, string, bool>(LambdaCache.Instance.ShowMessage);

        /// <summary>
        /// RegisterWindowMessage returns the same message identifier for the same string in every
        /// process of the session, so separate instances can exchange this message.
        /// </summary>
        internal static readonly int ActivationMutexId = NativeMethods.RegisterWindowMessage("Fenteria.Activate");

        /// <summary>
        /// Adds rows in display order. Rows kept in fields are created with empty text, and
        /// ApplyLocalizedText fills them later. The lock notice goes first, above all sections.
        /// </summary>
        private void BuildSettingsPanels(StackPanel panel)
        {
            panel.AddItem<TextLabel>(lockedNotice, 0f);
            // The sound section is kept in soundTab and, unlike the six sections gathered at the
            // end, is not added to settingsControls.
            soundTab = AddPanel(panel, "set.sound", 10f);
            systemSourceLabel = soundTab.AddItem(new LabeledRow("", null)
            {
                RowHeight = 24f
            }, 8);
            soundTab.AddItem(systemLevelMeter, 7);
            soundTab.AddItem(systemVolume, 4);
            micSourceLabel = soundTab.AddItem(new LabeledRow("", null)
            {
                RowHeight = 24f
            }, 12);
            soundTab.AddItem(microphoneBox, 8);
            soundTab.AddItem(quietLink, 6);
            soundTab.AddItem(microphoneLevelMeter, 8);
            soundTab.AddItem(microphoneVolume, 4);
            outputLabel = soundTab.AddItem(new LabeledRow("", null)
            {
                RowHeight = 34f
            }, 10);
            ColorModeControl cameraPanel = AddPanel(panel, "set.camera", 10f);
            cameraDeviceLabel = cameraPanel.AddItem(new TextLabel("")
            {
                Style = ExposureMode.Muted
            }, 8);
            cameraPanel.AddItem(cameraBox, 6);
            // The camera mode row carries the size picker as its trailing control, so relabelling
            // the row leaves the picker in place.
            cameraModeLabel = cameraPanel.AddItem(new LabeledRow("", cameraSizeBox)
            {
                RowHeight = 34f
            }, 10);
            cameraShapeLabel = cameraPanel.AddItem(new TextLabel("")
            {
                Style = ExposureMode.Muted
            }, 10);
            cameraPanel.AddItem(cameraShapeBar, 6);
            cameraMirrorLabel = cameraPanel.AddItem(new LabeledRow("", cameraMirrorSwitch), 10);
            cameraBorderLabel = cameraPanel.AddItem(new LabeledRow("", cameraBorderSwitch));
            cameraKeyFullLabel = cameraPanel.AddItem(new LabeledRow("", fullHotkeyPicker), 6);
            cameraKeyShowLabel = cameraPanel.AddItem(new LabeledRow("", showHotkeyPicker));
            cameraPanel.AddItem(modifierTipLabel, 6);
            cameraPanel.AddItem(resetCameraButton, 10);
            ColorModeControl framePanel = AddPanel(panel, "set.frame", 10f);
            followSettingRow = framePanel.AddItem(new LabeledRow("", followSettingSwitch), 8);
            zoneLabel = framePanel.AddItem(new LabeledRow("", null)
            {
                RowHeight = 24f
            }, 6);
            framePanel.AddItem(zoneSlider, 4);
            framePanel.AddItem(zoneHint, 4);
            framePanel.AddItem(smoothingLabel, 12);
            framePanel.AddItem(smoothingControl, 8);
            // The freeze, zoom-key and camera-key rows are each followed by a busy hint and a swap
            // link. The swap links call the same swapAction.
            freezeKeyRow = framePanel.AddItem(new LabeledRow("", freezeHotkeyLabel), 12);
            zoomKeyRow = framePanel.AddItem(new LabeledRow("", zoomKeyBox));
            framePanel.AddItem(zoomKeyBusyHint, 2);
            framePanel.AddItem(zoomKeySwapLink, 2);
            cameraKeyRow = framePanel.AddItem(new LabeledRow("", cameraKeyBox));
            framePanel.AddItem(cameraKeyBusyHint, 2);
            framePanel.AddItem(cameraKeySwapLink, 2);
            invertWheelTip = framePanel.AddItem(new LabeledRow("", invertWheelFlag));
            zoomStepRow = framePanel.AddItem(new LabeledRow("", zoomSpeedBox));
            maxZoomTip = framePanel.AddItem(new LabeledRow("", maxZoomBox));
            framePanel.AddItem(maxZoomHint, 2);
            ColorModeControl lookPanel = AddPanel(panel, "set.look", 10f);
            thicknessRow = lookPanel.AddItem(new LabeledRow("", frameThicknessBox), 8);
            dimRow = lookPanel.AddItem(new LabeledRow("", dimOutsideToggle));
            // Compact row with no trailing control. OnDimStrengthChanged sets its trailing text to
            // the current percentage.
            dimStrengthRow = lookPanel.AddItem(new LabeledRow("", null)
            {
                Compact = true
            }, 6);
            lookPanel.AddItem(dimOpacityControl, 4);
            excludeRow = lookPanel.AddItem(new LabeledRow("", excludeSwitch), 8);
            ColorModeControl videoPanel = AddPanel(panel, "set.video", 10f);
            crfRow = videoPanel.AddItem(new LabeledRow("", crfSelector)
            {
                RowHeight = 34f
            }, 8);
            encoderLabel = videoPanel.AddItem(new LabeledRow("", null)
            {
                RowHeight = 34f
            });
            ColorModeControl filesPanel = AddPanel(panel, "set.files", 10f);
            fileNameRow = filesPanel.AddItem(new LabeledRow("", fileTemplateBox), 8);
            startKeyRow = filesPanel.AddItem(new LabeledRow("", startHotkeyLabel));
            pauseKeyRow = filesPanel.AddItem(new LabeledRow("", pauseHotkeyLabel));
            ColorModeControl generalPanel = AddPanel(panel, "set.general", 10f);
            generalPanel.AddItem(themeLabel, 8);
            generalPanel.AddItem(themeBar, 8);
            languageRow = generalPanel.AddItem(new LabeledRow("", languageBox)
            {
                RowHeight = 34f
            }, 12);
            loggingRow = generalPanel.AddItem(new LabeledRow("", loggingSwitchBox));
            panel.AddItem(resetSettingsLink, 16);
            // Only these six sections are collected. soundTab is not in this list.
            settingsControls.AddRange(new ColorModeControl[6] { cameraPanel, framePanel, lookPanel, videoPanel, filesPanel, generalPanel });
        }

        private void BuildAboutPanel(StackPanel panel)
        {
            panel.AddItem<BrandHeader>(proFeatures, 4);
            ColorModeControl licensePanel = AddPanel(panel, "about.license", 10f);
            licensePanel.AddItem<LicenseRow>(aboutPanel, 10);
            licensePanel.AddItem<ActionButton>(upgradeButton, 14);
            licensePanel.AddItem<TextLabel>(aboutNote, 14);
            licensePanel.AddItem<LicenseKeyPanel>(licenseButton, 8);
            licensePanel.AddItem<TextLabel>(bannerLabel, 6);
            licensePanel.AddItem<TextLabel>(renewLabel, 14);
            licensePanel.AddItem<ActionButton>(activateButton, 8);
            licensePanel.AddItem<ActionButton>(buyButton, 6);
            licensePanel.AddItem<ActionButton>(renewButton, 14);
            ColorModeControl linksPanel = panel.AddItem(new ColorModeControl
            {
                Gap = 0f,
                TopPadding = 4f,
                BottomPadding = 4f
            });
            // Both checks test constant, non-empty strings, so the website and support entries are
            // added every time.
            if ("https://recorder-site.example".Length > 0)
            {
                linksPanel.AddItem(websiteLink);
            }
            if ("support@recorder-site.example".Length > 0)
            {
                linksPanel.AddItem(supportLink);
            }
            // Only websiteLink, supportLink and logsLink go into the strip. emailLink gets text in
            // ApplyLocalizedText but is not added here.
            linksPanel.AddItem(logsLink);
            panel.AddItem(licenseHint, 40);
            panel.AddItem(noticesLink, 4);
        }

        /// <summary>
        /// Rewrites every visible string from the current language. It also refreshes the hotkey
        /// pickers, source labels and license UI, then lays the panels out again, so it is safe to
        /// call again after each language switch.
        /// </summary>
        private void ApplyLocalizedText()
        {
            TabBar.Labels = new string[3]
            {
                App.Widgets.Translations.Translate("tab.record"),
                App.Widgets.Translations.Translate("tab.settings"),
                App.Widgets.Translations.Translate("tab.about")
            };
            // There are two language positions: language 0 selects toggle index 0 and any other
            // value selects 1. This matches the index-to-language mapping in
            // OnLanguageChangedByIndex.
            TitleBar.LanguageToggle.SelectedIndex = ((App.Widgets.Translations.CurrentLanguage != 0) ? 1 : 0);
            // panelTitles pairs each section title label with its translation key, so section
            // headers are relabelled without a field for each one.
            foreach (var entry in panelTitles)
            {
                TextLabel label = entry.Item1;
                string key = entry.Item2;
                label.Text = App.Widgets.Translations.Translate(key);
            }
            advancedLabel.Text = App.Widgets.Translations.Translate("ui.sound");
            systemSoundRow.Text = App.Widgets.Translations.Translate("ui.systemSound");
            microphoneRow.Text = App.Widgets.Translations.Translate("ui.microphone");
            cameraRow.Text = App.Widgets.Translations.Translate("ui.camera");
            noCameraLabel.Text = App.Widgets.Translations.Translate("cam.none");
            cameraDeviceLabel.Text = App.Widgets.Translations.Translate("cam.device");
            cameraModeLabel.Text = App.Widgets.Translations.Translate("cam.mode");
            cameraShapeLabel.Text = App.Widgets.Translations.Translate("cam.shape");
            cameraShapeBar.Items = new string[2]
            {
                App.Widgets.Translations.Translate("cam.circle"),
                App.Widgets.Translations.Translate("cam.rounded")
            };
            cameraMirrorLabel.Text = App.Widgets.Translations.Translate("cam.mirror");
            cameraBorderLabel.Text = App.Widgets.Translations.Translate("cam.border");
            cameraKeyFullLabel.Text = App.Widgets.Translations.Translate("cam.keyFull");
            cameraKeyShowLabel.Text = App.Widgets.Translations.Translate("cam.keyShow");
            cameraKeyRow.Text = App.Widgets.Translations.Translate("set.cameraKey");
            UpdateModifierTip();
            resetCameraButton.Text = App.Widgets.Translations.Translate("cam.reset");
            // Picker items may not be filled yet on the first call; the pickers are refreshed only
            // once items exist.
            if (fullHotkeyPicker.Items != null)
            {
                RefreshHotkeyPickers();
            }
            systemSourceLabel.Text = App.Widgets.Translations.Translate("ui.systemSound");
            micSourceLabel.Text = App.Widgets.Translations.Translate("ui.microphone");
            quietLink.Text = App.Widgets.Translations.Translate("quiet.link");
            lockedNotice.Text = App.Widgets.Translations.Translate("set.lockedWhileRecording");
            UpdateSourceLabels();
            biggerSideRow.Text = App.Widgets.Translations.Translate("ui.bigger");
            cursorRow.Text = App.Widgets.Translations.Translate("ui.cursor");
            followRow.Text = App.Widgets.Translations.Translate("ui.follow");
            centerButton.Text = App.Widgets.Translations.Translate("ui.center");
            pauseButton.Text = App.Widgets.Translations.Translate("ui.pause");
            openLastButton.Text = App.Widgets.Translations.Translate("ui.playLast");
            openFolderButton.Text = App.Widgets.Translations.Translate("ui.recordings");
            finishButton.Text = App.Widgets.Translations.Translate("ui.stopSave");
            followSettingRow.Text = App.Widgets.Translations.Translate("set.follow");
            zoneLabel.Text = App.Widgets.Translations.Translate("set.zone");
            zoneHint.Text = App.Widgets.Translations.Translate("set.zoneHint");
            smoothingLabel.Text = App.Widgets.Translations.Translate("set.smooth");
            // Builds five smoothing labels, one for each index 0 to 4. Their order must match the
            // FollowSmoothing casts in OnSmoothingIndexChanged.
            smoothingControl.Items = Enumerable.Range(0, 5).Select(LambdaCache.Instance.GetSmartMessageText).ToArray();
            freezeKeyRow.Text = App.Widgets.Translations.Translate("set.freeze");
            zoomKeyRow.Text = App.Widgets.Translations.Translate("set.zoomKey");
            zoomStepRow.Text = App.Widgets.Translations.Translate("set.zoomStep");
            invertWheelTip.Text = App.Widgets.Translations.Translate("set.invertWheel");
            maxZoomTip.Text = App.Widgets.Translations.Translate("set.maxZoom");
            // Formats the current max-zoom value into the translated template, for example 300
            // gives the template with 300 in its placeholder. OnMaxZoomChanged repeats this so the
            // hint stays current.
            maxZoomHint.Text = string.Format(App.Widgets.Translations.Translate("set.maxZoomHint"), maxZoomBox.Value);
            thicknessRow.Text = App.Widgets.Translations.Translate("set.thickness");
            dimRow.Text = App.Widgets.Translations.Translate("set.dim");
            dimStrengthRow.Text = App.Widgets.Translations.Translate("set.dimStrength");
            excludeRow.Text = App.Widgets.Translations.Translate("set.exclude");
            crfRow.Text = App.Widgets.Translations.Translate("set.quality");
            encoderLabel.Text = App.Widgets.Translations.Translate("set.encoder");
            outputLabel.Text = App.Widgets.Translations.Translate("set.output");
            fileNameRow.Text = App.Widgets.Translations.Translate("set.fileName");
            // Every language change overwrites the file name template value with the translated
            // default suffix.
            fileTemplateBox.Value = App.Widgets.Translations.Translate("set.fileSuffix");
            startKeyRow.Text = App.Widgets.Translations.Translate("set.startStop");
            pauseKeyRow.Text = App.Widgets.Translations.Translate("set.pause");
            themeLabel.Text = App.Widgets.Translations.Translate("set.theme");
            themeBar.Items = new string[3]
            {
                App.Widgets.Translations.Translate("theme.dark"),
                App.Widgets.Translations.Translate("theme.light"),
                App.Widgets.Translations.Translate("theme.system")
            };
            languageRow.Text = App.Widgets.Translations.Translate("set.language");
            loggingRow.Text = App.Widgets.Translations.Translate("set.logging");
            resetSettingsLink.Text = App.Widgets.Translations.Translate("set.reset");
            proFeatures.Subtitle = App.Widgets.Translations.Translate("about.tagline");
            proFeatures.Description = string.Format(App.Widgets.Translations.Translate("about.version"), GetInformationalVersion());
            renewButton.Text = App.Widgets.Translations.Translate("lic.deactivate");
            activateButton.Text = App.Widgets.Translations.Translate("lic.renew");
            buyButton.Text = App.Widgets.Translations.Translate("lic.renewLater");
            // Called between the license button labels and the upgrade button text, so the license
            // state is refreshed with the new language as well.
            RefreshLicenseUi();
            upgradeButton.Text = string.Format(App.Widgets.Translations.Translate("about.buyPrice"), ProPriceText());
            aboutNote.Text = App.Widgets.Translations.Translate("about.haveKey");
            licenseButton.ActivateButton.Text = App.Widgets.Translations.Translate("about.activate");
            websiteLink.Text = App.Widgets.Translations.Translate("about.site");
            supportLink.Text = App.Widgets.Translations.Translate("about.support");
            emailLink.Text = App.Widgets.Translations.Translate("about.updates");
            emailLink.Detail = App.Widgets.Translations.Translate("about.updatesNote");
            logsLink.Text = App.Widgets.Translations.Translate("about.logs");
            logsLink.Detail = App.Widgets.Translations.Translate("about.logsNote");
            licenseHint.Text = App.Widgets.Translations.Translate("about.copyright");
            noticesLink.Text = App.Widgets.Translations.Translate("about.thirdParty");
            // Forces each panel to lay out again now that its texts have changed, then repaints
            // the whole form including child controls.
            ScrollablePanel[] panels = GetPanels();
            foreach (ScrollablePanel panel in panels)
            {
                panel.PerformLayout();
            }
            Invalidate(invalidateChildren: true);
        }

        /// <summary>
        /// Reads the informational version attribute from this assembly. If the attribute is
        /// missing it falls back to the fixed default string, so the about text always has a value.
        /// </summary>
        private static string GetInformationalVersion()
        {
            return typeof(MainForm).Assembly.GetCustomAttributes(typeof(AssemblyInformationalVersionAttribute), inherit: false).OfType<AssemblyInformationalVersionAttribute>().FirstOrDefault()?.InformationalVersion ?? "0.9.0";
        }

        /// <summary>
        /// Switching to a disabled tab falls back to tab 0. The panel whose position equals the
        /// index becomes visible and all others are hidden.
        /// </summary>
        private void ShowTab(int index)
        {
            if (!TabBar.IsItemEnabled(index))
            {
                index = 0;
            }
            TabBar.SelectedIndex = index;
            for (int i = 0; i < GetPanels().Length; i++)
            {
                GetPanels()[i].Visible = i == index;
            }
            // Index 1 is the settings tab (labels are record, settings, about). Opening it while
            // not busy starts encoder detection and reads camera sizes so the pickers are current.
            if (index == 1 && !IsBusy())
            {
                StartEncoderDetection();
                ReadCameraSizesAsync();
            }
            UpdatePreviewState();
        }

        /// <summary>
        /// Works in logical units at 96 DPI: width fixed at 440, height equal to the working area
        /// minus 24, clamped to 480..778. Example: a 1040 px area at scale 1.0 gives 1016, clamped
        /// to 778. At scale 1.5 it gives 693−24=669. A 600 px area at scale 1.25 gives 456, raised
        /// to 480.
        /// </summary>
        private Size ComputeWindowSize()
        {
            Rectangle workingArea = Screen.FromControl(this).WorkingArea;
            int availableHeight = (int)((float)workingArea.Height / Dpi.Scale) - 24;
            return new Size(440, Math.Min(778, Math.Max(480, availableHeight)));
        }

        /// <summary>
        /// Converts the logical size to pixels. With bounds, it keeps their location but always
        /// replaces their size with the computed one; without bounds, it only resizes in place.
        /// </summary>
        private void ApplyBounds(Rectangle? bounds = null)
        {
            Size size = ComputeWindowSize();
            Size scaledSize = new Size(Dpi.ScaleToPixels(size.Width), Dpi.ScaleToPixels(size.Height));
            if (bounds.HasValue)
            {
                Rectangle valueOrDefault = bounds.GetValueOrDefault();
                base.Bounds = new Rectangle(valueOrDefault.Location, scaledSize);
            }
            else
            {
                base.Size = scaledSize;
            }
        }

        /// <summary>
        /// Insets everything by a border of at least one pixel, because Math.Max stops scaling from
        /// rounding it to zero. The title bar goes at the top, the tab bar under it and the status
        /// bar at the bottom. Every panel fills the space between, so visibility alone decides
        /// which one shows.
        /// </summary>
        protected override void OnLayout(LayoutEventArgs e)
        {
            base.OnLayout(e);
            int width = base.ClientSize.Width;
            int height = base.ClientSize.Height;
            int border = Math.Max(1, Dpi.ScaleToPixels(1f));
            int titleHeight = Dpi.ScaleToPixels(44f);
            int tabHeight = Dpi.ScaleToPixels(40f);
            int statusHeight = Dpi.ScaleToPixels(32f);
            TitleBar.SetBounds(border, border, width - 2 * border, titleHeight);
            TabBar.SetBounds(border, border + titleHeight, width - 2 * border, tabHeight);
            statusBar.SetBounds(border, height - border - statusHeight, width - 2 * border, statusHeight);
            ScrollablePanel[] panels = GetPanels();
            foreach (ScrollablePanel panel in panels)
            {
                // Panel height is the client height minus two borders and the three bar heights.
                // At 1:1 scaling a 778 px client leaves 778−2−44−40−32=660.
                panel.SetBounds(border, border + titleHeight + tabHeight, width - 2 * border, height - 2 * border - titleHeight - tabHeight - statusHeight);
            }
        }

        /// <summary>
        /// BaseDpi is set before ApplyBounds so the first sizing uses it. The two window attribute
        /// calls need a real handle, which is why they are made here.
        /// </summary>
        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            Dpi.BaseDpi = 96;
            ApplyBounds();
            int cornerPreference = 2;
            // Passes the value by reference with a 4-byte size, matching the int it points to.
            SetWindowAttribute(base.Handle, 33, ref cornerPreference, 4);
            ApplyTheme();
            // Registers this form as the owner for WindowDialogs. OnHandleDestroyed undoes this.
            WindowDialogs.MainForm = this;
        }

        protected override void OnHandleDestroyed(EventArgs e)
        {
            // Clears the shared reference only if it still points to this form, so a form that
            // registered later is not unset.
            if (WindowDialogs.MainForm == this)
            {
                WindowDialogs.MainForm = null;
            }
            base.OnHandleDestroyed(e);
        }

        protected override CreateParams CreateParams
        {
            get
            {
                // The bits are ORed into the base values, so the styles WinForms already sets are
                // kept.
                CreateParams createParams = base.CreateParams;
                createParams.Style |= 655360;
                createParams.ClassStyle |= 131072;
                return createParams;
            }
        }

        /// <summary>
        /// Sets the background from the applied theme. The dark-mode attribute is pushed only once
        /// a handle exists; before that, OnHandleCreated calls this again, so the attribute is
        /// still applied.
        /// </summary>
        private void ApplyTheme()
        {
            BackColor = ThemeManager.AppliedTheme().GetBackground();
            int darkMode = (ThemeManager.IsDark() ? 1 : 0);
            if (base.IsHandleCreated)
            {
                SetWindowAttribute(base.Handle, 20, ref darkMode, 4);
            }
            Invalidate(invalidateChildren: true);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // The pen width is at least one pixel, matching the border inset used in OnLayout.
            using (Pen pen = new Pen(ThemeManager.AppliedTheme().GetCardBorder(), Math.Max(1, Dpi.ScaleToPixels(1f))))
            {
                // Subtracting one from width and height keeps the right and bottom edges inside
                // the client area, because DrawRectangle covers width+1 by height+1 pixels.
                e.Graphics.DrawRectangle(pen, 0, 0, base.ClientSize.Width - 1, base.ClientSize.Height - 1);
            }
        }

        /// <summary>
        /// Draws the logo in white on a transparent 64x64 bitmap, inset by 2 px on each side, and
        /// turns it into an icon.
        /// </summary>
        private static Icon CreateTrayIcon()
        {
            using Bitmap bitmap = new Bitmap(64, 64);
            using (Graphics graphics = Graphics.FromImage(bitmap))
            {
                Painter.DrawGlyph(graphics, FrameFormat.Logo, new RectangleF(2f, 2f, 60f, 60f), Color.White);
            }
            IntPtr hicon = bitmap.GetHicon();
            // Icon.FromHandle does not take ownership of the handle, so the clone makes an owned
            // copy before DestroyIcon frees the native icon below.
            Icon result = (Icon)Icon.FromHandle(hicon).Clone();
            DestroyIcon(hicon);
            return result;
        }

        private Camera GetPresenter()
        {
            // Returns null when no camera is active, so callers must handle a missing frame.
            return activeCamera?.LatestFrame;
        }

        private void OnCameraReleased()
        {
            SaveSettings2();
        }

        /// <summary>
        /// Moves the overlay to the given corner using the current capture aspect, saves, then
        /// refreshes the layout so the move shows at once.
        /// </summary>
        private void MoveCameraToCorner(int index)
        {
            cameraFocus.MoveToCorner(index, CaptureAspect());
            SaveSettings2();
            RefreshOverlayLayout();
        }

        private void ApplyCameraShape(Verbosity shape)
        {
            ApplyOverlayShape(shape);
        }

        private void OnCameraHideRequested()
        {
            ToggleVisibility();
        }

        private void OnOverlayTick(object sender, EventArgs e)
        {
            RefreshOverlayLayout();
        }

        private void OnExclusionTick(object sender, EventArgs e)
        {
            RefreshOverlayVisibility();
        }

        private void OnCameraKeyPicked(object sender, int index)
        {
            OnCameraModifierChanged(index);
        }

        /// <summary>
        /// Both swap links call the same swapAction. When no action is set, the click does nothing.
        /// </summary>
        private void OnZoomKeySwapClicked(object sender, EventArgs e)
        {
            if (swapAction != null)
            {
                swapAction();
            }
        }

        private void OnCameraKeySwapClicked(object sender, EventArgs e)
        {
            if (swapAction != null)
            {
                swapAction();
            }
        }

        /// <summary>
        /// While settings are loading this does nothing at all, not even the overlay refresh.
        /// </summary>
        private void OnCameraToggled(object sender, EventArgs e)
        {
            if (!IsLoading)
            {
                SaveSettings2();
                RefreshOverlayLayout();
            }
        }

        /// <summary>
        /// Order matters: candidates are refreshed and the choice saved before sizes are read again
        /// for the newly picked device.
        /// </summary>
        private void OnCameraPicked(object sender, EventArgs e)
        {
            if (!IsLoading)
            {
                RefreshCameraCandidates();
                SaveSettings2();
                ReadCameraSizesAsync();
            }
        }

        private void OnCameraSizePicked(object sender, EventArgs e)
        {
            if (!IsLoading)
            {
                SaveSettings2();
            }
        }

        private void OnCameraShapePicked(object sender, int index)
        {
            ApplyOverlayShape((Verbosity)index);
        }

        /// <summary>
        /// The mirror flag and overlay refresh apply even while loading; only the save is skipped.
        /// OnBorderToggled follows the same pattern.
        /// </summary>
        private void OnMirrorToggled(object sender, EventArgs e)
        {
            cameraFocus.Mirror = cameraMirrorSwitch.Checked;
            if (!IsLoading)
            {
                SaveSettings2();
            }
            RefreshOverlayLayout();
        }

        private void OnBorderToggled(object sender, EventArgs e)
        {
            cameraFocus.Border = cameraBorderSwitch.Checked;
            if (!IsLoading)
            {
                SaveSettings2();
            }
            RefreshOverlayLayout();
        }

        private void OnFullKeyPicked(object sender, int index)
        {
            SetHotkeySlot(true, index);
        }

        private void OnShowKeyPicked(object sender, int index)
        {
            SetHotkeySlot(false, index);
        }

        /// <summary>
        /// Lays the overlay out again for the current aspect, turns full mode off and zoomed mode
        /// on with the flags shown, then saves and redraws.
        /// </summary>
        private void OnResetRequested(object sender, EventArgs e)
        {
            cameraFocus.ResetLayout(CaptureAspect());
            cameraFocus.SetFull(false, false);
            cameraFocus.SetZoomed(true, false);
            SaveSettings2();
            RefreshOverlayLayout();
        }

        /// <summary>
        /// Refreshes the camera list each time the window is activated, unless it is busy, so the
        /// list reflects the devices present at that moment.
        /// </summary>
        private void OnFormActivated(object sender, EventArgs e)
        {
            if (!IsBusy())
            {
                RefreshCameraList();
            }
        }

        private bool MatchesSelectedCamera(CaptureJob job)
        {
            // A job matches when its Id equals the selected value of the camera box,
            // compared as a string. A null selection matches only a null Id.
            return job.Id == cameraBox.GetSelectedValue() as string;
        }

        /// <summary>
        /// Both dimensions must equal the stored camera size. A matching width with a different
        /// height returns false.
        /// </summary>
        private bool MatchesCameraSize(CameraSize size)
        {
            if (size.Width == recorderSettings.CameraWidth)
            {
                return size.Height == recorderSettings.CameraHeight;
            }
            return false;
        }

        private void OnRegisterHotkeys(object sender, EventArgs e)
        {
            // Any previous registrar is unregistered before it is replaced, and the new one is bound to
            // this window's handle.
            HotkeyRegistrar?.Unregister();
            HotkeyRegistrar = new HotkeyBinder(base.Handle);
            HotkeyRegistrar.Register(recorderSettings, followSettings.FreezeHotkeyVk);
            Logger.Info("Global hotkeys registered");
        }

        /// <summary>
        /// Positions 0–3 map straight through AspectButtonPresets (0→1 … 3→4). Any higher position
        /// opens a menu of all aspect ratios not rejected by IsNotReservedKey.
        /// </summary>
        private void OnAspectIndexChanged(object sender, int index)
        {
            if (index < AspectButtonPresets.Length)
            {
                SetAspectIndex(AspectButtonPresets[index]);
                return;
            }
            ListItemClosure closure = new ListItemClosure();
            closure.owner = this;
            // itemIndexes holds the original ratio indexes that pass the filter, so a menu
            // position can be mapped back to a ratio index in ApplyItem.
            closure.itemIndexes = Enumerable.ToList(Enumerable.Where(Enumerable.Range(0, AspectPresets.Ratios.Length), LambdaCache.Instance.IsNotReservedKey));
            // The current choice is the position of aspectIndex in the filtered list; List.IndexOf
            // gives −1 when it is not there. The menu is anchored at half the box width.
            PopupMenu.ShowMenu(aspectChoiceBox, Enumerable.ToList(Enumerable.Select(closure.itemIndexes, LambdaCache.Instance.GetPresetName)), closure.itemIndexes.IndexOf(aspectIndex), closure.ApplyItem, aspectChoiceBox.Width / 2);
        }

        /// <summary>
        /// Quality also affects the status bar, so the bar is refreshed along with the save; both
        /// are skipped while loading.
        /// </summary>
        private void OnQualityPicked(object sender, EventArgs e)
        {
            if (!IsLoading)
            {
                SaveSettings2();
                RefreshStatusBar();
            }
        }

        private void OnFpsPicked(object sender, EventArgs e)
        {
            if (!IsLoading)
            {
                SaveSettings2();
            }
        }

        private void OnCrfChanged(object sender, EventArgs e)
        {
            if (!IsLoading)
            {
                SaveSettings2();
            }
        }

        /// <summary>
        /// The source labels and preview update even while loading, so the UI matches the toggle
        /// state whether or not it is saved.
        /// </summary>
        private void OnSystemSoundToggled(object sender, EventArgs e)
        {
            if (!IsLoading)
            {
                SaveSettings2();
            }
            UpdateSourceLabels();
            UpdatePreviewState();
        }

        private void OnMicrophoneToggled(object sender, EventArgs e)
        {
            if (!IsLoading)
            {
                SaveSettings2();
            }
            UpdateSourceLabels();
            UpdatePreviewState();
        }

        private void OnMicrophonePicked(object sender, EventArgs e)
        {
            if (!IsLoading)
            {
                SaveSettings2();
            }
            UpdatePreviewState();
        }

        /// <summary>
        /// Converts the percent slider to a 0–1 factor (75 becomes 0.75) and applies it to a
        /// running recording at once. The save is gated separately.
        /// </summary>
        private void OnSystemVolumeChanged(object sender, EventArgs e)
        {
            if (activeRecorder != null)
            {
                activeRecorder.SetSystemVolume(systemVolume.PercentControl.Value / 100f);
            }
            if (!IsLoading)
            {
                SaveSettings2();
            }
        }

        private void OnMicrophoneVolumeChanged(object sender, EventArgs e)
        {
            if (activeRecorder != null)
            {
                activeRecorder.SetMicrophoneVolume(microphoneVolume.PercentControl.Value / 100f);
            }
            if (!IsLoading)
            {
                SaveSettings2();
            }
        }

        /// <summary>
        /// The fit mode changes at once and OnFrameAvailable redraws with it; only persisting waits
        /// for loading to finish.
        /// </summary>
        private void OnBiggerSideToggled(object sender, EventArgs e)
        {
            viewport.SetFitInside(biggerSideSwitch.Checked);
            OnFrameAvailable();
            if (!IsLoading)
            {
                SaveSettings2();
            }
        }

        private void OnCursorToggled(object sender, EventArgs e)
        {
            if (!IsLoading)
            {
                SaveSettings2();
            }
        }

        private void OnFollowToggled(object sender, EventArgs e)
        {
            SetFollowEnabled(followSwitch.Checked);
        }

        private void OnFollowSettingToggled(object sender, EventArgs e)
        {
            SetFollowEnabled(followSettingSwitch.Checked);
        }

        /// <summary>
        /// Writes to followSettings and saves through followSettings.Save rather than
        /// SaveSettings2, still only when not loading.
        /// </summary>
        private void OnZonePercentChanged(object sender, EventArgs e)
        {
            followSettings.ZonePercent = zoneSlider.Value;
            UpdateZoneLabel();
            ApplyZoomSettings();
            if (!IsLoading)
            {
                followSettings.Save();
            }
        }

        /// <summary>
        /// Syncs the control index, casts it to FollowSmoothing and saves. Unlike most handlers
        /// here, it saves whether or not IsLoading is set.
        /// </summary>
        private void OnSmoothingIndexChanged(object sender, int index)
        {
            smoothingControl.SelectedIndex = index;
            followSettings.Smoothing = (FollowSmoothing)index;
            ApplyZoomSettings();
            followSettings.Save();
        }

        private void OnZoomKeyPicked(object sender, int index)
        {
            OnZoomModifierChanged(index);
        }

        private void OnZoomStepChanged(object sender, EventArgs e)
        {
            if (!IsLoading)
            {
                SaveSettings2();
            }
        }

        /// <summary>
        /// One value drives three things: the stored setting, the viewport zoom and the hint text,
        /// which uses the same format as in ApplyLocalizedText.
        /// </summary>
        private void OnMaxZoomChanged(object sender, EventArgs e)
        {
            recorderSettings.MaxZoomInPercent = maxZoomBox.Value;
            viewport.SetZoomPercent(maxZoomBox.Value);
            maxZoomHint.Text = string.Format(App.Widgets.Translations.Translate("set.maxZoomHint"), maxZoomBox.Value);
            if (!IsLoading)
            {
                SaveSettings2();
            }
        }

        private void OnInvertWheelChanged(object sender, EventArgs e)
        {
            recorderSettings.InvertZoomWheel = invertWheelFlag.Checked;
            if (!IsLoading)
            {
                SaveSettings2();
            }
        }

        private void OnThicknessChanged(object sender, EventArgs e)
        {
            Overlay.SetThickness(frameThicknessBox.Value);
            if (!IsLoading)
            {
                SaveSettings2();
            }
        }

        /// <summary>
        /// The strength slider and its row are enabled only while dimming is on.
        /// </summary>
        private void OnDimToggled(object sender, EventArgs e)
        {
            Overlay.SetActive(dimOutsideToggle.Checked);
            dimOpacityControl.Enabled = (dimStrengthRow.Enabled = dimOutsideToggle.Checked);
            if (!IsLoading)
            {
                SaveSettings2();
            }
        }

        private void OnDimStrengthChanged(object sender, EventArgs e)
        {
            Overlay.SetOpacity(dimOpacityControl.Value);
            // The row's trailing text shows the raw value with a percent sign, for example 40
            // gives "40%".
            dimStrengthRow.SetTrailingText($"{dimOpacityControl.Value}%");
            if (!IsLoading)
            {
                SaveSettings2();
            }
        }

        private void OnExcludeChanged(object sender, EventArgs e)
        {
            Overlay.SetExcludeFromCapture(excludeSwitch.Checked);
            if (!IsLoading)
            {
                SaveSettings2();
            }
        }

        private void OnFileNameChanged(object sender, EventArgs e)
        {
            if (!IsLoading)
            {
                SaveSettings2();
            }
        }

        /// <summary>
        /// Applies the theme right away and saves whether or not IsLoading is set. The index is
        /// cast straight to App.Widgets.Orientation, so bar order must match its values.
        /// </summary>
        private void OnThemeChangedByIndex(object sender, int index)
        {
            themeBar.SelectedIndex = index;
            ThemeManager.ApplyPreference((App.Widgets.Orientation)index);
            SaveSettings2();
        }

        /// <summary>
        /// A null selection is ignored. "en" maps to language 0 and any other value to 1.
        /// </summary>
        private void OnLanguageChanged(object sender, EventArgs e)
        {
            if (IsLoading)
            {
                return;
            }
            string text = languageBox.GetSelectedValue() as string;
            if (text != null)
            {
                SetLanguage((App.Widgets.ScaleMode)((!(text == "en")) ? 1 : 0));
            }
        }

        private void OnLanguageChangedByIndex(object sender, int index)
        {
            SetLanguage((App.Widgets.ScaleMode)((index != 0) ? 1 : 0));
        }

        /// <summary>
        /// Applies the logging switch right away and writes a log line naming the new state; only
        /// persisting is gated by IsLoading.
        /// </summary>
        private void OnLoggingToggled(object sender, EventArgs e)
        {
            Logger.Enabled = loggingSwitchBox.Checked;
            Logger.Info("File logging " + (Logger.Enabled ? "enabled" : "disabled") + " by user");
            if (!IsLoading)
            {
                SaveSettings2();
            }
        }

        private void OnResetSettingsClicked(object sender, EventArgs e)
        {
            ResetSettingsToDefaults();
        }

        /// <summary>
        /// A single button handles both states: it goes to the secondary handler while recording
        /// and to the primary one otherwise.
        /// </summary>
        private void OnRecordButtonClicked(object sender, EventArgs e)
        {
            if (IsRecordingMode)
            {
                OnSecondaryButtonClicked(sender, e);
            }
            else
            {
                OnPrimaryButtonClicked(sender, e);
            }
        }

        private void OnFreezeClicked(object sender, EventArgs e)
        {
            ToggleFreezeHotkey();
        }

        private void OnRecordingsClicked(object sender, EventArgs e)
        {
            OpenRecordingsFolder();
        }

        private void OnPlayLastClicked(object sender, EventArgs e)
        {
            OpenLastRecording();
        }

        /// <summary>
        /// Ignored while busy. After OK, the new folder is saved, and Play Last is enabled only if
        /// a last recording can be found in it.
        /// </summary>
        private void OnBrowseFolder(object sender, EventArgs e)
        {
            if (!IsBusy())
            {
                FolderBrowserDialog dialog = new FolderBrowserDialog();
                dialog.Description = App.Widgets.Translations.Translate("dlg.folder");
                dialog.SelectedPath = outputFolder;
                using FolderBrowserDialog folderBrowserDialog = dialog;
                if (folderBrowserDialog.ShowDialog(this) == DialogResult.OK)
                {
                    outputFolder = folderBrowserDialog.SelectedPath;
                    openLastButton.Enabled = FindLastRecordingPath() != null;
                    UpdateSaveToText();
                    SaveSettings2();
                }
            }
        }

        private void OnOpenFolder(object sender, EventArgs e)
        {
            OpenProPage();
        }

        private void OnSupportClicked(object sender, EventArgs e)
        {
            InitializeAsync();
        }

        /// <summary>
        /// Return is swallowed so no further key handling follows, then the same InitializeAsync
        /// call as OnSupportClicked is made.
        /// </summary>
        private void OnKeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Return)
            {
                e.SuppressKeyPress = true;
                InitializeAsync();
            }
        }
    }
}
