/*
 * Supplies the flag image for each input layout and fills the settings form's flag combo boxes.
 * Per-layout flag codes come from LayoutSettingsStorage through SettingsFlagCodeList, one per
 * SystemLanguage index. GetFlagByLangIndex tries the configured code and then the system
 * language's two-letter code against the Flags resources. If neither yields a Bitmap,
 * CreateFallbackFlag draws a small text badge and caches it. The combo list and form are static,
 * so the constructor must run before init or setFromSettings, and each new instance replaces them
 * for everyone.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.Globalization;
using System.Resources;
using System.Threading.Tasks;

using LayoutIndicator.Forms;
using LayoutIndicator.Helpers;
using LayoutIndicator.Properties;
using LayoutIndicator.App_Code.Forms;

using Settings = LayoutIndicator.Properties.Settings;
using static LayoutIndicator.App_Code.Forms.SettingsForm;


namespace LayoutIndicator.App_Code.Helpers
{
    public class FlagUnion
    {
        public static Action<string> log = (string text) => MainForm.Log(text, nameof(FlagUnion));
        /// <summary>
        /// Static and overwritten by each constructor call, so init and setFromSettings act on the
        /// most recently supplied boxes.
        /// </summary>
        static List<ComboBox> comboList = new List<ComboBox>();
        private static readonly ResourceManager flagResourceManager = Flags.ResourceManager;
        /// <summary>
        /// Badge images keyed by badge text, shared across threads under lock and never evicted.
        /// The same Image object is handed to every caller, so callers must not dispose it.
        /// </summary>
        private static readonly Dictionary<string, Image> fallbackCache = new Dictionary<string, Image>();
        static SettingsForm settingsForm = null;

        /// <summary>
        /// Builds a fresh list on every call, with one entry per SystemLanguage.Count() and a null
        /// flag code stored as "". GetByIndex may rebuild the storage when the count exceeds its
        /// list.
        /// </summary>
        public static List<string> SettingsFlagCodeList()
        {
            List<string> result = new List<string>();
            LayoutSettingsStorage layoutSettingsStorage = MainForm.EnsureLayoutSettingsStorage();
            for (UInt32 i = 0; i < SystemLanguage.Count(); i++)
            {
                result.Add(layoutSettingsStorage.GetByIndex(i).flagCode ?? "");
            }
            return result;
        }

        public FlagUnion(List<ComboBox> _comboList, SettingsForm _settingsForm) {
            comboList = _comboList;
            settingsForm = _settingsForm;
        }

        /// <summary>
        /// Invoke blocks the pool thread until the UI thread has run the whole body, so awaiting
        /// init means the boxes are populated. An exception thrown in the body comes back through
        /// Invoke and faults the returned task.
        /// </summary>
        public async Task init()
        {
            // The combo boxes belong to the settings form's UI thread, so the work is invoked there.
            await Task.Run(() => settingsForm.Invoke((Action)(() =>
            {
                if (comboList.Count == 0)
                {
                    log("Пустой comboList");
                    return;
                }

                // Получаем ResourceSet для текущей локали
                ResourceSet resourceSet = flagResourceManager.GetResourceSet(CultureInfo.CurrentCulture, true, true);

                // Заполняем элементы управления значениями из ресурса
                try
                {
                    // Every box gets "__auto" as item 0, so SelectedIndex 0 means automatic. Tag
                    // stores each box's position in comboList, the same index used into
                    // SettingsFlagCodeList.
                    foreach (ComboBox comboBox in comboList)
                        comboBox.Items.Add("__auto");

                    foreach (ComboBox comboBox in comboList)
                        comboBox.Tag = comboList.IndexOf(comboBox);
                }
                catch (Exception e)
                {
                    log($"Ошибка при добавлении тегов и первого значения комбобоксов флага: {e}");
                    throw e;
                }

                if (resourceSet != null)
                {
                    // Every resource key is added to every box after "__auto", in the order the
                    // resource set enumerates them.
                    foreach (System.Collections.DictionaryEntry item in resourceSet)
                    {
                        foreach (ComboBox itemComboBox in comboList)
                        {
                            itemComboBox.Items.Add(item.Key.ToString());
                        }
                    }
                }
                else
                {
                    log("ResourceSet не найден");
                }

                try
                {
                    for (int i = 0; i < comboList.Count; i++)
                    {
                        ComboBox comboBox = comboList[i];
                        // The list is rebuilt on each pass. If comboList has more boxes than there
                        // are languages, the indexer throws, and the catch below logs it and
                        // leaves later boxes unset.
                        string flagCode = SettingsFlagCodeList()[i];

                        comboBox.DrawItem += new DrawItemEventHandler(settingsForm.comboBox1_DrawItem);
                        // An empty code selects "__auto". A stored code not among the items gives
                        // IndexOf -1, which leaves the box with no selection.
                        comboBox.SelectedIndex = flagCode.Length > 0 ? comboBox.Items.IndexOf(flagCode) : 0;
                        comboBox.Refresh();
                    }
                }
                catch (Exception e)
                {
                    log("Ошибка при инициализации комбобоксов флага: " + e.Message + " " + e.StackTrace);
                }
            })));
        }

        /// <summary>
        /// Re-applies the stored codes to boxes already populated by init, without adding items.
        /// </summary>
        public void setFromSettings()
        {
            for (int i = 0; i < comboList.Count; i++)
            {
                ComboBox comboBox = comboList[i];
                string flagCode = SettingsFlagCodeList()[i];
                comboBox.SelectedIndex = flagCode.Length > 0 ? comboBox.Items.IndexOf(flagCode) : 0;
            }
        }

        /// <summary>
        /// An index past the list returns "", which makes GetFlagByLangIndex fall back to the
        /// system language.
        /// </summary>
        static string GetFlagCodeSettingsByIndex(UInt32 langIndex)
        {
            List<string> flagCodeList = SettingsFlagCodeList();
            if (langIndex < flagCodeList.Count)
                return flagCodeList[(int)langIndex];
            return "";
        }

        public static Flag GetFlagByLangIndex(UInt32 langIndex)
        {
            // In mono-language mode, index 0 is always used for the system code, which is
            // upper-cased and also supplies the badge text.
            string fallbackCode = SystemLanguage.TwoLettersByIndex(SystemLanguage.IsMonoLanguage() ? 0 : langIndex).ToUpperInvariant();
            List<string> diagnostics = new List<string>();
            string rawSettingsCode = "";
            try
            {
                rawSettingsCode = (GetFlagCodeSettingsByIndex(langIndex) ?? "").Trim();
                // A stored "__auto" in any case counts as no selection. A two-letter code such as
                // "de" becomes "DE", while longer codes keep their case.
                if (string.Equals(rawSettingsCode, "__auto", StringComparison.OrdinalIgnoreCase))
                    rawSettingsCode = "";
                // Settings store two-letter country selections as ComboBox item names.
                if (rawSettingsCode.Length == 2)
                    rawSettingsCode = rawSettingsCode.ToUpperInvariant();
            }
            catch (Exception ex)
            {
                diagnostics.Add("settings: " + ex.GetType().Name + ": " + ex.Message);
            }
            // Example: stored "" with system "en" gives requested "EN" and the single candidate
            // "EN". Stored "fr" gives candidates "FR" then "EN". Distinct drops the repeat when
            // both are equal.
            string requestedCode = rawSettingsCode.Length > 0 ? rawSettingsCode : fallbackCode;

            // Keep the operating-system language as a deliberate lower-priority fallback. A stale custom
            // selection must not make the flag empty and must not block every automatic layout
            // from obtaining a neutral visual state.
            foreach (string candidate in new[] { requestedCode, fallbackCode }.Distinct())
            {
                if (candidate.Length == 0)
                    continue;

                try
                {
                    // Resources are looked up with the invariant culture, and a resource that is
                    // missing or not a Bitmap counts as a failure. Each failure is added to
                    // diagnostics, which travel in the returned Flag.
                    Bitmap flagResource = flagResourceManager.GetObject(candidate, CultureInfo.InvariantCulture) as Bitmap;
                    if (flagResource != null)
                        return new Flag { bitmap = flagResource, hash = candidate, requestedCode = requestedCode, diagnostic = string.Join("; ", diagnostics) };
                    diagnostics.Add("resource '" + candidate + "' missing or not Bitmap");
                }
                catch (Exception ex)
                {
                    diagnostics.Add("resource '" + candidate + "': " + ex.GetType().Name + ": " + ex.Message);
                }
            }

            // The badge shows the system code, not the custom code that failed; "?" is used when
            // the system code is empty.
            string badgeCode = fallbackCode.Length > 0 ? fallbackCode : "?";
            return CreateFallbackFlag(requestedCode, badgeCode, string.Join("; ", diagnostics));
        }

        /// <summary>
        /// Blank text or text longer than three characters becomes "?"; for example "EN" is kept
        /// and "ABCD" becomes "?". One 24x16 bitmap is drawn per distinct text, under the lock, so
        /// concurrent callers share it. Each call returns a new Flag around that same image, with a
        /// "badge:" prefix that sets its hash apart from the plain resource-code hashes returned
        /// above.
        /// </summary>
        public static Flag CreateFallbackFlag(string requestedCode, string badgeCode, string diagnostic)
        {
            badgeCode = string.IsNullOrWhiteSpace(badgeCode) ? "?" : badgeCode;
            if (badgeCode.Length > 3)
                badgeCode = "?";

            lock (fallbackCache)
            {
                Image cachedImage;
                if (!fallbackCache.TryGetValue(badgeCode, out cachedImage))
                {
                    Bitmap badgeBitmap = new Bitmap(24, 16, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                    using (Graphics graphics = Graphics.FromImage(badgeBitmap))
                    using (Pen border = new Pen(Color.White))
                    {
                        graphics.Clear(Color.FromArgb(24, 35, 52));
                        graphics.DrawRectangle(border, 0, 0, badgeBitmap.Width - 1, badgeBitmap.Height - 1);
                        TextRenderer.DrawText(graphics, badgeCode, SystemFonts.DefaultFont,
                            new Rectangle(1, 1, 22, 14), Color.White,
                            // NoPadding is part of the visual contract: the label must use the bitmap's
                            // full 24x16 cell without a one-pixel inset making the fallback look different.
                            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                    }
                    fallbackCache[badgeCode] = badgeBitmap;
                    cachedImage = badgeBitmap;
                }

                return new Flag
                {
                    bitmap = cachedImage,
                    hash = "badge:" + badgeCode,
                    requestedCode = requestedCode,
                    diagnostic = diagnostic + "; fallback=code-badge"
                };
            }
        }
    }

    /// <summary>
    /// Result holder: the image, a hash naming where it came from, the code that was asked for, and
    /// accumulated lookup messages.
    /// </summary>
    public class Flag
    {
        public Image bitmap;
        public string hash;
        public string requestedCode;
        public string diagnostic;
    }
}
