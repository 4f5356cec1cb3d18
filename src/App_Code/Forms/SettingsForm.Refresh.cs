/*
 * Settings form logic that copies the stored application settings into the form's controls and
 * writes control changes back to those settings. refresh() fills every control from
 * Properties.Settings.Default and sets _isRefreshing while it runs, so each handler that checks
 * the flag ignores the change events caused by that fill. A user change writes its setting and
 * then calls SaveAndRefresh. That re-runs refresh(), saves, applies the settings on MainForm and,
 * when asked, forces every indicator to redraw. Handlers for the screen indicator modes also reset
 * ScreenIndicator state and re-place the taskbar forms themselves.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using LayoutIndicator.App_Code.Forms;
using LayoutIndicator.App_Code.Helpers;
using LayoutIndicator.Forms;
using LayoutIndicator.Helpers;
using LayoutIndicator.Indicators;

namespace LayoutIndicator.App_Code.Forms
{
    public partial class SettingsForm : Form
    {
        /// <summary>
        /// Replaces each platform directory separator with the alternate one, so on Windows a path
        /// such as C:\a\b becomes C:/a/b for the dev log.
        /// </summary>
        private static string PathForDevLog(string path)
        {
            return path.Replace(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }

        /// <summary>
        /// Rebuilds the layout grid from scratch, one row per system language, in that list's
        /// order. The loop index i is also the key passed, as uint, to the settings storage and to
        /// FlagUnion, so grid row i, language i and stored settings i all refer to the same layout.
        /// </summary>
        public void UpdateLayoutDataGrid()
        {
            log.Invoke("updateLayoutDataGrid");

            // Uses the system message-box font family at a fixed 10 pt, regardless of the font the
            // designer gave the grid.
            layoutDataGrid.Font = new Font(SystemFonts.MessageBoxFont.FontFamily, 10, FontStyle.Regular, GraphicsUnit.Point);

            // Clears the old rows first, so calling this again replaces the rows instead of
            // appending a second copy of each language.
            layoutDataGrid.Rows.Clear();
            layoutDataGrid.Refresh();

            LayoutSettingsStorage loader = MainForm.EnsureLayoutSettingsStorage();
            for (int i = 0; i < SystemLanguage.List().Count; i++)
            {
                // SystemLanguage.List() is called again on each pass, once for the loop bound and
                // once here. Both calls must return the same order for the index to match.
                var systemLanguage = SystemLanguage.List()[i];
                var loaderSettings = loader.GetByIndex((uint) i);

                log.Invoke("Имя раскладки: " + systemLanguage.LayoutName);

                Flag flag = FlagUnion.GetFlagByLangIndex((uint) i);

                var newDataRow = new DataGridViewRow();

                // Row label is the two-letter ISO language code plus the layout name, for example
                // "en: US".
                string layoutListItemString = systemLanguage.Culture.TwoLetterISOLanguageName + ": " +
                                              systemLanguage.LayoutName;

                Color layoutColor = loader.PrimaryColorByIndex((uint) i);

                newDataRow.Cells.Add(new DataGridViewTextBoxCell() {Value = layoutListItemString});

                // The colour column holds no text; the cell's background shows the layout's
                // primary colour as a swatch.
                var colorCell = new DataGridViewTextBoxCell();
                colorCell.Style.BackColor = layoutColor;
                newDataRow.Cells.Add(colorCell);
                newDataRow.Cells.Add(new DataGridViewImageCell() {Value = flag.bitmap});
                // Cells are added in a fixed column order: label, colour, flag, settings button,
                // empty text. Any code that reads cells by index depends on this order.
                newDataRow.Cells.Add(new DataGridViewButtonCell()
                {
                    Value = MainForm.StringsResourceManager.GetString("layoutGridSettingsLabel"),
                    FlatStyle = FlatStyle.System
                });
                newDataRow.Cells.Add(new DataGridViewTextBoxCell() {Value = ""});

                layoutDataGrid.Rows.Add(newDataRow);
            }
        }

        /// <summary>
        /// Stress loop for indicator switching. Each step flips currentLayoutIndex between 0 and 1
        /// and forces a full redraw, so the default tryCount of 1000 gives 1000 switches. Any index
        /// other than 1 flips to 0.
        /// </summary>
        private void CrashTest(int tryCount = 1000)
        {
            for (int step = 0; step < tryCount; step++)
            {
                log.Invoke($"crash test. step {step}");

                MainForm.currentLayoutIndex = MainForm.currentLayoutIndex == 1 ? 0 : 1;

                MainForm._GetLayoutAndIndicate(0, 0);
                IndicationManager.ForceUpdateAll();
            }
        }

        private void cancelButton_Click(object sender, EventArgs e)
        {
            Hide();
        }

        private void trancparencyBar_Scroll(object sender, EventArgs e)
        {
            // Skipped while refresh() is setting the bar's Value, so filling the form never writes
            // the setting back or saves.
            if (_isRefreshing) return;

            // Compared before the write. Indicators are redrawn only when the stored percentage
            // actually differs, so scrolling back to the saved value still saves but skips the
            // redraw.
            var isTransparencyConfigChanged =
                Properties.Settings.Default.taskbarTrancparency != Convert.ToUInt32(trancparencyBar.Value);

            Properties.Settings.Default.taskbarTrancparency = Convert.ToUInt32(trancparencyBar.Value);
            SaveAndRefresh(isTransparencyConfigChanged);
        }

        /// <summary>
        /// Copies every stored setting into its control and derives which controls are enabled.
        /// _isRefreshing is raised for the whole body and lowered in finally, even when an
        /// assignment throws, so later user changes are never silently ignored.
        /// </summary>
        public void refresh()
        {
            _isRefreshing = true;
            try
            {


            uint taskbarTrancparency = Properties.Settings.Default.taskbarTrancparency;
            taskbarTrancparencyValue.Text = taskbarTrancparency + "%";
            trancparencyBar.Value = Convert.ToInt32(taskbarTrancparency);
            isPaintTaskbar.Checked = Properties.Settings.Default.isPaintTaskbar;

            uint timerDelay = Properties.Settings.Default.timerDelay;
            delayLabel.Text = timerDelay + MainForm.StringsResourceManager.GetString("millisecondsShort");
            delayBar.Value = Convert.ToInt32(timerDelay);
            isUseAero.Checked = Properties.Settings.Default.isUseAero;
            isByKeyState.Checked = Properties.Settings.Default.isByState;
            capsButton.Checked = Properties.Settings.Default.isByCapsState;
            numButton.Checked = Properties.Settings.Default.isByNumState;
            scrollButton.Checked = Properties.Settings.Default.isByScrollState;
            // The Caps/Num/Scroll choices only mean something in key-state mode, so they are
            // greyed out when that mode is off. They are not re-enabled here;
            // isByKeyState_CheckedChanged does that.
            if (!isByKeyState.Checked)
            {
                capsButton.Enabled = false;
                numButton.Enabled = false;
                scrollButton.Enabled = false;
            }

            isShowFly.Checked = Properties.Settings.Default.isShowFly;

            uint flyTrancparency = Properties.Settings.Default.flyTrancparency;
            flyTrancparencyValue.Text = flyTrancparency + "%";
            flyTrancparencyBar.Value = Convert.ToInt32(flyTrancparency);

            int flySize = Convert.ToInt32(Properties.Settings.Default.flySize);
            // Clamps the stored size to the bar's range before assigning it. With a range of 10 to
            // 100, a stored 150 shows as 100px and a stored 5 as 10px. The stored setting itself
            // is left unchanged.
            flySize = Math.Min(flySizeBar.Maximum, Math.Max(flySizeBar.Minimum, flySize));
            flySizeValue.Text = flySize + "px";
            flySizeBar.Value = flySize;

            isShowMPFly.Checked = Properties.Settings.Default.isShowMPFly;
            isShowMPLabel.Checked = Properties.Settings.Default.isShowMPLabel;
            isShowMPKeyboardState.Checked = Properties.Settings.Default.isShowMPKeyboardState;
            isShowMPScroll.Enabled = isShowMPCaps.Enabled = isShowMPNum.Enabled = isShowMPKeyboardState.Checked;
            isShowMPCaps.Checked = Properties.Settings.Default.isShowMPCaps;
            isShowMPScroll.Checked = Properties.Settings.Default.isShowMPScroll;
            isShowMPNum.Checked = Properties.Settings.Default.isShowMPNum;

            uint mpFlyTransparency = Properties.Settings.Default.MPFlyTransparency;
            MPTransparencyLabel.Text = mpFlyTransparency + "%";
            MPFlyTransparencyBar.Value = Convert.ToInt32(mpFlyTransparency);

            uint mpFlySize = Properties.Settings.Default.MPFlySize;
            MPFlySizeLabel.Text = mpFlySize + "px";
            MPFlySizeBar.Value = Convert.ToInt32(mpFlySize);

            uint caretFormTransparency = Properties.Settings.Default.caretFormTransparency;
            caretTransparencyValueLabel.Text = caretFormTransparency + "%";
            caretTransparencyBar.Value = Convert.ToInt32(caretFormTransparency);

            uint caretSize = Properties.Settings.Default.caretSize;
            caretSizeValueLabel.Text = caretSize + "px";
            caretSizeBar.Value = Convert.ToInt32(caretSize);

            isShowCaretFly.Checked = Properties.Settings.Default.isShowCaretFly;

            isBySystray.Checked = Properties.Settings.Default.isByTrayIndicator;
            isCheckUpdateOnStart.Checked = Properties.Settings.Default.isCheckUpdateOnStart;

            screenLabelButton.Checked = Properties.Settings.Default.isScreenLabel;
            screenRectButton.Checked = Properties.Settings.Default.isScreenRect;
            screenFrameTopButton.Checked = Properties.Settings.Default.isScreenRectTop;
            screenFrameRightButton.Checked = Properties.Settings.Default.isScreenRectRight;
            screenFrameBottomButton.Checked = Properties.Settings.Default.isScreenRectBottom;
            screenFrameLeftButton.Checked = Properties.Settings.Default.isScreenRectLeft;
            UpdateScreenIndicatorModeUi();

            // The three check-mode flags are tested in order and each block unchecks the other two
            // buttons. If several flags are stored as true, the last true one wins (key-up over
            // events over timer). If none is true, the buttons keep their current state.
            if (Properties.Settings.Default.isCheckByTimer)
            {
                checkOnTimerButton.Checked = true;
                checkOnEventsButton.Checked = false;
                checkOnKeypressButton.Checked = false;
                checkTypeInfoLabel.Text = MainForm.StringsResourceManager.GetString("checkTypeOnTimerInfo");
            }

            if (Properties.Settings.Default.isCheckByEvents)
            {
                checkOnEventsButton.Checked = true;
                checkOnTimerButton.Checked = false;
                checkOnKeypressButton.Checked = false;
                checkTypeInfoLabel.Text = MainForm.StringsResourceManager.GetString("checkTypeOnEventsInfo");
            }
            
            if (Properties.Settings.Default.isCheckByKeyUp)
            {
                checkOnKeypressButton.Checked = true;
                checkOnTimerButton.Checked = false;
                checkOnEventsButton.Checked = false;
                checkTypeInfoLabel.Text = MainForm.StringsResourceManager.GetString("checkTypeOnKeyPressInfo");
            }


            int cursorXOffset = Properties.Settings.Default.cursorFormXOffset;
            CursorXOffsetLabel.Text = cursorXOffset + "px";
            CursorXOffsetBar.Value = cursorXOffset;

            int cursorYOffset = Properties.Settings.Default.cursorFormYOffset;
            CursorYOffsetLabel.Text = cursorYOffset + "px";
            CursorYOffsetBar.Value = cursorYOffset;

            int caretXOffset = Properties.Settings.Default.caretFormXOffset;
            CaretXOffsetLabel.Text = caretXOffset + "px";
            CaretXOffsetBar.Value = caretXOffset;

            int caretYOffset = Properties.Settings.Default.caretFormYOffset;
            CaretYOffsetLabel.Text = caretYOffset + "px";
            CaretYOffsetBar.Value = caretYOffset;

            // The label offset is normalized by ScreenIndicator, and the normalized value is
            // written back to the setting in memory only. It is persisted when refresh() runs
            // inside DoSaveAndRefresh, which saves right after.
            int screenLabelXOffset = ScreenIndicator.NormalizeScreenLabelPercent(Properties.Settings.Default.screenLabelXOffset);
            if (Properties.Settings.Default.screenLabelXOffset != screenLabelXOffset)
            {
                Properties.Settings.Default.screenLabelXOffset = screenLabelXOffset;
            }

            ScreenLabelXOffsetLabel.Text = screenLabelXOffset + "%";
            SrceenLabelXOffsetBar.Value = screenLabelXOffset;

            int screenLabelYOffset = ScreenIndicator.NormalizeScreenLabelPercent(Properties.Settings.Default.screenLabelYOffset);
            if (Properties.Settings.Default.screenLabelYOffset != screenLabelYOffset)
            {
                Properties.Settings.Default.screenLabelYOffset = screenLabelYOffset;
            }

            ScreenLabelYOffsetLabel.Text = screenLabelYOffset + "%";
            SrceenLabelYOffsetBar.Value = screenLabelYOffset;

            isWriteLog.Checked = Properties.Settings.Default.isWriteLog;

            isChangeLabelOnCaps.Checked = Properties.Settings.Default.isChangeLabelOnCaps;

            // The list is cleared and refilled from the stored collection. A null collection
            // leaves the list empty instead of throwing.
            exclusionsListBox.Items.Clear();
            if (Properties.Settings.Default.exclusionsList != null)
                foreach (string s in Properties.Settings.Default.exclusionsList)
                    exclusionsListBox.Items.Add(s);

            // The stored uint index is used directly as the combo box position, so it must be
            // within the item count.
            langChangeComboBox.SelectedIndex = (int) Properties.Settings.Default.currentLangIndex;
            // A fixed cursor/caret size applies only to the plain fly; with a text label or flags
            // shown, the size controls are disabled.
            bool isCursorSizeAdjustable = !isShowMPLabel.Checked && !Properties.Settings.Default.isShowFlags;
            MPFlySizeLabel.Enabled = cursorIndicatorSizeLabel.Enabled = caretSizeValueLabel.Enabled = MPFlySizeBar.Enabled = isCursorSizeAdjustable;
            cursorIndicatorGroupBox.Enabled = isShowMPFly.Checked;
            caretIndicatorGroupBox.Enabled = isShowCaretFly.Checked;

            // Label and font options are shared by the cursor and caret indicators, so they stay
            // enabled while either one is on.
            isShowMPLabel.Enabled = isShowMPFly.Checked || isShowCaretFly.Checked;
            cursorLabelChooseFontButton.Enabled = isShowMPFly.Checked || isShowCaretFly.Checked;

            offIfFullScreenCheckBox.Checked = Properties.Settings.Default.isOffInFullScreen;
            excludePathCheckBox.Checked = Properties.Settings.Default.isCheckPathOnExclusions;
            isShowFlags.Checked = Properties.Settings.Default.isShowFlags;

            flagSizeLabel.Enabled = isShowFlags.Checked;
            flagZoomBar.Enabled = isShowFlags.Checked;
            flagZoomValueLabel.Enabled = isShowFlags.Checked;

            // Zoom is clamped to the bar range. The label shows the scale from ImageHelper for
            // that step, written twice around a colon, for example 2:2.
            flagZoomBar.Value = Math.Max(flagZoomBar.Minimum, Math.Min(flagZoomBar.Maximum, Properties.Settings.Default.FlagsZoom));
            var currentFlagZoomValue = ImageHelper.GetFlagScale(flagZoomBar.Value);
            flagZoomValueLabel.Text = $"{currentFlagZoomValue}:{currentFlagZoomValue}";

            cursorAutoHideBar.Value = Properties.Settings.Default.cursorAutoHideSeconds;
            caretAutoHideBar.Value = Properties.Settings.Default.caretAutoHideSeconds;
            var offText = MainForm.StringsResourceManager.GetString("offShort");
            // An auto-hide value of -1 means off and shows the localized off text. Any other value
            // shows as seconds, for example 5s.
            cursorAutoHideValueLabel.Text = cursorAutoHideBar.Value == -1 ? offText : cursorAutoHideBar.Value + "s";
            caretAutoHideValueLabel.Text = caretAutoHideBar.Value == -1 ? offText : caretAutoHideBar.Value + "s";

            if (Properties.Settings.Default.isRegister)
            {
                // Looked up by name in the form's top-level Controls collection. The button must
                // exist there under this exact name.
                Controls["settingsFromRegisterButton"].Hide();
            }
            }
            finally
            {
                _isRefreshing = false;
            }
        }

        private void delayBar_Scroll(object sender, EventArgs e)
        {
            // Changing the timer delay does not change what the indicators show, so it saves and
            // applies settings without forcing a redraw.
            if (_isRefreshing) return;
            Properties.Settings.Default.timerDelay = Convert.ToUInt32(delayBar.Value);
            SaveAndRefresh(false);
        }

        private void leftSpin1_ValueChanged(object sender, EventArgs e)
        {
            // Passes the fixed argument 0 to MainForm.showDebug on every value change, whatever
            // the new value is.
            MainForm.showDebug(0);
        }

        private void leftSpin2_ValueChanged(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Key-state mode and the tray-indicator mode exclude each other. Turning key-state on
        /// clears isByTrayIndicator in the settings and preselects Caps Lock as the watched key.
        /// Turning it off clears all three key choices.
        /// </summary>
        private void isByKeyState_CheckedChanged(object sender, EventArgs e)
        {
            if (_isRefreshing) return;
            var isIndicatorModeChanged = Properties.Settings.Default.isByState != isByKeyState.Checked;
            Properties.Settings.Default.isByState = isByKeyState.Checked;
            
            
            if (isByKeyState.Checked)
            {
                
                Properties.Settings.Default.isByTrayIndicator = false;
                Properties.Settings.Default.isByCapsState = true;
                // Setting Checked here runs while _isRefreshing is false, so
                // capsButton_CheckedChanged may also store and save the value. The later
                // SaveAndRefresh makes the final state consistent either way.
                capsButton.Checked = true;
                capsButton.Enabled = true;
                numButton.Enabled = true;
                scrollButton.Enabled = true;
            }
            else
            {
                capsButton.Checked = false;
                numButton.Checked = false;
                scrollButton.Checked = false;
                Properties.Settings.Default.isByCapsState = false;
                Properties.Settings.Default.isByNumState = false;
                Properties.Settings.Default.isByScrollState = false;
                capsButton.Enabled = false;
                numButton.Enabled = false;
                scrollButton.Enabled = false;
            }

            SaveAndRefresh(isIndicatorModeChanged);
        }

        /// <summary>
        /// Saves only, without refresh(), SettingsApply or a redraw. The new key choice reaches
        /// MainForm the next time settings are applied.
        /// </summary>
        private void capsButton_CheckedChanged(object sender, EventArgs e)
        {
            if (_isRefreshing) return;
            Properties.Settings.Default.isByCapsState = capsButton.Checked;
            Properties.Settings.Default.Save();
        }

        private void numButton_CheckedChanged(object sender, EventArgs e)
        {
            if (_isRefreshing) return;
            Properties.Settings.Default.isByNumState = numButton.Checked;
            Properties.Settings.Default.Save();
        }

        private void scrollButton_CheckedChanged(object sender, EventArgs e)
        {
            if (_isRefreshing) return;
            Properties.Settings.Default.isByScrollState = scrollButton.Checked;
            Properties.Settings.Default.Save();
        }

        /// <summary>
        /// Saves first so MainForm works from the new isUseAero value. Leaving Aero mode then
        /// creates the taskbar colour forms if needed, applies the stored transparency to them and
        /// unlocks the transparency controls. mainForm() can return null, so both calls are skipped
        /// in that case.
        /// </summary>
        private void isUseAero_CheckedChanged(object sender, EventArgs e)
        {
            if (_isRefreshing) return;
            var isTransparencyConfigChanged = Properties.Settings.Default.isUseAero != isUseAero.Checked;
            Properties.Settings.Default.isUseAero = isUseAero.Checked;
            
            SaveAndRefresh(isTransparencyConfigChanged);
            
            
            if (!isUseAero.Checked)
            {
                TaskbarIndicator.turnOffAero();
                var mainForm = MainForm.mainForm();
                mainForm?.EnsureTaskbarColorFormsInitialized();
                mainForm?.ApplyTaskbarTransparencyFromSettings();
                enableTaskbarTransparencyUI();
            }
            else
            {
                disableTaskbarTransparencyUI();
            }
        }

        private void flyTrancparencyBar_Scroll(object sender, EventArgs e)
        {
            if (_isRefreshing) return;
            Properties.Settings.Default.flyTrancparency = Convert.ToUInt32(flyTrancparencyBar.Value);

            SaveAndRefresh();
        }

        /// <summary>
        /// When the screen indicator is switched on and neither mode button is checked, the
        /// previous rect/label choice is restored from settings. Without this, the indicator would
        /// be on with no mode selected.
        /// </summary>
        private void isShowFly_CheckedChanged(object sender, EventArgs e)
        {
            if (_isRefreshing) return;
            var isIndicatorModeChanged = Properties.Settings.Default.isShowFly != isShowFly.Checked;
            Properties.Settings.Default.isShowFly = isShowFly.Checked;

            if (Properties.Settings.Default.isShowFly)
            {
                screenLabelButton.Enabled = true;
                screenRectButton.Enabled = true;

                if (!screenLabelButton.Checked && !screenRectButton.Checked)
                {
                    if (Properties.Settings.Default.isScreenRect)
                    {
                        screenRectButton.Checked = true;
                    }

                    if (Properties.Settings.Default.isScreenLabel)
                    {
                        screenLabelButton.Checked = true;
                    }
                }
            }
            else
            {
                screenLabelButton.Enabled = false;
                screenRectButton.Enabled = false;
            }

            UpdateScreenIndicatorModeUi();
            SaveAndRefresh(isIndicatorModeChanged);
        }

        /// <summary>
        /// Redraws the indicators on every scroll step, because the size is used directly when they
        /// are drawn.
        /// </summary>
        private void flySizeBar_Scroll(object sender, EventArgs e)
        {
            if (_isRefreshing) return;
            Properties.Settings.Default.flySize = Convert.ToUInt32(flySizeBar.Value);
            SaveAndRefresh();
        }

        /// <summary>
        /// Derives enabled and visible states only from the current checkboxes, not from settings.
        /// Rect options need the screen indicator on and rect mode chosen; label options need it on
        /// and label mode chosen. For example, with the indicator off and rect checked, the
        /// frame-side box is hidden.
        /// </summary>
        private void UpdateScreenIndicatorModeUi()
        {
            bool screenIndicatorEnabled = isShowFly.Checked;
            bool rectModeActive = screenIndicatorEnabled && screenRectButton.Checked;
            bool labelModeActive = screenIndicatorEnabled && screenLabelButton.Checked;

            screenLabelButton.Enabled = screenIndicatorEnabled;
            screenRectButton.Enabled = screenIndicatorEnabled;

            flyTrancparencyBar.Enabled = screenIndicatorEnabled;
            flyTrancparencyValue.Enabled = screenIndicatorEnabled;
            screenIndicatorTransparencyLabel.Enabled = screenIndicatorEnabled;

            rectSizeLabel.Enabled = rectModeActive;
            flySizeBar.Enabled = rectModeActive;
            flySizeValue.Enabled = rectModeActive;

            screenFrameSidesGroupBox.Visible = rectModeActive;
            screenFrameTopButton.Enabled = rectModeActive;
            screenFrameRightButton.Enabled = rectModeActive;
            screenFrameBottomButton.Enabled = rectModeActive;
            screenFrameLeftButton.Enabled = rectModeActive;

            screenChooseFontButton.Enabled = labelModeActive;
            SrceenLabelXOffsetBar.Enabled = labelModeActive;
            SrceenLabelYOffsetBar.Enabled = labelModeActive;
            isChangeLabelOnCaps.Enabled = labelModeActive;

        }

        public void closeCommandForm()
        {
            // Находим форму по типу EditCommandForm (работает независимо от локализации)
            var commandForm = Application.OpenForms.OfType<EditCommandForm>().FirstOrDefault();
            if (commandForm != null)
            {
                commandForm.Close();
            }
        }

        private void button1_Click(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// The tray check is asynchronous. trayCheckVersion numbers each toggle, and the predicate
        /// lets CheckWithWarningAsync tell whether this toggle is still current. After the await, a
        /// disposed form or a newer toggle (version mismatch) ends the handler without saving, so
        /// an old check cannot overwrite a newer choice.
        /// </summary>
        private async void bySystrayCheckBox_CheckedChanged(object sender, EventArgs e)
        {
            // Logged before the guard, so toggles made by refresh() also appear in the log.
            log.Invoke($"bySystrayCheckBox_CheckedChanged - _isRefreshing: {_isRefreshing}");
            if (_isRefreshing) return;
            var version = ++trayCheckVersion;
            Properties.Settings.Default.isByTrayIndicator = isBySystray.Checked;
            if (isBySystray.Checked)
            {
                // Unchecking key-state mode keeps the two modes exclusive. Because _isRefreshing
                // is false here, its own handler also runs and clears the stored key choices.
                isByKeyState.Checked = false;
                await SystrayWindowsIndicator.CheckWithWarningAsync(() =>
                    !IsDisposed &&
                    !Disposing &&
                    version == trayCheckVersion &&
                    isBySystray.Checked);
                if (IsDisposed || Disposing || version != trayCheckVersion)
                {
                    return;
                }
            }

            SaveAndRefresh();
        }

        private void isShowMPFly_CheckedChanged(object sender, EventArgs e)
        {
            if (_isRefreshing) return;
            var isIndicatorModeChanged = Properties.Settings.Default.isShowMPFly != isShowMPFly.Checked;
            Properties.Settings.Default.isShowMPFly = isShowMPFly.Checked;
            SaveAndRefresh(isIndicatorModeChanged);
        }

        private void isShowMPLabel_CheckedChanged(object sender, EventArgs e)
        {
            if (_isRefreshing) return;
            var isIndicatorModeChanged = Properties.Settings.Default.isShowMPLabel != isShowMPLabel.Checked;
            Properties.Settings.Default.isShowMPLabel = isShowMPLabel.Checked;
            SaveAndRefresh(isIndicatorModeChanged);
        }

        private void isShowMPKeyboardState_CheckedChanged(object sender, EventArgs e)
        {
            if (_isRefreshing) return;
            var isIndicatorModeChanged = Properties.Settings.Default.isShowMPKeyboardState != isShowMPKeyboardState.Checked;
            Properties.Settings.Default.isShowMPKeyboardState = isShowMPKeyboardState.Checked;
            // Caps/Num/Scroll sub-options stay enabled only while keyboard state is shown on the
            // cursor indicator, the same rule refresh() applies.
            isShowMPScroll.Enabled = isShowMPCaps.Enabled = isShowMPNum.Enabled = isShowMPKeyboardState.Checked;
            SaveAndRefresh(isIndicatorModeChanged);
        }

        private void isShowMPCaps_CheckedChanged(object sender, EventArgs e)
        {
            if (_isRefreshing) return;
            var isIndicatorModeChanged = Properties.Settings.Default.isShowMPCaps != isShowMPCaps.Checked;
            Properties.Settings.Default.isShowMPCaps = isShowMPCaps.Checked;
            SaveAndRefresh(isIndicatorModeChanged);
        }

        /// <summary>
        /// Order matters. refresh() runs first so any values it normalizes are written into
        /// settings. Save then persists them, and SettingsApply pushes them to MainForm before the
        /// indicators are redrawn. Passing false stops after applying, for changes that do not
        /// affect what is drawn.
        /// </summary>
        private void DoSaveAndRefresh(bool isNeedIndicatorsUpdate = true)
        {
            refresh();
            Properties.Settings.Default.Save();
            MainForm.SettingsApply();
            
            if (!isNeedIndicatorsUpdate)
            {
                log.Invoke("doSaveAndRefresh. Не нужно обновлять индикаторы. Обновили, сохранили и вышли");
                return;
            }

            IndicationManager.ForceUpdateAll();
        }

        /// <summary>
        /// Public entry point used by every handler here; it only forwards to DoSaveAndRefresh.
        /// </summary>
        public void SaveAndRefresh(bool isNeedIndicatorsUpdate = true)
        {
            DoSaveAndRefresh(isNeedIndicatorsUpdate);
        }

        private void isShowMPScroll_CheckedChanged(object sender, EventArgs e)
        {
            if (_isRefreshing) return;
            var isIndicatorModeChanged = Properties.Settings.Default.isShowMPScroll != isShowMPScroll.Checked;
            Properties.Settings.Default.isShowMPScroll = isShowMPScroll.Checked;
            SaveAndRefresh(isIndicatorModeChanged);
        }

        private void isShowMPNum_CheckedChanged(object sender, EventArgs e)
        {
            if (_isRefreshing) return;
            var isIndicatorModeChanged = Properties.Settings.Default.isShowMPNum != isShowMPNum.Checked;
            Properties.Settings.Default.isShowMPNum = isShowMPNum.Checked;
            SaveAndRefresh(isIndicatorModeChanged);
        }

        private void MPFlyTransparency_Scroll(object sender, EventArgs e)
        {
            if (_isRefreshing) return;
            Properties.Settings.Default.MPFlyTransparency = Convert.ToUInt32(MPFlyTransparencyBar.Value);
            SaveAndRefresh();
        }

        private void MPFlySize_Scroll(object sender, EventArgs e)
        {
            if (_isRefreshing) return;
            Properties.Settings.Default.MPFlySize = Convert.ToUInt32(MPFlySizeBar.Value);
            SaveAndRefresh();
        }

        /// <summary>
        /// Tab 1 focuses the test field and tab 3 the app-name box. The dev log is loaded once, on
        /// the first visit to DevTab. devLogLoaded is set before the await, so switching tabs
        /// during the load does not start a second load.
        /// </summary>
        private async void tabControl1_SelectedIndexChanged(object sender, EventArgs e)
        {
            switch (((TabControl) sender).SelectedIndex)
            {
                case 1:
                    setTestTextFieldFocus();
                    break;

                case 3:
                    appNameEditBox.Focus();
                    break;
            }

            if (ReferenceEquals(settingsTabControl.SelectedTab, DevTab) && !devLogLoaded)
            {
                devLogLoaded = true;
                await DevLogFillAsync();
            }
        }

        private void isShowCaretFly_CheckedChanged(object sender, EventArgs e)
        {
            if (_isRefreshing) return;
            var isIndicatorModeChanged = Properties.Settings.Default.isShowCaretFly != isShowCaretFly.Checked;
            Properties.Settings.Default.isShowCaretFly = isShowCaretFly.Checked;
            SaveAndRefresh(isIndicatorModeChanged);

            // Turning the caret indicator off hides it right away if one exists. Otherwise focus
            // moves to the caret test box, so the indicator has a caret to follow.
            if (!isShowCaretFly.Checked && !CaretIndicator.IsNull())
            {
                CaretIndicator.hide();
            }
            else
            {
                caretTestTextBox.Focus();
            }
        }

        private void isCheckUpdateOnStart_CheckedChanged(object sender, EventArgs e)
        {
            if (_isRefreshing) return;

            Properties.Settings.Default.isCheckUpdateOnStart = isCheckUpdateOnStart.Checked;
            SaveAndRefresh(false);
        }

        /// <summary>
        /// Rect and label buttons act as a pair, so both flags are compared and stored together.
        /// State is reset and settings are saved without a general redraw. SetLayoutView redraws
        /// the current layout only when the mode actually changed, and the taskbar backing forms
        /// are then re-placed. The dumps log their state before and after for diagnosis.
        /// </summary>
        private void screenRectButton_CheckedChanged(object sender, EventArgs e)
        {
            if (_isRefreshing) return;
            var isIndicatorModeChanged =
                Properties.Settings.Default.isScreenRect != screenRectButton.Checked ||
                Properties.Settings.Default.isScreenLabel != screenLabelButton.Checked;
            Properties.Settings.Default.isScreenRect = screenRectButton.Checked;
            Properties.Settings.Default.isScreenLabel = screenLabelButton.Checked;
            UpdateScreenIndicatorModeUi();
            ScreenIndicator.State.Reset();
            SaveAndRefresh(false);
            TaskbarIndicator.DumpTaskbarFormsState("screenRectButton before SetLayoutView");
            if (isIndicatorModeChanged)
            {
                ScreenIndicator.SetLayoutView((uint)MainForm.currentLayoutIndex);
            }

            TaskbarIndicator.PlaceTaskbarBackingForms("screenRectButton after SetLayoutView");
            TaskbarIndicator.DumpTaskbarFormsState("screenRectButton after SetLayoutView");
        }

        /// <summary>
        /// Same sequence as screenRectButton_CheckedChanged, with the two flags compared in the
        /// opposite order; the result is the same.
        /// </summary>
        private void screenLabelButton_CheckedChanged(object sender, EventArgs e)
        {
            if (_isRefreshing) return;
            var isIndicatorModeChanged =
                Properties.Settings.Default.isScreenLabel != screenLabelButton.Checked ||
                Properties.Settings.Default.isScreenRect != screenRectButton.Checked;
            Properties.Settings.Default.isScreenLabel = screenLabelButton.Checked;
            Properties.Settings.Default.isScreenRect = screenRectButton.Checked;
            UpdateScreenIndicatorModeUi();
            ScreenIndicator.State.Reset();
            SaveAndRefresh(false);
            TaskbarIndicator.DumpTaskbarFormsState("screenLabelButton before SetLayoutView");
            if (isIndicatorModeChanged)
            {
                ScreenIndicator.SetLayoutView((uint)MainForm.currentLayoutIndex);
            }

            TaskbarIndicator.PlaceTaskbarBackingForms("screenLabelButton after SetLayoutView");
            TaskbarIndicator.DumpTaskbarFormsState("screenLabelButton after SetLayoutView");
        }

        /// <summary>
        /// Shared by the four frame-side buttons. Returns when all four stored flags already match
        /// the buttons, so a change event that alters nothing causes no reset or save. The view is
        /// redrawn only in rect mode, the only mode that draws frame sides.
        /// </summary>
        private void screenFrameSideButton_CheckedChanged(object sender, EventArgs e)
        {
            if (_isRefreshing) return;
            if (Properties.Settings.Default.isScreenRectTop == screenFrameTopButton.Checked &&
                Properties.Settings.Default.isScreenRectRight == screenFrameRightButton.Checked &&
                Properties.Settings.Default.isScreenRectBottom == screenFrameBottomButton.Checked &&
                Properties.Settings.Default.isScreenRectLeft == screenFrameLeftButton.Checked)
            {
                return;
            }

            Properties.Settings.Default.isScreenRectTop = screenFrameTopButton.Checked;
            Properties.Settings.Default.isScreenRectRight = screenFrameRightButton.Checked;
            Properties.Settings.Default.isScreenRectBottom = screenFrameBottomButton.Checked;
            Properties.Settings.Default.isScreenRectLeft = screenFrameLeftButton.Checked;
            ScreenIndicator.State.Reset();
            SaveAndRefresh(false);

            if (Properties.Settings.Default.isScreenRect)
            {
                ScreenIndicator.SetLayoutView((uint)MainForm.currentLayoutIndex);
            }
        }

        /// <summary>
        /// Radio buttons raise this event both when checked and when unchecked, so only the newly
        /// checked button acts. The guard covers only the settings write: during refresh() the
        /// delay controls are still shown and the hint text updated, so the form matches the stored
        /// mode.
        /// </summary>
        public void checkOnTimerButton_CheckedChanged(object sender, EventArgs e)
        {
            if (!checkOnTimerButton.Checked) return;
            if (!_isRefreshing)
            {
                Properties.Settings.Default.isCheckByTimer = true;
                Properties.Settings.Default.isCheckByEvents = false;
                Properties.Settings.Default.isCheckByKeyUp = false;
                Properties.Settings.Default.Save();
            }

            delayBar.Show();
            delayLabel.Show();
            delayBar.Enabled = true;
            delayLabel.Enabled = true;
            checkTypeInfoLabel.Text = MainForm.StringsResourceManager.GetString("checkTypeOnTimerInfo");
        }
    }
}
