/*
 * A small dialog that loads one command string and its on/off flag through GetSettingsCommand and
 * getCommandActive, lets the user edit them, and hands them to SaveCommand. The index given to the
 * constructor selects the setting for both reading and writing. The static helpers can also be
 * used without the window.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

using LayoutIndicator.Forms;
using LayoutIndicator.Properties;

namespace LayoutIndicator.App_Code.Forms
{
    /// <summary>
    /// Edits one command line: for an index of 0 or more the command run when that layout is
    /// switched to, for -1, -2 and -3 the commands of a left, right and middle click on an
    /// indicator window, each with its own on/off.
    /// </summary>
    public class EditCommandForm : Form
    {
        public static Action<string> log = text => MainForm.Log(text, nameof(EditCommandForm));

        /// <summary>
        /// Fixed at construction; selects which setting is read and written.
        /// </summary>
        private readonly int index;
        private Label commandLabel;
        private TextBox commandTextBox;
        private CheckBox commandActiveCheckBox;
        private Button saveButton;
        private Button cancelButton;

        public EditCommandForm(int index)
        {
            this.index = index;
            InitializeComponent();
            commandTextBox.Text = GetSettingsCommand(index);
            commandActiveCheckBox.Checked = getCommandActive(index);
            // A layout's command has no switch of its own: it runs whenever it is set.
            commandActiveCheckBox.Visible = index < 0;
            string title = MainForm.StringsResourceManager?.GetString("editCommandTitle");
            // A layout command gets the layout's name after the title, as "title: name"; a click
            // command keeps the bare title.
            Text = index >= 0 ? $"{title}: {MainForm.EnsureLayoutSettingsStorage().GetByIndex((uint)index).layoutName}" : title;
            MainForm.localizeControlOnForm(this);
        }

        public static string GetSettingsCommand(int index)
        {
            switch (index)
            {
                case -1: return Settings.Default.clickCommandLeft;
                case -2: return Settings.Default.clickCommandRight;
                case -3: return Settings.Default.clickCommandMiddle;
                // A layout without a command yields empty text rather than null.
                default: return MainForm.EnsureLayoutSettingsStorage().GetByIndex((uint)index).switchCommand ?? "";
            }
        }

        public static bool getCommandActive(int index)
        {
            switch (index)
            {
                case -1: return Settings.Default.isClickCommandLeftActive;
                case -2: return Settings.Default.isClickCommandRightActive;
                case -3: return Settings.Default.isClickCommandMiddleActive;
                // Layout commands have no flag of their own; true keeps the hidden check box
                // checked.
                default: return true;
            }
        }

        /// <summary>
        /// Stores the command (and, for a click, its on/off) and saves the settings.
        /// </summary>
        public static void SaveCommand(int index, string command, bool isActive)
        {
            log($"Сохраняем команду {index}: '{command}', активна: {isActive}");
            switch (index)
            {
                case -1:
                    Settings.Default.clickCommandLeft = command;
                    Settings.Default.isClickCommandLeftActive = isActive;
                    break;
                case -2:
                    Settings.Default.clickCommandRight = command;
                    Settings.Default.isClickCommandRightActive = isActive;
                    break;
                case -3:
                    Settings.Default.clickCommandMiddle = command;
                    Settings.Default.isClickCommandMiddleActive = isActive;
                    break;
                default:
                    // Layout commands live in the storage object, so they are persisted through
                    // its saveToSettings; the return skips Settings.Default.Save.
                    var storage = MainForm.EnsureLayoutSettingsStorage();
                    storage.GetByIndex((uint)index).switchCommand = command;
                    storage.saveToSettings();
                    return;
            }
            // Reached only by the three click cases.
            Settings.Default.Save();
        }

        private void saveButton_Click(object sender, EventArgs e)
        {
            // Leading and trailing spaces are removed before saving.
            SaveCommand(index, commandTextBox.Text.Trim(), commandActiveCheckBox.Checked);
            Close();
        }

        private void cancelButton_Click(object sender, EventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Builds the controls in code; AcceptButton and CancelButton make Enter press Save and
        /// Escape press Cancel.
        /// </summary>
        private void InitializeComponent()
        {
            commandLabel = new Label { Name = "commandLabel", Text = "Command line", AutoSize = true, Location = new Point(12, 12) };
            commandTextBox = new TextBox { Name = "commandTextBox", Location = new Point(12, 34), Size = new Size(420, 23), TabIndex = 0 };
            commandActiveCheckBox = new CheckBox { Name = "commandActiveCheckBox", Text = "On", AutoSize = true, Location = new Point(12, 66), TabIndex = 1, FlatStyle = FlatStyle.System };
            saveButton = new Button { Name = "saveButton", Text = "Save", Location = new Point(236, 98), Size = new Size(96, 30), TabIndex = 2, FlatStyle = FlatStyle.System };
            cancelButton = new Button { Name = "cancelButton", Text = "Cancel", Location = new Point(338, 98), Size = new Size(96, 30), TabIndex = 3, FlatStyle = FlatStyle.System, DialogResult = DialogResult.Cancel };
            saveButton.Click += saveButton_Click;
            cancelButton.Click += cancelButton_Click;
            SuspendLayout();
            Controls.AddRange(new Control[] { commandLabel, commandTextBox, commandActiveCheckBox, saveButton, cancelButton });
            AcceptButton = saveButton;
            CancelButton = cancelButton;
            ClientSize = new Size(446, 140);
            FormBorderStyle = FormBorderStyle.FixedToolWindow;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "EditCommandForm";
            StartPosition = FormStartPosition.CenterScreen;
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
