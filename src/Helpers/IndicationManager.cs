using System;
using System.Drawing;

using LayoutIndicator.App_Code.Helpers;
using LayoutIndicator.Forms;
using LayoutIndicator.Indicators;

namespace LayoutIndicator.Helpers
{
    /// <summary>
    /// Shows a layout on every indicator the settings turn on. Each indicator keeps its own State
    /// and skips a layout it already shows; while IndicatorBlocker blocks, nothing is shown and
    /// the indicator windows hide until the block lifts.
    /// </summary>
    public static class IndicationManager
    {
        static readonly Action<string> log = text => MainForm.Log(text, nameof(IndicationManager));

        static bool isHiddenByBlock;

        public static bool IsDisabledForLayout(uint layoutIndex)
        {
            return MainForm.EnsureLayoutSettingsStorage().GetByIndex(layoutIndex).isNoIndicator;
        }

        public static void Indicate(uint layoutIndex)
        {
            if (IndicatorBlocker.IsBlocked)
            {
                if (!isHiddenByBlock)
                {
                    log("Индикация заблокирована, скрываем индикаторы");
                    HideWindows();
                    isHiddenByBlock = true;
                }
                return;
            }

            if (isHiddenByBlock)
            {
                log("Блокировка снята, показываем индикаторы снова");
                isHiddenByBlock = false;
                ResetStates();
            }

            Color color = MainForm.EnsureLayoutSettingsStorage().PrimaryColorByIndex(layoutIndex);
            SystrayIcon.SetLayoutView(layoutIndex, color);
            TaskbarIndicator.SetLayoutColor(layoutIndex, color);
            ScreenIndicator.SetLayoutView(layoutIndex);
            MouseIndicator.SetLayoutView(layoutIndex);
            CaretIndicator.SetLayoutView(layoutIndex);
            SoundIndicator.PlaySwitchSoundIfNeeded(layoutIndex);
            MainForm.corsairKeyboard?.SetLayoutColor(layoutIndex, color);
        }

        /// <summary>
        /// Forgets what every indicator shows and shows the current layout again.
        /// </summary>
        public static void ForceUpdateAll()
        {
            ResetStates();
            Indicate((uint)MainForm.currentLayoutIndex);
        }

        static void ResetStates()
        {
            SystrayIcon.State.Reset();
            TaskbarIndicator.State.Reset();
            ScreenIndicator.State.Reset();
            MouseIndicator.State.Reset();
            CaretIndicator.State.Reset();
            MainForm.corsairKeyboard?.State.Reset();
        }

        /// <summary>
        /// Hides the windows that show the layout; the tray icon stays.
        /// </summary>
        public static void HideWindows()
        {
            ScreenIndicator.Hide();
            MouseIndicator.Hide();
            CaretIndicator.hide();
            TaskbarIndicator.turnOffAero();
            TaskbarIndicator.hideColorForm();
        }
    }
}
