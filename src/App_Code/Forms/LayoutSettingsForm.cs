/*
 * Edits the stored settings of one keyboard layout, chosen by index, in a two-tab dialog. On load
 * it sets the window title and localizes the form. It then fills the flag list through
 * MainForm.Scheduler and the two sound lists from embedded resource sets, and copies the stored
 * values into the controls with SetState. Each control handler writes one value into the object
 * returned by settings and calls UpdateSettings. That call saves the whole storage, runs SetState
 * again so the enabled states follow the new values, and forces every indicator to refresh. The
 * flag list is owner-drawn, so each entry shows its flag image beside a short code.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Resources;
using System.Windows.Forms;
using LayoutIndicator.App_Code.Helpers;
using LayoutIndicator.Forms;
using LayoutIndicator.Helpers;
using LayoutIndicator.Indicators;
using LayoutIndicator.Properties;

namespace LayoutIndicator.App_Code.Forms
{
    public class LayoutSettingsForm : Form
    {
        #region Переменные

        private IContainer components;
        private CheckBox noIndicatorCheckBox;
        private Button cancelButton;
        private ColorDialog colorDialog;
        private TabControl layoutTabControl;
        private TabPage primaryTabPage;
        private TabPage soundTabPage;
        private Button primaryColorButton;
        private ComboBox flagComboBox;
        private Label flagLabel;
        private Label switchCommandLabel;
        private Button switchCommandButton;
        private Label primaryColorLabel;
        private GroupBox flyIndicatorGroupBox;
        private Button flyTextColorButton;
        private Button flyBackgroundButton;
        private TextBox alternativeTextTextBox;
        private CheckBox alternativeFlyTextCheckBox;
        private Label flyTextColorLabel;
        private Label flyColorLabel;
        private CheckBox alternativeFlyColorCheckBox;
        private Button testSwitchSoundButton;
        private CheckBox onTypeCheckBox;
        private ComboBox typeComboBox;
        private Button testTypeSoundButton;
        private CheckBox onSwitchCheckBox;
        private ComboBox switchComboBox;
        private CheckBox soundOnAfterTimeCheckBox;
        private CheckBox soundOffAfterTimeCheckBox;
        private TrackBar soundOnAfterTimeBar;
        private TrackBar soundOffAfterTimeBar;
        private Label soundOnAfterTimeLabel;
        private Label soundOffAfterTimeLabel;
        private Label soundOffAfterTypeCountLabel;
        private TrackBar soundOffAfterTypeCountBar;
        private CheckBox soundOffAfterTypeCountCheckBox;
        private TrackBar switchVolumeBar;
        private TrackBar typeVolumeBar;
        // Disable Resharper notifications
        // ReSharper disable InconsistentNaming

        public static Action<string> log = text => MainForm.Log(text, "LayoutSettingsForm");
        /// <summary>
        /// Index of the layout being edited. The constructor sets it once, and it is used for every
        /// settings lookup, the window title, the auto flag and the command editor.
        /// </summary>
        private int layoutIndex = -1;

        /// <summary>
        /// Stores the index before InitializeComponent, so the value is in place by the time the
        /// Load handler runs.
        /// </summary>
        public LayoutSettingsForm(uint layoutIndex)
        {
            this.layoutIndex = (int)layoutIndex;
            InitializeComponent();
        }

        /// <summary>
        /// Fetched again from MainForm's storage on every read, because the form keeps no field for
        /// it. Handlers change the returned object and then call UpdateSettings to save it.
        /// </summary>
        public LayoutSettings settings => MainForm.EnsureLayoutSettingsStorage().GetByIndex((uint)layoutIndex);

        public LayoutSettingsStorage layoutSettingsStorage => MainForm.EnsureLayoutSettingsStorage();

        /// <summary>
        /// Each of the three resource-manager properties builds a new ResourceManager on every
        /// read. Flag images, switch sounds and typing sounds each come from their own named
        /// resource set in this assembly.
        /// </summary>
        public ResourceManager flagResourceManager
            => new ResourceManager("LayoutIndicator.Properties.flags", typeof(LayoutSettingsForm).Assembly);

        public ResourceManager soundsSwitchResourceManager
            =>
                new ResourceManager(
                    "LayoutIndicator.Properties.soundslayoutswitch",
                    typeof(LayoutSettingsForm).Assembly);

        public ResourceManager soundsTypeResourceManager
            => new ResourceManager("LayoutIndicator.Properties.soundslayouttype", typeof(LayoutSettingsForm).Assembly);

        #endregion

        #region Загрузка формы и инициализация

        /// <summary>
        /// Order matters here: the sound lists must be filled before SetState, because SetState
        /// picks their selection by looking up the saved key in Items.
        /// </summary>
        private void LayoutSettingsForm_Load(object sender, EventArgs e)
        {
            Text = SystemLanguage.ByIndex((uint)layoutIndex).LayoutName;
            MainForm.localizeControlOnForm(this);

            InitFlagComboBox();

            InitSoundsComboBox(soundsSwitchResourceManager, switchComboBox);
            InitSoundsComboBox(soundsTypeResourceManager, typeComboBox);

            SetState(settings);
        }

        /// <summary>
        /// Sets the drop-down width to the width of the widest item text in the combo box font. For
        /// items measuring 80, 140 and 95 pixels, the list opens 140 pixels wide.
        /// </summary>
        private void AdjustComboBoxDropDownWidth(ComboBox comboBox)
        {
            var maxWidth = 0;
            var currentWidth = 0;

            foreach (var item in comboBox.Items)
            {
                currentWidth = TextRenderer.MeasureText(item.ToString(), comboBox.Font).Width;
                if (currentWidth > maxWidth)
                {
                    maxWidth = currentWidth;
                }
            }

            comboBox.DropDownWidth = maxWidth;
        }

        /// <summary>
        /// Fills a sound list with every key of the resource set, so each list entry is the
        /// resource name that is later saved as the sound key. If no resource set is found, the
        /// list stays empty and no drop-down handler is attached.
        /// </summary>
        private void InitSoundsComboBox(ResourceManager resourceManager, ComboBox comboBox)
        {
            log("initSoundsComboBox");
            // The two true arguments create the set if it isn't loaded yet, and fall back to
            // parent cultures, up to the neutral resources, when the current culture has none.
            var resourceSet = resourceManager.GetResourceSet(CultureInfo.CurrentCulture, true, true);
            if (resourceSet == null)
            {
                log("resourceSet is null");
                return;
            }

            // get all resource text/string key-value pairing and add them to the dropdown
            foreach (DictionaryEntry o in resourceSet) comboBox.Items.Add(o.Key.ToString());

            // The width is measured again each time the list opens, not once here.
            comboBox.DropDown +=
                (s, e) => { this.AdjustComboBoxDropDownWidth(comboBox); };

        }

        private void FixComboBoxDpiRendering(ComboBox comboBox)
        {
            var font = new Font("Consolas", 2);
            using (var bitmap = new Bitmap(100, 100))
            using (var graphics = System.Drawing.Graphics.FromImage(bitmap))
                for (var i = 0; i < comboBox.Items.Count; i++)
                {
                    var args = new DrawItemEventArgs(graphics, font,
                        new Rectangle(0, 0, 100, 100),
                        i, DrawItemState.Selected);
                    flagComboBox_DrawItem(comboBox, args);
                }
            comboBox.Invalidate();
        }

        /// <summary>
        /// Fills the flag list inside a callback handed to MainForm.Scheduler, then attaches the
        /// owner-draw handler and selects the saved flag.
        /// </summary>
        public void InitFlagComboBox()
        {
            log("InitFlagComboBox");
            MainForm.Scheduler.Schedule(() =>
            {
                var resourceSet = this.flagResourceManager.GetResourceSet(CultureInfo.CurrentCulture, true, true);

                if (resourceSet == null)
                {
                    log("resourceSet is null");
                    return;
                }

                // get all resource text/string key-value pairing and add them to the dropdown
                flagComboBox.Items.Add("__auto");
                flagComboBox.Tag = layoutIndex;

                // The list is sorted, so the selection step below relies on "__auto" sorting ahead
                // of every flag key and sitting at index 0.
                foreach (DictionaryEntry o in resourceSet) flagComboBox.Items.Add(o.Key.ToString());

                var flagCode = settings.flagCode;

                flagComboBox.DrawItem += flagComboBox_DrawItem;
                // An empty saved code means auto and selects index 0. A code that isn't in the
                // list gives IndexOf -1, which leaves nothing selected. A change of index raises
                // SelectedIndexChanged, and that handler saves only when the code differs from the
                // stored one.
                flagComboBox.SelectedIndex = flagCode.Length > 0 ? flagComboBox.Items.IndexOf(flagCode) : 0;

                flagComboBox.FlatStyle = FlatStyle.System;
                flagComboBox.Refresh();
            }, 0);
        }

        /// <summary>
        /// Draws one flag entry in three steps: the background, then the flag image 45 pixels from
        /// the left edge, then a short lower-case label 2 pixels in.
        /// </summary>
        public void flagComboBox_DrawItem(object sender, DrawItemEventArgs e)
        {
            e.DrawFocusRectangle();
            e.DrawBackground();
            // A negative index means there is no item to draw, so only the background and focus
            // rectangle are painted.
            if (e.Index < 0)
            {
                return;
            }


            var itemToDraw = ((ComboBox)sender).Items[e.Index].ToString();



            // For the auto entry, the image name is the layout's two-letter code in upper case.
            // When the index is at or past SystemLanguage.Count(), the name is null and no image
            // is drawn.
            var autoFlagKey = this.layoutIndex < SystemLanguage.Count() ? SystemLanguage.TwoLettersByIndex((uint)this.layoutIndex)?.ToUpper() : null;
            var flagKey = itemToDraw == "__auto" ? autoFlagKey : itemToDraw;
            // When no resource has that name, GetObject returns null and the entry shows only its
            // label.
            var flagImage = flagKey != null ? this.flagResourceManager.GetObject(flagKey) : null;

            Font font = new Font(SystemFonts.MessageBoxFont.FontFamily, 8, FontStyle.Regular, GraphicsUnit.Point);


            // Keeps at most five characters and lower-cases them. For example, "__auto" becomes
            // "__aut" and is shown as "auto", while "RU" shows as "ru".
            Func<string, string> cutStr = (text) =>
            {
                var result = text.Length > 5 ? text.Substring(0, 5) : text;
                if (result == "__aut")
                    result = "auto";
                return result.ToLower();
            };

            if (flagImage != null)
            {
                // Selected entries get a light gray fill behind the flag, painted over the default
                // background.
                if ((e.State & DrawItemState.Selected) == DrawItemState.Selected)
                {
                    e.Graphics.FillRectangle(Brushes.LightGray, e.Bounds);
                }

                var trimmedFlag = ImageHelper.removeTransparentPixels((Image)flagImage, flagKey, 48);

                e.Graphics.DrawImage(trimmedFlag, e.Bounds.Left + 45, e.Bounds.Top, trimmedFlag.Width, trimmedFlag.Height);

            }

            // The label is drawn last, so it lies on top of the image and any fill.
            e.Graphics.DrawString(cutStr(itemToDraw), font, Brushes.Black, e.Bounds.Left + 2, e.Bounds.Top + 2);
            font.Dispose();
        }
        #endregion

        #region Работа с переключателями

        /// <summary>
        /// Enables controls from the saved flags. With isNoIndicator set, everything here is off.
        /// Otherwise the cursor-indicator colour buttons and their labels also need
        /// isUseAlternativeColor, and the text box also needs isUseAlternativeText.
        /// </summary>
        private void UpdateIndicatorControlsAvailability(LayoutSettings settingsItem)
        {
            var available = !settingsItem.isNoIndicator;
            primaryColorButton.Enabled = available;
            primaryColorLabel.Enabled = available;
            flagComboBox.Enabled = available;
            flagLabel.Enabled = available;
            flyIndicatorGroupBox.Enabled = available;
            alternativeFlyColorCheckBox.Enabled = available;
            alternativeFlyTextCheckBox.Enabled = available;

            flyBackgroundButton.Enabled = available && settingsItem.isUseAlternativeColor;
            flyTextColorButton.Enabled = available && settingsItem.isUseAlternativeColor;
            flyColorLabel.Enabled = available && settingsItem.isUseAlternativeColor;
            flyTextColorLabel.Enabled = available && settingsItem.isUseAlternativeColor;

            alternativeTextTextBox.Enabled = available && settingsItem.isUseAlternativeText;
        }

        /// <summary>
        /// Copies every stored value into the controls and sets which ones are usable; it runs on
        /// load and after each save. Assigning Checked or SelectedIndex the value it already holds
        /// raises no change event, so running this again after a save doesn't fire the handlers a
        /// second time.
        /// </summary>
        private void SetState(LayoutSettings settingsItem)
        {
            primaryColorButton.BackColor = settingsItem.primaryColor;
            flyBackgroundButton.BackColor = settingsItem.flyBackgroundColor;
            flyTextColorButton.BackColor = settingsItem.flyTextColor;
            noIndicatorCheckBox.Checked = settingsItem.isNoIndicator;
            alternativeFlyColorCheckBox.Checked =
                settingsItem.isUseAlternativeColor;
            alternativeFlyTextCheckBox.Checked = settingsItem.isUseAlternativeText;
            alternativeTextTextBox.Text = settingsItem.alternativeText;

            UpdateIndicatorControlsAvailability(settingsItem);

            onSwitchCheckBox.Checked = settingsItem.isPlaySoundOnSwitch;
            onTypeCheckBox.Checked = settingsItem.isPlaySoundOnType;

            // The switch-sound list, test button and volume follow isPlaySoundOnSwitch, and the
            // typing ones follow isPlaySoundOnType.
            switchComboBox.Enabled = settingsItem.isPlaySoundOnSwitch;
            testSwitchSoundButton.Enabled = settingsItem.isPlaySoundOnSwitch;

            typeComboBox.Enabled = settingsItem.isPlaySoundOnType;
            testTypeSoundButton.Enabled = settingsItem.isPlaySoundOnType;

            // An empty saved key selects the first sorted entry, and the change handler then
            // stores that entry's key. As a result, an empty key is replaced by the first sound
            // name on first load.
            switchComboBox.SelectedIndex = settingsItem.soundSwitchFileKey == ""
                ? 0
                : /* apply saved setting from sound file */
                switchComboBox.Items.IndexOf(settingsItem.soundSwitchFileKey);
            typeComboBox.SelectedIndex = settingsItem.soundTypeFileKey == ""
                ? 0
                : /* apply saved setting from sound file */
                typeComboBox.Items.IndexOf(settingsItem.soundTypeFileKey);

            // TrackBar.Value throws ArgumentOutOfRangeException outside Minimum..Maximum, so saved
            // volumes must stay within 0 to 100. Assigning Value raises ValueChanged, not Scroll,
            // so it doesn't trigger the save handlers.
            typeVolumeBar.Value = settingsItem.typeVolume;
            switchVolumeBar.Value = settingsItem.switchVolume;

            typeVolumeBar.Enabled = settingsItem.isPlaySoundOnType;
            switchVolumeBar.Enabled = settingsItem.isPlaySoundOnSwitch;

            soundOffAfterTimeCheckBox.Checked = settingsItem.isOffSoundAfterTime;
            soundOffAfterTypeCountCheckBox.Checked = settingsItem.isOffSoundAfterType;
            soundOnAfterTimeCheckBox.Checked = settingsItem.isOnSoundAfterTime;

            // This chain first enables or disables all the muting controls together from
            // isPlaySoundOnType. The three assignments after it then narrow each bar and label so
            // it also needs its own checkbox, so their order must be kept.
            soundOffAfterTypeCountLabel.Enabled = soundOnAfterTimeLabel.Enabled = soundOnAfterTimeCheckBox.Enabled =
                soundOffAfterTimeCheckBox.Enabled = soundOffAfterTypeCountCheckBox.Enabled =
                    soundOffAfterTimeBar.Enabled = soundOffAfterTypeCountBar.Enabled = soundOnAfterTimeBar.Enabled =
                        soundOffAfterTimeLabel.Enabled = settingsItem.isPlaySoundOnType;

            // For example, with typing sound on and the timed mute off, the checkbox stays usable
            // but its bar and label are disabled.
            soundOffAfterTimeBar.Enabled =
                soundOffAfterTimeLabel.Enabled = settingsItem.isOffSoundAfterTime && settingsItem.isPlaySoundOnType;
            soundOffAfterTypeCountBar.Enabled =
                soundOffAfterTypeCountLabel.Enabled =
                    settingsItem.isOffSoundAfterType && settingsItem.isPlaySoundOnType;
            soundOnAfterTimeBar.Enabled =
                soundOnAfterTimeLabel.Enabled = settingsItem.isOnSoundAfterTime && settingsItem.isPlaySoundOnType;

            // Saved values must lie in the designer ranges: 1 to 300 seconds for both timed bars,
            // and 1 to 100 presses for the count bar.
            soundOffAfterTimeBar.Value = settingsItem.soundOffSeconds;
            soundOffAfterTypeCountBar.Value = settingsItem.soundOffTypeCount;
            soundOnAfterTimeBar.Value = settingsItem.soundOnSeconds;

            // Labels show the bare number, replacing the designer's placeholder text.
            soundOffAfterTimeLabel.Text = settingsItem.soundOffSeconds.ToString();
            soundOffAfterTypeCountLabel.Text = settingsItem.soundOffTypeCount.ToString();
            soundOnAfterTimeLabel.Text = settingsItem.soundOnSeconds.ToString();

            // Runs unless both the timed mute and the count-based mute are on.
            if (!settingsItem.isOffSoundAfterTime || !settingsItem.isOffSoundAfterType)
                // download prev sounds before ability play
                SoundIndicator.On();
        }

        #endregion

        #region Обработчики событий

        private void cancelButton_Click(object sender, EventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Opens the dialog at the current colour, and nothing is saved on cancel. The true
        /// argument also refreshes the layout grid in the settings window, as the flag and
        /// no-indicator changes do.
        /// </summary>
        private void primaryColorButton_Click(object sender, EventArgs e)
        {
            var layoutSettings = settings;
            this.colorDialog.Color = layoutSettings.primaryColor;
            if (this.colorDialog.ShowDialog() != DialogResult.OK) return;
            primaryColorButton.BackColor = this.colorDialog.Color;
            layoutSettings.primaryColor = this.colorDialog.Color;
            UpdateSettings(true);
        }

        /// <summary>
        /// The shared save path for every handler: it saves the whole storage, re-syncs the
        /// controls from the stored values and forces all indicators to redraw.
        /// </summary>
        public void UpdateSettings(bool updateSettingsLayoutGrid = false)
        {
            layoutSettingsStorage.saveToSettings();

            SetState(settings);

            IndicationManager.ForceUpdateAll();

            // Only when asked does it look for an open SettingsForm and refresh that form's layout
            // grid. If no such form is open, nothing more happens.
            if (!updateSettingsLayoutGrid) return;
            var settingsForm = Application.OpenForms.OfType<SettingsForm>().FirstOrDefault();
            if (settingsForm != null) settingsForm.UpdateLayoutDataGrid();
        }

        private void flyBackgroundButton_Click(object sender, EventArgs e)
        {
            var layoutSettings = settings;
            this.colorDialog.Color = layoutSettings.flyBackgroundColor;
            if (this.colorDialog.ShowDialog() != DialogResult.OK) return;
            flyBackgroundButton.BackColor = this.colorDialog.Color;
            layoutSettings.flyBackgroundColor = this.colorDialog.Color;
            UpdateSettings();
        }

        private void flyTextColorButton_Click(object sender, EventArgs e)
        {
            var layoutSettings = settings;
            this.colorDialog.Color = layoutSettings.flyTextColor;
            if (this.colorDialog.ShowDialog() != DialogResult.OK) return;
            flyTextColorButton.BackColor = this.colorDialog.Color;
            layoutSettings.flyTextColor = this.colorDialog.Color;
            UpdateSettings();
        }

        private void flagComboBox_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Index 0 is the auto entry and is stored as an empty code; any other entry stores its
            // key.
            var flagCode = flagComboBox.SelectedIndex == 0 ? "" : flagComboBox.SelectedItem.ToString();
            var layoutSettings = settings;
            // Saving is skipped when the code is unchanged, which is the case for the selection
            // that InitFlagComboBox and SetState make from the stored value.
            if (flagCode != layoutSettings.flagCode)
            {
                layoutSettings.flagCode = flagCode;
                UpdateSettings(true);
                IndicationManager.ForceUpdateAll();
            }
        }

        /// <summary>
        /// Toggling the checkbox saves at once, and the SetState call inside UpdateSettings then
        /// enables or disables the two colour buttons to match.
        /// </summary>
        private void alternativeFlyColorCheckBox_CheckedChanged(object sender, EventArgs e)
        {
            settings.isUseAlternativeColor = alternativeFlyColorCheckBox.Checked;
            UpdateSettings();
        }

        private void alternativeFlyTextCheckBox_CheckedChanged(object sender, EventArgs e)
        {
            settings.isUseAlternativeText = alternativeFlyTextCheckBox.Checked;
            UpdateSettings();
        }

        /// <summary>
        /// Every edit to the text is saved right away, one keystroke at a time.
        /// </summary>
        private void alternativeTextTextBox_TextChanged(object sender, EventArgs e)
        {
            settings.alternativeText = alternativeTextTextBox.Text;
            UpdateSettings();
        }

        /// <summary>
        /// Closes the first open command editor, if there is one, before opening a new non-modal
        /// editor for this layout.
        /// </summary>
        private void switchCommandButton_Click(object sender, EventArgs e)
        {
            var form = Application.OpenForms.OfType<EditCommandForm>().FirstOrDefault();
            if (form != null) form.Close();
            new EditCommandForm(this.layoutIndex).Show();
        }

        /// <summary>
        /// Plays the chosen switch sound at the saved volume, and does nothing when no key is set.
        /// Any playback exception is logged with its inner message and stack trace instead of being
        /// thrown.
        /// </summary>
        private void testSoundButton_Click(object sender, EventArgs e)
        {
            if (string.IsNullOrEmpty(settings.soundSwitchFileKey)) return;
            try
            {
                MainForm.PlaySourceSound(
                    MainForm.layoutSoundSourceByName(settings.soundSwitchFileKey, true), settings.switchVolume);
            }
            catch (Exception exc)
            {
                log("Ошибка при проигрывании файла: " + exc.Message + "; " + exc.InnerException?.Message + "; " +
                    exc.StackTrace);
            }
        }

        private void onSwitchCheckBox_CheckedChanged(object sender, EventArgs e)
        {
            settings.isPlaySoundOnSwitch = onSwitchCheckBox.Checked;
            UpdateSettings();
        }

        private void onTypeCheckBox_CheckedChanged(object sender, EventArgs e)
        {
            settings.isPlaySoundOnType = onTypeCheckBox.Checked;
            UpdateSettings();
        }

        /// <summary>
        /// Stores the entry text itself as the key, which is the same string the list was filled
        /// with from the resource set.
        /// </summary>
        private void switchComboBox_SelectedIndexChanged(object sender, EventArgs e)
        {
            settings.soundSwitchFileKey = switchComboBox.SelectedItem.ToString();
            UpdateSettings();
        }

        private void typeComboBox_SelectedIndexChanged(object sender, EventArgs e)
        {
            settings.soundTypeFileKey = typeComboBox.SelectedItem.ToString();
            UpdateSettings();
        }

        /// <summary>
        /// Works like the switch test but uses the typing sound and typing volume; its log line
        /// leaves out the inner exception message.
        /// </summary>
        private void testTypeSoundButton_Click(object sender, EventArgs e)
        {
            if (string.IsNullOrEmpty(settings.soundTypeFileKey)) return;
            try
            {
                MainForm.PlaySourceSound(
                    MainForm.layoutSoundSourceByName(settings.soundTypeFileKey, false), settings.typeVolume);
            }
            catch (Exception exc)
            {
                log("Ошибка при проигрывании файла: " + exc.Message + " " + exc.StackTrace);
            }
        }

        /// <summary>
        /// Scroll fires on each move the user makes with the thumb, so a drag saves the storage
        /// once per step.
        /// </summary>
        private void switchVolumeBar_Scroll(object sender, EventArgs e)
        {
            settings.switchVolume = switchVolumeBar.Value;
            UpdateSettings();
        }

        private void typeVolumeBar_Scroll(object sender, EventArgs e)
        {
            settings.typeVolume = typeVolumeBar.Value;
            UpdateSettings();
        }

        /// <summary>
        /// Each of the three mute checkboxes saves at once. SetState then enables the matching bar
        /// and label only while typing sound is also on.
        /// </summary>
        private void soundOffAfterTimeCheckBox_CheckedChanged(object sender, EventArgs e)
        {
            settings.isOffSoundAfterTime = soundOffAfterTimeCheckBox.Checked;
            UpdateSettings();
        }

        private void soundOffAfterTypeCountCheckBox_CheckedChanged(object sender, EventArgs e)
        {
            settings.isOffSoundAfterType = soundOffAfterTypeCountCheckBox.Checked;
            UpdateSettings();
        }

        private void soundOnAfterTimeCheckBox_CheckedChanged(object sender, EventArgs e)
        {
            settings.isOnSoundAfterTime = soundOnAfterTimeCheckBox.Checked;
            UpdateSettings();
        }

        private void soundOffAfterTimeBar_Scroll(object sender, EventArgs e)
        {
            settings.soundOffSeconds = soundOffAfterTimeBar.Value;
            UpdateSettings();
        }

        private void soundOffAfterTypeCountBar_Scroll(object sender, EventArgs e)
        {
            settings.soundOffTypeCount = soundOffAfterTypeCountBar.Value;
            UpdateSettings();
        }

        private void soundOnAfterTimeBar_Scroll(object sender, EventArgs e)
        {
            settings.soundOnSeconds = soundOnAfterTimeBar.Value;
            UpdateSettings();
        }

        private void flagComboBox_Click(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Passes true so the layout grid in the settings window shows the change. SetState then
        /// disables the indicator controls to match.
        /// </summary>
        private void noIndicatorCheckBox_CheckedChanged(object sender, EventArgs e)
        {
            settings.isNoIndicator = noIndicatorCheckBox.Checked;
            UpdateSettings(true);
        }

        #endregion

        #region Автоматически генерируемый код

        /// <summary>
        /// Disposes the designer components when disposing is true, then lets the base form release
        /// the rest.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null) components.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        ///     Required method for Designer support - do not modify
        ///     the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            var resources = new System.ComponentModel.ComponentResourceManager(typeof(LayoutSettingsForm));
            this.cancelButton = new Button();
            this.colorDialog = new ColorDialog();
            this.layoutTabControl = new TabControl();
            this.primaryTabPage = new TabPage();
            this.noIndicatorCheckBox = new CheckBox();
            this.primaryColorButton = new Button();
            this.flagComboBox = new ComboBox();
            this.flagLabel = new Label();
            this.switchCommandLabel = new Label();
            this.switchCommandButton = new Button();
            this.primaryColorLabel = new Label();
            this.flyIndicatorGroupBox = new GroupBox();
            this.flyTextColorButton = new Button();
            this.flyBackgroundButton = new Button();
            this.alternativeTextTextBox = new TextBox();
            this.alternativeFlyTextCheckBox = new CheckBox();
            this.flyTextColorLabel = new Label();
            this.flyColorLabel = new Label();
            this.alternativeFlyColorCheckBox = new CheckBox();
            this.soundTabPage = new TabPage();
            this.typeVolumeBar = new TrackBar();
            this.switchVolumeBar = new TrackBar();
            this.soundOffAfterTypeCountLabel = new Label();
            this.soundOffAfterTypeCountBar = new TrackBar();
            this.soundOffAfterTypeCountCheckBox = new CheckBox();
            this.soundOnAfterTimeLabel = new Label();
            this.soundOffAfterTimeLabel = new Label();
            this.soundOnAfterTimeBar = new TrackBar();
            this.soundOffAfterTimeBar = new TrackBar();
            this.soundOnAfterTimeCheckBox = new CheckBox();
            this.soundOffAfterTimeCheckBox = new CheckBox();
            this.onTypeCheckBox = new CheckBox();
            this.typeComboBox = new ComboBox();
            this.testTypeSoundButton = new Button();
            this.onSwitchCheckBox = new CheckBox();
            this.switchComboBox = new ComboBox();
            this.testSwitchSoundButton = new Button();
            this.layoutTabControl.SuspendLayout();
            this.primaryTabPage.SuspendLayout();
            this.flyIndicatorGroupBox.SuspendLayout();
            this.soundTabPage.SuspendLayout();
            ((ISupportInitialize)(this.typeVolumeBar)).BeginInit();
            ((ISupportInitialize)(this.switchVolumeBar)).BeginInit();
            ((ISupportInitialize)(this.soundOffAfterTypeCountBar)).BeginInit();
            ((ISupportInitialize)(this.soundOnAfterTimeBar)).BeginInit();
            ((ISupportInitialize)(this.soundOffAfterTimeBar)).BeginInit();
            this.SuspendLayout();
            // 
            // cancelButton
            // 
            this.cancelButton.DialogResult = DialogResult.Cancel;
            this.cancelButton.FlatStyle = FlatStyle.System;
            this.cancelButton.Font = new Font("Segoe UI", 14F, FontStyle.Regular, GraphicsUnit.Pixel);
            this.cancelButton.Location = new Point(289, 370);
            this.cancelButton.Margin = new Padding(4);
            this.cancelButton.Name = "cancelButton";
            this.cancelButton.Size = new Size(112, 41);
            this.cancelButton.TabIndex = 66;
            this.cancelButton.Text = "Закрыть";
            this.cancelButton.UseVisualStyleBackColor = true;
            this.cancelButton.Click += this.cancelButton_Click;
            // 
            // colorDialog
            // 
            this.colorDialog.AnyColor = true;
            this.colorDialog.FullOpen = true;
            // 
            // layoutTabControl
            // 
            this.layoutTabControl.Controls.Add(this.primaryTabPage);
            this.layoutTabControl.Controls.Add(this.soundTabPage);
            this.layoutTabControl.Location = new Point(-1, -2);
            this.layoutTabControl.Name = "layoutTabControl";
            this.layoutTabControl.SelectedIndex = 0;
            this.layoutTabControl.Size = new Size(417, 365);
            this.layoutTabControl.TabIndex = 67;
            // 
            // primaryTabPage
            // 
            this.primaryTabPage.BackColor = SystemColors.Control;
            this.primaryTabPage.Controls.Add(this.noIndicatorCheckBox);
            this.primaryTabPage.Controls.Add(this.primaryColorButton);
            this.primaryTabPage.Controls.Add(this.flagComboBox);
            this.primaryTabPage.Controls.Add(this.flagLabel);
            this.primaryTabPage.Controls.Add(this.switchCommandLabel);
            this.primaryTabPage.Controls.Add(this.switchCommandButton);
            this.primaryTabPage.Controls.Add(this.primaryColorLabel);
            this.primaryTabPage.Controls.Add(this.flyIndicatorGroupBox);
            this.primaryTabPage.Location = new Point(4, 28);
            this.primaryTabPage.Name = "primaryTabPage";
            this.primaryTabPage.Padding = new Padding(3);
            this.primaryTabPage.Size = new Size(409, 333);
            this.primaryTabPage.TabIndex = 0;
            this.primaryTabPage.Text = "🔨 Основное";
            // 
            // noIndicatorCheckBox
            // 
            this.noIndicatorCheckBox.FlatStyle = FlatStyle.System;
            this.noIndicatorCheckBox.Location = new Point(11, 67);
            this.noIndicatorCheckBox.Name = "noIndicatorCheckBox";
            this.noIndicatorCheckBox.Size = new Size(387, 24);
            this.noIndicatorCheckBox.TabIndex = 73;
            this.noIndicatorCheckBox.Text = "Отключить индикацию";
            this.noIndicatorCheckBox.UseVisualStyleBackColor = true;
            this.noIndicatorCheckBox.CheckedChanged += this.noIndicatorCheckBox_CheckedChanged;
            // 
            // primaryColorButton
            // 
            this.primaryColorButton.Location = new Point(133, 16);
            this.primaryColorButton.Margin = new Padding(4);
            this.primaryColorButton.Name = "primaryColorButton";
            this.primaryColorButton.Size = new Size(80, 29);
            this.primaryColorButton.TabIndex = 72;
            this.primaryColorButton.UseVisualStyleBackColor = true;
            this.primaryColorButton.Click += this.primaryColorButton_Click;
            // 
            // flagComboBox
            // 
            this.flagComboBox.BackColor = SystemColors.Window;
            this.flagComboBox.DrawMode = DrawMode.OwnerDrawFixed;
            this.flagComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
            this.flagComboBox.FlatStyle = FlatStyle.System;
            this.flagComboBox.Font = new Font("Segoe UI", 14F, FontStyle.Regular, GraphicsUnit.Pixel);
            this.flagComboBox.ForeColor = SystemColors.WindowText;
            this.flagComboBox.FormattingEnabled = true;
            this.flagComboBox.Location = new Point(299, 16);
            this.flagComboBox.Margin = new Padding(4, 8, 4, 5);
            this.flagComboBox.Name = "flagComboBox";
            this.flagComboBox.Size = new Size(99, 27);
            this.flagComboBox.Sorted = true;
            this.flagComboBox.TabIndex = 71;
            this.flagComboBox.SelectedIndexChanged += this.flagComboBox_SelectedIndexChanged;
            this.flagComboBox.Click += this.flagComboBox_Click;
            // 
            // flagLabel
            // 
            this.flagLabel.Anchor = AnchorStyles.None;
            this.flagLabel.AutoEllipsis = true;
            this.flagLabel.FlatStyle = FlatStyle.System;
            this.flagLabel.Font = new Font("Segoe UI", 14F, FontStyle.Regular, GraphicsUnit.Pixel, 204);
            this.flagLabel.Location = new Point(247, 21);
            this.flagLabel.Margin = new Padding(4, 0, 4, 0);
            this.flagLabel.Name = "flagLabel";
            this.flagLabel.Size = new Size(44, 19);
            this.flagLabel.TabIndex = 70;
            this.flagLabel.Text = "Флаг";
            this.flagLabel.TextAlign = ContentAlignment.MiddleRight;
            // 
            // switchCommandLabel
            // 
            this.switchCommandLabel.Anchor = AnchorStyles.None;
            this.switchCommandLabel.AutoEllipsis = true;
            this.switchCommandLabel.FlatStyle = FlatStyle.System;
            this.switchCommandLabel.Font = new Font("Segoe UI", 14F, FontStyle.Regular, GraphicsUnit.Pixel, 204);
            this.switchCommandLabel.Location = new Point(82, 277);
            this.switchCommandLabel.Margin = new Padding(4, 0, 4, 0);
            this.switchCommandLabel.Name = "switchCommandLabel";
            this.switchCommandLabel.Size = new Size(308, 39);
            this.switchCommandLabel.TabIndex = 68;
            this.switchCommandLabel.Text = "Команда, выполняемая при переключении на раскладку";
            this.switchCommandLabel.TextAlign = ContentAlignment.MiddleLeft;
            // 
            // switchCommandButton
            // 
            this.switchCommandButton.FlatStyle = FlatStyle.System;
            this.switchCommandButton.Font = new Font("Segoe UI", 14F, FontStyle.Regular, GraphicsUnit.Pixel, 204);
            this.switchCommandButton.Location = new Point(11, 283);
            this.switchCommandButton.Margin = new Padding(4, 5, 4, 5);
            this.switchCommandButton.Name = "switchCommandButton";
            this.switchCommandButton.Size = new Size(63, 27);
            this.switchCommandButton.TabIndex = 69;
            this.switchCommandButton.Text = ">_";
            this.switchCommandButton.UseVisualStyleBackColor = true;
            this.switchCommandButton.Click += this.switchCommandButton_Click;
            // 
            // primaryColorLabel
            // 
            this.primaryColorLabel.Anchor = AnchorStyles.None;
            this.primaryColorLabel.AutoEllipsis = true;
            this.primaryColorLabel.FlatStyle = FlatStyle.System;
            this.primaryColorLabel.Font = new Font("Segoe UI", 14F, FontStyle.Regular, GraphicsUnit.Pixel, 204);
            this.primaryColorLabel.Location = new Point(7, 21);
            this.primaryColorLabel.Margin = new Padding(4, 0, 4, 0);
            this.primaryColorLabel.Name = "primaryColorLabel";
            this.primaryColorLabel.Size = new Size(115, 19);
            this.primaryColorLabel.TabIndex = 67;
            this.primaryColorLabel.Text = "Основной цвет";
            this.primaryColorLabel.TextAlign = ContentAlignment.MiddleRight;
            // 
            // flyIndicatorGroupBox
            // 
            this.flyIndicatorGroupBox.Controls.Add(this.flyTextColorButton);
            this.flyIndicatorGroupBox.Controls.Add(this.flyBackgroundButton);
            this.flyIndicatorGroupBox.Controls.Add(this.alternativeTextTextBox);
            this.flyIndicatorGroupBox.Controls.Add(this.alternativeFlyTextCheckBox);
            this.flyIndicatorGroupBox.Controls.Add(this.flyTextColorLabel);
            this.flyIndicatorGroupBox.Controls.Add(this.flyColorLabel);
            this.flyIndicatorGroupBox.Controls.Add(this.alternativeFlyColorCheckBox);
            this.flyIndicatorGroupBox.FlatStyle = FlatStyle.System;
            this.flyIndicatorGroupBox.Font = new Font("Segoe UI", 14F, FontStyle.Regular, GraphicsUnit.Pixel, 204);
            this.flyIndicatorGroupBox.Location = new Point(11, 99);
            this.flyIndicatorGroupBox.Margin = new Padding(4, 5, 4, 5);
            this.flyIndicatorGroupBox.Name = "flyIndicatorGroupBox";
            this.flyIndicatorGroupBox.Padding = new Padding(4, 5, 4, 5);
            this.flyIndicatorGroupBox.Size = new Size(387, 161);
            this.flyIndicatorGroupBox.TabIndex = 66;
            this.flyIndicatorGroupBox.TabStop = false;
            this.flyIndicatorGroupBox.Text = "Курсорные индикаторы";
            // 
            // flyTextColorButton
            // 
            this.flyTextColorButton.Location = new Point(285, 67);
            this.flyTextColorButton.Margin = new Padding(4);
            this.flyTextColorButton.Name = "flyTextColorButton";
            this.flyTextColorButton.Size = new Size(80, 29);
            this.flyTextColorButton.TabIndex = 67;
            this.flyTextColorButton.UseVisualStyleBackColor = true;
            this.flyTextColorButton.Click += this.flyTextColorButton_Click;
            // 
            // flyBackgroundButton
            // 
            this.flyBackgroundButton.Location = new Point(123, 67);
            this.flyBackgroundButton.Margin = new Padding(4);
            this.flyBackgroundButton.Name = "flyBackgroundButton";
            this.flyBackgroundButton.Size = new Size(80, 29);
            this.flyBackgroundButton.TabIndex = 66;
            this.flyBackgroundButton.UseVisualStyleBackColor = true;
            this.flyBackgroundButton.Click += this.flyBackgroundButton_Click;
            // 
            // alternativeTextTextBox
            // 
            this.alternativeTextTextBox.Anchor = AnchorStyles.None;
            this.alternativeTextTextBox.Location = new Point(218, 115);
            this.alternativeTextTextBox.Margin = new Padding(5, 6, 5, 6);
            this.alternativeTextTextBox.Name = "alternativeTextTextBox";
            this.alternativeTextTextBox.Size = new Size(148, 26);
            this.alternativeTextTextBox.TabIndex = 60;
            this.alternativeTextTextBox.TextChanged += this.alternativeTextTextBox_TextChanged;
            // 
            // alternativeFlyTextCheckBox
            // 
            this.alternativeFlyTextCheckBox.FlatStyle = FlatStyle.System;
            this.alternativeFlyTextCheckBox.Location = new Point(18, 118);
            this.alternativeFlyTextCheckBox.Margin = new Padding(4, 5, 4, 5);
            this.alternativeFlyTextCheckBox.Name = "alternativeFlyTextCheckBox";
            this.alternativeFlyTextCheckBox.Size = new Size(190, 23);
            this.alternativeFlyTextCheckBox.TabIndex = 28;
            this.alternativeFlyTextCheckBox.Text = "Альтернативный текст";
            this.alternativeFlyTextCheckBox.UseVisualStyleBackColor = true;
            this.alternativeFlyTextCheckBox.CheckedChanged += this.alternativeFlyTextCheckBox_CheckedChanged;
            // 
            // flyTextColorLabel
            // 
            this.flyTextColorLabel.Anchor = AnchorStyles.None;
            this.flyTextColorLabel.AutoEllipsis = true;
            this.flyTextColorLabel.FlatStyle = FlatStyle.System;
            this.flyTextColorLabel.Font = new Font("Segoe UI", 14F, FontStyle.Regular, GraphicsUnit.Pixel, 204);
            this.flyTextColorLabel.ImageAlign = ContentAlignment.MiddleRight;
            this.flyTextColorLabel.Location = new Point(209, 72);
            this.flyTextColorLabel.Margin = new Padding(4, 0, 4, 0);
            this.flyTextColorLabel.Name = "flyTextColorLabel";
            this.flyTextColorLabel.Size = new Size(60, 19);
            this.flyTextColorLabel.TabIndex = 27;
            this.flyTextColorLabel.Text = "Текст";
            this.flyTextColorLabel.TextAlign = ContentAlignment.MiddleRight;
            // 
            // flyColorLabel
            // 
            this.flyColorLabel.Anchor = AnchorStyles.None;
            this.flyColorLabel.AutoEllipsis = true;
            this.flyColorLabel.FlatStyle = FlatStyle.System;
            this.flyColorLabel.Font = new Font("Segoe UI", 14F, FontStyle.Regular, GraphicsUnit.Pixel, 204);
            this.flyColorLabel.Location = new Point(10, 72);
            this.flyColorLabel.Margin = new Padding(4, 0, 4, 0);
            this.flyColorLabel.Name = "flyColorLabel";
            this.flyColorLabel.Size = new Size(97, 19);
            this.flyColorLabel.TabIndex = 26;
            this.flyColorLabel.Text = "Задник";
            this.flyColorLabel.TextAlign = ContentAlignment.MiddleRight;
            // 
            // alternativeFlyColorCheckBox
            // 
            this.alternativeFlyColorCheckBox.AutoSize = true;
            this.alternativeFlyColorCheckBox.FlatStyle = FlatStyle.System;
            this.alternativeFlyColorCheckBox.Location = new Point(18, 32);
            this.alternativeFlyColorCheckBox.Margin = new Padding(4, 5, 4, 5);
            this.alternativeFlyColorCheckBox.Name = "alternativeFlyColorCheckBox";
            this.alternativeFlyColorCheckBox.Size = new Size(194, 25);
            this.alternativeFlyColorCheckBox.TabIndex = 0;
            this.alternativeFlyColorCheckBox.Text = "Альтернативные цвета";
            this.alternativeFlyColorCheckBox.UseVisualStyleBackColor = true;
            this.alternativeFlyColorCheckBox.CheckedChanged += this.alternativeFlyColorCheckBox_CheckedChanged;
            // 
            // soundTabPage
            // 
            this.soundTabPage.BackColor = SystemColors.Control;
            this.soundTabPage.Controls.Add(this.typeVolumeBar);
            this.soundTabPage.Controls.Add(this.switchVolumeBar);
            this.soundTabPage.Controls.Add(this.soundOffAfterTypeCountLabel);
            this.soundTabPage.Controls.Add(this.soundOffAfterTypeCountBar);
            this.soundTabPage.Controls.Add(this.soundOffAfterTypeCountCheckBox);
            this.soundTabPage.Controls.Add(this.soundOnAfterTimeLabel);
            this.soundTabPage.Controls.Add(this.soundOffAfterTimeLabel);
            this.soundTabPage.Controls.Add(this.soundOnAfterTimeBar);
            this.soundTabPage.Controls.Add(this.soundOffAfterTimeBar);
            this.soundTabPage.Controls.Add(this.soundOnAfterTimeCheckBox);
            this.soundTabPage.Controls.Add(this.soundOffAfterTimeCheckBox);
            this.soundTabPage.Controls.Add(this.onTypeCheckBox);
            this.soundTabPage.Controls.Add(this.typeComboBox);
            this.soundTabPage.Controls.Add(this.testTypeSoundButton);
            this.soundTabPage.Controls.Add(this.onSwitchCheckBox);
            this.soundTabPage.Controls.Add(this.switchComboBox);
            this.soundTabPage.Controls.Add(this.testSwitchSoundButton);
            this.soundTabPage.Location = new Point(4, 28);
            this.soundTabPage.Name = "soundTabPage";
            this.soundTabPage.Padding = new Padding(3);
            this.soundTabPage.Size = new Size(409, 333);
            this.soundTabPage.TabIndex = 1;
            this.soundTabPage.Text = "🎵 Звуки";
            // 
            // typeVolumeBar
            // 
            this.typeVolumeBar.AutoSize = false;
            this.typeVolumeBar.Location = new Point(168, 106);
            this.typeVolumeBar.Margin = new Padding(4);
            this.typeVolumeBar.Maximum = 100;
            this.typeVolumeBar.Name = "typeVolumeBar";
            this.typeVolumeBar.Size = new Size(166, 19);
            this.typeVolumeBar.TabIndex = 87;
            this.typeVolumeBar.TickFrequency = 10;
            this.typeVolumeBar.TickStyle = TickStyle.None;
            this.typeVolumeBar.Value = 100;
            this.typeVolumeBar.Scroll += this.typeVolumeBar_Scroll;
            // 
            // switchVolumeBar
            // 
            this.switchVolumeBar.AutoSize = false;
            this.switchVolumeBar.Location = new Point(168, 48);
            this.switchVolumeBar.Margin = new Padding(4);
            this.switchVolumeBar.Maximum = 100;
            this.switchVolumeBar.Name = "switchVolumeBar";
            this.switchVolumeBar.Size = new Size(166, 19);
            this.switchVolumeBar.TabIndex = 86;
            this.switchVolumeBar.TickFrequency = 10;
            this.switchVolumeBar.TickStyle = TickStyle.None;
            this.switchVolumeBar.Value = 100;
            this.switchVolumeBar.Scroll += this.switchVolumeBar_Scroll;
            // 
            // soundOffAfterTypeCountLabel
            // 
            this.soundOffAfterTypeCountLabel.Anchor = AnchorStyles.None;
            this.soundOffAfterTypeCountLabel.AutoEllipsis = true;
            this.soundOffAfterTypeCountLabel.FlatStyle = FlatStyle.System;
            this.soundOffAfterTypeCountLabel.Font = new Font("Segoe UI", 14F, FontStyle.Regular, GraphicsUnit.Pixel, 204);
            this.soundOffAfterTypeCountLabel.Location = new Point(361, 249);
            this.soundOffAfterTypeCountLabel.Margin = new Padding(4, 0, 4, 0);
            this.soundOffAfterTypeCountLabel.Name = "soundOffAfterTypeCountLabel";
            this.soundOffAfterTypeCountLabel.Size = new Size(36, 19);
            this.soundOffAfterTypeCountLabel.TabIndex = 85;
            this.soundOffAfterTypeCountLabel.Text = "1";
            this.soundOffAfterTypeCountLabel.TextAlign = ContentAlignment.MiddleLeft;
            // 
            // soundOffAfterTypeCountBar
            // 
            this.soundOffAfterTypeCountBar.AutoSize = false;
            this.soundOffAfterTypeCountBar.Location = new Point(248, 200);
            this.soundOffAfterTypeCountBar.Margin = new Padding(4);
            this.soundOffAfterTypeCountBar.Maximum = 100;
            this.soundOffAfterTypeCountBar.Minimum = 1;
            this.soundOffAfterTypeCountBar.Name = "soundOffAfterTypeCountBar";
            this.soundOffAfterTypeCountBar.Size = new Size(108, 36);
            this.soundOffAfterTypeCountBar.TabIndex = 84;
            this.soundOffAfterTypeCountBar.TickFrequency = 15;
            this.soundOffAfterTypeCountBar.TickStyle = TickStyle.Both;
            this.soundOffAfterTypeCountBar.Value = 100;
            this.soundOffAfterTypeCountBar.Scroll += this.soundOffAfterTypeCountBar_Scroll;
            // 
            // soundOffAfterTypeCountCheckBox
            // 
            this.soundOffAfterTypeCountCheckBox.FlatStyle = FlatStyle.System;
            this.soundOffAfterTypeCountCheckBox.Location = new Point(10, 200);
            this.soundOffAfterTypeCountCheckBox.Margin = new Padding(4, 5, 4, 5);
            this.soundOffAfterTypeCountCheckBox.Name = "soundOffAfterTypeCountCheckBox";
            this.soundOffAfterTypeCountCheckBox.Size = new Size(230, 46);
            this.soundOffAfterTypeCountCheckBox.TabIndex = 83;
            this.soundOffAfterTypeCountCheckBox.Text = "Заглушать через X нажатий после переключения";
            this.soundOffAfterTypeCountCheckBox.UseVisualStyleBackColor = true;
            this.soundOffAfterTypeCountCheckBox.CheckedChanged += this.soundOffAfterTypeCountCheckBox_CheckedChanged;
            // 
            // soundOnAfterTimeLabel
            // 
            this.soundOnAfterTimeLabel.Anchor = AnchorStyles.None;
            this.soundOnAfterTimeLabel.AutoEllipsis = true;
            this.soundOnAfterTimeLabel.FlatStyle = FlatStyle.System;
            this.soundOnAfterTimeLabel.Font = new Font("Segoe UI", 14F, FontStyle.Regular, GraphicsUnit.Pixel, 204);
            this.soundOnAfterTimeLabel.Location = new Point(359, 309);
            this.soundOnAfterTimeLabel.Margin = new Padding(4, 0, 4, 0);
            this.soundOnAfterTimeLabel.Name = "soundOnAfterTimeLabel";
            this.soundOnAfterTimeLabel.Size = new Size(43, 19);
            this.soundOnAfterTimeLabel.TabIndex = 82;
            this.soundOnAfterTimeLabel.Text = "1 сек";
            this.soundOnAfterTimeLabel.TextAlign = ContentAlignment.MiddleLeft;
            // 
            // soundOffAfterTimeLabel
            // 
            this.soundOffAfterTimeLabel.Anchor = AnchorStyles.None;
            this.soundOffAfterTimeLabel.AutoEllipsis = true;
            this.soundOffAfterTimeLabel.FlatStyle = FlatStyle.System;
            this.soundOffAfterTimeLabel.Font = new Font("Segoe UI", 14F, FontStyle.Regular, GraphicsUnit.Pixel, 204);
            this.soundOffAfterTimeLabel.Location = new Point(359, 189);
            this.soundOffAfterTimeLabel.Margin = new Padding(4, 0, 4, 0);
            this.soundOffAfterTimeLabel.Name = "soundOffAfterTimeLabel";
            this.soundOffAfterTimeLabel.Size = new Size(39, 23);
            this.soundOffAfterTimeLabel.TabIndex = 81;
            this.soundOffAfterTimeLabel.Text = "1 сек";
            this.soundOffAfterTimeLabel.TextAlign = ContentAlignment.MiddleLeft;
            // 
            // soundOnAfterTimeBar
            // 
            this.soundOnAfterTimeBar.AutoSize = false;
            this.soundOnAfterTimeBar.Location = new Point(248, 260);
            this.soundOnAfterTimeBar.Margin = new Padding(4);
            this.soundOnAfterTimeBar.Maximum = 300;
            this.soundOnAfterTimeBar.Minimum = 1;
            this.soundOnAfterTimeBar.Name = "soundOnAfterTimeBar";
            this.soundOnAfterTimeBar.Size = new Size(108, 36);
            this.soundOnAfterTimeBar.TabIndex = 80;
            this.soundOnAfterTimeBar.TickFrequency = 25;
            this.soundOnAfterTimeBar.TickStyle = TickStyle.Both;
            this.soundOnAfterTimeBar.Value = 200;
            this.soundOnAfterTimeBar.Scroll += this.soundOnAfterTimeBar_Scroll;
            // 
            // soundOffAfterTimeBar
            // 
            this.soundOffAfterTimeBar.AutoSize = false;
            this.soundOffAfterTimeBar.Location = new Point(248, 140);
            this.soundOffAfterTimeBar.Margin = new Padding(4);
            this.soundOffAfterTimeBar.Maximum = 300;
            this.soundOffAfterTimeBar.Minimum = 1;
            this.soundOffAfterTimeBar.Name = "soundOffAfterTimeBar";
            this.soundOffAfterTimeBar.Size = new Size(108, 36);
            this.soundOffAfterTimeBar.TabIndex = 79;
            this.soundOffAfterTimeBar.TickFrequency = 25;
            this.soundOffAfterTimeBar.TickStyle = TickStyle.Both;
            this.soundOffAfterTimeBar.Value = 100;
            this.soundOffAfterTimeBar.Scroll += this.soundOffAfterTimeBar_Scroll;
            // 
            // soundOnAfterTimeCheckBox
            // 
            this.soundOnAfterTimeCheckBox.FlatStyle = FlatStyle.System;
            this.soundOnAfterTimeCheckBox.Location = new Point(10, 256);
            this.soundOnAfterTimeCheckBox.Margin = new Padding(4, 5, 4, 5);
            this.soundOnAfterTimeCheckBox.Name = "soundOnAfterTimeCheckBox";
            this.soundOnAfterTimeCheckBox.Size = new Size(230, 50);
            this.soundOnAfterTimeCheckBox.TabIndex = 78;
            this.soundOnAfterTimeCheckBox.Text = "Включить звук после паузы дольше чем X секунд";
            this.soundOnAfterTimeCheckBox.UseVisualStyleBackColor = true;
            this.soundOnAfterTimeCheckBox.CheckedChanged += this.soundOnAfterTimeCheckBox_CheckedChanged;
            // 
            // soundOffAfterTimeCheckBox
            // 
            this.soundOffAfterTimeCheckBox.FlatStyle = FlatStyle.System;
            this.soundOffAfterTimeCheckBox.Location = new Point(10, 123);
            this.soundOffAfterTimeCheckBox.Margin = new Padding(4, 5, 4, 5);
            this.soundOffAfterTimeCheckBox.Name = "soundOffAfterTimeCheckBox";
            this.soundOffAfterTimeCheckBox.Size = new Size(230, 76);
            this.soundOffAfterTimeCheckBox.TabIndex = 77;
            this.soundOffAfterTimeCheckBox.Text = "Заглушать через X секунд после переключения раскладки" +
    " или включения звука";
            this.soundOffAfterTimeCheckBox.UseVisualStyleBackColor = true;
            this.soundOffAfterTimeCheckBox.CheckedChanged += this.soundOffAfterTimeCheckBox_CheckedChanged;
            // 
            // onTypeCheckBox
            // 
            this.onTypeCheckBox.FlatStyle = FlatStyle.System;
            this.onTypeCheckBox.Location = new Point(10, 82);
            this.onTypeCheckBox.Margin = new Padding(4, 5, 4, 5);
            this.onTypeCheckBox.Name = "onTypeCheckBox";
            this.onTypeCheckBox.Size = new Size(150, 24);
            this.onTypeCheckBox.TabIndex = 76;
            this.onTypeCheckBox.Text = "При печати";
            this.onTypeCheckBox.UseVisualStyleBackColor = true;
            this.onTypeCheckBox.CheckedChanged += this.onTypeCheckBox_CheckedChanged;
            // 
            // typeComboBox
            // 
            this.typeComboBox.BackColor = SystemColors.Window;
            this.typeComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
            this.typeComboBox.FlatStyle = FlatStyle.System;
            this.typeComboBox.Font = new Font("Segoe UI", 14F, FontStyle.Regular, GraphicsUnit.Pixel);
            this.typeComboBox.ForeColor = SystemColors.WindowText;
            this.typeComboBox.FormattingEnabled = true;
            this.typeComboBox.Location = new Point(168, 79);
            this.typeComboBox.Margin = new Padding(4, 8, 4, 5);
            this.typeComboBox.Name = "typeComboBox";
            this.typeComboBox.Size = new Size(166, 27);
            this.typeComboBox.Sorted = true;
            this.typeComboBox.TabIndex = 75;
            this.typeComboBox.SelectedIndexChanged += this.typeComboBox_SelectedIndexChanged;
            // 
            // testTypeSoundButton
            // 
            this.testTypeSoundButton.FlatStyle = FlatStyle.System;
            this.testTypeSoundButton.Font = new Font("Segoe UI", 14F, FontStyle.Regular, GraphicsUnit.Pixel, 204);
            this.testTypeSoundButton.Location = new Point(342, 79);
            this.testTypeSoundButton.Margin = new Padding(4, 5, 4, 5);
            this.testTypeSoundButton.Name = "testTypeSoundButton";
            this.testTypeSoundButton.Size = new Size(63, 27);
            this.testTypeSoundButton.TabIndex = 74;
            this.testTypeSoundButton.Text = "▶️";
            this.testTypeSoundButton.UseVisualStyleBackColor = true;
            this.testTypeSoundButton.Click += this.testTypeSoundButton_Click;
            // 
            // onSwitchCheckBox
            // 
            this.onSwitchCheckBox.FlatStyle = FlatStyle.System;
            this.onSwitchCheckBox.Location = new Point(10, 24);
            this.onSwitchCheckBox.Margin = new Padding(4, 5, 4, 5);
            this.onSwitchCheckBox.Name = "onSwitchCheckBox";
            this.onSwitchCheckBox.Size = new Size(150, 24);
            this.onSwitchCheckBox.TabIndex = 73;
            this.onSwitchCheckBox.Text = "При переключении";
            this.onSwitchCheckBox.UseVisualStyleBackColor = true;
            this.onSwitchCheckBox.CheckedChanged += this.onSwitchCheckBox_CheckedChanged;
            // 
            // switchComboBox
            // 
            this.switchComboBox.BackColor = SystemColors.Window;
            this.switchComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
            this.switchComboBox.FlatStyle = FlatStyle.System;
            this.switchComboBox.Font = new Font("Segoe UI", 14F, FontStyle.Regular, GraphicsUnit.Pixel);
            this.switchComboBox.ForeColor = SystemColors.WindowText;
            this.switchComboBox.FormattingEnabled = true;
            this.switchComboBox.Location = new Point(168, 21);
            this.switchComboBox.Margin = new Padding(4, 8, 4, 5);
            this.switchComboBox.Name = "switchComboBox";
            this.switchComboBox.Size = new Size(166, 27);
            this.switchComboBox.Sorted = true;
            this.switchComboBox.TabIndex = 72;
            this.switchComboBox.SelectedIndexChanged += this.switchComboBox_SelectedIndexChanged;
            // 
            // testSwitchSoundButton
            // 
            this.testSwitchSoundButton.FlatStyle = FlatStyle.System;
            this.testSwitchSoundButton.Font = new Font("Segoe UI", 14F, FontStyle.Regular, GraphicsUnit.Pixel, 204);
            this.testSwitchSoundButton.Location = new Point(342, 21);
            this.testSwitchSoundButton.Margin = new Padding(4, 5, 4, 5);
            this.testSwitchSoundButton.Name = "testSwitchSoundButton";
            this.testSwitchSoundButton.Size = new Size(63, 27);
            this.testSwitchSoundButton.TabIndex = 70;
            this.testSwitchSoundButton.Text = "▶️";
            this.testSwitchSoundButton.UseVisualStyleBackColor = true;
            this.testSwitchSoundButton.Click += this.testSoundButton_Click;
            // 
            // LayoutSettingsForm
            // 
            this.AutoScaleDimensions = new SizeF(8F, 19F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.CancelButton = this.cancelButton;
            this.ClientSize = new Size(416, 425);
            this.Controls.Add(this.layoutTabControl);
            this.Controls.Add(this.cancelButton);
            this.Font = new Font("Segoe UI", 14F, FontStyle.Regular, GraphicsUnit.Pixel, 204);
            this.FormBorderStyle = FormBorderStyle.FixedSingle;
            this.Icon = ((Icon)(resources.GetObject("$this.Icon")));
            this.Margin = new Padding(4, 5, 4, 5);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "LayoutSettingsForm";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "LayoutSettingsForm";
            this.Load += this.LayoutSettingsForm_Load;
            this.layoutTabControl.ResumeLayout(false);
            this.primaryTabPage.ResumeLayout(false);
            this.flyIndicatorGroupBox.ResumeLayout(false);
            this.flyIndicatorGroupBox.PerformLayout();
            this.soundTabPage.ResumeLayout(false);
            ((ISupportInitialize)(this.typeVolumeBar)).EndInit();
            ((ISupportInitialize)(this.switchVolumeBar)).EndInit();
            ((ISupportInitialize)(this.soundOffAfterTypeCountBar)).EndInit();
            ((ISupportInitialize)(this.soundOnAfterTimeBar)).EndInit();
            ((ISupportInitialize)(this.soundOffAfterTimeBar)).EndInit();
            this.ResumeLayout(false);

        }

        #endregion

        // ReSharper restore InconsistentNaming
    }
}
