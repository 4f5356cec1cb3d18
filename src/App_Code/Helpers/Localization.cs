/*
 * Selects interface string resources from the saved language index and applies text with a
 * matching reading direction to controls. setStringResourcesBySettings sets
 * MainForm.StringsResourceManager and isRightToLeft, which setText then reads, so it must run
 * first. refreshAppLocalization runs MainForm.refreshLocalizedStrings with
 * isAppInterfaceLangChanged raised for the duration of that call.
 */
using System;
using System.Resources;
using System.Windows.Forms;

using LayoutIndicator.Forms;
using LayoutIndicator.Helpers;
using LayoutIndicator.App_Code.Forms;

using static LayoutIndicator.App_Code.Forms.SettingsForm;
using Settings = LayoutIndicator.Properties.Settings;


namespace LayoutIndicator.App_Code.Helpers
{
    public class Localization
    {
        static public Action<string> log = (string text) => MainForm.Log(text, nameof(Localization));

        /// <summary>
        /// Set only by setStringResourcesBySettings and read by every later setText call.
        /// </summary>
        static public bool isRightToLeft = false;

        static public void refreshAppLocalization()
        {
            MainForm.isAppInterfaceLangChanged = true;
            MainForm.refreshLocalizedStrings();
            MainForm.isAppInterfaceLangChanged = false;
        }

        static public void setStringResourcesBySettings()
        {
            // Indexes 0, 1 and 2 pick the ru-RU, en-US and ar-AR string resources, and only ar-AR
            // is right-to-left. Any other index is logged and leaves the previous manager and
            // direction unchanged.
            switch (Settings.Default.currentLangIndex)
            {
                case 0:
                    MainForm.StringsResourceManager = new ResourceManager("LayoutIndicator.Properties.Strings_ru-RU", typeof(SettingsForm).Assembly);
                    isRightToLeft = false;
                    break;
                case 1:
                    MainForm.StringsResourceManager = new ResourceManager("LayoutIndicator.Properties.Strings_en-US", typeof(SettingsForm).Assembly);
                    isRightToLeft = false;
                    break;
                case 2:
                    MainForm.StringsResourceManager = new ResourceManager("LayoutIndicator.Properties.Strings_ar-AR", typeof(SettingsForm).Assembly);
                    isRightToLeft = true;
                    break;
                default:
                    log($"Неизвестный индекс языка локализации: {Settings.Default.currentLangIndex}");
                    break;
            }
        }

        /// <summary>
        /// Sets the direction on every call, so a control reverts to left-to-right once a
        /// non-Arabic language is chosen.
        /// </summary>
        static public void setText(System.Windows.Forms.Control item, string text)
        {
            item.Text = text;
            item.RightToLeft = isRightToLeft ? RightToLeft.Yes : RightToLeft.No;
        }
    }
}
