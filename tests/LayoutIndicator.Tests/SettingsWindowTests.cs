/*
 * Drives the settings window and its dialogs as a user would, then checks the program's settings,
 * its saved user.config file, the language in use and the indicators. Windows are opened through
 * the tray menu or constructed directly, their private controls are reached by name with
 * App.Field, and event handlers that setting a property would not raise are called with App.Raise.
 * Other tests call the export, import, command and localization members directly. The last one
 * puts the interface back to language 0 after changing it.
 */
using System;
using System.Collections.Specialized;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

using LayoutIndicator.App_Code.Forms;
using LayoutIndicator.App_Code.Helpers;
using LayoutIndicator.Forms;
using LayoutIndicator.Properties;

namespace LayoutIndicator.Tests
{
    /// <summary>
    /// The settings window and its dialogs: controls that change settings, the layout grid,
    /// import/export, the interface language, the command editor, the reset and diagnostics.
    /// </summary>
    [Collection("Program")]
    public class SettingsWindowTests
    {
        /// <summary>
        /// Opens the window through the tray menu's action and waits until the first tab has a
        /// caption, which shows the texts have been filled in before controls are used.
        /// </summary>
        static SettingsForm Open()
        {
            App.Run(() => SystemTrayMenu.OpenSettings());
            SettingsForm form = MainForm._settingsForm;
            App.WaitFor(() => App.Field<TabControl>(form, "settingsTabControl").TabPages[0].Text.Length > 0);
            return form;
        }

        /// <summary>
        /// Message boxes are found by type name, as they are not opened through a form type the
        /// tests can name.
        /// </summary>
        static Form MessageBox() => Application.OpenForms.Cast<Form>().FirstOrDefault(form => form.GetType().Name.Contains("MessageBox"));

        [Fact]
        public void SettingsWindow_OpensWithEveryTab_AndItsControlsChangeSettingsAndIndicators()
        {
            App.StartWithCaps();
            SettingsForm form = Open();
            // Language 0 is the default, so the first five tab captions are Russian.
            Assert.Equal(new[] { "Основные", "Мышь и каретка", "Индикатор на экране", "Исключения", "О программе" },
                App.Run(() => App.Field<TabControl>(form, "settingsTabControl").TabPages.Cast<TabPage>().Take(5).Select(tab => tab.Text).ToArray()));

            App.Run(() =>
            {
                // Setting Value does not raise Scroll, which a TrackBar raises only for user
                // moves, so the handler is called by hand.
                App.Field<TrackBar>(form, "trancparencyBar").Value = 30;
                App.Raise(form, "trancparencyBar_Scroll", EventArgs.Empty);
                App.Field<RadioButton>(form, "checkOnEventsButton").Checked = true;
                App.Field<TextBox>(form, "appNameEditBox").Text = "notepad";
                // A KeyPress of '\r' stands for Enter, which adds the typed name to the
                // exclusions.
                App.Raise(form, "appNameEditBox_KeyPress", new KeyPressEventArgs('\r'));
            });
            Assert.Equal("178", App.StateValue("taskbar_alpha"));
            // The saved file is read from the program's data folder to show each change was
            // written at once, not only held in memory.
            string file = File.ReadAllText(Path.Combine(App.DataFolder, "LayoutIndicator.user.config"));
            Assert.Contains("<taskbarTrancparency>30</taskbarTrancparency>", file);
            Assert.Contains("<isCheckByEvents>True</isCheckByEvents>", file);
            // The exclusion list is stored as escaped XML inside the setting, hence the entity
            // form.
            Assert.Contains("&lt;string&gt;notepad&lt;/string&gt;", file);
            Assert.Equal(new[] { "notepad" }, App.Run(() => App.Field<ListBox>(form, "exclusionsListBox").Items.Cast<string>().ToArray()));

            // The chosen check mode runs at once: on system events a bare Caps change is not
            // followed, a foreground change is.
            App.SetState("caps", "1");
            // Events mode is already active: a Caps change alone must not move the layout within a
            // second.
            Assert.False(App.WaitFor(() => MainForm.currentLayoutIndex == 1, 1000));
            App.SetState("foreground_pid", "4242");
            Assert.True(App.WaitFor(() => MainForm.currentLayoutIndex == 1));
            App.Run(() => form.Close());
            // Closing leaves the form undisposed, as this assertion requires.
            Assert.False(form.IsDisposed);
        }

        [Fact]
        public void LayoutGrid_OpensTheLayoutSettings_WhoseFlagShowsInTheGridAndTheTray()
        {
            App.Start();
            App.Change(settings => settings.isShowFlags = true);
            SettingsForm form = Open();
            DataGridView grid = App.Field<DataGridView>(form, "layoutDataGrid");
            // A fresh start has one layout, so the grid has one row.
            Assert.Equal(1, App.Run(() => grid.Rows.Count));
            // Column 1 shows the layout's primary colour; RoyalBlue is the colour the reset test
            // below also expects after defaults are restored.
            Assert.Equal(Color.RoyalBlue.ToArgb(), App.Run(() => grid.Rows[0].Cells[1].Style.BackColor.ToArgb()));

            // Clicking the EditButton cell of row 0 opens that layout's settings form.
            App.Run(() => App.Raise(form, "layoutDataGrid_CellContentClick", new DataGridViewCellEventArgs(grid.Columns["EditButton"].Index, 0)));
            LayoutSettingsForm layoutForm = App.Run(() => Application.OpenForms.OfType<LayoutSettingsForm>().Single());
            ComboBox flags = App.Field<ComboBox>(layoutForm, "flagComboBox");
            // The flag list is filled after the form opens, so the test waits for "RU" before
            // choosing it.
            Assert.True(App.WaitFor(() => flags.Items.Contains("RU")));
            App.Run(() => flags.SelectedItem = "RU");

            // Choosing the item updates the stored layout at once, with no save button.
            Assert.Equal("RU", App.Run(() => MainForm.EnsureLayoutSettingsStorage().GetByIndex(0).flagCode));
            int flagPixel = App.Run(() => ((Bitmap)Flags.ResourceManager.GetObject("RU")).GetPixel(3, 3).ToArgb());
            Assert.Equal(flagPixel, App.Run(() => ((Bitmap)grid.Rows[0].Cells[2].Value).GetPixel(3, 3).ToArgb()));
            // The same flag pixel must show in the grid's picture cell and in the tray icon.
            Assert.Equal(flagPixel, App.Run(() => SystemTrayMenu.systrayIcon.Icon.ToBitmap().GetPixel(3, 3).ToArgb()));
            App.Run(() => { layoutForm.Close(); form.Close(); });
        }

        [Fact]
        public void ExportThenImport_BringsEveryKindOfSettingBack()
        {
            App.Start();
            string file = Path.Combine(App.Folder, "settings.json");
            App.Change(settings =>
            {
                settings.taskbarTrancparency = 25;
                settings.cursorFormXOffset = -7;
                settings.layoutColor3 = Color.FromArgb(200, 1, 2, 3);
                settings.isShowFlags = true;
                settings.clickCommandLeft = "xdg-open /tmp";
                settings.screenLabelFont = new Font(FontFamily.GenericSansSerif, 30.5f, FontStyle.Italic);
                settings.exclusionsList = new StringCollection { "C:\\Apps\\new.exe", "b" };
                MainForm.EnsureLayoutSettingsStorage().GetByIndex(0).alternativeText = "<ø & \\>";
                MainForm.EnsureLayoutSettingsStorage().saveToSettings();
            });
            Assert.True(App.Run(() => SettingsForm.ExportSettingsToFile(file, false)));

            // A second start gives settings that differ from the exported ones before the import.
            App.Start();
            // Lime on layout 0 before import must give way to the imported colour.
            App.Change(settings => MainForm.EnsureLayoutSettingsStorage().GetByIndex(0).primaryColor = Color.Lime);
            Assert.True(App.Run(() => SettingsForm.ImportSettingsFromFile(file, false)));
            // The taskbar window's colour shows the imported layouts are applied to the
            // indicators, not only stored.
            Assert.Equal(Color.RoyalBlue.ToArgb(), App.Run(() => MainForm.taskbarColorFormList[0].BackColor.ToArgb()));
            Settings saved = Settings.Default;
            Assert.Equal(25u, saved.taskbarTrancparency);
            Assert.Equal(-7, saved.cursorFormXOffset);
            Assert.Equal(Color.FromArgb(200, 1, 2, 3).ToArgb(), saved.layoutColor3.ToArgb());
            Assert.True(saved.isShowFlags);
            Assert.Equal("xdg-open /tmp", saved.clickCommandLeft);
            Assert.Equal(30.5f, saved.screenLabelFont.Size);
            Assert.Equal(FontStyle.Italic, saved.screenLabelFont.Style);
            Assert.Equal(new[] { "C:\\Apps\\new.exe", "b" }, saved.exclusionsList.Cast<string>().ToArray());
            Assert.Equal("<ø & \\>", App.Run(() => MainForm.EnsureLayoutSettingsStorage().GetByIndex(0).alternativeText));
        }

        [Fact]
        public void InterfaceLanguage_EnglishThenArabic_ChangesTextsAndDirection_AndBack()
        {
            App.Start();
            SettingsForm form = Open();
            CheckBox paint = App.Field<CheckBox>(form, "isPaintTaskbar");
            ComboBox language = App.Field<ComboBox>(form, "langChangeComboBox");

            App.Run(() => language.SelectedIndex = 1);
            Assert.True(App.WaitFor(() => form.Text == "Settings" && paint.Text == "Color the taskbar"));
            Assert.Equal("Settings", App.Run(() => SystemTrayMenu.systrayIcon.ContextMenuStrip.Items[0].Text));
            Assert.Equal("Settings", App.Run(() => App.Field<DataGridView>(form, "layoutDataGrid").Rows[0].Cells[3].Value));

            App.Run(() => language.SelectedIndex = 2);
            Assert.True(App.WaitFor(() => form.Text == "الإعدادات" && paint.RightToLeft == RightToLeft.Yes));

            App.Run(() => language.SelectedIndex = 0);
            Assert.True(App.WaitFor(() => form.Text == "Настройки" && paint.RightToLeft == RightToLeft.No));
            App.Run(() => form.Close());
        }

        [Fact]
        public void CommandEditor_SavesALayoutCommandAndAClickCommand_AndTheResetRestoresDefaults()
        {
            App.Start();
            App.Run(() =>
            {
                // Editor 0 edits layout 0's switch command, read back through
                // GetSettingsCommand(0).
                var layoutCommand = new EditCommandForm(0);
                layoutCommand.Show();
                App.Field<TextBox>(layoutCommand, "commandTextBox").Text = "echo layout";
                App.Field<Button>(layoutCommand, "saveButton").PerformClick();

                // The -2 editor writes clickCommandRight and its active flag, as the asserts below
                // check.
                var clickCommand = new EditCommandForm(-2);
                clickCommand.Show();
                App.Field<TextBox>(clickCommand, "commandTextBox").Text = "echo right";
                App.Field<CheckBox>(clickCommand, "commandActiveCheckBox").Checked = true;
                App.Field<Button>(clickCommand, "saveButton").PerformClick();
            });
            Assert.Equal("echo layout", App.Run(() => EditCommandForm.GetSettingsCommand(0)));
            Assert.Equal("echo right", Settings.Default.clickCommandRight);
            Assert.True(Settings.Default.isClickCommandRightActive);

            // Non-default values are set so the reset has something to undo.
            App.Change(settings =>
            {
                settings.timerDelay = 900;
                MainForm.EnsureLayoutSettingsStorage().GetByIndex(0).primaryColor = Color.Lime;
                MainForm.EnsureLayoutSettingsStorage().saveToSettings();
            });
            AdvancesSettingsForm advanced = App.Run(() => { var f = new AdvancesSettingsForm(); f.Show(); return f; });
            // The reset is started with App.Post and the test then waits for a message box to
            // open; closing it and the window comes before the asserts.
            App.Post(() => CorsairTests.Choose(advanced, 5, "True"));
            Assert.True(App.WaitFor(() => MessageBox() != null));
            App.Run(() => { MessageBox().Close(); advanced.Close(); });
            // After the reset timerDelay is back to 200, layout colours and the taskbar window to
            // RoyalBlue, and the right-click command emptied and off.
            Assert.Equal(200u, Settings.Default.timerDelay);
            Assert.Equal(Color.RoyalBlue.ToArgb(), App.Run(() => MainForm.EnsureLayoutSettingsStorage().GetByIndex(0).primaryColor.ToArgb()));
            Assert.Equal(Color.RoyalBlue.ToArgb(), App.Run(() => MainForm.taskbarColorFormList[0].BackColor.ToArgb()));
            Assert.Equal("", Settings.Default.clickCommandRight);
            Assert.False(Settings.Default.isClickCommandRightActive);
        }

        [Fact]
        public void DiagnosticsTab_FillsAndAboutTab_CountsTheTrialDays()
        {
            App.Start();
            // A start date of now leaves all 30 trial days.
            App.Change(settings => settings.startDate = DateTime.Now);
            SettingsForm form = Open();
            // Selecting the DevTab page is what fills the diagnostics log.
            App.Run(() => App.Field<TabControl>(form, "settingsTabControl").SelectedTab = App.Field<TabPage>(form, "DevTab"));
            Assert.True(App.WaitFor(() => form.devlogBox.Text.Contains("Очередь задач")));
            Assert.Contains("Индикатор возле курсора", form.devlogBox.Text);
            Assert.Contains("0: 'US' - системная", form.devlogBox.Text);
            Assert.Contains("осталось дней: 30", App.Run(() => App.Field<Label>(form, "productRegisterLabel").Text));
            App.Run(() => form.Close());
        }

        [Fact]
        public void ExclusionEdits_AddReplaceTheSelectedAndDelete()
        {
            App.Start();
            SettingsForm form = Open();
            ListBox list = App.Field<ListBox>(form, "exclusionsListBox");
            TextBox name = App.Field<TextBox>(form, "appNameEditBox");
            // Reads the saved list each time, so each step is checked against the stored setting,
            // not the list box.
            Func<string[]> saved = () => Settings.Default.exclusionsList.Cast<string>().ToArray();
            App.Run(() =>
            {
                name.Text = "one";
                App.Raise(form, "saveAppNameButton_Click", EventArgs.Empty);
                // With no selection the next save adds a name; with one selected it would replace
                // it.
                list.ClearSelected();
                name.Text = "two";
                App.Raise(form, "saveAppNameButton_Click", EventArgs.Empty);
            });
            Assert.Equal(new[] { "one", "two" }, saved());

            App.Run(() =>
            {
                // Selecting the first entry makes the save below replace "one" with "uno".
                list.SelectedIndex = 0;
                name.Text = "uno";
                App.Raise(form, "saveAppNameButton_Click", EventArgs.Empty);
            });
            Assert.Equal(new[] { "uno", "two" }, saved());

            App.Run(() =>
            {
                list.SelectedIndex = 1;
                App.Raise(form, "DeleteAppNameButton_Click", EventArgs.Empty);
            });
            Assert.Equal(new[] { "uno" }, saved());
            App.Run(() => form.Close());
        }

        /// <summary>
        /// Rows are language index, expected window title and direction; index 7 is unknown and
        /// must keep the strings loaded before it.
        /// </summary>
        [Theory]
        [InlineData(0u, "Настройки", false)]
        [InlineData(1u, "Settings", false)]
        [InlineData(2u, "الإعدادات", true)]
        [InlineData(7u, "Settings", false)]
        public void LanguageIndex_PicksTheStrings_AndAnUnknownOneKeepsTheLast(uint index, string title, bool rightToLeft)
        {
            App.Start();
            App.Run(() =>
            {
                // Loading English first gives an unknown index a known previous language to keep.
                Settings.Default.currentLangIndex = 1;
                Localization.setStringResourcesBySettings();
                Settings.Default.currentLangIndex = index;
                Localization.setStringResourcesBySettings();
            });
            Assert.Equal(title, MainForm.StringsResourceManager.GetString("settingWindowTitle"));
            Assert.Equal(rightToLeft, Localization.isRightToLeft);
            App.Run(() =>
            {
                // Language 0 is restored so the other tests find their Russian texts.
                Settings.Default.currentLangIndex = 0;
                Localization.setStringResourcesBySettings();
            });
        }
    }
}
