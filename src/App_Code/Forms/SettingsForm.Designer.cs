namespace LayoutIndicator.App_Code.Forms
{
    partial class SettingsForm
    {
        private void checkFlatStyleButton_Click(object sender, System.EventArgs e)
        {
            checkFormControls(Controls);
            checkFormControls(new LayoutSettingsForm(0).Controls);
            checkFormControls(new LayoutIndicator.Forms.AdvancesSettingsForm().Controls);
            checkFormControls(new EndTrialForm().Controls);
            checkFormControls(new RegisterForm().Controls);
            checkFormControls(new EditCommandForm(0).Controls);
        }

        private void cursorIndicatorGroupBox_Enter(object sender, System.EventArgs e) { }
        private void tableLayoutPanel27_Paint(object sender, System.Windows.Forms.PaintEventArgs e) { }
        private void tabPage5_Click(object sender, System.EventArgs e) { }

        private void button4_Click(object sender, System.EventArgs e)
        {
            var result = LayoutIndicator.App_Code.Helpers.Crypto.ValidateLicense(
                " LI2.LICENSE_PAYLOAD_PLACEHOLDER.LICENSE_SIGNATURE_PLACEHOLDER ");

            WriteToDevLog($"Проверка тестовой лицензии");
            WriteToDevLog($"  Дата релиза для проверки: 2026-11-21");
            WriteToDevLog($"  Подпись валидна: {result.IsSignatureValid}");
            WriteToDevLog($"  Подходит для этой версии: {result.IsValidForRelease}");

            if (result.License != null)
            {
                WriteToDevLog($"  Email: {result.License.Email}");
                WriteToDevLog($"  Продукт: {result.License.Product}");
                WriteToDevLog($"  Версия лицензии: {result.License.LicenseVersion}");
                WriteToDevLog($"  Дата покупки: {result.License.PurchaseDate:yyyy-MM-dd}");
                WriteToDevLog($"  Обновления до: {result.License.UpdatesUntil:yyyy-MM-dd}");

                WriteToDevLog($"  Payload: {result.License.PayloadJson}");
            }

            if (!string.IsNullOrEmpty(result.Error))
            {
                WriteToDevLog($"  Ошибка: {result.Error}");
            }
        }

        private void OpenLangControlButton_Click(object sender, System.EventArgs e)
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = "control",
                Arguments = "/name Microsoft.Language",
                UseShellExecute = true
            });
        }

        private void caretTransparencyLabel_Click(object sender, System.EventArgs e) { }
        private void cursorTransparencyLabel_Click(object sender, System.EventArgs e) { }
        private void MPTransparencyLabel_Click(object sender, System.EventArgs e) { }
        private async void SaveTaskbarTreeButton_Click(object sender, System.EventArgs e)
        {
            SaveTaskbarTreeButton.Enabled = false;
            try
            {
                await LayoutIndicator.Indicators.SystrayWindowsIndicator.TreeToFileAsync();
            }
            catch (System.Exception ex)
            {
                log("Ошибка сохранения дерева UI Automation: " + ex);
            }
            finally
            {
                if (!IsDisposed && !Disposing)
                    SaveTaskbarTreeButton.Enabled = true;
            }
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
