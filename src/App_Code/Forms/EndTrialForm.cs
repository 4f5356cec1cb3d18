/*
 * Blocks use of the program after the trial until it is registered. Register opens a RegisterForm
 * and closes this window once registration has succeeded. Exit, or any other close without
 * registration, ends the application through the FormClosed handler.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

using LayoutIndicator.Forms;
using LayoutIndicator.Properties;

namespace LayoutIndicator.App_Code.Forms
{
    /// <summary>
    /// Shown at start when the trial is over and the program is not registered: nothing is
    /// indicated; the user may register or exit. Closing the window without registering exits.
    /// </summary>
    public class EndTrialForm : Form
    {
        private Label endTrialLabel;
        private Button registerButton;
        private Button exitButton;

        public EndTrialForm()
        {
            InitializeComponent();
            Text = MainForm.StringsResourceManager?.GetString("endTrialTitle");
            MainForm.localizeControlOnForm(this);
        }

        private void registerButton_Click(object sender, EventArgs e)
        {
            // Marks the RegisterForm as opened by the end of the trial, so a successful
            // registration there starts the indication.
            MainForm.isRegisterFormShowByMenu = false;
            var registerForm = new RegisterForm();
            registerForm.FormClosed += (s, args) =>
            {
                // Closing only after success lets the FormClosed handler find isRegister set, so
                // the application keeps running.
                if (Settings.Default.isRegister)
                    Close();
            };
            registerForm.Show();
        }

        private void exitButton_Click(object sender, EventArgs e)
        {
            Close();
        }

        private void EndTrialForm_FormClosed(object sender, FormClosedEventArgs e)
        {
            if (!Settings.Default.isRegister)
                MainForm.closeApplication();
        }

        private void InitializeComponent()
        {
            endTrialLabel = new Label { Name = "endTrialLabel", Text = "The trial period is over.", Location = new Point(12, 12), Size = new Size(360, 60) };
            registerButton = new Button { Name = "registerButton", Text = "Register", Location = new Point(84, 84), Size = new Size(174, 30), TabIndex = 0, FlatStyle = FlatStyle.System };
            exitButton = new Button { Name = "exitButton", Text = "Exit", Location = new Point(264, 84), Size = new Size(108, 30), TabIndex = 1, FlatStyle = FlatStyle.System };
            registerButton.Click += registerButton_Click;
            exitButton.Click += exitButton_Click;
            SuspendLayout();
            Controls.AddRange(new Control[] { endTrialLabel, registerButton, exitButton });
            ClientSize = new Size(386, 126);
            FormBorderStyle = FormBorderStyle.FixedToolWindow;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "EndTrialForm";
            StartPosition = FormStartPosition.CenterScreen;
            FormClosed += EndTrialForm_FormClosed;
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
