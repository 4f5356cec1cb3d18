/*
 * Keeps one LayoutSettings record per system input layout in a static list and persists the whole
 * list as XML in Settings.Default.layoutSettingsList. Construction rebuilds the list from the
 * system's layouts, then overlays saved records matched by layout name. When nothing is saved yet,
 * it migrates the older per-index settings for the first layouts instead. Because the list is
 * static, all instances share it, and GetByIndex rebuilds and reloads it when asked for an index
 * past its end. List positions follow SystemLanguage ordering.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Xml.Serialization;
using System.Linq;

using LayoutIndicator.Helpers;
using LayoutIndicator.Properties;
using LayoutIndicator.Forms;

using Settings = LayoutIndicator.Properties.Settings;


namespace LayoutIndicator.App_Code.Helpers
{
    public class LayoutSettingsStorage
    {
        /// <summary>
        /// Shared by every instance. MakeFromSystem clears and refills this same list object, so
        /// records fetched earlier can stop being the ones in the list.
        /// </summary>
        static public List<LayoutSettings> layoutSettingsList = new List<LayoutSettings>();
        /// <summary>
        /// Entries follow SystemLanguage.List order. In mono-language mode only the first language
        /// is used, plus a "fake layout" entry at index 1, so index 1 exists even with one system
        /// language.
        /// </summary>
        public static void MakeFromSystem()
        {
            layoutSettingsList.Clear();

            Action<int, string> setLayoutSettings = (int index, string layoutName) => {
                layoutSettingsList.Add(new LayoutSettings(index, layoutName));
            };

            IEnumerable<System.Windows.Forms.InputLanguage> langList = SystemLanguage.List();
            int count = SystemLanguage.IsMonoLanguage() ? 1 : langList.Count();
            for (int i = 0; i < count; i++)
            {
                System.Windows.Forms.InputLanguage lang = langList.ElementAt(i);
                setLayoutSettings(i, lang.LayoutName);
            }

            if (SystemLanguage.IsMonoLanguage())
                setLayoutSettings(1, "fake layout");

            log($"Создали список настроек раскладок: {layoutSettingsList}");
        }

        static public Action<string> log = (string text) => MainForm.Log(text, nameof(LayoutSettingsStorage));

        /// <summary>
        /// Used for any colour the migration has no source value for.
        /// </summary>
        static public readonly Color defaultColor = Color.Silver;

        /// <summary>
        /// Every construction resets the shared list and reloads it from saved settings, discarding
        /// unsaved changes made through other instances.
        /// </summary>
        public LayoutSettingsStorage() {
            MakeFromSystem();
            loadFromSettings();
        }

        /// <summary>
        /// Serializes the entire shared list; loadFromSettings reads the same format back.
        /// </summary>
        public string xml()
        {
            //Заполнение строки значениями
            XmlSerializer stringSerializer = new XmlSerializer(typeof(List<LayoutSettings>));
            using (StringWriter textWriter = new StringWriter())
            {
                stringSerializer.Serialize(textWriter, layoutSettingsList);
                return textWriter.ToString();
            }
        }

        /// <summary>
        /// Writes the XML and saves settings to disk immediately.
        /// </summary>
        public void saveToSettings()
        {
            log($"saveToSettings");
            Settings.Default.layoutSettingsList = xml();
            Settings.Default.Save();
        }

        public void loadFromSettings()
        {
            log($"loadFromSettings");

            // Восстановление настроек настроек осуществляется тем же образом, как если бы хранились внутри string.
            if (string.IsNullOrEmpty(Settings.Default.layoutSettingsList))
            {
                log($"Переменная 'layoutSettingsList' не заполнена, нужно инициализировать из старых значений для первых трёх, остальные по дефолту");
                try
                {
                    // Each colour array has a fixed fourth entry for index 3. Index 4 and above
                    // get defaultColor, and the three-entry text, flag and command arrays give ""
                    // from index 3 on. Example: the fourth layout gets the fixed primary colour,
                    // the fifth gets Silver.
                    Color[]
                        primaryColorList = { Settings.Default.layoutColor1, Settings.Default.layoutColor2, Settings.Default.layoutColor3, ColorTranslator.FromHtml("#e4c515") },
                        flyColorList = { Settings.Default.MPFlyColor1, Settings.Default.MPFlyColor2, Settings.Default.MPFlyColor3, ColorTranslator.FromHtml("#e4c515") },
                        flyLabelColorList = { Settings.Default.MPLabelColor1, Settings.Default.MPLabelColor2, Settings.Default.MPLabelColor3, ColorTranslator.FromHtml("#000000") };
                    string[] flyLabelTextList = { Settings.Default.MPLabelText1, Settings.Default.MPLabelText2, Settings.Default.MPLabelText3 };
                    string[] flagCodeList = { Settings.Default.flagCode1, Settings.Default.flagCode2, Settings.Default.flagCode3 };
                    string[] commandList = { Settings.Default.command0, Settings.Default.command1, Settings.Default.command2 };

                    foreach (var item in layoutSettingsList.Select((LayoutSettings val, int i) => new { val, i }))
                    {
                        LayoutSettings settings = item.val;
                        int index = item.i;
                        settings.primaryColor = GetOrDefault(primaryColorList, (uint)index, defaultColor);   
                        settings.flyTextColor = GetOrDefault(flyLabelColorList, (uint)index, defaultColor);
                        settings.flyBackgroundColor = GetOrDefault(flyColorList, (uint)index, defaultColor);
                        // Both alternative switches take the single old isMPDifferentValues value.
                        settings.isUseAlternativeColor = Settings.Default.isMPDifferentValues;
                        settings.isUseAlternativeText = Settings.Default.isMPDifferentValues;
                        settings.alternativeText = GetOrDefault(flyLabelTextList, (uint)index, "");
                        settings.flagCode = GetOrDefault(flagCodeList, (uint)index, "");
                        settings.switchCommand = GetOrDefault(commandList, (uint)index, "");
                    }

                    // Saving here makes the next load take the XML branch. If anything above
                    // throws, the error is logged and nothing is saved, so migration is attempted
                    // again next time.
                    saveToSettings();
                }
                catch (Exception e)
                {
                    log($"Ошибка при инициализации и сохранении списка настроек для раскладок " + e.Message + " " + e.StackTrace);
                }


            } else
            {
                log($"Переменная 'layoutSettingsList' заполнена. Выгружаем из неё список настроек для раскладок");
                try
                {
                    //Восстановление объекта из строки
                    XmlSerializer stringDeserializer = new XmlSerializer(typeof(List<LayoutSettings>));

                    List<LayoutSettings> layoutSettingsRawList = new List<LayoutSettings>();
                    using (StringReader textReader = new StringReader(Settings.Default.layoutSettingsList))
                    {
                        // Malformed XML throws into the catch below, leaving the list as built
                        // from the system and unsaved.
                        layoutSettingsRawList = (List<LayoutSettings>)stringDeserializer.Deserialize(textReader);
                    }

                    log($"Считали настройки раскладок. Начинаем мапить. layoutSettingsRawList: {layoutSettingsRawList}");

                    // Example: system layouts A,B,C and saved A,C,D. A and C take their saved
                    // records, B keeps defaults and sets isChanged, and the save writes A,B,C,
                    // dropping D.
                    int count = layoutSettingsList.Count();
                    bool isChanged = false;
                    for (int i = 0; i < count; i++)
                    {
                        LayoutSettings layoutSettings = layoutSettingsList[i];
                        // Matching uses the exact ordinal layoutName, and FindIndex takes the
                        // first saved record with that name.
                        int indexRaw = layoutSettingsRawList.FindIndex(0, (LayoutSettings itemRaw) => {
                            return string.Equals(itemRaw.layoutName, layoutSettings.layoutName, StringComparison.Ordinal);
                        });

                        if (indexRaw < 0)
                        {
                            log($"Настройка для '{layoutSettings.layoutName}' не найдена");
                            isChanged = true;
                            continue;
                        }

                        log($"Раскладка '{layoutSettings.layoutName}' смаплена на индекс {i}");
                        // The whole saved object replaces the system-built one at this position.
                        layoutSettingsList[i] = layoutSettingsRawList[indexRaw];
                    }

                    if (isChanged)
                    {
                        log($"Инициализированы настройки для новых раскладок, сохраняем их");
                        saveToSettings();
                    }
                }
                catch (Exception e)
                {
                    log($"Ошибка при восстановлении списка настроек для раскладок " + e.Message + " " + e.StackTrace);
                }
            }
        }

        /// <summary>
        /// Returns the record for a valid index. UInt32.MaxValue is treated as a cast -1 and
        /// rejected. Any other index past the end triggers one rebuild and reload, since layouts
        /// may have been added. Example: 2 entries, index 2 requested after a third layout appears,
        /// reload gives 3 entries, and the third is returned; otherwise IndexOutOfRangeException.
        /// </summary>
        public LayoutSettings GetByIndex(UInt32 index)
        {
            UInt32 count = (UInt32)layoutSettingsList.Count();
            
            if (index < count)
                return layoutSettingsList[(int)index];

            if (index == UInt32.MaxValue)
            {
                log($"Ошибка: В LayoutSettings GetByIndex(uint index) передали -1");
                throw new Exception($"Ошибка: В LayoutSettings GetByIndex(uint index) передали -1");
            }

            log($"getByIndex. index = {index}, превышает размерность списка раскладок. Обновляем его из системы и заполняем");
            MakeFromSystem();
            loadFromSettings();

            if (index >= layoutSettingsList.Count())
                throw new IndexOutOfRangeException($"LayoutSettingsStorage.getByIndex; index = {index}, превышает размерность массива настроек {layoutSettingsList.Count()}");
            return layoutSettingsList[(int)index];
        }

        public Color PrimaryColorByIndex(UInt32 index) {
            return GetByIndex(index).primaryColor;
        }

        public Color FlyBackgroundColorByIndex(UInt32 index)
        {
            return GetByIndex(index).flyBackgroundColor;
        }

        public Color FlyLabelColorByIndex(UInt32 index)
        {
            return GetByIndex(index).flyTextColor;
        }

        public string FlyTextByIndex(UInt32 index)
        {
            return GetByIndex(index).alternativeText;
        }

        /// <summary>
        /// Returns defaultValue for an index past the array end; the unsigned index cannot be
        /// negative.
        /// </summary>
        internal static T GetOrDefault<T>(T[] list, uint index, T defaultValue)
        {
            if (index >= list.Length)
                return defaultValue;
            return list[(int)index];
        }
    }
}
