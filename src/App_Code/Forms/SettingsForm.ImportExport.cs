/*
 * Connects the settings window's controls to Settings.Default and round-trips the whole settings
 * set through a JSON file. ExportSettingsToFile turns each setting into a one-entry map of type
 * name to text, and ConvertToJsonValue nests those maps under the setting names.
 * ImportSettingsFromFile reverses this with ConvertFromJsonValue and picks a parser for each value
 * from its stored type name, then saves, reapplies and reloads the per-layout settings. The slider
 * and checkbox handlers here return early while _isRefreshing is set, so changing controls during
 * a refresh leaves the stored values alone. Other handlers maintain the exclusions list, open link
 * labels and layout editors, owner-draw the language combo box with flags, and fill or copy a
 * developer log.
 */
using LayoutIndicator.App_Code.Helpers;
using LayoutIndicator.Forms;
using LayoutIndicator.Helpers;
using LayoutIndicator.Properties;
using System;
using System.Collections.Specialized;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Json;
using System.Linq;
using System.Resources;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace LayoutIndicator.App_Code.Forms
{
    public partial class SettingsForm : Form
    {
        /// <summary>
        /// Runs for both check and uncheck of the radio button, and only the newly checked one
        /// acts. Outside a refresh it writes the three check-mode flags so that only the key-up
        /// flag is true, then saves. The slider, label and info-text changes run even during a
        /// refresh, so a refresh still leaves the window showing this mode.
        /// </summary>
        public void checkOnKeypressButton_CheckedChanged(object sender, EventArgs e)
        {
            if (!checkOnKeypressButton.Checked)
            {
                return;
            }

            if (!_isRefreshing)
            {
                Settings.Default.isCheckByKeyUp = true;
                Settings.Default.isCheckByTimer = false;
                Settings.Default.isCheckByEvents = false;
                Settings.Default.Save();
            }

            delayBar.Enabled = false;
            delayBar.Hide();
            delayLabel.Hide();
            checkTypeInfoLabel.Text = MainForm.StringsResourceManager.GetString("checkTypeOnKeyPressInfo");
        }

        private void isWriteLog_CheckedChanged(object sender, EventArgs e)
        {
            if (_isRefreshing)
            {
                return;
            }

            // Only saves; unlike the slider handlers this does not call SaveAndRefresh.
            Settings.Default.isWriteLog = isWriteLog.Checked;
            Settings.Default.Save();
        }

        private void CursorXOffsetBar_Scroll(object sender, EventArgs e)
        {
            if (_isRefreshing)
            {
                return;
            }
            // The slider value is stored unchanged as the cursor indicator's X offset, with no
            // normalising step as the screen-label sliders have.
            Settings.Default.cursorFormXOffset = CursorXOffsetBar.Value;
            SaveAndRefresh();
        }

        private void CursorYOffsetBar_Scroll(object sender, EventArgs e)
        {
            if (_isRefreshing)
            {
                return;
            }

            Settings.Default.cursorFormYOffset = CursorYOffsetBar.Value;
            SaveAndRefresh();
        }

        /// <summary>
        /// Builds a two-level JSON object in which each setting name maps to an object holding its
        /// type name and text, e.g. {"cursorFormXOffset":{"Int32":"10"}}. All values are added as
        /// JSON strings, numbers included. The outer key is added once per inner pair, so this
        /// relies on every inner map holding exactly one entry, which is what ExportSettingsToFile
        /// supplies.
        /// </summary>
        private static JsonValue ConvertToJsonValue(Dictionary<string, Dictionary<string, string>> collection)
        {
            var jsonObject = new JsonObject();

            foreach (var outerPair in collection)
            {
                var outerKey = outerPair.Key;
                var innerCollection = outerPair.Value;

                foreach (var innerPair in innerCollection)
                {
                    var innerKey = innerPair.Key;
                    var innerValue = innerPair.Value;

                    JsonObject level2Object = new JsonObject {{innerKey, innerValue}};
                    jsonObject.Add(outerKey, level2Object);
                }
            }

            return jsonObject;
        }

        /// <summary>
        /// Parses text written by ConvertToJsonValue back into setting name, type name and value.
        /// If the top level is not a JSON object, such as an array, the result is empty, and
        /// malformed text makes JsonValue.Parse throw to the caller. An outer entry whose value is
        /// not an object is skipped.
        /// </summary>
        private static Dictionary<string, Dictionary<string, string>> ConvertFromJsonValue(string json)
        {
            var dictionary = new Dictionary<string, Dictionary<string, string>>();
            var jsonObject = JsonValue.Parse(json) as JsonObject;
            if (jsonObject == null)
            {
                return dictionary;
            }

            foreach (var outerPair in jsonObject)
            {
                switch (outerPair.Value)
                {
                    case JsonObject level2Object:
                    {
                        var innerDictionary = new Dictionary<string, string>();
                        switch (level2Object)
                        {
                            // Only an inner object with exactly one member is copied; any other
                            // count still adds the setting name, but with an empty inner map.
                            case var _ when level2Object.Count == 1:
                            {
                                var innerKey = level2Object.Keys.FirstOrDefault();
                                // ToString on a JSON string returns it in quoted, escaped form, so
                                // Trim removes only the surrounding quotes and escapes such as \\
                                // and \n stay in the text; the StringCollection and xml cases of
                                // the import undo them. A hand-written number such as 10 comes
                                // through as "10".
                                var innerValue = level2Object[innerKey].ToString().Trim('"');
                                innerDictionary.Add(innerKey, innerValue);
                                break;
                            }
                        }

                        dictionary.Add(outerPair.Key, innerDictionary);
                        break;
                    }
                }
            }

            return dictionary;
        }

        /// <summary>
        /// Gathers the persisted settings, adds a registration code if enabled, and writes them to
        /// fileName as JSON. It returns true on success. A failure while building or writing the
        /// JSON is logged, shown in a message box if showMessage is set, and returns false. Errors
        /// while the values are being gathered happen before the try block and are not caught here.
        /// </summary>
        public static bool ExportSettingsToFile(string fileName, bool showMessage = true)
        {
            var dataCollection = new Dictionary<string, Dictionary<string, string>>();
            foreach (SettingsPropertyValue settingsProperty in Settings.Default.PropertyValues)
            {
                switch (settingsProperty.Name)
                {
                    // These names are never written, so importing a file made here leaves their
                    // current values unchanged.
                    case "isRegister" or "isFistRun" or "startDate" or "sVar1" or "sVar2" or "sVar4":
                        continue;
                }

                // The live typed value is read by name; a null value is skipped and so is absent
                // from the file.
                var settingVal = Settings.Default[settingsProperty.Name];
                if (settingVal == null)
                {
                    continue;
                }

                var valueType = settingVal.GetType();
                // A colour is stored as its ARGB integer, e.g. opaque red gives "-65536", which
                // the import's Color case turns back through Color.FromArgb. Every other type uses
                // the property's serialized text.
                var settingValue = valueType.Name switch
                {
                    "Color" => ((Color) settingVal).ToArgb().ToString(),
                    _ => settingsProperty.SerializedValue.ToString()
                };

                // FontConverter.ConvertToString uses the current culture's separators, so the text
                // can come out as "Segoe UI; 9,75pt". The import's Font case retries with the
                // separators swapped when that text does not parse.
                if (valueType.Name == "Font")
                {
                    settingValue = new FontConverter().ConvertToString(settingVal);
                }

                var dic = new Dictionary<string, string>
                {
                    {valueType.Name, settingValue}
                };

                // This setting is tagged "xml" instead of its runtime type name, so the import
                // sends it to the case that strips the JSON escapes by hand.
                if (settingsProperty.Name == "layoutSettingsList")
                {
                    dic = new Dictionary<string, string>
                    {
                        {"xml", settingValue}
                    };
                }

                dataCollection.Add(settingsProperty.Name, dic);
            }

            // The code is not read from settings. It is recomputed from ownerMail, only when the
            // save flag is on and a mail is set, and stored under the extra name RegistrationCode
            // with the type name String.
            if (Settings.Default.isSaveRegistrationCode && Settings.Default.ownerMail.Length > 0)
            {
                var code = Crypto.makeRegistrationCodeByMail(Settings.Default.ownerMail);

                var dic = new Dictionary<string, string>
                {
                    {code.GetType().Name, code}
                };

                dataCollection.Add("RegistrationCode", dic);
            }

            var resourceMessages = MainForm.StringsResourceManager;

            try
            {
                var jsonValue = ConvertToJsonValue(dataCollection);
                // StreamWriter creates the file or overwrites an existing one.
                using (var sw = new StreamWriter(fileName))
                {
                    // Adds a line break after each closing brace that is followed by a comma,
                    // which gives one setting per line.
                    var newConfiguration =
                        Regex.Replace(jsonValue.ToString(), "},", "},\n");
                    sw.Write(newConfiguration);
                }

                if (showMessage)
                {
                    MessageBox.Show(resourceMessages.GetString("settingsSaveSuccessMessage"),
                        resourceMessages.GetString("messageBoxSuccessLabel"), MessageBoxButtons.OK,
                        MessageBoxIcon.Asterisk);
                }

                MainForm.Log("Настройки успешно сохранены", "");

                return true;
            }
            catch (Exception e)
            {
                if (showMessage)
                {
                    MessageBox.Show(resourceMessages.GetString("settingsSaveErrorMessage"),
                        resourceMessages.GetString("messageBoxErrorTitle"), MessageBoxButtons.OK,
                        MessageBoxIcon.Error);
                }

                MainForm.Log("Ошибка при сохранении настроек: " + e.Message + " " + e.StackTrace, "");

                return false;
            }
        }

        /// <summary>
        /// Reads a file made by ExportSettingsToFile and writes each entry into Settings.Default. A
        /// value that fails to parse, or a name the settings do not define, is logged and skipped,
        /// and the loop continues; an unknown type name is ignored. A missing file, malformed JSON
        /// or an empty inner map ends the import in the outer catch with false. By then the earlier
        /// entries have already been written.
        /// </summary>
        public static bool ImportSettingsFromFile(string fileName, bool showMessage = true)
        {
            var resourceMessages = MainForm.StringsResourceManager;

            try
            {
                var currentData = ConvertFromJsonValue(File.ReadAllText(fileName));
                var regCode = "";
                var hasLayoutSettingsList = false;
                foreach (var pair in currentData)
                {
                    var varName = pair.Key;
                    // Only the first inner pair is used. An entry whose inner object did not have
                    // exactly one member arrives empty, so ElementAt throws and the whole import
                    // stops in the outer catch.
                    var typeAndValue = pair.Value.ElementAt(0);
                    var varType = typeAndValue.Key;
                    var varValue = typeAndValue.Value;
                    MainForm.Log("valueType: " + varType, "");
                    MainForm.Log("key: " + varName, "");
                    // The registration code is masked in the log; every other value is logged in
                    // full.
                    if (varName == "RegistrationCode")
                    {
                        MainForm.Log("value: ******", "");
                    }
                    else
                    {
                        MainForm.Log("value: " + varValue, "");
                    }

                    // The code is only checked after the loop, so the comparison further down uses
                    // ownerMail as it stands once the file has been applied.
                    if (varName == "RegistrationCode")
                    {
                        log("В файле настроек найден код для регистрации");
                        regCode = varValue;
                        continue;
                    }

                    // Recorded so that a file without this entry clears the stored layout list
                    // after the loop.
                    if (varName == "layoutSettingsList")
                    {
                        hasLayoutSettingsList = true;
                    }

                    // Settings.Default[varName] throws for a name the settings do not define or
                    // for a value of the wrong type, and each Parse throws on bad text. This catch
                    // logs the error and moves on to the next entry.
                    try
                    {
                        switch (varType)
                        {
                            case "UInt32":
                                Settings.Default[varName] = uint.Parse(varValue);
                                break;
                            case "Int32":
                                Settings.Default[varName] = int.Parse(varValue);
                                break;
                            case "Color":
                                Settings.Default[varName] = Color.FromArgb(int.Parse(varValue));
                                break;
                            case "Boolean":
                                Settings.Default[varName] = bool.Parse(varValue);
                                break;
                            case "String":
                                Settings.Default[varName] = varValue;
                                break;
                            case "Font":
                                try
                                {
                                    Settings.Default[varName] = new FontConverter().ConvertFromString(varValue) as Font;
                                }
                                catch (Exception)
                                {
                                    // The fallback treats ';' as the part separator and ',' as the
                                    // decimal mark: "Segoe UI; 9,75pt" becomes "Segoe UI, 9.75pt"
                                    // before the second attempt. If that attempt also fails, the
                                    // error reaches the per-value catch.
                                    varValue = varValue.Replace(",", ".").Replace(";", ",");
                                    Settings.Default[varName] = new FontConverter().ConvertFromString(varValue) as Font;
                                }

                                break;
                            case "StringCollection":
                                // The serialized value of a StringCollection setting is XML, so it
                                // is read back with an XmlSerializer for that type.
                                var serializer = new System.Xml.Serialization.XmlSerializer(typeof(StringCollection));
                                // The text still holds its JSON escapes. Read as a JSON string
                                // literal, it comes back exactly, backslashes in paths included,
                                // before the XML is read.
                                var textReader =
                                    new StringReader((string)JsonValue.Parse("\"" + varValue + "\""));
                                var exclusionsListValue = (StringCollection) serializer.Deserialize(textReader);
                                Settings.Default[varName] = exclusionsListValue;
                                break;
                            // Undoes the JSON escaping by hand. A doubled backslash is first
                            // parked as __ds__, escaped CR and LF are dropped, the remaining
                            // backslashes are removed, and the marker becomes a single backslash.
                            // For example, <a p=\"C:\\r\"/>\r\n comes back as <a p="C:\r"/>.
                            // Parking the marker first keeps the path's \r from being taken for an
                            // escaped CR.
                            case "xml":
                                Settings.Default[varName] = varValue.Replace("\\\\", "__ds__").Replace("\\r", "")
                                    .Replace("\\n", "").Replace("\\", "").Replace("__ds__", "\\");
                                break;
                        }
                    }
                    catch (Exception e)
                    {
                        log("Ошибка при разборе параметра " + e.Message + " " + e.StackTrace);
                    }
                }

                // With the settings window open, the import goes through its SaveAndRefresh.
                // Without it, MainForm.SettingsApply runs and the settings are saved here.
                if (MainForm._settingsForm != null)
                {
                    MainForm._settingsForm.SaveAndRefresh();
                }
                else
                {
                    MainForm.SettingsApply();
                    Settings.Default.Save();
                }

                if (showMessage)
                {
                    MessageBox.Show(resourceMessages.GetString("settingsLoadSuccessMessage"),
                        resourceMessages.GetString("messageBoxSuccessLabel"), MessageBoxButtons.OK,
                        MessageBoxIcon.Asterisk);
                }

                // Only tried when the file carried a code and the application is not yet
                // registered. The code must equal the one recomputed from the current ownerMail
                // before registerApplication is called; otherwise only a log line is written.
                if (regCode.Length > 0 && !Settings.Default.isRegister)
                {
                    log("Найден код регистрации, регистрируем");
                    var mail = Settings.Default.ownerMail;
                    var correctRegCode = Crypto.makeRegistrationCodeByMail(mail);
                    if (correctRegCode == regCode)
                    {
                        log("код верный");
                        var message = Crypto.registerApplication(mail, regCode) ? "Регистрация прошла успешно" : "Ошибка регистрации";
                        log(message);
                    }
                    else
                    {
                        log("Неверный код регистрации");
                    }
                }

                // Without the entry, the layout list is set to empty text, so layout settings from
                // before the import are not mixed with the imported ones.
                if (!hasLayoutSettingsList) 
                    Settings.Default["layoutSettingsList"] = "";

                // Reloaded last so it sees every value written above; the indicators then show
                // the imported per-layout settings.
                MainForm.EnsureLayoutSettingsStorage().loadFromSettings();
                IndicationManager.ForceUpdateAll();
                MainForm.Log("Настройки успешно загружены", "");
                return true;
            }
            catch (Exception e)
            {
                if (showMessage)
                {
                    MessageBox.Show(resourceMessages.GetString("settingsLoadErrorMessage"),
                        resourceMessages.GetString("messageBoxErrorTitle"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                }

                MainForm.Log("Ошибка при загрузке настроек: " + e.Message + " " + e.StackTrace, "");

                return false;
            }
        }

        /// <summary>
        /// The save dialog is pre-filled with the product name. Cancel does nothing, and
        /// ExportSettingsToFile reports the outcome in its own message box.
        /// </summary>
        private void ExportButton_Click(object sender, EventArgs e)
        {
            saveSettingsFileDialog.FileName = Application.ProductName;
            if (saveSettingsFileDialog.ShowDialog() == DialogResult.Cancel)
            {
                return;
            }

            ExportSettingsToFile(saveSettingsFileDialog.FileName);
        }

        private void ImportButton_Click(object sender, EventArgs e)
        {
            if (openSettingsFileDialog.ShowDialog() == DialogResult.Cancel)
            {
                return;
            }

            // The layout grid is rebuilt after the import whatever the result, so it matches the
            // stored layout list.
            ImportSettingsFromFile(openSettingsFileDialog.FileName);
            UpdateLayoutDataGrid();
        }

        /// <summary>
        /// The dialog opens on the current cursor label font. A chosen font is saved and every
        /// indicator is redrawn through IndicationManager, without going through SaveAndRefresh.
        /// </summary>
        private void chooseFontButton_Click(object sender, EventArgs e)
        {
            fontDialog.Font = Settings.Default.cursorLabelFont;
            if (fontDialog.ShowDialog() == DialogResult.Cancel)
            {
                return;
            }

            Settings.Default.cursorLabelFont = fontDialog.Font;
            Settings.Default.Save();
            IndicationManager.ForceUpdateAll();
        }

        private void screenChooseFontButton_Click(object sender, EventArgs e)
        {
            fontDialog.Font = Settings.Default.screenLabelFont;
            if (fontDialog.ShowDialog() == DialogResult.Cancel)
            {
                return;
            }

            Settings.Default.screenLabelFont = fontDialog.Font;
            Settings.Default.Save();
            IndicationManager.ForceUpdateAll();
        }

        /// <summary>
        /// The slider value goes through ScreenIndicator.NormalizeScreenLabelPercent before it is
        /// stored, unlike the cursor offsets, which are stored unchanged.
        /// </summary>
        private void SrceenLabelXOffsetBar_Scroll(object sender, EventArgs e)
        {
            if (_isRefreshing)
            {
                return;
            }

            Settings.Default.screenLabelXOffset = ScreenIndicator.NormalizeScreenLabelPercent(SrceenLabelXOffsetBar.Value);
            SaveAndRefresh();
        }

        private void SrceenLabelYOffsetBar_Scroll(object sender, EventArgs e)
        {
            if (_isRefreshing)
            {
                return;
            }

            Settings.Default.screenLabelYOffset = ScreenIndicator.NormalizeScreenLabelPercent(SrceenLabelYOffsetBar.Value);
            SaveAndRefresh();
        }

        private void tabPage2_Click(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Follows the same pattern as checkOnKeypressButton_CheckedChanged, but makes the events
        /// flag the only true one of the three check modes.
        /// </summary>
        public void checkOnEventsButton_CheckedChanged(object sender, EventArgs e)
        {
            if (!checkOnEventsButton.Checked)
            {
                return;
            }

            if (!_isRefreshing)
            {
                Settings.Default.isCheckByEvents = true;
                Settings.Default.isCheckByTimer = false;
                Settings.Default.isCheckByKeyUp = false;
                Settings.Default.Save();
            }

            delayBar.Enabled = false;
            delayBar.Hide();
            delayLabel.Hide();
            checkTypeInfoLabel.Text = MainForm.StringsResourceManager.GetString("checkTypeOnEventsInfo");
        }

        private void isChangeLabelOnCaps_CheckedChanged(object sender, EventArgs e)
        {
            if (_isRefreshing)
            {
                return;
            }

            Settings.Default.isChangeLabelOnCaps = isChangeLabelOnCaps.Checked;
            Settings.Default.Save();
        }

        private void label11_Click(object sender, EventArgs e)
        {
        }

        private void tabPage4_Click(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Rebuilds the exclusions setting from the list box items in display order and replaces
        /// the stored collection. It then saves, calls refresh and returns focus to the name box so
        /// the next entry can be typed.
        /// </summary>
        private void saveExclusions()
        {
            var exclusionsList = new StringCollection();
            foreach (string item in exclusionsListBox.Items)
            {
                exclusionsList.Add(item);
            }

            Settings.Default.exclusionsList = exclusionsList;
            Settings.Default.Save();

            refresh();
            appNameEditBox.Focus();
        }

        /// <summary>
        /// Empty text does nothing. With a row selected, the text replaces that row. With none
        /// selected, a blank row is appended, selected and then replaced, so the same
        /// remove-and-insert steps add a new entry. For example, with items [a, b] and no
        /// selection, index 2 is added and the new name ends up at index 2.
        /// </summary>
        private void saveAppNameButton_Click(object sender, EventArgs e)
        {
            // Read before SetSelected, because selecting the blank row raises
            // SelectedIndexChanged, which overwrites the edit box with that row's empty text.
            var value = appNameEditBox.Text;
            if (string.IsNullOrEmpty(value))
            {
                return;
            }

            var index = exclusionsListBox.SelectedIndex;
            if (index == -1)
            {
                index = exclusionsListBox.Items.Add("");
                exclusionsListBox.SetSelected(index, true);
            }

            exclusionsListBox.Items.RemoveAt(index);
            exclusionsListBox.Items.Insert(index, value);

            saveExclusions();
        }

        private void DeleteAppNameButton_Click(object sender, EventArgs e)
        {
            // Nothing happens without a selection; otherwise the row is removed and the list
            // saved.
            var index = exclusionsListBox.SelectedIndex;
            if (index == -1)
            {
                return;
            }

            exclusionsListBox.Items.RemoveAt(index);

            saveExclusions();
        }

        private void exclusionsListBox_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Copies the selected row into the edit box, or clears the box when nothing is
            // selected.
            appNameEditBox.Text = exclusionsListBox.SelectedItem as string ?? string.Empty;
            appNameEditBox.Focus();
        }

        private void appNameEditBox_TextChanged(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// A selection equal to the stored language index is ignored. Otherwise the new index is
        /// saved, the string resources are reloaded and the main form's texts refreshed, with
        /// MainForm.isAppInterfaceLangChanged true during the switch and false afterwards.
        /// </summary>
        private void langChangeComboBox_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (langChangeComboBox.SelectedIndex == Settings.Default.currentLangIndex)
            {
                return;
            }

            MainForm.isAppInterfaceLangChanged = true;
            if (!MainForm.isAppInterfaceLangChanged)
            {
                return;
            }

            Settings.Default.currentLangIndex = (uint) langChangeComboBox.SelectedIndex;
            Settings.Default.Save();
            Localization.setStringResourcesBySettings();
            MainForm.refreshLocalizedStrings();
            MainForm.isAppInterfaceLangChanged = false;
        }

        private void tableLayoutPanel2_Paint(object sender, PaintEventArgs e)
        {
        }

        private void groupBox1_Enter_1(object sender, EventArgs e)
        {
        }

        private void tabPage1_Click(object sender, EventArgs e)
        {
        }

        private void tableLayoutPanel3_Paint(object sender, PaintEventArgs e)
        {
        }

        private void delayLabel_Click(object sender, EventArgs e)
        {
        }

        private void tableLayoutPanel7_Paint(object sender, PaintEventArgs e)
        {
        }

        private void trancparencyNameLabel_Click(object sender, EventArgs e)
        {
        }

        private void tableLayoutPanel21_Paint(object sender, PaintEventArgs e)
        {
        }

        /// <summary>
        /// Each link label hands itself to gotoURLbyLabel, which opens the link for that label.
        /// </summary>
        private void label1_Click_2(object sender, EventArgs e)
        {
            gotoURLbyLabel(sender as Control);
        }

        private void label2_Click_1(object sender, EventArgs e)
        {
        }

        private void liSiteLabel_Click(object sender, EventArgs e)
        {
            gotoURLbyLabel(sender as Control);
        }

        private void galroTraSiteLabel_Click(object sender, EventArgs e)
        {
            gotoURLbyLabel(sender as Control);
        }

        private void telegramLabel_Click(object sender, EventArgs e)
        {
            gotoURLbyLabel(sender as Control);
        }

        private void donateLabel_Click(object sender, EventArgs e)
        {
            gotoURLbyLabel(sender as Control);
        }

        /// <summary>
        /// Owner-draws one language entry: a short lowercase code at the left and, when a flag
        /// image is found, the flag 45 pixels in. comboBox.Tag must hold an unsigned number as
        /// text, or uint.Parse throws. The "__auto" entry looks up the flag by the upper-cased
        /// two-letter code at that index, with index 0 used when SystemLanguage.IsMonoLanguage() is
        /// true. An index at or past SystemLanguage.Count() gives no flag.
        /// </summary>
        public void comboBox1_DrawItem(object sender, DrawItemEventArgs e)
        {
            e.DrawFocusRectangle();
            e.DrawBackground();

            // The flags resource is opened on every draw call. GetObject returns null for a key it
            // lacks, and the entry then falls back to the text-only branch.
            var rm = new ResourceManager("LayoutIndicator.Properties.flags", typeof(SettingsForm).Assembly);

            if (e.Index >= 0)
            {
                var comboBox = sender as ComboBox;
                var langValue = comboBox.Items[e.Index].ToString();
                var languageIndex = uint.Parse(comboBox.Tag.ToString());
                languageIndex = SystemLanguage.IsMonoLanguage() ? 0 : languageIndex;
                string systemLanguage = languageIndex < SystemLanguage.Count()
                    ? SystemLanguage.TwoLettersByIndex(languageIndex)?.ToUpper()
                    : null;
                var flagKey = langValue == "__auto" ? systemLanguage : langValue;
                var flagImage = flagKey != null ? (Image) rm.GetObject(flagKey) : null;
                var font = new Font("Consolas", 10);
                Func<string, string> toKey = (text) =>
                {
                    // Cuts the item text to five characters and lower-cases it, with "__auto"
                    // shown as "auto". For example, "__auto" becomes "__aut" and then "auto", and
                    // "English" becomes "engli".
                    var shortCode = text.Length > 5 ? text.Substring(0, 5) : text;
                    if (shortCode == "__aut")
                    {
                        shortCode = "auto";
                    }
                    return shortCode.ToLower();
                };
                if (flagImage != null)
                {
                    // The selection highlight is drawn only when a flag exists; entries without a
                    // flag keep the background drawn by DrawBackground.
                    if ((e.State & DrawItemState.Selected) == DrawItemState.Selected)
                    {
                        e.Graphics.FillRectangle(Brushes.LightGray, e.Bounds);
                    }

                    var image = ImageHelper.removeTransparentPixels(flagImage, flagKey);

                    e.Graphics.DrawString(toKey(langValue), font, Brushes.Black, e.Bounds.Left + 2, e.Bounds.Top + 2);

                    e.Graphics.DrawImage(image, e.Bounds.Left + 45, e.Bounds.Top, image.Width, image.Height);
                }
                else
                {
                    e.Graphics.DrawString(toKey(langValue), font, Brushes.Black, e.Bounds.Left + 2,
                        e.Bounds.Top + 2);
                }
                // The Consolas font is created and disposed for each item drawn.
                font.Dispose();
            }
        }

        private void settingsFromRegisterButton_Click(object sender, EventArgs e)
        {
            MainForm.isRegisterFormShowByMenu = true;
            new RegisterForm().Show();
        }

        private void offIfFullScreenCheckBox_CheckedChanged(object sender, EventArgs e)
        {
            if (_isRefreshing)
            {
                return;
            }

            Settings.Default.isOffInFullScreen = offIfFullScreenCheckBox.Checked;
            // Passes false to SaveAndRefresh, as the two auto-hide sliders do, while most other
            // handlers use the default.
            SaveAndRefresh(false);
        }

        private void telegramAuthorLabel_Click(object sender, EventArgs e)
        {
            gotoURLbyLabel(sender as Control);
        }

        private void excludePathCheckBox_CheckedChanged(object sender, EventArgs e)
        {
            if (_isRefreshing)
            {
                return;
            }

            Settings.Default.isCheckPathOnExclusions = excludePathCheckBox.Checked;
            SaveAndRefresh();
        }

        private void CaretXOffsetBar_Scroll(object sender, EventArgs e)
        {
            if (_isRefreshing)
            {
                return;
            }

            // After the offset is saved, focus goes back to the caret test box, with the caret at
            // the end of its text.
            log("CaretXOffsetBar_Scroll");
            Settings.Default.caretFormXOffset = CaretXOffsetBar.Value;
            SaveAndRefresh();
            setTestTextFieldFocus();
        }

        /// <summary>
        /// Puts the caret after the last character without a selection and focuses the box. The
        /// caret sliders and the flag zoom slider call this after each change.
        /// </summary>
        private void setTestTextFieldFocus()
        {
            caretTestTextBox.SelectionStart = caretTestTextBox.Text.Length;
            caretTestTextBox.SelectionLength = 0;
            caretTestTextBox.Focus();
        }

        private void CaretYOffsetBar_Scroll(object sender, EventArgs e)
        {
            if (_isRefreshing)
            {
                return;
            }

            Settings.Default.caretFormYOffset = CaretYOffsetBar.Value;
            SaveAndRefresh();
            setTestTextFieldFocus();
        }

        private void caretTransparencyBar_Scroll(object sender, EventArgs e)
        {
            if (_isRefreshing)
            {
                return;
            }

            // The slider value is converted to an unsigned number because the transparency setting
            // is stored as UInt32.
            Settings.Default.caretFormTransparency = Convert.ToUInt32(caretTransparencyBar.Value);
            SaveAndRefresh();
            setTestTextFieldFocus();
        }

        private void caretSizeBar_Scroll(object sender, EventArgs e)
        {
            if (_isRefreshing)
            {
                return;
            }
            log("caretSizeBar_Scroll");
            Settings.Default.caretSize = Convert.ToUInt32(caretSizeBar.Value);
            SaveAndRefresh();
            setTestTextFieldFocus();
        }

        /// <summary>
        /// Restores the taskbar's previous transparency through TaskbarIndicator and disables the
        /// transparency controls; no setting is written.
        /// </summary>
        private void disableTaskbarTransparencyUI()
        {
            TaskbarIndicator.ReturnOldTransparency();
            trancparencyNameLabel.Enabled = false;
            trancparencyBar.Enabled = false;
            taskbarTrancparencyValue.Enabled = false;
        }

        /// <summary>
        /// Does nothing during a refresh, so the controls keep their current state there. Otherwise
        /// it enables the controls, stores the slider value as the taskbar transparency and applies
        /// it through the main form, skipping that step when mainForm() returns null, and then
        /// saves.
        /// </summary>
        private void enableTaskbarTransparencyUI()
        {
            if (_isRefreshing)
            {
                return;
            }

            trancparencyNameLabel.Enabled = true;
            trancparencyBar.Enabled = true;
            taskbarTrancparencyValue.Enabled = true;

            Settings.Default.taskbarTrancparency = Convert.ToUInt32(trancparencyBar.Value);
            MainForm.mainForm()?.ApplyTaskbarTransparencyFromSettings();
            SaveAndRefresh(true);
        }

        private void isPaintTaskbar_CheckedChanged(object sender, EventArgs e)
        {
            if (_isRefreshing)
            {
                return;
            }

            // Computed before the setting is overwritten, so SaveAndRefresh receives true only
            // when the checkbox state really differs from the stored flag.
            var isPaintTaskbarChanged = !(Settings.Default.isPaintTaskbar == isPaintTaskbar.Checked);
            Settings.Default.isPaintTaskbar = isPaintTaskbar.Checked;
            SaveAndRefresh(isPaintTaskbarChanged);
            // Unchecking calls turnOffAero and hideColorForm, then restores the old transparency
            // and disables its controls. Checking re-enables the controls and reapplies the stored
            // transparency.
            if (!isPaintTaskbar.Checked)
            {
                TaskbarIndicator.turnOffAero();
                TaskbarIndicator.hideColorForm();
                disableTaskbarTransparencyUI();
                return;
            }

            enableTaskbarTransparencyUI();
        }

        /// <summary>
        /// Any open command form is closed before the editor opens with -1; the other two command
        /// buttons do the same with -2 and -3.
        /// </summary>
        private void caretCommandButton_Click(object sender, EventArgs e)
        {
            closeCommandForm();
            new EditCommandForm(-1).Show();
        }

        private void isShowFlags_CheckedChanged(object sender, EventArgs e)
        {
            if (_isRefreshing)
            {
                return;
            }

            Settings.Default.isShowFlags = isShowFlags.Checked;
            SaveAndRefresh();
        }

        private void flagZoomBar_Scroll(object sender, EventArgs e)
        {
            if (_isRefreshing)
            {
                return;
            }

            // The zoom is stored exactly as the slider reports it, then focus returns to the caret
            // test box.
            Settings.Default.FlagsZoom = flagZoomBar.Value;
            SaveAndRefresh();
            setTestTextFieldFocus();
        }

        private void button2_Click(object sender, EventArgs e)
        {
            closeCommandForm();
            new EditCommandForm(-2).Show();
        }

        private void button3_Click(object sender, EventArgs e)
        {
            closeCommandForm();
            new EditCommandForm(-3).Show();
        }

        private void caretAutoHideBar_Scroll(object sender, EventArgs e)
        {
            if (_isRefreshing)
            {
                return;
            }
            Settings.Default.caretAutoHideSeconds = caretAutoHideBar.Value;
            SaveAndRefresh(false);
        }

        private void cursorAutoHideBar_Scroll(object sender, EventArgs e)
        {
            if (_isRefreshing)
            {
                return;
            }
            Settings.Default.cursorAutoHideSeconds = cursorAutoHideBar.Value;
            SaveAndRefresh(false);
        }

        /// <summary>
        /// When the user closes the window, the close is cancelled and the window only hides, so
        /// the same instance can be shown again. A Windows shutdown instead closes the whole
        /// application through MainForm.
        /// </summary>
        private void SettingsForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            log("SettingsForm_FormClosing");
            if (e.CloseReason == CloseReason.WindowsShutDown)
            {
                log("CloseReason.WindowsShutDown");
                MainForm.closeApplication();
            }
            else
            {
                e.Cancel = true;
                Hide();
            }
        }

        private void labelsTextColumnLabel_Click(object sender, EventArgs e)
        {
        }

        private void appNameEditBox_KeyPress(object sender, KeyPressEventArgs e)
        {
            if (e.KeyChar == (char)Keys.Enter)
            {
                // Вызов метода saveAppNameButton_Click при нажатии Enter
                saveAppNameButton_Click(sender, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Only clicks in the EditButton column on a data row open the editor; header clicks have a
        /// row index of -1. The row index is used directly as the layout index, so the grid rows
        /// follow the layout order.
        /// </summary>
        private void layoutDataGrid_CellContentClick(object sender, DataGridViewCellEventArgs e)
        {
            if (e.ColumnIndex == layoutDataGrid.Columns["EditButton"].Index && e.RowIndex >= 0)
            {
                ShowLayoutSettingsForm((uint)e.RowIndex);
            }
        }

        private void layoutDataGrid_CellMouseDoubleClick(object sender, DataGridViewCellMouseEventArgs e)
        {
        }

        private void layoutDataGrid_CellContentDoubleClick(object sender, DataGridViewCellEventArgs e)
        {
        }

        /// <summary>
        /// A double-click anywhere on a data row opens the same editor as the edit button.
        /// </summary>
        private void layoutDataGrid_CellDoubleClick(object sender, DataGridViewCellEventArgs e)
        {
            if (e.RowIndex < 0)
            {
                return;
            }

            ShowLayoutSettingsForm((uint)e.RowIndex);
        }

        /// <summary>
        /// Keeps at most one layout editor open: any current editor is closed before a new one for
        /// layoutIndex is shown and stored in currentLayoutSettingsForm.
        /// </summary>
        private void ShowLayoutSettingsForm(uint layoutIndex)
        {
            if (currentLayoutSettingsForm != null)
            {
                currentLayoutSettingsForm.Close();
            }

            currentLayoutSettingsForm = new LayoutSettingsForm(layoutIndex);
            currentLayoutSettingsForm.Show();
        }


        /// <summary>
        /// Clears every selection as soon as it is made, so the grid never shows a highlighted row.
        /// </summary>
        private void layoutDataGrid_SelectionChanged(object sender, EventArgs e)
        {
            layoutDataGrid.ClearSelection();
        }

        private void saveSettingsFileDialog_FileOk(object sender, CancelEventArgs e)
        {
        }

        private void openSettingsFileDialog_FileOk(object sender, CancelEventArgs e)
        {
        }

        private void tableLayoutPanel2_Paint_1(object sender, PaintEventArgs e)
        {
        }

        private void devlogBox_TextChanged(object sender, EventArgs e)
        {
        }

        private void devlogCopyButton_Click(object sender, EventArgs e)
        {
            Clipboard.SetText(devlogBox.Text);
        }

        /// <summary>
        /// The box is emptied before DevLogFillAsync runs, so the refill starts from blank text
        /// rather than adding to the old log.
        /// </summary>
        private async void devlogRefresButton_Click(object sender, EventArgs e)
        {
            devlogBox.Text = "";
            await DevLogFillAsync();
        }

        /// <summary>
        /// Walks the control tree depth first, handling a control's children before the control
        /// itself. It logs the container and name of each control that has a FlatStyle property
        /// whose value is not System. Reflection is used because FlatStyle is declared separately
        /// on several WinForms control types rather than on Control.
        /// </summary>
        public void checkFormControls(Control.ControlCollection collection)
        {
            foreach (Control item in collection)
            {
                if (item.Controls != null && item.Controls.Count > 0)
                {
                    checkFormControls(item.Controls);
                }

                if (item.GetType().GetProperty("FlatStyle") != null &&
                    item.GetType().GetProperty("FlatStyle").GetValue(item).ToString() != "System")
                {
                    WriteToDevLog(item.GetContainerControl() + ":" + item.Name);
                }
            }
        }
    }
}
