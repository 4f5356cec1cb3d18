/*
 * Checks the entered mail and code with Crypto.registerApplication. On failure it shows an error
 * and stays open for another try. On success it shows a message, reloads the localized strings of
 * the tray menu and the settings window, and closes.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

using LayoutIndicator.App_Code.Helpers;
using LayoutIndicator.Forms;

namespace LayoutIndicator.App_Code.Forms
{
    /// <summary>
    /// Registration by mail and code. MainForm.isRegisterFormShowByMenu tells whether the tray
    /// menu (or the settings window) opened it or the end of the trial did; in the latter case a
    /// successful registration starts the indication.
    /// </summary>
    public class RegisterForm : Form
    {
        public static Action<string> log = text => MainForm.Log(text, nameof(RegisterForm));

        private Label mailLabel;
        private TextBox mailTextBox;
        private Label codeLabel;
        private TextBox codeTextBox;
        private Button registerButton;
        private Button cancelButton;

        public RegisterForm()
        {
            InitializeComponent();
            Text = MainForm.StringsResourceManager?.GetString("registerFormTitle");
            MainForm.localizeControlOnForm(this);
        }

        private void registerButton_Click(object sender, EventArgs e)
        {
            var strings = MainForm.StringsResourceManager;
            // The mail and code are passed exactly as typed, without trimming.
            if (!Crypto.registerApplication(mailTextBox.Text, codeTextBox.Text))
            {
                MessageBox.Show(strings.GetString("registerErrorMessage"), strings.GetString("messageBoxErrorTitle"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            MessageBox.Show(strings.GetString("registerSuccessMessage"), strings.GetString("messageBoxSuccessLabel"), MessageBoxButtons.OK, MessageBoxIcon.Information);
            log($"Зарегистрировано, окно открыто из меню: {MainForm.isRegisterFormShowByMenu}");
            // The null-conditional calls skip a main form, tray menu or settings window that does
            // not exist.
            MainForm.mainForm()?._systemTrayMenu?.refreshLocalizedStrings();
            MainForm._settingsForm?.LoadLocalizedStrings(strings);
            // Only when opened at the end of the trial, where nothing is indicated yet, does
            // success start the indication.
            if (!MainForm.isRegisterFormShowByMenu)
                MainForm.mainForm()?.StartIndication();
            Close();
        }

        private void cancelButton_Click(object sender, EventArgs e)
        {
            Close();
        }

        private void InitializeComponent()
        {
            mailLabel = new Label { Name = "mailLabel", Text = "E-mail", AutoSize = true, Location = new Point(12, 12) };
            mailTextBox = new TextBox { Name = "mailTextBox", Location = new Point(12, 34), Size = new Size(360, 23), TabIndex = 0 };
            codeLabel = new Label { Name = "codeLabel", Text = "Registration code", AutoSize = true, Location = new Point(12, 66) };
            codeTextBox = new TextBox { Name = "codeTextBox", Location = new Point(12, 88), Size = new Size(360, 23), TabIndex = 1 };
            registerButton = new Button { Name = "registerButton", Text = "Register", Location = new Point(84, 124), Size = new Size(174, 30), TabIndex = 2, FlatStyle = FlatStyle.System };
            cancelButton = new Button { Name = "cancelButton", Text = "Cancel", Location = new Point(264, 124), Size = new Size(108, 30), TabIndex = 3, FlatStyle = FlatStyle.System, DialogResult = DialogResult.Cancel };
            registerButton.Click += registerButton_Click;
            cancelButton.Click += cancelButton_Click;
            SuspendLayout();
            Controls.AddRange(new Control[] { mailLabel, mailTextBox, codeLabel, codeTextBox, registerButton, cancelButton });
            AcceptButton = registerButton;
            CancelButton = cancelButton;
            ClientSize = new Size(386, 166);
            FormBorderStyle = FormBorderStyle.FixedToolWindow;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "RegisterForm";
            StartPosition = FormStartPosition.CenterScreen;
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
